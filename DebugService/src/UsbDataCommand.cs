/*
 * A data packet variant of UsbCommand that keeps the same header, mutex and error wrapping. Byte 4
 * carries DatType instead of CmdID and byte 5 carries DatLen, with a 58-byte payload from byte 6.
 * Dat is redeclared with new, so these overrides send the 58-byte buffer. Code that reaches the
 * object through a UsbCommand reference sees the base 59-byte Dat, which these sends do not use.
 */
using System;
using System.Windows.Forms;

namespace DebugService
{
    public class UsbDataCommand : UsbCommand
    {
        /// <summary>
        /// One byte less than the base payload, because byte 5 holds DatLen.
        /// </summary>
        public const byte USB_DATA_LEN = 58;

        /// <summary>
        /// Sent in byte 5 as the caller set it; nothing here derives it from the contents of Dat.
        /// </summary>
        public byte DatLen
        {
            get;
            set;
        }

        public byte DatType
        {
            get;
            set;
        }

        byte[] _dat = new byte[USB_DATA_LEN];
        /// <summary>
        /// Send Value
        /// </summary>
        public new byte[] Dat
        {
            get
            {
                return _dat;
            }
        }

        public UsbDataCommand()
        {
        }

        /// <summary>
        /// CmdType is always PKG_TYPE_DAT, which is 0, the same value the parameterless constructor
        /// leaves. CmdID is never sent by this class.
        /// </summary>
        public UsbDataCommand(byte type, string des)
            : this()
        {
            this.CmdType = PKG_TYPE_DAT;
            this.DatType = type;
            this.Description = des;
        }

        /// <summary>
        /// Send Usb Command To Usb
        /// </summary>
        public override void Send(bool sync = true)
        {
            // Same flow as the base Send, with DatType, DatLen and the 58-byte payload in place of
            // CmdID and the 59-byte one.
            string str = "";
            try
            {
                muxSend.WaitOne();
                byte[] data = new byte[UsbHID.USB_BUF_SIZE];
                data[0] = 0;
                data[1] = Header0;
                data[2] = Header1;
                data[3] = CmdType;
                data[4] = DatType;
                data[5] = DatLen;
                str = DebugServiceGlobal.GetDatString(this.Description, data, data.Length);
                DebugServiceGlobal.InfoOutput(string.Format("Send DAT Package:{0}", Description));
                UsbHID.MemCopy(data, 6, this.Dat, 0, USB_DATA_LEN);
                UsbHID.SendData(data, sync);
                muxSend.ReleaseMutex();
            }
            catch (Exception e)
            {
                muxSend.ReleaseMutex();
                string str2 = string.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, this.Description, e.Message);
                DebugServiceGlobal.ErrorOutput(str + ":" + str2);

                throw new Exception(string.Format("数据:{0} 发送失败,原因:{1} ", this.Description, e.Message));
            }
        }

        /// <summary>
        /// The download dialog sends each package this way, so a package counts as delivered only
        /// after WaitForAckOk accepts the reply.
        /// </summary>
        public override void SendForAck()
        {
            string str = "";
            try
            {
                muxSend.WaitOne();
                byte[] data = new byte[UsbHID.USB_BUF_SIZE];
                data[0] = 0;
                data[1] = Header0;
                data[2] = Header1;
                data[3] = CmdType;
                data[4] = DatType;
                data[5] = DatLen;
                str = DebugServiceGlobal.GetDatString(this.Description, data, data.Length);
                DebugServiceGlobal.InfoOutput(string.Format("Send DAT Package:{0}", this.Description));
                UsbHID.MemCopy(data, 6, this.Dat, 0, USB_DATA_LEN);
                UsbHID.SendData(data, true);
                WaitForAckOk();
                muxSend.ReleaseMutex();
            }
            catch (Exception e)
            {
                muxSend.ReleaseMutex();
                string str2 = string.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, this.Description, e.Message);
                DebugServiceGlobal.ErrorOutput(str + ":" + str2);

                throw new Exception(string.Format("数据:{0} 发送失败,原因:{1} ", this.Description, e.Message));
            }
        }

        /// <summary>
        /// Reads the reply into the inherited ReadBuf without checking it.
        /// </summary>
        public override void SendForData()
        {
            string str = "";
            try
            {
                muxSend.WaitOne();
                byte[] data = new byte[UsbHID.USB_BUF_SIZE];
                data[0] = 0;
                data[1] = Header0;
                data[2] = Header1;
                data[3] = CmdType;
                data[4] = DatType;
                data[5] = DatLen;
                str = DebugServiceGlobal.GetDatString(this.Description, data, data.Length);
                DebugServiceGlobal.InfoOutput(string.Format("Send DAT Package:{0}", this.Description));
                UsbHID.MemCopy(data, 6, this.Dat, 0, USB_DATA_LEN);
                UsbHID.SendData(data, true);
                GetRevData();
                muxSend.ReleaseMutex();
            }
            catch (Exception e)
            {
                muxSend.ReleaseMutex();
                string str2 = string.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, this.Description, e.Message);
                DebugServiceGlobal.ErrorOutput(str + ":" + str2);

                throw new Exception(string.Format("数据:{0} 发送失败,原因:{1} ", this.Description, e.Message));
            }
        }
    }
}
