/*
 * Pairs a device error code with the text reported when a failed reply carries that code.
 */
namespace DebugService
{
    public class USBErrMsg
    {
        public int MsgID { get; set; }
        public string MsgText { get; set; }
        public USBErrMsg()
        {

        }
        public USBErrMsg(int id, string text)
        {
            this.MsgID = id;
            this.MsgText = text;
        }
    }
}
