/*
 * Drives an assembly-level debug session by sending USB commands to the target and mapping PC
 * values to source file and line through the server's tables. Each control action first asks the
 * RAM reader to pause by setting stopReadNext and waiting up to 200 ms on stopReadData. It then
 * sends a command and waits for the target to stop or steps single instructions. Most actions end
 * in UpdateValue, which publishes the PC and resumes the reader through startReadData.
 * OnStartDebug must run first, because it builds the line tables and the reader that the other
 * methods use.
 */
using LogConsumer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;


namespace DebugService
{
    public class DebugerAsm : IDebuger
    {
        /// <summary>
        /// Holds the tables built from the listing file: GetAddrItem maps a PC to a file and line,
        /// and GetLineItem maps a file and line to a CodeList whose entries carry an address in
        /// Item1.
        /// </summary>
        internal DebugAsmServer server;
        /// <summary>
        /// Null until OnStartDebug creates it, and every control method dereferences it.
        /// </summary>
        public DataReader ramReader;
        public System.Windows.Forms.Form MainWindow { get; set; }
        public string ProjectPath { get; set; }
        public int MaxRomSize { get; set; }
        public uint ResetAddr { get; set; }
        public List<InstItem> CallInsts { get; set; }
        public List<InstItem> RetInsts { get; set; }
        /// <summary>
        /// Indexed directly by the PC in OnStepOver, so it needs an entry at every PC where
        /// step-over can be used.
        /// </summary>
        public uint[] MachCodes { get; set; }
        /// <summary>
        /// PCAddrL and PCAddrH are packed little-endian into bytes 0-3 and 4-7 of CmdReadPC in
        /// GetPC.
        /// </summary>
        public uint PCAddrL { get; set; }
        public uint PCAddrH { get; set; }
        public UsbCommand CmdReset { get; set; }
        public UsbCommand CmdStep { get; set; }
        public UsbCommand CmdRun { get; set; }
        public UsbCommand CmdReadPC { get; set; }
        public UsbCommand CmdWritePC { get; set; }
        /// <summary>
        /// Only Dat[0] (low byte) and Dat[1] (high byte) are filled before sending, so run-to
        /// targets are limited to 16 bits.
        /// </summary>
        public UsbCommand CmdRunToAddr { get; set; }
        public UsbCommand CmdPause { get; set; }
        public UsbCommand CmdAckOK { get; set; }
        public UsbCommand CmdAckNG { get; set; }
        public UsbCommand CmdQueryState { get; set; }
        public UsbCommand CmdSetBreakpoint { get; set; }
        public UsbCommand CmdOnMachineStoped { get; set; }
        public List<UsbCommand> ReadDataCommandList { get; set; }
        public List<UsbCommand> WriteDataCommandList { get; set; }
        public event EventHandler<EventArgs> OnUpdateValue;
        public event EventHandler<DebugUpdateValueEventArgs> OnUpdatePC;
        public event EventHandler<ProcessorStateEventArgs> OnProcessorState;

        public uint CurrentPC { get; set; }//当前pc值

        public string Name
        {
            get
            {
                return "DebugerAsm";
            }
        }

        public DebugerAsm()
        {
            this.server = new DebugAsmServer();
        }

        /// <summary>
        /// The listing path comes from swapping the project extension, e.g. "proj.abc" becomes
        /// "proj.lst". The CallInsts/RetInsts checks run after the reader is created and
        /// subscribed, so a throw here still leaves that reader in place.
        /// </summary>
        public virtual void OnStartDebug()
        {
            this.server.GenerateDebugLineList(Path.ChangeExtension(this.ProjectPath, ".lst"));
            this.ramReader = new DataReader();
            this.ramReader.OnUpdateValue += this.RamReader_OnUpdateValue;
            this.ramReader.CmdAckNG = this.CmdAckNG;
            this.ramReader.CmdAckOK = this.CmdAckOK;
            this.ramReader.ReadDataCommandList = this.ReadDataCommandList;
            this.ramReader.Name = "AsmDebuger";
            this.server.PrintInfo();
            if (CallInsts == null)
            {
                throw new Exception("CallInsts is null");
            }
            if (RetInsts == null)
            {
                throw new Exception("RetInsts is null");
            }
        }

