/*
 * Wraps the native UsbHid.dll in a static class through which the debug service talks to a HID
 * device. UsbInit opens the device once, guarded by a flag, and Dispose closes it. SendData lets
 * one caller at a time through a ManualResetEventSlim gate, checks the array, sends it and then
 * checks the native write state and, for synchronous sends, the read state, throwing on failure.
 * Receiving takes two steps: StartRevData triggers a native receive, then a GetRevData overload
 * zeroes a buffer and copies the received bytes into it. The 65-byte SendBuf and ReadBuf are
 * static, so every caller shares them.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System;
using System.Threading;

namespace DebugService
{
    public class UsbHID
    {
        #region 常量
        /// <summary>
        /// Both static buffers use this size, and SendData rejects any array longer than it;
        /// shorter arrays pass.
        /// </summary>
        public const byte USB_BUF_SIZE = 65;
        #endregion
        #region USB状态和错误
        /// <summary>
        /// Native entry points, all cdecl; the public wrappers below pass their status values
        /// through unchanged.
        /// </summary>
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private bool HID_Init(uint pid, uint vid);
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private bool HID_Destroy();
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private uint HID_RevData();
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private uint HID_SendPackage(byte[] dat, bool sync);
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private void HID_GetRevData(byte[] dat);
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private void HID_SetReadTimeout(uint tm);
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private void HID_SetWriteTimeout(uint tm);
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private uint HID_GetReadState();
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private uint HID_GetWriteState();
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private uint HID_GetRevState();
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private uint HID_GetErrCode();
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private uint HID_GetLastError();
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private void HID_SetReadNumber(uint num);
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private void HID_SetWriteNumber(uint num);
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern private void HID_ResetParameters();
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void MemCopy(byte[] dst, int dstOffset, byte[] src, int srcOffset, int length);
        /// <summary>
        /// Binds the same native MemCopy entry point as the byte overload but with uint arrays;
        /// offsets and length reach that function unchanged.
        /// </summary>
        [DllImport("UsbHid.dll", EntryPoint = "MemCopy", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void MemCopy32(uint[] dst, int dstOffset, uint[] src, int srcOffset, int length);
        [DllImport("UsbHid.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void MemSet(byte[] dst, int dstOffset, int val, int length);
        #endregion
        #region 属性
        /// <summary>
        /// Returns the shared array itself, not a copy, so callers fill it in place before calling
        /// Send.
        /// </summary>
        public static byte[] SendBuf
        {
            get { return _sendBuf; }
        }
        public static byte[] ReadBuf
        {
            get { return _readBuf; }
        }
        /// <summary>
        /// Set true only after HID_Init succeeds and false again only after HID_Destroy succeeds; a
        /// failed init leaves it false.
        /// </summary>
        public static bool Connected { get; private set; }
        #endregion
        #region 公共函数
        public static void SetReadTimeout(uint value)
        {
            HID_SetReadTimeout(value);
        }
        public static void SetWriteTimeout(uint value)

        {
            HID_SetWriteTimeout(value);
        }
        public static void SetReadCount(uint value)
        {
            HID_SetReadNumber(value);
        }
        public static void SetWriteCount(uint value)
        {
            HID_SetWriteNumber(value);
        }
        public static uint GetReadState()
        {
            return HID_GetReadState();
        }
        public static uint GetWriteState()
        {
            return HID_GetWriteState();
        }
        public static uint GetRevState()
        {
            return HID_GetRevState();
        }
        public static uint GetLastError()
        {
            return HID_GetLastError();
        }
        /// <summary>
        /// After a first success, later calls skip HID_Init and only set the send gate. A failed
        /// HID_Init logs and throws with _usbInited still false, so the next call tries again.
        /// </summary>
        public static void UsbInit(uint pid, uint vid)
        {
            if (!_usbInited)
            {
                Connected = false;
                if (!HID_Init(pid, vid))
                {
                    DebugServiceGlobal.ErrorOutput("Usb初始化失败");
                    throw new Exception("Usb初始化失败");
                }
                Connected = true;
                _usbInited = true;
            }
            _deviceFree.Set();
        }
        /// <summary>
        /// Does nothing unless init succeeded; if HID_Destroy fails it throws with Connected and
        /// _usbInited still true, so a later call tries again.
        /// </summary>
        public static void Dispose()
        {
            if (_usbInited)
            {
                if (!HID_Destroy())
                {
                    DebugServiceGlobal.ErrorOutput("Usb释放失败");
                    throw new Exception("Usb释放失败");
                }
                Connected = false;
                _usbInited = false;
            }
        }
        /// <summary>
        /// Sends the shared SendBuf; with sync true, SendData also treats a nonzero read state
        /// after the write as failure.
        /// </summary>
        public static void Send(bool sync = true)
        {
            SendData(SendBuf, sync);
        }
        /// <summary>
        /// Throws on a null or over-long array, a nonzero write state, or, when sync is true, a
        /// nonzero read state. Each of these except the length check is also passed to ErrorOutput;
        /// the length check goes to Log.
        /// </summary>
        public static void SendData(byte[] dat, bool sync)
        {
            try
            {
                // The wait and the reset are taken under one lock, so only one caller at a time
                // passes into the native send; the finally block reopens the gate even when a check
                // below throws, otherwise every later send would block forever.
                lock (_deviceFree)
                {
                    _deviceFree.Wait();
                    _deviceFree.Reset();
                }
                if (dat == null)
                {
                    DebugServiceGlobal.ErrorOutput("发送的数据为null");
                    throw new Exception("发送的数据为null");
                }
                // A 65-byte array passes; a 66-byte array throws before anything reaches the
                // native send.
                if (dat.Length > USB_BUF_SIZE)
                {
                    DebugServiceGlobal.Log("数据太长");
                    throw new Exception("数据太长");
                }

                HID_SendPackage(dat, sync);
                // Any nonzero state counts as failure; the code never reads the exact value.
                if (GetWriteState() != 0)
                {
                    DebugServiceGlobal.ErrorOutput(DebugServiceGlobal.GetDatString("USB端口发送失败", dat, dat.Length));
                    throw new Exception("USB端口发送失败");
                }
                if (sync && GetReadState() != 0)
                {
                    DebugServiceGlobal.ErrorOutput(DebugServiceGlobal.GetDatString("下位机没有应答", dat, dat.Length));
                    throw new Exception("下位机没有应答");
                }
            }
            finally
            {
                _deviceFree.Set();
            }
        }
        /// <summary>
        /// Throws if the read state is nonzero after HID_RevData; the received bytes are fetched
        /// afterwards through GetRevData.
        /// </summary>
        public static void StartRevData()
        {
            HID_RevData();
            if (GetReadState() != 0)
            {
                DebugServiceGlobal.ErrorOutput("USB端口接收失败");
                throw new Exception("USB端口接收失败");
            }
        }
        /// <summary>
        /// Zeroes ReadBuf before the native copy, so any bytes the copy leaves untouched read as 0
        /// instead of data from an earlier receive.
        /// </summary>
        public static void GetRevData()
        {
            MemSet(_readBuf, 0, 0, _readBuf.Length);
            HID_GetRevData(_readBuf);
        }
        public static void GetRevData(byte[] dat)
        {
            // A null array is ignored without error, unlike SendData, which throws on null.
            if (dat == null) return;
            MemSet(dat, 0, 0, dat.Length);
            HID_GetRevData(dat);
        }
        public static void ResetParameters()
        {
            HID_ResetParameters();
        }
        #endregion
        #region 私有数据

        private static byte[] _sendBuf = new byte[USB_BUF_SIZE];
        private static byte[] _readBuf = new byte[USB_BUF_SIZE];
        private static bool _usbInited = false;
        /// <summary>
        /// Created set, so the first SendData passes even before UsbInit; SendData resets it while
        /// a send is in progress and sets it again in its finally block.
        /// </summary>
        private static ManualResetEventSlim _deviceFree = new ManualResetEventSlim(true);
        #endregion


    }
}
