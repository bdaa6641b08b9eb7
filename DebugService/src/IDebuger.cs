/*
 * Declares the contract that a debugger implementation offers to the rest of the debug service.
 * Its properties hold configuration such as project path, ROM size and reset address, the current
 * program counter, lists of call and return instruction items and machine codes. A set of
 * UsbCommand values covers reset, stepping, running, PC access, pause, acknowledgements, state
 * queries and breakpoints. Its methods start and end a session, step and run, and map a PC value
 * to a source file and line. Three events pass value updates, PC updates and processor state to
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DebugService
{
    public interface IDebuger
    {
        string ProjectPath { get; set; }
        string Name { get;}
        int MaxRomSize { get; set; }
        uint CurrentPC { get; set; }
        uint ResetAddr { get; set; }
        Form MainWindow { get; set; }
        List<InstItem> CallInsts { get; set; }
        List<InstItem> RetInsts { get; set; }
        uint[] MachCodes { get; set; }
        uint PCAddrL { get; set; }
        uint PCAddrH { get; set; }
        UsbCommand CmdReset { get; set; }
        UsbCommand CmdStep { get; set; }
        UsbCommand CmdRun { get; set; }
        UsbCommand CmdReadPC { get; set; }
        UsbCommand CmdWritePC { get; set; }
        UsbCommand CmdRunToAddr { get; set; }
        UsbCommand CmdPause { get; set; }
        UsbCommand CmdAckOK { get; set; }
        UsbCommand CmdAckNG { get; set; }
        UsbCommand CmdQueryState { get; set; }
        UsbCommand CmdSetBreakpoint { get; set; }
        UsbCommand CmdOnMachineStoped { get; set; }
        List<UsbCommand> ReadDataCommandList { get; set; }
        List<UsbCommand> WriteDataCommandList { get; set; }
        void OnStartDebug();
        void OnExitDebug();

        void OnReset();
        void OnRun();
        void OnStepIn();
        void OnStepOver();
        void OnStepOut();
        void OnRunToLine(string filePath, int line);
        /// <summary>
        /// Takes a raw PC value and returns a line number; GetPCFile with the same value names the
        /// file that line belongs to.
        /// </summary>
        int GetPCLineNum(uint pcValue);
        string GetPCFile(uint pcValue);
        void OnSetBreakpoint();
        void UpdateValues(bool updatePC);
        List<uint> GetBreakpointAddrs(List<Breakpoint> breakpoints);

        event EventHandler<EventArgs> OnUpdateValue;
        event EventHandler<DebugUpdateValueEventArgs> OnUpdatePC;
        event EventHandler<ProcessorStateEventArgs> OnProcessorState;
    }



}
