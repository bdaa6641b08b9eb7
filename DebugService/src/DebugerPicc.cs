/*
 * Drives a debug target over USB commands and maps its program counter to C source lines using the
 * address, line and function tables that DebugerPiccServer builds. OnStartDebug must run first: it
 * builds those tables from the project and creates the RAM reader that every later command depends
 * on. Each command method first pauses the RAM reader, then sends its USB command, then ends in
 * UpdateValue, which reports the new source position and restarts RAM reading. Free runs wait in
 * WaitStop's modal polling dialog, and single steps read the PC straight back. Subscribers to
 * OnProcessorState can set State.Stop to end stepping loops and polling.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace DebugService
{
    public class DebugerPicc : IDebuger
    {
        public Form MainWindow { get; set; }

        public string Name { get { return "DebugerPicc"; } }

        /// <summary>
        /// Last PC read from the target. It keys server.RomAddrDictionary and MachCodes, and is
        /// refreshed after every step, run and WaitStop.
        /// </summary>
        public uint CurrentPC { get; set; }

        public uint ResetAddr { get; set; }

        /// <summary>
        /// Register address of the PC's low part. GetPC packs it little-endian into
        /// CmdReadPC.Dat[0..3], and PCAddrH into Dat[4..7].
        /// </summary>
        public uint PCAddrL { get; set; }

        public uint PCAddrH { get; set; }
        public string ProjectPath { get; set; }

        /// <summary>
        /// Upper bound for the PC: GetPC throws above it, and OnStepOver wraps its run-to address
        /// to 0 when PC + 1 exceeds it.
        /// </summary>
        public int MaxRomSize { get; set; }

        /// <summary>
        /// Patterns matched as (opcode &amp; MaskValue) == Value in OnStepOver; OnStartDebug throws
        /// if this list or RetInsts is null.
        /// </summary>
        public List<InstItem> CallInsts { get; set; }

        public List<InstItem> RetInsts { get; set; }
        /// <summary>
        /// Opcodes indexed by PC; OnStartDebug hands the array to the server, and OnStepOver reads
        /// the opcode at CurrentPC from it.
        /// </summary>
        public uint[] MachCodes { get; set; }

        public UsbCommand CmdReset { get; set; }

        public UsbCommand CmdStep { get; set; }

        public UsbCommand CmdRun { get; set; }

        public UsbCommand CmdReadPC { get; set; }

        public UsbCommand CmdWritePC { get; set; }

        public UsbCommand CmdRunToAddr { get; set; }

        public UsbCommand CmdQueryState { get; set; }

        public UsbCommand CmdPause { get; set; }

        public UsbCommand CmdAckOK { get; set; }

        public UsbCommand CmdAckNG { get; set; }

        public UsbCommand CmdSetBreakpoint { get; set; }

        public UsbCommand CmdOnMachineStoped { get; set; }
        /// <summary>
        /// Passed to the RAM reader in OnStartDebug; the reader issues these commands while it is
        /// not paused.
        /// </summary>
        public List<UsbCommand> ReadDataCommandList { get; set; }

        public List<UsbCommand> WriteDataCommandList { get; set; }

        public event EventHandler<EventArgs> OnUpdateValue;
        public event EventHandler<DebugUpdateValueEventArgs> OnUpdatePC;
        public event EventHandler<ProcessorStateEventArgs> OnProcessorState;
        /// <summary>
        /// Owns the lookup tables: RomAddrDictionary maps a PC to file, line and function,
        /// CfileDictionary maps file and line to ROM addresses, and FunctionsDictionary holds each
        /// function's addresses and lines.
        /// </summary>
        internal DebugerPiccServer server;
        /// <summary>
        /// Created only in OnStartDebug; the command methods dereference it, so they throw a
        /// NullReferenceException until OnStartDebug has run.
        /// </summary>
        public DataReader ramReader;
        public DebugerPicc()
        {
            server = new DebugerPiccServer();
            server.Debuger = this;
        }

        /// <summary>
        /// Tables come from ProjectPath and the ".d" file beside it, e.g. "app.mcp" gives "app.d".
        /// The null checks come after the reader is built, so it exists even when they throw.
        /// </summary>
        public virtual void OnStartDebug()
        {
            server.GenerateDebugFile(ProjectPath);
            server.GenerateCodeLineList(System.IO.Path.ChangeExtension(ProjectPath, ".d"));
            server.GenerateVariableList(System.IO.Path.ChangeExtension(ProjectPath, ".d"));
            server.MachCodes = MachCodes;
            ramReader = new DataReader();
            ramReader.OnUpdateValue += RamReader_OnUpdateValue;
            ramReader.CmdAckNG = CmdAckNG;
            ramReader.CmdAckOK = CmdAckOK;
            ramReader.ReadDataCommandList = ReadDataCommandList;
            ramReader.Name = "PiccDebuger";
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
        /// Re-raises the reader's update with this debugger as sender, so UI handlers see the
        /// debugger rather than the reader.
        /// </summary>
        protected internal virtual void RamReader_OnUpdateValue(object sender, EventArgs e)
        {
            OnUpdateValue?.Invoke(this, e);
        }
        /// <summary>
        /// Does nothing if OnStartDebug never created the reader; otherwise it stops the reader and
        /// detaches the handler so no updates arrive after exit.
        /// </summary>
        public virtual void OnExitDebug()
        {
            if (ramReader != null)
            {
                ramReader.RamReaderExit();
                ramReader.OnUpdateValue -= RamReader_OnUpdateValue;
            }
        }

        public virtual void OnReset()
        {
            DebugServiceGlobal.DebugOutput(string.Format("Reset:PC AT:[{0:X4}]", CurrentPC));

            // Pause handshake used by every command: ask the reader to stop after its current
            // read, then wait up to 200 ms for its signal. The USB command follows whether or not
            // the signal came in time.
            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            // Resets the target, waits for it to stop, then runs it to the first line of main,
            // which also restarts RAM reading.
            CmdReset.SendForAck();
            WaitStop();
            RunToMainEntry();
        }
        public virtual void OnRun()
        {
            DebugServiceGlobal.DebugOutput(string.Format("FreeRun:PC AT:[{0:X4}]", CurrentPC));

            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            // Runs freely until the polling dialog sees a stop reported or the user presses its
            // stop button.
            CmdRun.SendForAck();
            WaitStop();
            UpdateValue(true);
        }

        /// <summary>
        /// Steps one instruction at a time for as long as the PC stays on the same file and line.
        /// The loop ends when the PC lands on another mapped line or a subscriber sets Stop. Calls
        /// are entered, because a single step follows the call.
        /// </summary>
        public virtual void OnStepIn()
        {
            DebugServiceGlobal.DebugOutput(string.Format("StepIn:PC AT:[{0:X4}]", CurrentPC));
            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            // Stepping only happens when the PC maps to a known file line; otherwise this just
            // warns and falls through to UpdateValue.
            if (server.RomAddrDictionary.ContainsKey(CurrentPC))
            {
                var romaddr = server.RomAddrDictionary[CurrentPC];
                if (server.CfileDictionary.ContainsKey(romaddr.FilePath) && server.CfileDictionary[romaddr.FilePath].LinesDictionary.ContainsKey(romaddr.LineNum))
                {
                    var romAddrList = server.CfileDictionary[romaddr.FilePath].LinesDictionary[romaddr.LineNum].RomAddrList;
                    // Allows at most Count + 1 steps; e.g. a line with 3 ROM addresses allows up
                    // to 4 steps before giving up.
                    for (var i = 0; i < romAddrList.Count + 1; i++)
                    {
                        CmdStep.SendForAck();
                        CurrentPC = GetPC();
                        var stateArgs = new ProcessorStateEventArgs();
                        stateArgs.Command = CmdStep;
                        stateArgs.State = new ProcessorState();
                        // A fresh ProcessorState is handed to subscribers, and any of them can set
                        // Stop to end the loop at once.
                        OnProcessorState?.Invoke(this, stateArgs);
                        if (stateArgs.State.Stop)
                        {
                            break;
                        }
                        if (server.RomAddrDictionary.ContainsKey(CurrentPC))
                        {
                            // The same line number in another file is another line.
                            if (server.RomAddrDictionary[CurrentPC].LineNum == romaddr.LineNum && server.RomAddrDictionary[CurrentPC].FilePath == romaddr.FilePath)
                            {
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            // The PC is between mapped addresses; stepping goes on until the loop
                            // limit, and UpdateValue may step further.
                            DebugServiceGlobal.WarningOutput(string.Format("File {0},Line:{1} NOT IN TABLE", romaddr.FilePath, romaddr.LineNum));
                        }
                    }
                }
                else
                {
                    DebugServiceGlobal.WarningOutput(string.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE,File {1},Line:{2}", CurrentPC, romaddr.FilePath, romaddr.LineNum));
                }
            }
            else
            {
                DebugServiceGlobal.WarningOutput(string.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE", CurrentPC));
            }

            UpdateValue(true);
        }
        /// <summary>
        /// Works like OnStepIn, but a call instruction is run over at full speed with
        /// run-to-address PC + 1, so the callee does not stop the stepping. At most Count passes
        /// are made, and a run-over counts as one pass.
        /// </summary>
        public virtual void OnStepOver()
        {
            DebugServiceGlobal.DebugOutput(string.Format("StepOver:PC AT:[{0:X4}]", CurrentPC));
            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            if (server.RomAddrDictionary.ContainsKey(CurrentPC))
            {
                var romaddr = server.RomAddrDictionary[CurrentPC];
                if (server.CfileDictionary.ContainsKey(romaddr.FilePath) && server.CfileDictionary[romaddr.FilePath].LinesDictionary.ContainsKey(romaddr.LineNum))
                {
                    var romAddrList = server.CfileDictionary[romaddr.FilePath].LinesDictionary[romaddr.LineNum].RomAddrList;
                    for (var i = 0; i < romAddrList.Count; i++)
                    {
                        // The opcode tested is the one at the PC, which need not be the line's
                        // first address, e.g. after a halt mid-line.
                        uint regValue = server.MachCodes[CurrentPC];
                        var isCallInst = false;
                        InstItem callinst = null;
                        for (var k = 0; k < CallInsts.Count; k++)
                        {
                            //如果运算后的结果与指令相同则为调用指令
                            if ((regValue & CallInsts[k].MaskValue) == CallInsts[k].Value)
                            {
                                callinst = CallInsts[k];
                                isCallInst = true;
                                DebugServiceGlobal.DebugOutput(string.Format("Find call inst,CurInst[{0:X4}] CallInstValue:[{1:X4}] CallInstMaskValue:[{2:X4}]", regValue, callinst.Value, callinst.MaskValue));
                                break;
                            }
                        }
                        if (isCallInst)
                        {
                            // E.g. a call at 0x0123 runs to 0x0124; with MaxRomSize 0x01FF, a call
                            // at 0x01FF gives 0x0200, which is wrapped to 0.
                            var runToAddr = CurrentPC + 1;
                            if (runToAddr > MaxRomSize)
                            {
                                runToAddr = 0;
                            }
                            DebugServiceGlobal.DebugOutput(string.Format("At Call Inst,Will run to addr:[{0:X4}]", runToAddr));
                            // Run-to address as two little-endian bytes, e.g. 0x0124 gives
                            // Dat[0]=0x24 and Dat[1]=0x01; bits above 16 are dropped.
                            CmdRunToAddr.Dat[0] = (byte)(runToAddr & 0X00FF);
                            CmdRunToAddr.Dat[1] = (byte)((runToAddr >> 8) & 0X00FF);

                            CmdRunToAddr.SendForAck();
                            WaitStop();
                        }
                        else
                        {
                            CmdStep.SendForAck();
                            CurrentPC = GetPC();
                            var stateArgs = new ProcessorStateEventArgs();
                            stateArgs.Command = CmdStep;
                            stateArgs.State = new ProcessorState();
                            OnProcessorState?.Invoke(this, stateArgs);
                            if (stateArgs.State.Stop)
                            {
                                break;
                            }
                        }
                        // The same line check applies after a run-over, since WaitStop has already
                        // refreshed CurrentPC.
                        if (server.RomAddrDictionary.ContainsKey(CurrentPC))
                        {
                            if (server.RomAddrDictionary[CurrentPC].LineNum == romaddr.LineNum && server.RomAddrDictionary[CurrentPC].FilePath == romaddr.FilePath)
                            {
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            DebugServiceGlobal.WarningOutput(string.Format("File {0},Line:{1} NOT IN TABLE", romaddr.FilePath, romaddr.LineNum));
                        }
                    }
                }
                else
                {
                    DebugServiceGlobal.WarningOutput(string.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE,File {1},Line:{2}", CurrentPC, romaddr.FilePath, romaddr.LineNum));
                }
            }
            else
            {
                DebugServiceGlobal.WarningOutput(string.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE", CurrentPC));
            }

            UpdateValue(true);
        }
        /// <summary>
        /// Finds the function holding the PC and treats the last entry of its RomAddrList as the
        /// exit. It runs there, then single-steps once to execute that instruction. A function with
        /// no addresses sends nothing, and UpdateValue still runs.
        /// </summary>
        public virtual void OnStepOut()
        {
            DebugServiceGlobal.DebugOutput(string.Format("StepOut:PC AT:[{0:X4}]", CurrentPC));
            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");
            if (server.RomAddrDictionary.ContainsKey(CurrentPC))
            {
                var romaddr = server.RomAddrDictionary[CurrentPC];
                if (server.FunctionsDictionary.ContainsKey(romaddr.FunctionName))
                {
                    DebugServiceGlobal.DebugOutput(string.Format("StepOut:In Function:{0}", romaddr.FunctionName));
                    var curFunc = server.FunctionsDictionary[romaddr.FunctionName];
                    DebugServiceGlobal.DebugOutput(curFunc.ToString());

                    if (curFunc.RomAddrList.Count > 0)
                    {
                        var exitAddr = curFunc.RomAddrList[curFunc.RomAddrList.Count - 1];
                        DebugServiceGlobal.DebugOutput(string.Format("StepOut:Exit Addr:[{0:X4}]", exitAddr));
                        CmdRunToAddr.Dat[0] = (byte)(exitAddr & 0X000000FF);
                        CmdRunToAddr.Dat[1] = (byte)((exitAddr >> 8) & 0X000000FF);
                        CmdRunToAddr.SendForAck();
                        WaitStop();
                        // No OnProcessorState event is raised for this step, unlike the stepping
                        // loops.
                        CmdStep.SendForAck();
                        CurrentPC = GetPC();
                    }
                }
                else
                {
                    DebugServiceGlobal.WarningOutput(string.Format("FUNC:[{0}] NOT FOUND IN TABLE", romaddr.FunctionName));
                }
            }
            else
            {
                DebugServiceGlobal.WarningOutput(string.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE", CurrentPC));
            }
            UpdateValue(true);
        }
        /// <summary>
        /// 运行到一个能获取到C文件对应行的区域
        /// 此方法能保证OnRunToLine工作有效
        /// </summary>
        protected internal virtual void RunToNextKnowPosition()
        {
            // Each pass steps once and rereads the PC. After the eleventh step it shows a message
            // box and returns, leaving the PC where that step put it.
            DebugServiceGlobal.WarningOutput(string.Format("Run To Next Know Position,Current PC AT:{0:X4}", CurrentPC));

            var errCnt = 0;
            while (!server.RomAddrDictionary.ContainsKey(CurrentPC))
            {
                CmdStep.SendForAck();
                CurrentPC = GetPC();
                var stateArgs = new ProcessorStateEventArgs();
                stateArgs.Command = CmdStep;
                stateArgs.State = new ProcessorState();
                OnProcessorState?.Invoke(this, stateArgs);
                if (stateArgs.State.Stop)
                {
                    break;
                }
                errCnt++;
                if (errCnt > 10)
                {
                    MessageBox.Show("仿真器运行异常，请检查程序或仿真器设备", "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
            }
        }
        /// <summary>
        /// Runs to the first ROM address of the target line. Nothing is sent if the line has no
        /// addresses or the PC is already on one of them. It throws if the file or line is missing
        /// from the tables. UpdateValue runs whenever the line is found, so RAM reads restart.
        /// </summary>
        public virtual void OnRunToLine(string filePath, int lineNum)
        {
            DebugServiceGlobal.DebugOutput(string.Format("RunToLine:PC AT:[{0:X4}] Destination Line:File[{1}] Line:[{2}]", CurrentPC, filePath, lineNum));

            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            if (server.CfileDictionary.ContainsKey(filePath) && server.CfileDictionary[filePath].LinesDictionary.ContainsKey(lineNum))
            {
                var cline = server.CfileDictionary[filePath].LinesDictionary[lineNum];
                // Checking Contains keeps a PC already inside the target line where it is, instead
                // of running it back to the line's first address.
                if (cline.RomAddrList.Count > 0 && !cline.RomAddrList.Contains(CurrentPC))
                {
                    var addr = cline.RomAddrList[0];
                    DebugServiceGlobal.DebugOutput(string.Format("Target Addr:{0:X4}", addr));
                    CmdRunToAddr.Dat[0] = (byte)(addr & 0X000000FF);
                    CmdRunToAddr.Dat[1] = (byte)((addr >> 8) & 0X000000FF);

                    CmdRunToAddr.SendForAck();
                    WaitStop();
                }
                UpdateValue(true);
            }
            else
            {
                DebugServiceGlobal.WarningOutput(string.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE,File {1},Line:{2}", CurrentPC, filePath, lineNum));
                throw new Exception(string.Format("Can not run to File:{0} Line:{1}", filePath, lineNum));
            }
        }
        /// <summary>
        /// Only pauses the reader and sends CmdSetBreakpoint. The command payload is not set here,
        /// and UpdateValue is not called, so RAM reading stays paused.
        /// </summary>
        public virtual void OnSetBreakpoint()
        {
            DebugServiceGlobal.DebugOutput("SetBreakpoint:");

            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            CmdSetBreakpoint.SendForAck();
        }
        /// <summary>
        /// JumpTo Main Entry
        /// </summary>
        protected internal virtual void RunToMainEntry()
        {
            // Throws when main is missing. If main is present but has no lines, it returns without
            // moving the target.
            if (server.FunctionsDictionary.ContainsKey("main"))
            {
                var mainfunc = server.FunctionsDictionary["main"];
                if (mainfunc.LineNumList.Count > 0)
                {
                    DebugServiceGlobal.DebugOutput(string.Format("MainEntry:Target:File:{0} Line:{1}", mainfunc.FilePath, mainfunc.LineNumList[0]));
                    OnRunToLine(mainfunc.FilePath, mainfunc.LineNumList[0]);
                    return;
                }
            }
            else
            {
                throw new Exception("Main Entry not found");
            }
        }
        /// <summary>
        /// Blocks on a modal dialog that polls the target every 100 ms. The current
        /// OnProcessorState subscribers are attached to the dialog, so they decide when it closes.
        /// With no subscribers, only the stop button or an error closes it. The PC is read
        /// afterwards.
        /// </summary>
        protected internal virtual void WaitStop()
        {
            FormQueryMachineState queryMachineState = new FormQueryMachineState();
            queryMachineState.CmdAckNG = CmdAckNG;
            queryMachineState.CmdAckOK = CmdAckOK;
            queryMachineState.CmdPause = CmdPause;
            queryMachineState.CmdQueryState = CmdQueryState;
            // This adds the delegate as it is now; handlers subscribed while the dialog is open
            // are not included.
            queryMachineState.OnProcessorState += OnProcessorState;
            queryMachineState.ShowDialog();
            queryMachineState.OnProcessorState -= OnProcessorState;
            queryMachineState.Dispose();
            CurrentPC = GetPC();
        }
        /// <summary>
        /// Closes the pause opened at the start of each command. It first steps to a mapped PC if
        /// needed, then raises OnUpdatePC with the file and line, and only then lets the reader
        /// resume. The resume happens even when the PC stays unmapped.
        /// </summary>
        protected internal virtual void UpdateValue(bool updatePC)
        {
            if (!server.RomAddrDictionary.ContainsKey(CurrentPC))
            {
                RunToNextKnowPosition();
            }

            if (updatePC)
            {
                if (server.RomAddrDictionary.ContainsKey(CurrentPC))
                {
                    var romaddr = server.RomAddrDictionary[CurrentPC];
                    OnUpdatePC?.Invoke(this, new DebugUpdateValueEventArgs(romaddr.FilePath, CurrentPC, romaddr.LineNum));
                }
                else
                {
                    DebugServiceGlobal.WarningOutput(string.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE", CurrentPC));
                }
            }
            // Clearing stopReadNext before setting startReadData means the reader sees no pending
            // stop when it wakes.
            ramReader.stopReadNext = false;
            ramReader.startReadData.Set();
        }
        public void UpdateValues(bool updatePC)
        {
            UpdateValue(updatePC);
        }

        /// <summary>
        /// Pauses the reader, sends both PC register addresses and reads two bytes back. E.g.
        /// ReadBuf[5]=0x34 and ReadBuf[6]=0x12 give PC 0x1234. The reader is left paused for the
        /// caller to resume.
        /// </summary>
        protected internal virtual uint GetPC()
        {
            uint pc = 0;
            DebugServiceGlobal.DebugOutput(string.Format("GetPC:OLD PC AT:[{0:X4}] PC_ADDR_H:[{1:X4}] PC_ADDR_L:[{2:X4}]", CurrentPC, PCAddrH, PCAddrL));
            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            CmdReadPC.Dat[0] = (byte)(PCAddrL & 0X000000FF);
            CmdReadPC.Dat[1] = (byte)((PCAddrL >> 8) & 0X000000FF);
            CmdReadPC.Dat[2] = (byte)((PCAddrL >> 16) & 0X000000FF);
            CmdReadPC.Dat[3] = (byte)((PCAddrL >> 24) & 0X000000FF);

            CmdReadPC.Dat[4] = (byte)(PCAddrH & 0X000000FF);
            CmdReadPC.Dat[5] = (byte)((PCAddrH >> 8) & 0X000000FF);
            CmdReadPC.Dat[6] = (byte)((PCAddrH >> 16) & 0X000000FF);
            CmdReadPC.Dat[7] = (byte)((PCAddrH >> 24) & 0X000000FF);
            CmdReadPC.SendForData();
            pc = ((uint)CmdReadPC.ReadBuf[6] << 8 | CmdReadPC.ReadBuf[5]);
            DebugServiceGlobal.DebugOutput(string.Format("NEW PC at:[{0:X4}]", pc));
            CmdAckOK.Send(false);
            // A PC above MaxRomSize is logged as an error and thrown, so callers never index
            // MachCodes with it.
            if (pc > MaxRomSize)
            {
                var err = string.Format("Error:Invalid PC:[{0:X4}],PC Value Overflow", pc);
                DebugServiceGlobal.ErrorOutput(err);
                throw new Exception(err);
            }
            return pc;
        }

        /// <summary>
        /// Returns -1 when the PC has no mapped source line.
        /// </summary>
        public virtual int GetPCLineNum(uint pcValue)
        {
            if (server.RomAddrDictionary.ContainsKey(pcValue))
            {
                return server.RomAddrDictionary[pcValue].LineNum;
            }
            return -1;
        }

        /// <summary>
        /// Returns null when the PC has no mapped source file.
        /// </summary>
        public virtual string GetPCFile(uint pcValue)
        {
            if (server.RomAddrDictionary.ContainsKey(pcValue))
            {
                return server.RomAddrDictionary[pcValue].FilePath;
            }
            return null;
        }

        /// <summary>
        /// Breakpoints in unknown files or lines, or on lines without ROM addresses, are skipped,
        /// and each mapped line gives only its first ROM address. The result can therefore be
        /// shorter than the input and not aligned with it by index.
        /// </summary>
        public virtual List<uint> GetBreakpointAddrs(List<Breakpoint> breakpoints)
        {
            var breakpointAddrs = new List<uint>();
            for (var i = 0; i < breakpoints.Count; i++)
            {
                if (server.CfileDictionary.ContainsKey(breakpoints[i].FilePath))
                {
                    var cfile = server.CfileDictionary[breakpoints[i].FilePath];
                    if (cfile.LinesDictionary.ContainsKey(breakpoints[i].LineNum) && cfile.LinesDictionary[breakpoints[i].LineNum].RomAddrList.Count > 0)
                    {
                        var cline = cfile.LinesDictionary[breakpoints[i].LineNum];
                        breakpointAddrs.Add(cline.RomAddrList[0]);
                    }
                }
            }
            return breakpointAddrs;
        }
    }
}
