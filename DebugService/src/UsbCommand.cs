/*
 * A command packet for the USB HID link and the handling of its reply. Each send builds a buffer
 * of UsbHID.USB_BUF_SIZE bytes: byte 0 is zero, bytes 1–2 are the header, byte 3 is CmdType, byte
 * 4 is CmdID, and Dat follows from byte 5. Send only writes. SendForAck then reads the reply and
 * requires an OK acknowledgement. SendForData reads the reply into ReadBuf for the caller to
 * check. muxSend keeps two threads using the same command object from interleaving a send and its
 * reply. Failures are logged and rethrown as a new Exception naming the Description.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DebugService
{
    public class UsbCommand
    {
        /// <summary>
        /// The 5 header bytes plus 59 payload bytes make a 64-byte packet.
        /// </summary>
        public const byte USB_CMDDAT_LEN = 59;
        public const byte PKG_M_HEADER0 = 76;
        public const byte PKG_M_HEADER1 = 111;

        public const byte PKG_TYPE_DAT = 0;
        public const byte PKG_TYPE_CMD = 1;
        public const byte PKG_TYPE_ACK = 2;

        public const byte PKG_S_HEADER0 = 37;
        public const byte PKG_S_HEADER1 = 218;
        public const byte CMD_S_ID_OK = 1;
        public const byte CMD_S_ID_NG = 2;
        public const byte CMD_S_ID_PKG_TYPE_QUERY_STOP = 0;
        public const byte CMD_S_ID_ACK_QUERY_STOP = 17;

        public const byte CMD_ID_ACK_OK = 1;
        public const byte CMD_ID_ACK_NG = 2;

        public byte Header0
        {
            get;
            set;
        }

        public byte Header1
        {
            get;
            set;
        }

        public byte CmdType
        {
            get;
            set;
        }

        public byte CmdID
        {
            get;
            set;
        }

        byte[] _dat = new byte[USB_CMDDAT_LEN];
        /// <summary>
        /// Send Value
        /// </summary>
        public byte[] Dat
        {
            // Callers fill this buffer in place before sending, and its contents persist between
            // sends; GetPC, for example, rewrites Dat[0..7] on each call.
            get
            {
                return _dat;
            }
        }

        /// <summary>
        /// Read Buffer
        /// </summary>
        public byte[] ReadBuf
        {
            // Overwritten by every receive on this object, so a caller must read it before the
            // next send on the same command.
            get
            {
                return _readBuf;
            }
        }

        public string Description
        {
            get;
            set;
        }
        public object ExtraDat
        {
            get;
            set;
        }

        public List<USBErrMsg> ErrMsgs
        {
            get;
            set;
        }

        protected System.Threading.Mutex muxSend = new System.Threading.Mutex();
        byte[] _readBuf = new byte[UsbHID.USB_BUF_SIZE];

        public UsbCommand()
        {
            this.Header0 = PKG_M_HEADER0;
            this.Header1 = PKG_M_HEADER1;
            this.ErrMsgs = new List<USBErrMsg>();
        }

        public UsbCommand(byte cmdType, byte cmdID, string des)
            : this()
        {
            this.CmdType = cmdType;
            this.CmdID = cmdID;
            this.Description = des;
        }

        /// <summary>
        /// A positive acknowledgement has the slave header in bytes 1–2, PKG_TYPE_ACK in byte 3 and
        /// CMD_S_ID_OK in byte 4. A null buffer or one shorter than 5 bytes is not an
        /// acknowledgement.
        /// </summary>
        public bool IsAckOk(byte[] dat)
        {
            if (dat == null || dat.Length < 5)
                return false;
            if (dat[1] == PKG_S_HEADER0 && dat[2] == PKG_S_HEADER1 && dat[3] == PKG_TYPE_ACK && dat[4] == CMD_S_ID_OK)
                return true;
            else
                return false;
        }

        /// <summary>
        /// On a failed reply, byte 5 is looked up in ErrMsgs and the first entry with that MsgID
        /// supplies the exception text. For example, an entry (3, text) and a reply byte 5 of 3
        /// throw that text. With no match, a generic message is thrown.
        /// </summary>
        public void WaitForAckOk()
        {
            GetRevData();
            if (!IsAckOk(ReadBuf))
            {
                for (int i = 0; i < ErrMsgs.Count; i++)
                {
                    if (ReadBuf[5] == ErrMsgs[i].MsgID)
                    {
                        DebugServiceGlobal.ErrorOutput(DebugServiceGlobal.GetDatString(this.Description, ReadBuf, ReadBuf.Length) + ":" + ErrMsgs[i].MsgText);
                        throw new Exception(ErrMsgs[i].MsgText);
                    }
                }
                DebugServiceGlobal.ErrorOutput(DebugServiceGlobal.GetDatString(this.Description, ReadBuf, ReadBuf.Length) + ":" + "下位机操作失败");
                throw new Exception("下位机操作失败");
            }
        }
        public void StartRevData()
        {
            UsbHID.StartRevData();
        }
        /// <summary>
        /// Get Datas from Usb
        /// </summary>
        public void GetRevData()
        {
            UsbHID.GetRevData(ReadBuf);
        }

        /// <summary>
        /// Does not read a reply. The sync flag is passed through to UsbHID.SendData unchanged.
        /// </summary>
        public virtual void Send(bool sync = true)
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
                data[4] = CmdID;

                str = DebugServiceGlobal.GetDatString( this.Description, data, data.Length);
                DebugServiceGlobal.InfoOutput(string.Format("Send CMD Package:{0}", Description));
                // The 59 bytes of Dat go into the packet starting at byte 5.
                UsbHID.MemCopy(data, 5, this.Dat, 0, USB_CMDDAT_LEN);
                UsbHID.SendData(data, sync);
                muxSend.ReleaseMutex();
            }
            catch (Exception e)
            {
                muxSend.ReleaseMutex();
                string str2 = string.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, this.Description, e.Message);
                DebugServiceGlobal.ErrorOutput(str + ":" + str2);
                throw new Exception(string.Format("命令:{0} 发送失败,原因:{1} ", this.Description, e.Message));
            }
        }

        /// <summary>
        /// Always sends synchronously. A failed acknowledgement from WaitForAckOk goes through the
        /// same catch, so it arrives wrapped a second time.
        /// </summary>
        public virtual void SendForAck()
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
                data[4] = CmdID;

                str = DebugServiceGlobal.GetDatString(this.Description, data, data.Length);
                DebugServiceGlobal.InfoOutput(string.Format("Send CMD Package:{0}", Description));

                UsbHID.MemCopy(data, 5, this.Dat, 0, USB_CMDDAT_LEN);
                UsbHID.SendData(data, true);
                WaitForAckOk();
                muxSend.ReleaseMutex();
            }
            catch (Exception e)
            {
                muxSend.ReleaseMutex();
                string str2 = string.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, this.Description, e.Message);
                DebugServiceGlobal.ErrorOutput(str + ":" + str2);
                throw new Exception(string.Format("命令:{0} 发送失败,原因:{1} ", this.Description, e.Message));
            }
        }

        /// <summary>
        /// The reply is not checked here. Callers inspect ReadBuf themselves, as the step-out loop
        /// does with the query-state reply.
        /// </summary>
        public virtual void SendForData()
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
                data[4] = CmdID;

                str = DebugServiceGlobal.GetDatString(this.Description, data, data.Length);
                DebugServiceGlobal.InfoOutput(string.Format("Send CMD Package:{0}", Description));

                UsbHID.MemCopy(data, 5, this.Dat, 0, USB_CMDDAT_LEN);
                UsbHID.SendData(data, true);
                GetRevData();
                muxSend.ReleaseMutex();
            }
            catch (Exception e)
            {
                muxSend.ReleaseMutex();
                string str2 = string.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, this.Description, e.Message);
                DebugServiceGlobal.ErrorOutput(str + ":" + str2);
                throw new Exception(string.Format("命令:{0} 发送失败,原因:{1} ", this.Description, e.Message));
            }
        }
    }

    /// <summary>
    /// Its ToString prints the addresses as four hex digits: Length 16, StartAddr 0x20 and EndAddr
    /// 0x2F give "Length:16 StartAddr:0020 EndAddr:002F".
    /// </summary>
    public class UsbCommandExtraDatReadRam
    {
        public int Length { get; set; }
        public int StartAddr { get; set; }
        public int EndAddr { get; set; }

        public UsbCommandExtraDatReadRam()
        {

        }

        public override string ToString()
        {
            return string.Format("Length:{0} StartAddr:{1:X4} EndAddr:{2:X4}", Length, StartAddr, EndAddr);
        }
    }
}
