/*
 * Shared data types for the debugger (breakpoints, RAM ranges, masked instruction patterns,
 * processor-state reports) plus DataReader, which runs USB read commands on its own background
 * thread. The thread sleeps on startReadData. When woken, it runs one pass over
 * ReadDataCommandList, acknowledges each reply with CmdAckOK, and raises OnUpdateValue if the pass
 * completes. stopReadData is set whenever no pass is running. Other code can set stopReadNext and
 * wait on stopReadData to take the USB link for itself. RamReaderExit sets readDataThreadStop and
 * wakes the thread so its loop ends.
 */
using LogConsumer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DebugService
{
    public class DebugEventArgs : EventArgs
    {
        public DebugActionCycle ActionCycle { get; set; }
    }

    public class DebugUpdateValueEventArgs : EventArgs
    {
        public string FilePath { get; set; }
        public int Line { get; set; }
        public uint PCValue { get; set; }

        public DebugUpdateValueEventArgs(string f, uint pc, int l)
        {
            FilePath = f;
            Line = l;
            PCValue = pc;
        }
    }

    public class RamItem
    {
        public int StartAddr { get; set; }
        public int Size { get; set; }
        public RamItem()
        {
        }

        public RamItem(int addr, int size)
        {
            StartAddr = addr;
            Size = size;
        }
    }

    /// <summary>
    /// A masked opcode pattern: a code matches when (code &amp; MaskValue) == Value. For example,
    /// MaskValue 0xF800 and Value 0x2000 match code 0x2345, because 0x2345 &amp; 0xF800 is 0x2000.
    /// </summary>
    public class InstItem
    {
        public int Value;
        public int MaskValue;
        public InstItem()
        {
        }
        public InstItem(int v, int mv)
        {
            Value = v;
            MaskValue = mv;
        }
    }


    public class Breakpoint
    {
        public int LineNum
        {
            get;
            set;
        }

        public string FilePath
        {
            get;
            set;
        }

        public Breakpoint()
        {

        }
    }

    public class ProcessorStateEventArgs : EventArgs
    {
        public UsbCommand Command;
        public ProcessorState State { get; internal set; }
    }

    public class ProcessorState
    {
        public string Message { get; set; }
        public string Tip { get; set; }
        public bool Stop { get; set; }
    }

    public class DataReader
    {
        System.Threading.Thread readDataThread;
        /// <summary>
        /// Set to request a pass. The thread resets it as soon as it wakes, so several Sets made
        /// before the thread wakes give a single pass.
        /// </summary>
        internal System.Threading.ManualResetEventSlim startReadData;
        /// <summary>
        /// Set by the constructor and again in the finally of every pass, and reset while a pass
        /// runs, so waiting on it waits for the reader to go idle.
        /// </summary>
        internal System.Threading.ManualResetEventSlim stopReadData;
        /// <summary>
        /// Checked after each command and its acknowledgement. When true, the pass stops there, the
        /// flag is cleared and OnUpdateValue is not raised.
        /// </summary>
        internal volatile bool stopReadNext = false;
        internal UsbCommand CmdAckOK { get; set; }
        internal UsbCommand CmdAckNG { get; set; }

        /// <summary>
        /// Raised on the reader thread, so handlers that touch controls must marshal to the UI
        /// thread themselves.
        /// </summary>
        internal event EventHandler<EventArgs> OnUpdateValue;

        /// <summary>
        /// Read again on every pass. It must be assigned before the first Set of startReadData; if
        /// it is still null, the pass throws, the exception is caught and logged, and the thread
        /// goes back to waiting.
        /// </summary>
        internal List<UsbCommand> ReadDataCommandList { get; set; }

        internal string Name { get; set; }

        internal volatile bool readDataThreadStop = false;

        /// <summary>
        /// The thread starts at once and blocks in Wait. stopReadData is set last so the reader
        /// reports itself idle before any pass has run.
        /// </summary>
        public DataReader()
        {
            startReadData = new System.Threading.ManualResetEventSlim(false);
            stopReadData = new System.Threading.ManualResetEventSlim(false);

            readDataThread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(ReadData));
            readDataThread.IsBackground = true;
            readDataThread.Start(this);

            stopReadData.Set();
        }

        /// <summary>
        /// The stop flag must be set before the wake-up Set, because the thread checks it only
        /// after waking. The join waits up to 1000 ms; if the thread is still running, it is
        /// aborted, woken again and joined with no timeout.
        /// </summary>
        internal void RamReaderExit()
        {
            readDataThreadStop = true;
            startReadData.Set();
            if (readDataThread.Join(1000) == false)
            {
                readDataThread.Abort();
                DebugServiceGlobal.ErrorOutput(Name + ":" + "ReadData thread exit failed,will exit by force");
                readDataThreadStop = true;
                startReadData.Set();
                readDataThread.Join();

            }
            string str = Name + ":" + "Ram reader exit";
            DebugServiceGlobal.DebugOutput(str);
            DebugServiceGlobal.Log(str);
        }

        private void ReadData(object sender)
        {
            bool runCmds = false;
            DataReader data = sender as DataReader;
            while (true)
            {
                try
                {
                    DebugServiceGlobal.InfoOutput(data.Name + ":" + "ReadData Waiting start event...");
                    data.startReadData.Wait();
                    // Both events are reset: startReadData so that one Set gives one pass, and
                    // stopReadData to mark the thread busy. runCmds is cleared so that a pass that
                    // sends nothing raises no OnUpdateValue.
                    data.startReadData.Reset();
                    data.stopReadData.Reset();
                    runCmds = false;

                    DebugServiceGlobal.InfoOutput(data.Name + ":" + "ReadData running");
                    // Checked after the wake-up, so the Set from RamReaderExit ends the loop
                    // before any command is sent; the finally still sets stopReadData on the way
                    // out.
                    if (data.readDataThreadStop)
                    {
                        DebugServiceGlobal.InfoOutput(data.Name + ":" + "ReadData Thread Will Exit");
                        break;
                    }

                    for (int i = 0; i < data.ReadDataCommandList.Count; i++)
                    {
                        DebugServiceGlobal.InfoOutput(data.Name + ":" + string.Format("Read Data:Package:{0} {1}", i, data.ReadDataCommandList[i].ExtraDat.ToString()));
                        data.ReadDataCommandList[i].SendForData();
                        // Each reply is acknowledged before the next command, and Send(false)
                        // passes false as the sync flag to UsbHID.SendData.
                        data.CmdAckOK.Send(false);
                        runCmds = true;
                        // The check comes after the exchange, so a stop request never cuts a
                        // command off from its acknowledgement.
                        if (data.stopReadNext)
                        {
                            data.stopReadNext = false;
                            runCmds = false;
                            DebugServiceGlobal.InfoOutput(data.Name + ":" + "Read Data:Stop By COMMAND");
                            break;
                        }
                    }

                    if (runCmds)
                    {
                        if (data.OnUpdateValue != null)
                            data.OnUpdateValue(data, new EventArgs());
                        DebugServiceGlobal.InfoOutput(data.Name + ":" + "ReadData:OnUpdateValue");
                    }
                }
                catch (Exception e)
                {
                    DebugServiceGlobal.ErrorOutput(data.Name + ":" + "ReadData Thread Exception:" + e.Message + e.StackTrace);
                }
                finally
                {

                    data.stopReadData.Set();
                    DebugServiceGlobal.InfoOutput(data.Name + ":" + "ReadData:stopReadData Event Set");
                }
            }
        }
    }
}