        /// <summary>
        /// Re-raises the reader's update with this debugger as the sender, passing the reader's
        /// event args through unchanged.
        /// </summary>
        protected internal virtual void RamReader_OnUpdateValue(object sender, EventArgs e)
        {
            if (OnUpdateValue != null)
            {
                OnUpdateValue(this, e);
            }
        }
        /// <summary>
        /// Null-checked, so it can be called even if OnStartDebug never ran; the handler is
        /// detached after the reader is told to exit.
        /// </summary>
        public virtual void OnExitDebug()
        {
            if (this.ramReader != null)
            {
                this.ramReader.RamReaderExit();
                this.ramReader.OnUpdateValue -= this.RamReader_OnUpdateValue;
            }
        }
        public virtual void OnReset()
        {
            DebugServiceGlobal.DebugOutput(string.Format("Reset:PC AT:[{0:X4}]", this.CurrentPC));
            this.ramReader.stopReadNext = true;
            // The result of the bounded wait is ignored, so the command is sent after at most 200
            // ms even if the reader has not confirmed it stopped.
            this.ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");
            this.CmdReset.SendForAck();
            // Blocks on the modal state-query dialog until the target stops, then refreshes
            // CurrentPC.
            WaitStop();
            UpdateValue(true);
        }
        public virtual void OnRun()
        {
            DebugServiceGlobal.DebugOutput(string.Format("Run:PC AT:[{0:X4}]", this.CurrentPC));
            this.ramReader.stopReadNext = true;
            this.ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");
            this.CmdRun.SendForAck();
            WaitStop();
            UpdateValue(true);
        }
        public virtual void OnStepIn()
        {
            DebugServiceGlobal.DebugOutput(string.Format("StepIn:PC AT:[{0:X4}]", this.CurrentPC));
            this.ramReader.stopReadNext = true;
            this.ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");
            // Steps as many single instructions as the current line has code entries, e.g. a line
            // with 3 entries gets up to 3 CmdStep sends. An unmapped PC takes no step here, and
            // UpdateValue then walks forward to a mapped address.
            AsmAddrItem addrItem = server.GetAddrItem(CurrentPC);
            if (addrItem != null)
            {
                AsmLineItem lineItem = server.GetLineItem(addrItem.FilePath, addrItem.LineNum);

                int cnt = lineItem.CodeList.Count;
                DebugServiceGlobal.DebugOutput(string.Format("Line Inst Count:{0}", cnt));
                for (int i = 0; i < cnt; i++)
                {
                    this.CmdStep.SendForAck();
                    // GetPC pauses the reader again and acknowledges the read, so each step costs
                    // a step command plus a PC read round trip.
                    this.CurrentPC = GetPC();
                    ProcessorStateEventArgs processorState = new ProcessorStateEventArgs();
                    processorState.Command = CmdStep;
                    processorState.State = new ProcessorState();
                    if (this.OnProcessorState != null)
                        this.OnProcessorState(this, processorState);
                    // A handler of OnProcessorState can set Stop to end the stepping loop early,
                    // e.g. when a breakpoint is reported.
                    if (processorState.State.Stop)
                        break;
                }
            }
            UpdateValue(true);
        }

        public void UpdateValues(bool updatePC)
        {
            this.UpdateValue(updatePC);
        }

