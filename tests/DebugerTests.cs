/*
 * Tests the DebugService debuggers through the example's Ide helpers, with the USB device opened
 * with Ide's ids and real WinForms dialogs. Each test instance creates a fresh temporary directory
 * and opens the device in its constructor. Dispose exits every debugger recorded in started,
 * closes the device and deletes the directory, so the project, listing and debug files the tests
 * write there are removed. CloseErrorBoxes runs a WinForms timer that closes error boxes and a
 * stuck step-out dialog, so tests that provoke device errors do not block. The theory walks each
 * debugger kind through a whole session. The facts check how listing and debug files map addresses
 * to lines, and how device errors end step-out and download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DebugService;
using DebugServiceExample;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The debuggers as the example joins them: device stand-in, sample data, real dialogs.
    /// </summary>
    public class DebugerTests : IDisposable
    {
        /// <summary>
        /// One ROM image read once per test instance and shared by that test's debuggers and
        /// downloads.
        /// </summary>
        readonly uint[] rom = Ide.ReadRom();
        /// <summary>
        /// Each debugger started here is recorded so Dispose can exit it even after a failed
        /// assert.
        /// </summary>
        readonly List<IDebuger> started = new List<IDebuger>();
        /// <summary>
        /// A random name under the temp folder, so parallel or repeated runs do not share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DebugerTests()
        {
            Directory.CreateDirectory(dir);
            // Opened once per test instance and closed in Dispose.
            UsbHID.UsbInit(Ide.Pid, Ide.Vid);
        }

        public void Dispose()
        {
            // Debuggers exit first, while the device is still open, and the directory goes last.
            started.ForEach(d => d.OnExitDebug());
            UsbHID.Dispose();
            Directory.Delete(dir, true);
        }

        IDebuger Start(string kind, string project = null)
        {
            IDebuger d = Ide.CreateDebuger(kind, rom);
            if (project != null)
            {
                // Set before OnStartDebug, which reads the project's listing or debug files, so
                // the tests write those files before calling Start.
                d.ProjectPath = Path.Combine(dir, project);
            }
            d.OnStartDebug();
            started.Add(d);
            return d;
        }

        /// <summary>
        /// Closes each error box as a user would, naming it in shown, and a step-out dialog that
        /// stays open for 5 s, as "stuck".
        /// </summary>
        static System.Windows.Forms.Timer CloseErrorBoxes(List<string> shown)
        {
            // Records each box once, because a box closed through BeginInvoke can still be listed
            // on the next tick.
            HashSet<Form> closed = new HashSet<Form>();
            int stepOutTicks = 0;
            // A WinForms timer ticks on the thread that pumps messages, here during DoEvents or a
            // modal dialog's loop.
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (s, e) =>
            {
                List<Form> forms = Application.OpenForms.Cast<Form>().ToList();
                // A box shown on the step-out task belongs to that thread, so it is closed there.
                foreach (Form f in forms.Where(f => f.Text == "Error" && closed.Add(f)))
                {
                    shown.Add(f.Text);
                    f.BeginInvoke(new MethodInvoker(f.Close));
                }
                // Counts consecutive ticks with the step-out dialog open, found by its title; any
                // tick without it resets the count to 0. At 100 ms a tick, the count passes 50
                // after about 5 s.
                stepOutTicks = forms.Any(f => f.Text == "跳出过程") ? stepOutTicks + 1 : 0;
                if (stepOutTicks > 50)
                {
                    shown.Add("stuck");
                    forms.First(f => f.Text == "跳出过程").Close();
                }
            };
            closer.Start();
            return closer;
        }

        static List<Breakpoint> Breakpoints(params object[] fileLines)
        {
            List<Breakpoint> list = new List<Breakpoint>();
            // Reads file, line pairs. An odd count throws IndexOutOfRangeException on the last
            // pair, and each line must be a boxed int.
            for (int i = 0; i < fileLines.Length; i += 2)
            {
                list.Add(new Breakpoint { FilePath = (string)fileLines[i], LineNum = (int)fileLines[i + 1] });
            }
            return list;
        }

        /// <summary>
        /// lines: after reset, in the subroutine, after step out, after step over, at the breakpoint.
        /// </summary>
        [Theory]
        [InlineData("asm", "DebugerAsm", 0u, new[] { 3, 11, 6, 8, 9 })]
        [InlineData("sn8c", "DebugerSn8c", 0u, new[] { 1, 7, 3, 4, 6 })]
        [InlineData("picc", "DebugerPicc", 1u, new[] { 8, 3, 9, 12, 13 })]
        [InlineData("disasm", "DebugerDisassembly", 0u, new[] { 1, 7, 3, 4, 6 })]
        [InlineData("disasm-sn8c", "DebugerDisassemblySn8c", 0u, new[] { 1, 7, 3, 4, 6 })]
        public void DebugerStepsAndRunsTheSampleProgram(string kind, string name, uint resetPC, int[] lines)
        {
            // The device must hold the sample program before the debugger runs it.
            Assert.True(Ide.Download(Ide.RomPackets(rom)));
            IDebuger d = Ide.CreateDebuger(kind, rom);
            Assert.Equal(name, d.Name);
            List<DebugUpdateValueEventArgs> pcs = new List<DebugUpdateValueEventArgs>();
            UsbCommand readRam = d.ReadDataCommandList[0];
            // Stays -1 until the first RAM read arrives.
            int ram = -1;
            ManualResetEventSlim ramRead = new ManualResetEventSlim();
            d.OnUpdatePC += (s, e) => pcs.Add(e);
            d.OnUpdateValue += (s, e) =>
            {
                ram = readRam.ReadBuf[5] | readRam.ReadBuf[6] << 8;
                // The event is set only once the count reaches 9, the value the final assert
                // expects.
                if (ram == 9)
                {
                    ramRead.Set();
                }
            };
            string file = Ide.SourceFile(kind, d);
            // Compares file, line and PC of the last PC update as one tuple, so a mismatch shows
            // all three.
            Action<int, uint> at = (line, pc) => Assert.Equal(Tuple.Create(file, line, pc), Tuple.Create(pcs.Last().FilePath, pcs.Last().Line, pcs.Last().PCValue));
            d.OnStartDebug();
            started.Add(d);

            d.OnReset();
            at(lines[0], resetPC);
            // picc resets at 1 rather than 0, so it can reach SubAddr in fewer steps.
            for (int i = 0; i < 3 && d.CurrentPC != Ide.SubAddr; i++)
            {
                d.OnStepIn();
            }
            at(lines[1], Ide.SubAddr);
            d.OnStepOut();
            // Step-out returns just after the call at 1; step-over then lands on the loop at 3.
            at(lines[2], 2);
            d.OnStepOver();
            at(lines[3], 3);
            List<uint> addrs = d.GetBreakpointAddrs(Breakpoints(file, lines[4]));
            // The line given for the breakpoint is the goto at 5, so the run stops there.
            Assert.Equal(new List<uint> { 5 }, addrs);
            Ide.SetBreakpoints(d, addrs);
            d.OnRun();
            at(lines[4], 5);
            // The stand-in counts executed instructions in RAM bytes 0 and 1.
            ramRead.Wait(5000);
            Assert.Equal(9, ram);
        }

        [Fact]
        public void ListingRowsMapAddressesToLines()
        {
            // Rows hold an index, I, the address in brackets, the code, the text, and a contain
            // tag with file and line.
            File.WriteAllText(Path.Combine(dir, "a.lst"),
                "1 I [0010] 2006  call sub ;contain:a.asm:7\n" +
                "2 I [0011] 3002  store 2 ;contain:a.asm:8\n" +
                "3 I [0012] 00A0 ;contain:a.asm:8\n" +
                " 4 I [0013] 0000  nop ;contain:a.asm:9\n");
            IDebuger asm = Start("asm", "a.prj");
            Assert.Equal(7, asm.GetPCLineNum(0x10));
            Assert.Equal("a.asm", asm.GetPCFile(0x12));
            // The row at 0x13 starts with a space and gets no line.
            Assert.Equal(-1, asm.GetPCLineNum(0x13));
            Assert.Equal(new List<uint> { 0x11 }, asm.GetBreakpointAddrs(Breakpoints("a.asm", 8)));

            // Rows count from the marker, blank lines included; the first number is the row's own.
            File.WriteAllText(Path.Combine(dir, "b.lst"),
                "   1:  000020 2006  call sub\n" +
                "  ; begin disassembly code\n" +
                "  34:  000031 2006  call sub\n" +
                "\n" +
                "  65:  000030 0008  ret\n");
            IDebuger sn8c = Start("sn8c", "b.prj");
            // Row 1 is 0x31 and row 3 is 0x30, the blank line being row 2. 0x20 lies before the
            // marker and 0x34 is absent, so both give -1.
            Assert.Equal(new[] { 1, 3, -1, -1 }, new uint[] { 0x31, 0x30, 0x20, 0x34 }.Select(sn8c.GetPCLineNum));
            Assert.Equal(Path.Combine(dir, "b.lst"), sn8c.GetPCFile(0x31));

            // The disassembly takes each row's code from the ROM at the row's address.
            DebugerDisassemblySn8c disasm = new DebugerDisassemblySn8c();
            disasm.ProjectPath = Path.Combine(dir, "b.prj");
            // Each code is its address times 3, so a row's code shows which address it was taken
            // from.
            disasm.MachCodes = Enumerable.Range(0, 0x40).Select(i => (uint)i * 3).ToArray();
            disasm.ramReader = new DataReader();
            disasm.OnStartDebug();
            started.Add(disasm);
            Assert.Equal(0x31u * 3, disasm.LineMap[1].CodeList[0].Item2);
            Assert.Equal(0x30u * 3, disasm.LineMap[3].CodeList[0].Item2);

            File.WriteAllText(Path.Combine(dir, "c.lst"), "begin disassembly code\n  1:  000000 2801  goto main\n");
            // With the marker text at the start of the line instead of after a semicolon, address
            // 0 still maps to no line.
            Assert.Equal(-1, Start("sn8c", "c.prj").GetPCLineNum(0));
        }

        [Fact]
        public void PiccReadsTheConvertersDebugFileAndNeedsMain()
        {
            File.WriteAllText(Path.Combine(dir, "a.cof"), "");
            File.WriteAllText(Path.Combine(dir, "a.d"), "c 3 0006 sub \"lib.c\"\nc 3 0007 sub \"lib.c\"\nv 0 1 1 count 32\n");
            IDebuger picc = Start("picc", "a.prj");
            Assert.Equal("lib.c", picc.GetPCFile(7));
            Assert.Equal(3, picc.GetPCLineNum(7));
            Assert.Equal(-1, picc.GetPCLineNum(5));
            // No row names main, so reset throws.
            Assert.Equal("Main Entry not found", Assert.Throws<Exception>(() => picc.OnReset()).Message);

            // Loaded again after a rebuild that moved the function, only the new lines stand.
            File.WriteAllText(Path.Combine(dir, "a.d"), "c 5 0006 sub \"lib.c\"\nc 5 0007 sub \"lib.c\"\n");
            picc.OnStartDebug();
            Assert.Empty(picc.GetBreakpointAddrs(Breakpoints("lib.c", 3)));
            Assert.Equal(new List<uint> { 6 }, picc.GetBreakpointAddrs(Breakpoints("lib.c", 5)));

            File.WriteAllText(Path.Combine(dir, "b.cof"), "");
            // b.cof exists but b.d does not, so starting the debugger throws this error.
            Assert.Equal("Generate .d File CMD Run Error", Assert.Throws<Exception>(() => Start("picc", "b.prj")).Message);
        }

        [Fact]
        public void PiccStepOverHaltedMidLineRunsOverTheCallAtThePC()
        {
            Assert.True(Ide.Download(Ide.RomPackets(rom)));
            // Line 3 is the GOTO at 0 and the CALL at 1.
            File.WriteAllText(Path.Combine(dir, "m.cof"), "");
            File.WriteAllText(Path.Combine(dir, "m.d"), "c 3 0000 main \"m.c\"\nc 3 0001 main \"m.c\"\nc 4 0002 main \"m.c\"\nc 8 0006 sub \"m.c\"\nc 9 0007 sub \"m.c\"\n");
            IDebuger picc = Start("picc", "m.prj");
            List<DebugUpdateValueEventArgs> pcs = new List<DebugUpdateValueEventArgs>();
            picc.OnUpdatePC += (s, e) => pcs.Add(e);
            picc.OnReset();
            Ide.SetBreakpoints(picc, new List<uint> { 1 });
            picc.OnRun();
            Assert.Equal(1u, picc.CurrentPC);
            picc.OnStepOver();
            Assert.Equal(Tuple.Create(4, 2u), Tuple.Create(pcs.Last().Line, pcs.Last().PCValue));
        }

        /// <summary>
        /// Step-out runs on its own task: over a call, showing the state and closing on the
        /// dialog's thread, then ended by a state query and by a step that get no reply, each with
        /// one error box.
        /// </summary>
        [Fact]
        public void StepOutRunsOverACallAndEndsOnADeviceError()
        {
            // GOTO 1, CALL 3, GOTO 2, then the routine at 3: CALL 5, RETURN; 5: RETURN.
            uint[] calls = { 0x2801, 0x2003, 0x2802, 0x2005, 0x0008, 0x0008 };
            Assert.True(Ide.Download(Ide.RomPackets(calls)));
            IDebuger d = Ide.CreateDebuger("disasm", calls);
            d.OnStartDebug();
            started.Add(d);
            List<string> shown = new List<string>();
            System.Windows.Forms.Timer closer = CloseErrorBoxes(shown);
            UsbCommand queryState = d.CmdQueryState;
            Action intoTheRoutine = () =>
            {
                // Reset at 0, then one step through the GOTO to 1 and one through the CALL into
                // the routine at 3.
                d.OnReset();
                d.OnStepIn();
                d.OnStepIn();
                Assert.Equal(3u, d.CurrentPC);
            };

            List<bool> tipOnItsThread = new List<bool>();
            d.OnProcessorState += (s, e) =>
            {
                FormDebugerAsmStepOut stepOut = s as FormDebugerAsmStepOut;
                if (stepOut != null && e.Command == d.CmdQueryState)
                {
                    e.State.Tip = "stopped";
                    // Reached by reflection through the form's private field label1, so renaming
                    // that field breaks this test.
                    Label label = (Label)typeof(FormDebugerAsmStepOut).GetField("label1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(stepOut);
                    // Records whether each text change runs on the label's own thread.
                    label.TextChanged += (s2, e2) => tipOnItsThread.Add(!label.InvokeRequired);
                }
            };
            intoTheRoutine();
            d.OnStepOut();
            // The tip was set exactly once, on the dialog's thread, and step-out reached the
            // caller at 2.
            Assert.Equal(new[] { true }, tipOnItsThread);
            Assert.Equal(2u, d.CurrentPC);

            intoTheRoutine();
            // With the checks on, any control touched from the step-out task throws, so this run
            // shows whether step-out stays on the dialog's thread.
            Control.CheckForIllegalCrossThreadCalls = true;
            try
            {
                d.OnStepOut();
            }
            finally
            {
                // Set back to off so later tests run without the checks.
                Control.CheckForIllegalCrossThreadCalls = false;
            }
            Assert.Equal(2u, d.CurrentPC);
            Assert.Empty(shown);

            intoTheRoutine();
            // Sent as an ack packet, the query gets no reply, and step-out ends with one error
            // box.
            d.CmdQueryState = new UsbCommand(UsbCommand.PKG_TYPE_ACK, Ide.CmdIdQueryState, "QueryState");
            d.OnStepOut();
            // Pumps messages for about a second so the timer can find and close the box.
            for (int i = 0; i < 10; i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            Assert.Equal(new[] { "Error" }, shown);
            // Step-out stopped early, leaving PC 4 rather than the caller's 2.
            Assert.Equal(4u, d.CurrentPC);

            d.CmdQueryState = queryState;
            // The query is restored; now the step itself is sent as an ack and gets no reply.
            d.CmdStep = new UsbCommand(UsbCommand.PKG_TYPE_ACK, Ide.CmdIdStep, "Step");
            d.OnStepOut();
            closer.Dispose();
            // The step failure adds a second error box.
            Assert.Equal(new[] { "Error", "Error" }, shown);
        }

        [Fact]
        public void UnknownFilesAndLinesGetNoBreakpointAndCannotBeRunTo()
        {
            IDebuger asm = Start("asm");
            IDebuger picc = Start("picc");
            IDebuger disasm = Start("disasm");
            // Breakpoints in another file or on a line without code are dropped, leaving only
            // address 3.
            Assert.Equal(new List<uint> { 3 }, asm.GetBreakpointAddrs(Breakpoints("main.asm", 8, "other.asm", 8, "main.asm", 7)));
            Assert.Equal(new List<uint> { 3 }, picc.GetBreakpointAddrs(Breakpoints("main.c", 12, "other.c", 12, "main.c", 11)));
            Assert.Equal(new List<uint> { 3 }, disasm.GetBreakpointAddrs(Breakpoints(null, 4, null, 9999)));

            // The asm and disassembly debuggers share one message format, and a null file prints
            // as empty; picc words its message differently.
            Assert.Equal("无法运行到文件:other.asm 行:8", Assert.Throws<Exception>(() => asm.OnRunToLine("other.asm", 8)).Message);
            Assert.Equal("Can not run to File:main.c Line:11", Assert.Throws<Exception>(() => picc.OnRunToLine("main.c", 11)).Message);
            Assert.Equal("无法运行到文件: 行:9999", Assert.Throws<Exception>(() => disasm.OnRunToLine(null, 9999)).Message);
        }

        [Fact]
        public void DeviceNgDuringDownloadLeavesDownSuccessFalse()
        {
            List<UsbDataCommand> packets = Ide.RomPackets(rom);
            // The device refuses a packet of this data type, so the download must report failure.
            packets[0].DatType = 7;
            List<string> shown = new List<string>();
            // The dialog reports the error in a message box.
            System.Windows.Forms.Timer closer = CloseErrorBoxes(shown);
            Assert.False(Ide.Download(packets));
            closer.Dispose();
            Assert.Equal(new[] { "Error" }, shown);
        }
    }
}
