/*
 * Reuses the DebugerAsm behaviour, swapping in a DebugAsmServerSn8c as server and reporting its
 * own Name.
 */
using System.Windows.Forms;
namespace DebugService
{
    public class DebugerSn8c : DebugerAsm, IDebuger
    {
        public string Name { get { return "DebugerSn8c"; } }

        public DebugerSn8c()
        {
            server = new DebugAsmServerSn8c();
        }
    }
}
