using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        readonly uint[] rom = Ide.ReadRom();
        readonly List<IDebuger> started = new List<IDebuger>();
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DebugerTests()
        {
            Directory.CreateDirectory(dir);
            UsbHID.UsbInit(Ide.Pid, Ide.Vid);
        }

        public void Dispose()
        {
            started.ForEach(d => d.OnExitDebug());
            UsbHID.Dispose();
            Directory.Delete(dir, true);
        }

        IDebuger Start(string kind, string project = null)
        {
            IDebuger d = Ide.CreateDebuger(kind, rom);
            if (project != null)
            {
                d.ProjectPath = Path.Combine(dir, project);
            }
            d.OnStartDebug();
            started.Add(d);
            return d;
        }

        static List<Breakpoint> Breakpoints(params object[] fileLines)
        {
            List<Breakpoint> list = new List<Breakpoint>();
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
            Assert.True(Ide.Download(Ide.RomPackets(rom)));
            IDebuger d = Ide.CreateDebuger(kind, rom);
            Assert.Equal(name, d.Name);
            List<DebugUpdateValueEventArgs> pcs = new List<DebugUpdateValueEventArgs>();
            UsbCommand readRam = d.ReadDataCommandList[0];
            int ram = -1;
            ManualResetEventSlim ramRead = new ManualResetEventSlim();
            d.OnUpdatePC += (s, e) => pcs.Add(e);
            d.OnUpdateValue += (s, e) =>
            {
                ram = readRam.ReadBuf[5] | readRam.ReadBuf[6] << 8;
                if (ram == 9)
                {
                    ramRead.Set();
                }
            };
            string file = Ide.SourceFile(kind, d);
            Action<int, uint> at = (line, pc) => Assert.Equal(Tuple.Create(file, line, pc), Tuple.Create(pcs.Last().FilePath, pcs.Last().Line, pcs.Last().PCValue));
            d.OnStartDebug();
            started.Add(d);

            d.OnReset();
            at(lines[0], resetPC);
            for (int i = 0; i < 3 && d.CurrentPC != Ide.SubAddr; i++)
            {
                d.OnStepIn();
            }
            at(lines[1], Ide.SubAddr);
            d.OnStepOut();
            at(lines[2], 2);
            d.OnStepOver();
            at(lines[3], 3);
            List<uint> addrs = d.GetBreakpointAddrs(Breakpoints(file, lines[4]));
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
            File.WriteAllText(Path.Combine(dir, "a.lst"),
                "1 I [0010] 2006  call sub ;contain:a.asm:7\n" +
                "2 I [0011] 3002  store 2 ;contain:a.asm:8\n" +
                "3 I [0012] 00A0 ;contain:a.asm:8\n" +
                " 4 I [0013] 0000  nop ;contain:a.asm:9\n");
            IDebuger asm = Start("asm", "a.prj");
            Assert.Equal(7, asm.GetPCLineNum(0x10));
            Assert.Equal("a.asm", asm.GetPCFile(0x12));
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
            Assert.Equal(new[] { 1, 3, -1, -1 }, new uint[] { 0x31, 0x30, 0x20, 0x34 }.Select(sn8c.GetPCLineNum));
            Assert.Equal(Path.Combine(dir, "b.lst"), sn8c.GetPCFile(0x31));

            // The disassembly takes each row's code from the ROM at the row's address.
            DebugerDisassemblySn8c disasm = new DebugerDisassemblySn8c();
            disasm.ProjectPath = Path.Combine(dir, "b.prj");
            disasm.MachCodes = Enumerable.Range(0, 0x40).Select(i => (uint)i * 3).ToArray();
            disasm.ramReader = new DataReader();
            disasm.OnStartDebug();
            started.Add(disasm);
            Assert.Equal(0x31u * 3, disasm.LineMap[1].CodeList[0].Item2);
            Assert.Equal(0x30u * 3, disasm.LineMap[3].CodeList[0].Item2);

            File.WriteAllText(Path.Combine(dir, "c.lst"), "begin disassembly code\n  1:  000000 2801  goto main\n");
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
            Assert.Equal("Main Entry not found", Assert.Throws<Exception>(() => picc.OnReset()).Message);

            File.WriteAllText(Path.Combine(dir, "b.cof"), "");
            Assert.Equal("Generate .d File CMD Run Error", Assert.Throws<Exception>(() => Start("picc", "b.prj")).Message);
        }

        [Fact]
        public void UnknownFilesAndLinesGetNoBreakpointAndCannotBeRunTo()
        {
            IDebuger asm = Start("asm");
            IDebuger picc = Start("picc");
            IDebuger disasm = Start("disasm");
            Assert.Equal(new List<uint> { 3 }, asm.GetBreakpointAddrs(Breakpoints("main.asm", 8, "other.asm", 8, "main.asm", 7)));
            Assert.Equal(new List<uint> { 3 }, picc.GetBreakpointAddrs(Breakpoints("main.c", 12, "other.c", 12, "main.c", 11)));
            Assert.Equal(new List<uint> { 3 }, disasm.GetBreakpointAddrs(Breakpoints(null, 4, null, 9999)));

            Assert.Equal("无法运行到文件:other.asm 行:8", Assert.Throws<Exception>(() => asm.OnRunToLine("other.asm", 8)).Message);
            Assert.Equal("Can not run to File:main.c Line:11", Assert.Throws<Exception>(() => picc.OnRunToLine("main.c", 11)).Message);
            Assert.Equal("无法运行到文件: 行:9999", Assert.Throws<Exception>(() => disasm.OnRunToLine(null, 9999)).Message);
        }

        [Fact]
        public void DeviceNgDuringDownloadLeavesDownSuccessFalse()
        {
            List<UsbDataCommand> packets = Ide.RomPackets(rom);
            packets[0].DatType = 7;
            List<string> shown = new List<string>();
            // The dialog reports the error in a message box; this closes it as a user would.
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Error").ToList())
                {
                    shown.Add(f.Text);
                    f.Close();
                }
            };
            closer.Start();
            Assert.False(Ide.Download(packets));
            closer.Dispose();
            Assert.Equal(new[] { "Error" }, shown);
        }
    }
}