        public virtual void OnStepOver()
        {
            DebugServiceGlobal.DebugOutput(string.Format("StepOver:PC AT:[{0:X4}]", this.CurrentPC));
            this.ramReader.stopReadNext = true;
            this.ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");
            // Only the instruction word at the current PC is examined to decide between stepping
            // and running over a call.
            uint machCode = MachCodes[this.CurrentPC];
            bool hit = false;
            InstItem hitInst = null;

            for (int i = 0; i < this.CallInsts.Count; i++)
            {
                // The first matching pattern wins. For example, code 0x2345 with mask 0xF800 gives
                // 0x2000, which matches a Value of 0x2000.
                if ((machCode & this.CallInsts[i].MaskValue) == this.CallInsts[i].Value)
                {
                    hitInst = this.CallInsts[i];
                    hit = true;
                    DebugServiceGlobal.DebugOutput(string.Format("Find call inst,CurInst[{0:X4}] CallInstValue:[{1:X4}] CallInstMaskValue:[{2:X4}]", machCode, hitInst.Value, hitInst.MaskValue));
                    break;
                }
            }
            if (hit)
            {
                // The address after the call is taken as PC+1. The wrap test uses ">", so PC
                // 0x0FFF with MaxRomSize 0x1000 keeps 0x1000, while PC 0x1000 gives 0x1001 and
                // becomes 0.
                uint destPc = this.CurrentPC + 1;
                if (destPc > this.MaxRomSize)
                {
                    DebugServiceGlobal.WarningOutput("PC Value Overflow,will set to 0");
                    destPc = 0;
                }
                DebugServiceGlobal.DebugOutput(string.Format("At Call Inst,Will run to addr:[{0:X4}]", destPc));
                // Splits the destination into low then high byte, e.g. 0x0123 gives Dat[0]=0x23
                // and Dat[1]=0x01.
                this.CmdRunToAddr.Dat[0] = (byte)(destPc & 0xFF);
                this.CmdRunToAddr.Dat[1] = (byte)((destPc >> 8) & 0xFF);
                this.CmdRunToAddr.SendForAck();
                WaitStop();
            }
            else
            {
                AsmAddrItem addrItem = server.GetAddrItem(CurrentPC);
                if (addrItem != null)
                {
                    AsmLineItem lineItem = server.GetLineItem(addrItem.FilePath, addrItem.LineNum);

                    int cnt = lineItem.CodeList.Count;
                    DebugServiceGlobal.DebugOutput(string.Format("Line Inst Count:{0}", cnt));
                    for (int i = 0; i < cnt; i++)
                    {
                        this.CmdStep.SendForAck();
                        this.CurrentPC = GetPC();
                        ProcessorStateEventArgs processorState = new ProcessorStateEventArgs();
                        processorState.Command = CmdStep;
                        processorState.State = new ProcessorState();
                        if (this.OnProcessorState != null)
                            this.OnProcessorState(this, processorState);
                        if (processorState.State.Stop)
                            break;
                    }
                }
            }
            UpdateValue(true);
        }
        public virtual void OnStepOut()
        {
            DebugServiceGlobal.DebugOutput(string.Format("StepOut:PC AT:[{0:X4}]", this.CurrentPC));
            this.ramReader.stopReadNext = true;
            this.ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");
            // Step-out runs inside a modal dialog that is given this debugger and the reader;
            // processor-state handlers are forwarded only while the dialog is open.
            FormDebugerAsmStepOut form = new FormDebugerAsmStepOut();
            form.Debuger = this;
            form.ramReader = this.ramReader;
            form.OnProcessorState += this.OnProcessorState;
            form.ShowDialog();
            form.OnProcessorState -= this.OnProcessorState;
            UpdateValue(true);
        }

