/*
 * Runs an assembly-level debug session on a target that is driven by USB commands. It keeps two
 * tables: AddrMap maps a code address to a source line, and LineMap maps a line number to the
 * (address, machine code) pairs on that line. OnStartDebug builds these tables and wires the
 * shared ramReader. The run and step commands then pause that reader, send a UsbCommand and read
 * the new PC back, in most cases after a modal dialog has polled the target until it stops. They
 * finish through UpdateValue, which raises OnUpdatePC and lets the reader resume. The base class
 * maps each index of MachCodes one-to-one to a line, and the Sn8c subclass rebuilds both tables
 * from a .lst listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;

using LogConsumer;

namespace DebugService
{
    /// <summary>
    /// DebugServe for Disassembly
    /// </summary>
    public class DebugerDisassembly : IDebuger
    {
        #region 变量定义
        #region 属性
        /// <summary>
        /// Ram 数据读取
        /// </summary>
        /// 
        public DataReader ramReader;

        /// <summary>
        /// Demo 窗口访问属性
        /// </summary>
        public Form MainWindow { get; set; }

        /// <summary>
        /// 项目路径
        /// </summary>
        public String ProjectPath { get; set; }

        /// <summary>
        /// 芯片的最大代码空间
        /// </summary>
        public int MaxRomSize { get; set; }

        /// <summary>
        /// 芯片的复位地址
        /// </summary>
        public uint ResetAddr { get; set; }

        /// <summary>
        /// List for call Inst
        /// </summary>
        public List<InstItem> CallInsts { get; set; }

        /// <summary>
        /// List for Ret Insts
        /// </summary>
        public List<InstItem> RetInsts { get; set; }
        
        
        #endregion

        #region 代理接口
        /// <summary>
        /// MachCodes
        /// </summary>
        /// 
        public UInt32[] MachCodes { get; set; }

        /// <summary>
        /// PC地址的低位
        /// </summary>
        public UInt32 PCAddrL { get; set; }

        /// <summary>
        /// PC地址的高位
        /// </summary>
        public UInt32 PCAddrH { get; set; }

        /// <summary>
        /// CmdReset 命令
        /// </summary>
        public UsbCommand CmdReset { get; set; }

        /// <summary>
        /// CmdStep 命令
        /// </summary>
        public UsbCommand CmdStep { get; set; }

        /// <summary>
        /// CmdRun 命令
        /// </summary>
        public UsbCommand CmdRun { get; set; }

        /// <summary>
        /// Cmd ReadPC 命令
        /// </summary>
        public UsbCommand CmdReadPC { get; set; }

        /// <summary>
        /// Cmd WritePC 命令
        /// </summary>
        public UsbCommand CmdWritePC { get; set; }

        /// <summary>
        /// Cmd RunToAddress命令
        /// </summary>
        public UsbCommand CmdRunToAddr { get; set; }

        /// <summary>
        /// Cmd Pause cmd
        /// </summary>
        public UsbCommand CmdPause { get; set; }

        /// <summary>
        /// Cmd AckOK
        /// </summary>
        public UsbCommand CmdAckOK { get; set; }

        /// <summary>
        /// Cmd AckNg;
        /// </summary>
        public UsbCommand CmdAckNG { get; set; }

        /// <summary>
        /// Cmd QueryState
        /// </summary>
        public UsbCommand CmdQueryState { get; set; }

        /// <summary>
        /// Cmd SetBreakPoint
        /// </summary>
        public UsbCommand CmdSetBreakpoint { get; set; }

        /// <summary>
        /// Cmd OnMachineStoped
        /// </summary>
        public UsbCommand CmdOnMachineStoped { get; set; }

        /// <summary>
        /// Local Variables 中需要调试的变量 读取命令
        /// </summary>
        /// 
        public List<UsbCommand> ReadDataCommandList { get; set; }

        /// <summary>
        /// Local Variables 中需要调试的变量的写入入命令
        /// </summary>
        /// 
        public List<UsbCommand> WriteDataCommandList { get; set; }
        
        /// <summary>
        /// 更新DataService的资源值
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// </summary>
        public event EventHandler<EventArgs> OnUpdateValue;

        /// <summary>
        /// 更新PC
        /// </summary>
        public event EventHandler<DebugUpdateValueEventArgs> OnUpdatePC;

        /// <summary>
        /// 更新程序的状态
        /// </summary>
        public event EventHandler<ProcessorStateEventArgs> OnProcessorState;
        #endregion
        /// <summary>
        /// 汇编代码信息
        /// </summary>
        internal Dictionary<UInt32, AsmAddrItem> AddrMap {get;set;}

        /// <summary>
        /// 汇编文件信息
        /// </summary>
        internal Dictionary<UInt32, AsmLineItem> LineMap { get; set; }

        #endregion


        /// <summary>
        /// 返回调试器名字
        /// </summary>
        /// 
        public string Name {get{return "DebugerDisassembly";}} 

        /// <summary>
        /// CurrentPC
        /// </summary>
        /// 
        public UInt32 CurrentPC { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// 
        public DebugerDisassembly()
        {
            // Both tables start empty; OnStartDebug fills them, and every later lookup of a PC or
            // line number reads them.
            AddrMap = new Dictionary<uint, AsmAddrItem>();
            LineMap = new Dictionary<uint, AsmLineItem>();
        }

        /// <summary>
        /// 开启调试
        /// </summary>
        /// 
        /// 
        public virtual void OnStartDebug()
        {
            DebugServiceGlobal.DebugOutput("DebugerDisassembly:OnStartDebug:");
         
            //添加Addr到line表里
            for (int i = 0; i < MachCodes.Length; i++)
            {
                //地址表
                AsmAddrItem addrItem = new AsmAddrItem();
                // Address i becomes line i+1, so MachCodes {A, B, C} gives 0→1, 1→2 and 2→3, with
                // each line holding one (address, code) pair. FilePath stays null because no
                // source file exists in this mode. The maps are not cleared here, so a second call
                // on the same instance makes Dictionary.Add throw ArgumentException.
                addrItem.Addr = (uint)i;
                addrItem.LineNum = i + 1;
                addrItem.MachCode = MachCodes[i];
                addrItem.FilePath = null;
                AddrMap.Add((uint)i, addrItem);

                //Line表
                AsmLineItem lines = new AsmLineItem();
                lines.FilePath = null;
                lines.LineNum = i + 1;
                lines.CodeList.Add(new Tuple<UInt32, UInt32>((uint)i, MachCodes[i]));
                LineMap.Add((uint)(i + 1), lines);
            }
           
            // The tables are built before this check, so a missing reader is only reported after
            // that work has been done.
            if (ramReader == null)
            {
                throw new Exception("DebugerDisassembly ramReader is null");
            }
            InitRamReader("DisassemblyDebuger");

            // OnStepOver reads CallInsts at the current PC, so the session refuses to start
            // without the list.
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
        /// Wires the reader handed in by the caller, as DebugerAsm wires the one it creates.
        /// </summary>
        protected internal void InitRamReader(string name)
        {
            // The reader takes this debugger's ack commands and read-command list as they are set
            // now, so assign these properties before OnStartDebug. The subscription must be undone
            // in OnExitDebug.
            ramReader.OnUpdateValue += RamReader_OnUpdateValue;
            ramReader.CmdAckNG = CmdAckNG;
            ramReader.CmdAckOK = CmdAckOK;
            ramReader.ReadDataCommandList = ReadDataCommandList;
            ramReader.Name = name;
        }

        protected internal virtual void RamReader_OnUpdateValue(object sender, EventArgs e)
        {
            // The reader's update is re-raised with this debugger as sender, so listeners
            // subscribe here and never to the reader itself.
            OnUpdateValue?.Invoke(this, e);
        }

        public virtual void OnExitDebug()
        {
            // Exiting is allowed before a reader has been set.
            if (ramReader != null)
            {
                ramReader.RamReaderExit();
                // Unsubscribing here pairs with the subscription made in InitRamReader; without it
                // a later session would receive the same event twice.
                ramReader.OnUpdateValue -= RamReader_OnUpdateValue;
            }
        }

        public virtual void OnReset()
        {
            DebugServiceGlobal.DebugOutput(String.Format("Reset:PC AT:[{0:X4}]",CurrentPC));

            // Asks the background reader to stop after its current read, then waits up to 200 ms
            // for its stop signal. The outcome of the wait is not checked, so the command goes
            // ahead either way. UpdateValue releases the reader again.
            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            // SendForAck sends the command and takes the ack. WaitStop then blocks in a modal
            // dialog until the target halts and reads the PC, and UpdateValue reports that PC and
            // resumes the reader.
            CmdReset.SendForAck();
            WaitStop();
            UpdateValue(true);
       }

        public virtual void OnRun()
        {
            DebugServiceGlobal.DebugOutput(String.Format("Run:PC AT:[{0:X4}]", CurrentPC));

            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            CmdRun.SendForAck();
            WaitStop();
            UpdateValue(true);

        }

        public virtual void  OnStepIn()
        {
            DebugServiceGlobal.DebugOutput(String.Format("StepIn:PC AT:[{0:X4}]", CurrentPC));

            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            AsmAddrItem item = null;

            // A PC missing from AddrMap sends nothing to the target, but UpdateValue still runs
            // and re-reports the same PC.
            if(AddrMap.ContainsKey(CurrentPC))
            {
                item = AddrMap[CurrentPC];
            }

            if(item != null)
            {
                DebugServiceGlobal.DebugOutput(String.Format("StepIn:CurrentPc[{0:x4}] at line[{1:d}]", CurrentPC,item.LineNum));
                AsmLineItem lineItem = null;
                
                if(LineMap.ContainsKey((UInt32)item.LineNum))
                {
                    lineItem = LineMap[(UInt32)item.LineNum];
                }
                if(lineItem == null)
                {
                    DebugServiceGlobal.DebugOutput("OnStepIn:lineItem is null");
                    return;
                }
                // The line's addresses are in the order they were added, so the last entry is the
                // final machine word of the line. Running there treats the whole source line as
                // one step.
                int count = lineItem.CodeList.Count;
                if (count > 1)//多行情况下需要运行到当前行的最后一行机器码
                 {

                    // Example: a line whose words sit at 0x0010, 0x0011 and 0x0012 gives a target
                    // of 0x0012, so Dat[0]=0x12 and Dat[1]=0x00. Only the low 16 bits of the
                    // address are sent.
                    UInt32 targetAddr = lineItem.CodeList[count-1].Item1;
                    CmdRunToAddr.Dat[0] = (Byte)(targetAddr & 0xff);
                    CmdRunToAddr.Dat[1] = (Byte)((targetAddr >> 8) & 0xff);
                    CmdRunToAddr.SendForAck();
                    WaitStop();
                }
                else
                {
                    // A single step returns at once, so the PC is read directly without the
                    // WaitStop polling dialog.
                    CmdStep.SendForAck();
                    CurrentPC = GetPC();

                }
            }
             UpdateValue(true);

        }

        public virtual void  OnStepOver()
        {
            DebugServiceGlobal.DebugOutput(String.Format("StepOver:PC AT:[{0:X4}]", CurrentPC));

            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            // MachCodes is indexed by the PC itself, so a PC outside the array throws
            // IndexOutOfRangeException here.
            UInt32 code = MachCodes[CurrentPC];

            //if it is a cal inst
            bool isCallInst = false;
            InstItem callItem = null;
            for (int i=0;i<CallInsts.Count;i++)
            {
                // An entry matches when the bits selected by its mask equal its value. For
                // example, code 0x2345 with mask 0xF000 and value 0x2000 matches because 0x2345 &
                // 0xF000 = 0x2000. The first match wins.
                if((code&CallInsts[i].MaskValue) == CallInsts[i].Value)
                {
                    callItem = CallInsts[i];
                    isCallInst = true;
                    DebugServiceGlobal.DebugOutput(String.Format("Find call inst,CurInst[{0:X4}] CallInstValue:[{1:X4}] CallInstMaskValue:[{2:X4}]", code,callItem.Value,callItem.MaskValue));
                    break;
                }
            }

            //its a call ,then curPc+1
            if (isCallInst)
            {
                // To step over a call, the target runs until the word after the call. The
                // comparison is done in long, so with MaxRomSize 0x0FFF a call at 0x0FFF gives
                // 0x1000, which is greater and wraps to 0. A call at 0x0FFE targets 0x0FFF.
                UInt32 targetPC = CurrentPC + 1;
                if(targetPC > MaxRomSize)
                {
                    targetPC = 0;
                }
                DebugServiceGlobal.DebugOutput(String.Format("At Call Inst,Will run to addr:[{0:X4}]", targetPC));
                CmdRunToAddr.Dat[0] = (Byte)(targetPC & 0xff);
                CmdRunToAddr.Dat[1] = (Byte)((targetPC >> 8) & 0xff);
                CmdRunToAddr.SendForAck();
                WaitStop();
            }
            else//the same as step in,get the target addr in the same line
            {

                AsmAddrItem item = null;
               
                if (AddrMap.ContainsKey(CurrentPC))
                {
                    item = AddrMap[CurrentPC];
                }

                if (item != null)
                {
                    DebugServiceGlobal.DebugOutput(String.Format("StepOver:CurrentPc[{0:x4}] at line[{1:d}]", CurrentPC, item.LineNum));
                    AsmLineItem lineItem = null;
                    if (LineMap.ContainsKey((UInt32)item.LineNum))
                    {
                        lineItem = LineMap[(UInt32)item.LineNum];
                    }
                    if (lineItem == null)
                    {
                        DebugServiceGlobal.DebugOutput("OnStepOver:lineItem is null");
                        return;
                    }
                    int count = lineItem.CodeList.Count;
                    if (count > 1)//多行情况下需要运行到当前行的最后一行机器码
                    {

                        UInt32 targetAddr = lineItem.CodeList[count - 1].Item1;
                        CmdRunToAddr.Dat[0] = (Byte)(targetAddr & 0xff);
                        CmdRunToAddr.Dat[1] = (Byte)((targetAddr >> 8) & 0xff);
                        CmdRunToAddr.SendForAck();
                        WaitStop();
                    }
                    else
                    {
                        CmdStep.SendForAck();
                        CurrentPC = GetPC();
                    }
                }

            }


            UpdateValue(true);
        }

        public virtual void OnStepOut()
        {
            DebugServiceGlobal.DebugOutput(String.Format("StepOut:PC AT:[{0:X4}]", CurrentPC));

            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            // Step-out is delegated to a modal dialog that gets this debugger and the reader. The
            // dialog decides when the function has returned, and control comes back here only
            // after it closes.
            FormDebugerAsmStepOut fsmStepOut = new FormDebugerAsmStepOut();
            fsmStepOut.Debuger = this;
            fsmStepOut.ramReader = ramReader;
            // The handlers attached to this debugger's event at this moment are copied onto the
            // dialog's event, and the same set is removed afterwards. If nothing is attached, both
            // statements do nothing.
            fsmStepOut.OnProcessorState += OnProcessorState;
            fsmStepOut.ShowDialog();
            fsmStepOut.OnProcessorState -= OnProcessorState;
            UpdateValue(true);
        }

        public virtual void OnRunToLine(string filePath,int line)
        {
            DebugServiceGlobal.DebugOutput(String.Format("RunToLine:PC AT:[{0:X4}] Destination Line:File[{1}] Line:{2}", CurrentPC, filePath,line));
           
            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");


            // The file path is only logged; the lookup is by line number alone, because LineMap
            // has one entry per number.
            if (LineMap.ContainsKey((uint)line))
            {
                AsmLineItem lineItem = LineMap[(uint)line];
                if (lineItem != null)
                {
                    // Running to a line stops at its first machine word, which is where execution
                    // enters that line. Stepping uses the last word instead.
                    UInt32 targetAddr = lineItem.CodeList[0].Item1;
                    DebugServiceGlobal.DebugOutput(String.Format("\nTarget Line:{0}", targetAddr));
                    CmdRunToAddr.Dat[0] = (Byte)(targetAddr & 0xff);
                    CmdRunToAddr.Dat[1] = (Byte)((targetAddr >> 8) & 0xff);
                    CmdRunToAddr.SendForAck();
                    WaitStop();
                    UpdateValue(true);
                }
            }
            else
            {
  
                DebugServiceGlobal.WarningOutput(String.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE,File {1},Line:{2}", CurrentPC, filePath, line));
                // The warning is written to the log before the exception, so the failed line also
                // appears there. The reader was paused above and stays paused when this throws.
                throw new Exception(String.Format("无法运行到文件:{0} 行:{1}", filePath, line));
            }

        }

        protected internal virtual void WaitStop()
        {
            // The dialog holds the pause and query-state commands and closes once the target
            // reports it has stopped. Processor-state changes seen while it polls are passed on
            // through this debugger's current OnProcessorState handlers.
            FormQueryMachineState fstop = new FormQueryMachineState();
            fstop.CmdAckNG = CmdAckNG;
            fstop.CmdAckOK = CmdAckOK;
            fstop.CmdPause = CmdPause;
            fstop.CmdQueryState = CmdQueryState;
            fstop.OnProcessorState += OnProcessorState;
            fstop.ShowDialog();
            fstop.OnProcessorState -= OnProcessorState;
            fstop.Dispose();
            // The PC is read only after the dialog has closed, so it reflects the stopped target.
            CurrentPC = GetPC();

        }

        /// <summary>
        /// A PC missing from AddrMap skips the OnUpdatePC event and logs a warning, but the reader
        /// is resumed in every case, so this call ends every paused phase.
        /// </summary>
        protected internal virtual void UpdateValue(bool updatePC)
        {
            AsmAddrItem addrItem = null;
            if(AddrMap.ContainsKey(CurrentPC))
            {
                addrItem = AddrMap[CurrentPC];
            }
            
            if (updatePC)
            {
                if (addrItem != null)
                {

                    OnUpdatePC?.Invoke(this, new DebugUpdateValueEventArgs(addrItem.FilePath, CurrentPC, addrItem.LineNum));
                }
                else
                {
                    DebugServiceGlobal.WarningOutput(String.Format("PC VALUE:[{0:X4}] NOT FOUND IN TABLE", CurrentPC));
                }
            }

            //switch to next read data mode
            ramReader.stopReadNext = false;
            ramReader.startReadData.Set();
        }

        public void UpdateValues(bool updatePC)
        {
            // This public entry point is non-virtual, but it calls the virtual UpdateValue, so a
            // subclass override still applies.
            UpdateValue(updatePC);
        }

        /// <summary>
        /// Get Current PC
        /// </summary>
        /// <returns></returns>
        protected internal virtual UInt32 GetPC()
        {
            UInt32 currentPc = 0;


            DebugServiceGlobal.DebugOutput(String.Format("GetCurrentPC:OLD PC AT:[{0:X4}]", CurrentPC));

            // The reader is paused so this exchange does not mix with its traffic. It is not
            // resumed here; callers follow up with UpdateValue.
            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            // The 32-bit PCAddrL and PCAddrH fill Dat[0..7] low byte first. For example, PCAddrL =
            // 0x00000102 gives Dat[0]=0x02, Dat[1]=0x01 and Dat[2]=Dat[3]=0.
            CmdReadPC.Dat[0] = (Byte)(PCAddrL & 0xff);
            CmdReadPC.Dat[1] = (Byte)((PCAddrL >> 8) & 0xff);
            CmdReadPC.Dat[2] = (Byte)((PCAddrL >> 16) & 0xff);
            CmdReadPC.Dat[3] = (Byte)((PCAddrL >> 24) & 0xff);
            CmdReadPC.Dat[4] = (Byte)((PCAddrH) & 0xff);
            CmdReadPC.Dat[5] = (Byte)((PCAddrH >> 8) & 0xff);
            CmdReadPC.Dat[6] = (Byte)((PCAddrH >> 16) & 0xff);
            CmdReadPC.Dat[7] = (Byte)((PCAddrH >> 24) & 0xff);
            CmdReadPC.SendForData();


            // Only bytes 5 and 6 of the reply form the PC, byte 6 being the high one. For example,
            // ReadBuf[5]=0x34 and ReadBuf[6]=0x12 give 0x1234.
            currentPc = (UInt32)((CmdReadPC.ReadBuf[6] << 8) | (CmdReadPC.ReadBuf[5]));
            DebugServiceGlobal.DebugOutput(String.Format("NEW PC at:[{0:X4}]", currentPc));

            // The data exchange ends with an explicit OK ack to the target.
            CmdAckOK.Send(false);
            return currentPc;
        }

        /// <summary>
        /// 设置断点
        /// </summary>
        public virtual void OnSetBreakpoint()
        {
            DebugServiceGlobal.DebugOutput("SetBreakpoint:");

            // The reader is paused for the send but not resumed here. CmdSetBreakpoint is sent
            // with whatever payload it already holds.
            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");

            //把breakpoints记录下来，发送给stm32
            CmdSetBreakpoint.SendForAck();
        }

        /// <summary>
        /// 获取PC值对应的行号
        /// </summary>
        /// <param name="pcValue"></param>
        /// <returns></returns>
        public virtual int GetPCLineNum(UInt32 pcValue)
        {
            return (int)pcValue + 1;
        }

        /// <summary>
        /// 获取PC值对应的文件
        /// </summary>
        /// <param name="pcValue"></param>
        /// <returns></returns>
        public virtual string GetPCFile(UInt32 pcValue)
        {
            // Base tables carry no file path, so no file is reported.
            return null;
        }

        /// <summary>
        /// 获取断点对应的Addr,构造一个字典来储存
        /// </summary>
        /// <param name="breakpoints"></param>
        /// <returns></returns>
        public virtual List<UInt32> GetBreakpointAddrs(List<Breakpoint> breakpoints)
        {
            // Each breakpoint becomes the first address of its line, in breakpoint order. Lines
            // missing from LineMap are skipped and repeated lines give repeated addresses, so the
            // result can be shorter than the input.
            List<UInt32> addrList = new List<UInt32>();
            for (int i = 0; i < breakpoints.Count;i++)
            {
                if (LineMap.ContainsKey((uint)breakpoints[i].LineNum))
                {
                    AsmLineItem lineItem = LineMap[(uint)breakpoints[i].LineNum];
                    if (lineItem != null)
                    {
                        addrList.Add(lineItem.CodeList[0].Item1);
                    }
                }
            }
            return addrList;
        }


        public virtual void PrintDebugerInfo()
        {
            // Dumps both tables to the debug log in dictionary enumeration order, one line per
            // address and then the addresses and codes of each line.
            DebugServiceGlobal.DebugOutput(String.Format("DebugerDisassemblySn8c AddrMap:Count:{0}",AddrMap.Count));
            for (int i = 0; i < AddrMap.Count; i++)
            {
                var Element = AddrMap.ElementAt(i);
                DebugServiceGlobal.DebugOutput(String.Format("LineNum:{0:D4} ADDR:{1:X4} ",Element.Value.LineNum,Element.Value.Addr));
            }
            DebugServiceGlobal.DebugOutput(String.Format("DebugerDisassemblySn8c LineMap:Count:{0}",LineMap.Count));
            for(int i = 0; i < LineMap.Count; i++)
            {
                var Element = LineMap.ElementAt(i);
                DebugServiceGlobal.DebugOutput(String.Format("LineNum:{0:D4} ADDRS:",Element.Value.LineNum));
                for(int j =0; j < Element.Value.CodeList.Count;j++)
                {
                    DebugServiceGlobal.DebugOutput(String.Format("Addrs:{0:X4} CODE:{1:X4}", Element.Value.CodeList[j].Item1, Element.Value.CodeList[j].Item2));
                }
            }
        }
    }

    /// <summary>
    /// DebugServe for Disassembly
    /// </summary>
    public class DebugerDisassemblySn8c : DebugerDisassembly, IDebuger
    {
        /// <summary>
        /// 返回调试器名字
        /// </summary>
        /// 
        /// 

        new public string Name {get{return "DebugerDisassemblySn8c";}}

        /// <summary>
        /// 构造函数
        /// </summary>
        /// 
        public DebugerDisassemblySn8c()
        {

        }

        /// <summary>
        /// 开启调试
        /// </summary>
        /// 
        /// 
        ///SN8C的仿真过程
        public override void OnStartDebug()
        {
            DebugServiceGlobal.DebugOutput("DebugerDisassemblySn8c:OnStartDebug:");
        

            // The listing sits beside the project file with its extension swapped, so "demo.prj"
            // is read as "demo.lst". GenerateDebugLineList fills ListFileLineList with one row per
            // listed machine word.
            DebugAsmServerSn8c dServer = new DebugAsmServerSn8c();
            dServer.GenerateDebugLineList(Path.ChangeExtension(ProjectPath, ".lst"));

          
            // Clearing first lets this run again on the same instance, unlike the base version.
            AddrMap.Clear();
            LineMap.Clear();
            //添加Addr到line表里
            for (int i = 0; i < dServer.ListFileLineList.Count; i++)
            {
                AsmListFileLineItem item = dServer.ListFileLineList[i];
                // If the listing names an address twice, the later row overwrites the earlier one,
                // so AddrMap keeps the last line, file and code for that address.
                if ( !AddrMap.ContainsKey(item.Addr) )
                {
                    //地址表
                    AsmAddrItem addrItem = new AsmAddrItem();
                    addrItem.Addr = item.Addr;
                    addrItem.FilePath = item.FilePath;
                    addrItem.LineNum = item.LineNum;
                    addrItem.MachCode = item.MachCode;
                    AddrMap.Add(item.Addr, addrItem);
                }
                else
                {
                    AsmAddrItem addrItem = AddrMap[item.Addr];
                    addrItem.Addr = item.Addr;
                    addrItem.FilePath = item.FilePath;
                    addrItem.LineNum = item.LineNum;
                    addrItem.MachCode = item.MachCode;
                }
            }

            // Rows are grouped by line number only, and FilePath is set to null. Rows from
            // different files that share a line number therefore land in one LineMap entry.
            for (int i = 0; i < dServer.ListFileLineList.Count; i ++)
            {
                AsmListFileLineItem item = dServer.ListFileLineList[i];
                // A line read again adds its address to the line's list, so a line of several
                // machine words keeps all of them, in file order.
                if (!LineMap.ContainsKey( (UInt32) item.LineNum))
                {
                    //Line表
                    AsmLineItem lines = new AsmLineItem();
                    lines.FilePath = null;
                    lines.LineNum = item.LineNum;
                    // The machine code is taken from MachCodes at the row's address, so MachCodes
                    // must cover every address the list file names.
                    lines.CodeList.Add(new Tuple<UInt32, UInt32>(item.Addr, MachCodes[item.Addr]));
                    LineMap.Add((uint)item.LineNum, lines);
                }
                else
                {
                    AsmLineItem lines = LineMap[(uint)item.LineNum];
                    lines.FilePath = null;
                    lines.LineNum = item.LineNum;
                    lines.CodeList.Add(new Tuple<UInt32, UInt32>(item.Addr, MachCodes[item.Addr]));

                }

               
            }
            // As in the base class, the reader is checked only after the tables have been built.
            if (ramReader == null)
            {
                throw new Exception("DebugerDisassemblySn8c ramReader is null");
            }
            InitRamReader("DisassemblySn8cDebuger");

        }

        /// <summary>
        /// 获取PC值对应的行号
        /// </summary>
        /// <param name="pcValue"></param>
        /// <returns></returns>
        public override int GetPCLineNum(UInt32 pcValue)
        {
            DebugServiceGlobal.DebugOutput(String.Format("DebugerDisassemblySn8c:GetPCLineNum:PCVALUE:[{0:X4}]",pcValue));
            if( AddrMap.ContainsKey(pcValue))
            {
                // Unlike the base class, the line comes from the listing table. An address with no
                // row gives -1 rather than an invented line.
                return AddrMap[pcValue].LineNum;
            }
            else
            {
                return -1;
            }
 
        }

    }
}
