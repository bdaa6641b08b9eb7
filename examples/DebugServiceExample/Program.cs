/*
 * Drives one DebugService debugger through a fixed session on the sample ROM and prints each
 * stage. Main checks the kind argument and reads the ROM image through Ide. It then opens the USB
 * device and downloads the image in packets. Next it builds the debugger with Ide.CreateDebuger
 * and runs reset, step-in, step-out, step-over, run-to-line and a breakpoint run, in that order,
 * because each stage starts from the PC the one before it left. Ide holds the command ids, the ROM
 * packing, and each kind's project, source file and loop lines. Program.Step wraps every stage, so
 * a failing stage prints its message and the session goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DebugService;

namespace DebugServiceExample
{
    /// <summary>
    /// The IDE's part: the device stand-in's ids (stubs/UsbHid/UsbHid.c), the download, and the
    /// debugger it picks for a project with the commands and chip data it sets.
    /// </summary>
    public static class Ide
    {
        /// <summary>
        /// Product and vendor ids passed to UsbHID.UsbInit; the tests open the device with the same
        /// pair.
        /// </summary>
        public const uint Pid = 0x5553;
        public const uint Vid = 0x1D50;
        /// <summary>
        /// Cmd puts these ids into the commands sent to the device, so changing one changes what
        /// the device is asked to do.
        /// </summary>
        public const byte CmdIdReset = 1;
        public const byte CmdIdStep = 2;
        public const byte CmdIdRun = 3;
        public const byte CmdIdReadPC = 4;
        public const byte CmdIdRunToAddr = 5;
        public const byte CmdIdPause = 6;
        public const byte CmdIdQueryState = 7;
        public const byte CmdIdSetBreakpoint = 8;
        public const byte CmdIdDownload = 9;
        public const byte CmdIdReadRam = 10;
        /// <summary>
        /// Data type tag of every ROM packet built by RomPackets; the tests change it to make the
        /// device refuse a packet.
        /// </summary>
        public const byte DatTypeRom = 1;
        /// <summary>
        /// The sample program's subroutine starts here.
        /// </summary>
        public const uint SubAddr = 6;

        /// <summary>
        /// Resolved next to the executable, so the ROM image and the project files must be copied
        /// beside it.
        /// </summary>
        public static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        /// <summary>
        /// The sample ROM image: hex words separated by white space.
        /// </summary>
        public static uint[] ReadRom()
        {
            string text = File.ReadAllText(Path.Combine(DataDir, "program.hex"));
            // A null separator array splits on any white space, and RemoveEmptyEntries drops the
            // gaps left by repeated spaces or line breaks. Each word is parsed base 16, so "2801"
            // gives 0x2801. A word that is not hex throws FormatException, and one above 32 bits
            // throws OverflowException.
            return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(w => Convert.ToUInt32(w, 16)).ToArray();
        }

        public static UsbCommand Cmd(byte id, string des)
        {
            // Every command built here is a plain command packet; only the two acks in
            // CreateDebuger use PKG_TYPE_ACK.
            return new UsbCommand(UsbCommand.PKG_TYPE_CMD, id, des);
        }

        /// <summary>
        /// Packs the image two bytes a word, low byte first, 29 words a packet.
        /// </summary>
        public static List<UsbDataCommand> RomPackets(uint[] rom)
        {
            List<UsbDataCommand> list = new List<UsbDataCommand>();
            // Each outer step starts a new packet at word i, so a 60-word image gives packets at
            // 0, 29 and 58, and the last holds 2 words; an empty image gives an empty list.
            for (int i = 0; i < rom.Length; i += 29)
            {
                UsbDataCommand pkg = new UsbDataCommand(DatTypeRom, string.Format("Rom:{0:X4}", i));
                // The second bound stops at the end of the image, so the last packet can be short.
                for (int j = 0; j < 29 && i + j < rom.Length; j++)
                {
                    // Low byte first, so word 0x2801 becomes 01 28; only the low 16 bits of each
                    // word are sent.
                    pkg.Dat[2 * j] = (byte)(rom[i + j] & 0xFF);
                    pkg.Dat[2 * j + 1] = (byte)((rom[i + j] >> 8) & 0xFF);
                    // Rewritten on each word, so it ends as twice the packet's word count: 58 for
                    // a full packet, 4 for a 2-word tail.
                    pkg.DatLen = (byte)(2 * j + 2);
                }
                list.Add(pkg);
            }
            return list;
        }

        public static bool Download(List<UsbDataCommand> packets)
        {
            Downloader downloader = new Downloader();
            downloader.Caption = "Download";
            downloader.CmdDownload = Cmd(CmdIdDownload, "Download");
            downloader.DataCmdList = packets;
            // DownLoad's boolean is returned unchanged; Main prints it as DownSuccess, and the
            // tests expect false when the device refuses a packet.
            return downloader.DownLoad();
        }

        /// <summary>
        /// The debugger for kind (asm, sn8c, picc, disasm, disasm-sn8c), set up as the IDE sets it.
        /// Its one RAM read asks for bytes 0 and 1, the stand-in's count of executed instructions.
        /// </summary>
        public static IDebuger CreateDebuger(string kind, uint[] rom)
        {
            IDebuger d;
            switch (kind)
            {
                case "asm": d = new DebugerAsm(); break;
                case "sn8c": d = new DebugerSn8c(); break;
                case "picc": d = new DebugerPicc(); break;
                // Only the two disassembly kinds get a ramReader; the others are left without one.
                case "disasm": d = new DebugerDisassembly { ramReader = new DataReader() }; break;
                case "disasm-sn8c": d = new DebugerDisassemblySn8c { ramReader = new DataReader() }; break;
                // Main filters the kind first, so only other callers, such as the tests, can reach
                // this throw.
                default: throw new ArgumentException("unknown debugger: " + kind);
            }
            // disasm-sn8c reuses the sn8c project, so SourceFile resolves both to the same
            // sn8c.lst.
            d.ProjectPath = Path.Combine(DataDir, (kind == "disasm-sn8c" ? "sn8c" : kind) + ".prj");
            d.CmdReset = Cmd(CmdIdReset, "Reset");
            d.CmdStep = Cmd(CmdIdStep, "Step");
            d.CmdRun = Cmd(CmdIdRun, "Run");
            d.CmdReadPC = Cmd(CmdIdReadPC, "ReadPC");
            d.CmdRunToAddr = Cmd(CmdIdRunToAddr, "RunToAddr");
            d.CmdPause = Cmd(CmdIdPause, "Pause");
            d.CmdQueryState = Cmd(CmdIdQueryState, "QueryState");
            d.CmdSetBreakpoint = Cmd(CmdIdSetBreakpoint, "SetBreakpoint");
            d.CmdAckOK = new UsbCommand(UsbCommand.PKG_TYPE_ACK, UsbCommand.CMD_ID_ACK_OK, "AckOK");
            d.CmdAckNG = new UsbCommand(UsbCommand.PKG_TYPE_ACK, UsbCommand.CMD_ID_ACK_NG, "AckNG");
            // Call and return instruction patterns for this chip; the tests' ROM encodes CALL 3 as
            // 0x2003 and RETURN as 0x0008.
            d.CallInsts = new List<InstItem> { new InstItem(0x2000, 0x3800) };
            d.RetInsts = new List<InstItem> { new InstItem(0x0008, 0x3FFF) };
            d.MachCodes = rom;
            d.PCAddrL = 0x02;
            d.PCAddrH = 0x0A;
            d.MaxRomSize = 0x7FF;
            d.ResetAddr = 0;
            UsbCommand readRam = Cmd(CmdIdReadRam, "ReadRam");
            // Dat[2] and the extra data ask for the 2 bytes at addresses 0 through 1; the answer
            // is read from ReadBuf[5] and ReadBuf[6], low byte first.
            readRam.Dat[2] = 2;
            readRam.ExtraDat = new UsbCommandExtraDatReadRam { StartAddr = 0, EndAddr = 1, Length = 2 };
            d.ReadDataCommandList = new List<UsbCommand> { readRam };
            // A state report counts as stopped only when it answers the state query. The
            // comparison reads d.CmdQueryState when the event fires, so a command that replaces it
            // later is still matched.
            d.OnProcessorState += (s, e) => e.State.Stop = e.Command == d.CmdQueryState;
            return d;
        }

        /// <summary>
        /// The file of the sample's source lines as the debugger of kind names it.
        /// </summary>
        public static string SourceFile(string kind, IDebuger d)
        {
            switch (kind)
            {
                case "asm": return "main.asm";
                case "picc": return "main.c";
                // The plain disassembly has no source file, so its breakpoints and run-to-line
                // pass a null file.
                case "disasm": return null;
                default: return Path.ChangeExtension(d.ProjectPath, ".lst");
            }
        }

        /// <summary>
        /// The line of the loop (address 3) and of its goto (address 5) in that file.
        /// </summary>
        public static int[] LoopLines(string kind)
        {
            switch (kind)
            {
                case "asm": return new[] { 8, 9 };
                case "picc": return new[] { 12, 13 };
                // The default covers sn8c, disasm and disasm-sn8c, whose listing rows place the
                // loop at 4 and the goto at 6.
                default: return new[] { 4, 6 };
            }
        }

        /// <summary>
        /// Dat[0] is the count, then each address little-endian.
        /// </summary>
        public static void SetBreakpoints(IDebuger d, List<uint> addrs)
        {
            // The count takes one byte and each address takes two, so n addresses fill Dat[0]
            // through Dat[2n]. Address 5 alone makes Dat start 01 05 00.
            d.CmdSetBreakpoint.Dat[0] = (byte)addrs.Count;
            for (int i = 0; i < addrs.Count; i++)
            {
                d.CmdSetBreakpoint.Dat[1 + 2 * i] = (byte)(addrs[i] & 0xFF);
                d.CmdSetBreakpoint.Dat[2 + 2 * i] = (byte)((addrs[i] >> 8) & 0xFF);
            }
            // Called only after Dat is filled, so the debugger sees the whole new list.
            d.OnSetBreakpoint();
        }
    }

    static class Program
    {
        /// <summary>
        /// Prints the stage, runs it, and turns any exception into a printed line, so the stages
        /// after it still run.
        /// </summary>
        static void Step(string what, Action action)
        {
            Console.WriteLine(what);
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine("  error: " + e.Message);
            }
        }

        /// <summary>
        /// Single-threaded apartment, which the WinForms dialogs the debuggers show require.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            string kind = args.Length > 0 ? args[0] : "";
            if (!new[] { "asm", "sn8c", "picc", "disasm", "disasm-sn8c" }.Contains(kind))
            {
                Console.WriteLine("usage: DebugServiceExample.exe asm|sn8c|picc|disasm|disasm-sn8c");
                // An unknown or missing kind returns 2 before the device or the ROM is touched.
                return 2;
            }
            // Outside Step, so a missing or malformed image ends the program with its exception.
            uint[] rom = Ide.ReadRom();
            // Tries ids other than Pid and Vid first, to show how that attempt is reported, before
            // opening the device the rest of the session uses.
            Step("UsbInit with wrong ids", () => UsbHID.UsbInit(1, 2));
            Step("UsbInit with the stand-in's ids", () => UsbHID.UsbInit(Ide.Pid, Ide.Vid));
            Step("Download", () => Console.WriteLine("  DownSuccess: " + Ide.Download(Ide.RomPackets(rom))));

            IDebuger d = Ide.CreateDebuger(kind, rom);
            // The debugger fills this same command object, so the handler below reads the answer
            // from its ReadBuf.
            UsbCommand readRam = d.ReadDataCommandList[0];
            d.OnUpdatePC += (s, e) => Console.WriteLine("  OnUpdatePC: {0}:{1} PC {2:X4}", e.FilePath, e.Line, e.PCValue);
            d.OnUpdateValue += (s, e) => Console.WriteLine("  OnUpdateValue: RAM[0..1] {0:X2} {1:X2}", readRam.ReadBuf[5], readRam.ReadBuf[6]);
            Console.WriteLine("Debugger: " + d.Name);

            string file = Ide.SourceFile(kind, d);
            int[] lines = Ide.LoopLines(kind);
            Step("OnStartDebug", d.OnStartDebug);
            Step("OnReset", d.OnReset);
            Step("OnStepIn into the subroutine", () =>
            {
                // At most three steps, stopping as soon as the PC reaches SubAddr. The picc
                // debugger resets at 1 rather than 0, so it can need fewer steps.
                for (int i = 0; i < 3 && d.CurrentPC != Ide.SubAddr; i++)
                {
                    d.OnStepIn();
                }
            });
            // In the tests, step-out leaves the PC at 2, just after the call, and step-over then
            // moves it to 3, the loop.
            Step("OnStepOut", d.OnStepOut);
            Step("OnStepOver at the CALL", d.OnStepOver);
            Step("OnRunToLine " + lines[1], () => d.OnRunToLine(file, lines[1]));
            Step("Breakpoint at line " + lines[0] + ", OnRun", () =>
            {
                // The loop line maps to address 3 in the tests; a file or line without code gives
                // no address.
                List<uint> addrs = d.GetBreakpointAddrs(new List<Breakpoint> { new Breakpoint { FilePath = file, LineNum = lines[0] } });
                Console.WriteLine("  breakpoint addresses: " + string.Join(" ", addrs.Select(a => a.ToString("X4"))));
                Ide.SetBreakpoints(d, addrs);
                d.OnRun();
            });
            // Reports where the breakpoint run stopped, as the debugger maps that PC back to a
            // file and line.
            Console.WriteLine("GetPCFile, GetPCLineNum of PC {0:X4}: {1}:{2}", d.CurrentPC, d.GetPCFile(d.CurrentPC), d.GetPCLineNum(d.CurrentPC));
            // A file and line the debugger cannot map, chosen to show the error it throws.
            Step("OnRunToLine missing.c:9999", () => d.OnRunToLine("missing.c", 9999));
            // Debugging ends before the device is released.
            Step("OnExitDebug", d.OnExitDebug);
            Step("UsbHID.Dispose", UsbHID.Dispose);
            return 0;
        }
    }
}