        //handle c funcs
        protected internal virtual void RunToNextKnowPosition()
        {
            //一些c函数当中没有使用明确的asm行信息，只是生成了byte，为了能够正常调试c，需要让pc先执行到知道的行上
            DebugServiceGlobal.WarningOutput("Run To Next Know Position");

            // Caps the walk so an unmapped region cannot step forever.
            int retryTimes = 0;
            //模拟步进pc，直到pc在当前表中可以找到
            while (this.server.GetAddrItem(this.CurrentPC) == null)
            {
                this.CmdStep.SendForAck();
                this.CurrentPC = GetPC();
                ProcessorStateEventArgs processorState = new ProcessorStateEventArgs();
                processorState.Command = CmdStep;
                processorState.State = new ProcessorState();
                if (this.OnProcessorState != null)
                    this.OnProcessorState(this, processorState);
                if (processorState.State.Stop)
                    break;
                retryTimes++;
                // The count rises after each step and is tested before the loop re-checks the
                // table. So after the 11th step the method shows the message and returns, even if
                // that step reached a mapped address.
                if (retryTimes > 10)
                {
                    MessageBox.Show("仿真器运行异常，请检查程序或仿真器设备", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

        }
        /// <summary>
        /// Runs to the first address recorded for the line. A known file with an unmapped line
        /// returns without running, after restarting the RAM reader; an unknown file throws.
        /// </summary>
        public virtual void OnRunToLine(string filePath, int line)
        {
            DebugServiceGlobal.DebugOutput(string.Format("RunToLine:PC AT:[{0:X4}] Destination Line:File[{1}] Line:[{2}]", this.CurrentPC, filePath, line));
            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            if (this.server.FileMap.ContainsKey(filePath))
            {
                AsmLineItem lineItem = server.GetLineItem(filePath, line);
                if (lineItem != null)
                {
                    // Runs to the first address recorded for the line; the address is logged in
                    // decimal, unlike the hex PC logs.
                    uint addr = lineItem.CodeList[0].Item1;
                    DebugServiceGlobal.DebugOutput(string.Format("\nTarget Line:{0}", addr));
                    this.CmdRunToAddr.Dat[0] = (byte)(addr & 0xFF);
                    this.CmdRunToAddr.Dat[1] = (byte)((addr >> 8) & 0xFF);
                    this.CmdRunToAddr.SendForAck();
                    WaitStop();
                }
                // Runs for a known file whether or not the line was mapped, so the PC is
                // republished and the reader restarted.
                UpdateValue(true);
                return;
            }
            else
            {
                DebugServiceGlobal.WarningOutput(string.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE,File {1},Line:{2}", CurrentPC, filePath, line));
                throw new Exception(string.Format("无法运行到文件:{0} 行:{1}", filePath, line));
            }
        }
        public virtual void OnSetBreakpoint()
        {
            DebugServiceGlobal.DebugOutput("SetBreakpoint:");
            this.ramReader.stopReadNext = true;
            this.ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");
            // Unlike the other actions, this does not call UpdateValue, so the reader stays paused
            // afterwards.
            this.CmdSetBreakpoint.SendForAck();
        }

        protected internal virtual void WaitStop()
        {
            // The dialog gets the pause, query and ack commands it needs to poll the target until
            // it reports a stop.
            FormQueryMachineState form = new FormQueryMachineState();
            form.CmdAckNG = CmdAckNG;
            form.CmdAckOK = CmdAckOK;
            form.CmdPause = CmdPause;
            form.CmdQueryState = CmdQueryState;
            form.OnProcessorState += this.OnProcessorState;
            form.ShowDialog();
            form.OnProcessorState -= this.OnProcessorState;
            // The PC is read only after the dialog closes, so CurrentPC reflects wherever the
            // target stopped.
            form.Dispose();
            this.CurrentPC = GetPC();
            return;
        }

        protected internal virtual void UpdateValue(bool updatePC)
        {
            // Walking forward to a mapped address happens even when updatePC is false, so the
            // target can move during a value refresh.
            if (server.GetAddrItem(CurrentPC) == null)
            {
                RunToNextKnowPosition();
            }
            if (updatePC)
            {
                AsmAddrItem addrItem = server.GetAddrItem(CurrentPC);
                if (addrItem != null)
                {
                    if (this.OnUpdatePC != null)
                        this.OnUpdatePC(this, new DebugUpdateValueEventArgs(addrItem.FilePath, CurrentPC, addrItem.LineNum));
                }
                else
                {
                    DebugServiceGlobal.WarningOutput(string.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE", CurrentPC));
                }
            }
            // The last step of most actions: clearing the flag and signalling startReadData lets
            // the reader resume after GetPC and the command left it paused.
            this.ramReader.stopReadNext = false;
            this.ramReader.startReadData.Set();
        }

        /// <summary>
        /// Pauses the reader but never resumes it; resumption is left to UpdateValue.
        /// </summary>
        protected internal virtual uint GetPC()
        {
            // The property is only read here for logging and is not changed by this method.
            uint pc = 0;
            DebugServiceGlobal.DebugOutput(string.Format("GetCurrentPC:OLD PC AT:[{0:X4}]", this.CurrentPC));
            this.ramReader.stopReadNext = true;
            this.ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");
            //read pc value
            this.CmdReadPC.Dat[0] = (byte)(this.PCAddrL & 0xFF);
            // For example, PCAddrL 0x12345678 fills Dat[0..3] with 0x78, 0x56, 0x34, 0x12.
            this.CmdReadPC.Dat[1] = (byte)((this.PCAddrL >> 8) & 0xFF);
            this.CmdReadPC.Dat[2] = (byte)((this.PCAddrL >> 16) & 0xFF);
            this.CmdReadPC.Dat[3] = (byte)((this.PCAddrL >> 24) & 0xFF);
            this.CmdReadPC.Dat[4] = (byte)(this.PCAddrH & 0xFF);
            this.CmdReadPC.Dat[5] = (byte)((this.PCAddrH >> 8) & 0xFF);
            this.CmdReadPC.Dat[6] = (byte)((this.PCAddrH >> 16) & 0xFF);
            this.CmdReadPC.Dat[7] = (byte)((this.PCAddrH >> 24) & 0xFF);

            this.CmdReadPC.SendForData();
            // The PC is 16 bits built from ReadBuf[5] (low) and ReadBuf[6] (high), e.g. 0x34 and
            // 0x12 give 0x1234.
            pc = (uint)((this.CmdReadPC.ReadBuf[6] << 8) | this.CmdReadPC.ReadBuf[5]);
            DebugServiceGlobal.DebugOutput(string.Format("NEW PC at:[{0:X4}]", pc));
            // Acknowledges the data reply once the PC bytes have been taken from ReadBuf.
            this.CmdAckOK.Send(false);
            return pc;
        }
        /// <summary>
        /// Returns -1 for an unmapped PC, after logging a warning.
        /// </summary>
        public virtual int GetPCLineNum(uint pcValue)
        {
            AsmAddrItem addrItem = server.GetAddrItem(pcValue);
            if (addrItem != null)
            {
                return addrItem.LineNum;
            }
            DebugServiceGlobal.WarningOutput(string.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE", pcValue));
            return -1;
        }
        /// <summary>
        /// Returns null for an unmapped PC, after logging a warning.
        /// </summary>
        public virtual string GetPCFile(uint pcValue)
        {
            AsmAddrItem addrItem = server.GetAddrItem(pcValue);
            if (addrItem != null)
            {
                return addrItem.FilePath;
            }
            DebugServiceGlobal.WarningOutput(string.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE", pcValue));
            return null;
        }
		
        //获取全部断点地址
        public virtual List<uint> GetBreakpointAddrs(List<Breakpoint> breakpoints)
        {
            // Breakpoints in unknown files or on unmapped lines are skipped silently. The result
            // can therefore be shorter than the input, and its positions need not line up with the
            // breakpoints list.
            List<uint> ret = new List<uint>();
            for (int i = 0; i < breakpoints.Count; i++)
            {
                if (this.server.FileMap.ContainsKey(breakpoints[i].FilePath))
                {
                    AsmLineItem lineItem = server.GetLineItem(breakpoints[i].FilePath, breakpoints[i].LineNum);
                    if (lineItem != null)
                    {
                        // Each breakpoint line contributes only the first address of its code, the
                        // same address OnRunToLine runs to.
                        ret.Add(lineItem.CodeList[0].Item1);
                    }
                }
            }
            return ret;
        }
    }
}
