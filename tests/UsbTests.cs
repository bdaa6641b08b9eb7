/*
 * Tests the USB link's connect and disconnect, the acknowledged and data-returning sends, and how
 * NG replies become exceptions, each test opening UsbHID with Ide.Pid and Ide.Vid. UsbHID is
 * static, so Dispose closes it after every test, and the assembly-wide setting keeps tests from
 * running at once.
 */
using System;
using System.Linq;
using DebugService;
using DebugServiceExample;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// UsbHID, UsbCommand and UsbDataCommand against the device stand-in.
    /// </summary>
    public class UsbTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test and calls Dispose after it, so no test starts with
        /// the previous one's connection still open.
        /// </summary>
        public void Dispose()
        {
            UsbHID.Dispose();
        }

        [Fact]
        public void UsbInitOpensOnlyTheStandInsIds()
        {
            UsbCommand pause = Ide.Cmd(Ide.CmdIdPause, "Pause");
            // Ids that match no device make UsbInit throw and leave Connected false, so a send
            // then fails as well.
            Assert.Equal("Usb初始化失败", Assert.Throws<Exception>(() => UsbHID.UsbInit(1, 2)).Message);
            Assert.False(UsbHID.Connected);
            Assert.Contains("USB端口发送失败", Assert.Throws<Exception>(() => pause.SendForAck()).Message);

            UsbHID.UsbInit(Ide.Pid, Ide.Vid);
            Assert.True(UsbHID.Connected);
            pause.SendForAck();

            // After an explicit close, sends fail again; the class Dispose calls it a second time,
            // and that second call must not throw.
            UsbHID.Dispose();
            Assert.Contains("USB端口发送失败", Assert.Throws<Exception>(() => pause.SendForAck()).Message);
        }

        [Fact]
        public void SendForAckThrowsTheErrMsgsTextOfAnNgReply()
        {
            UsbHID.UsbInit(Ide.Pid, Ide.Vid);
            UsbCommand unknown = Ide.Cmd(99, "Unknown");
            // A reply code found in ErrMsgs makes SendForAck throw with that entry's text.
            unknown.ErrMsgs.Add(new USBErrMsg(2, "unknown command"));
            Assert.Contains("unknown command", Assert.Throws<Exception>(() => unknown.SendForAck()).Message);

            // A data packet before any download is refused with code 1, which ErrMsgs lacks.
            UsbDataCommand data = new UsbDataCommand(Ide.DatTypeRom, "Rom");
            data.ErrMsgs.Add(new USBErrMsg(2, "unknown command"));
            Assert.Contains("下位机操作失败", Assert.Throws<Exception>(() => data.SendForAck()).Message);
        }

        [Fact]
        public void SendForDataLeavesTheReplyInReadBuf()
        {
            UsbHID.UsbInit(Ide.Pid, Ide.Vid);
            for (int i = 0; i < 3; i++)
            {
                Ide.Cmd(Ide.CmdIdStep, "Step").SendForAck();
            }
            UsbCommand readRam = Ide.Cmd(Ide.CmdIdReadRam, "ReadRam");
            readRam.Dat[2] = 2;
            readRam.SendForData();
            // The first seven reply bytes are compared, and index 4 echoes the command id.
            Assert.Equal(new byte[] { 0, 37, 218, 0, Ide.CmdIdReadRam, 3, 0 }, readRam.ReadBuf.Take(7));
        }

        [Fact]
        public void DataPacketsFillTheRomThatSteppingFollows()
        {
            UsbHID.UsbInit(Ide.Pid, Ide.Vid);
            UsbCommand step = Ide.Cmd(Ide.CmdIdStep, "Step");
            UsbCommand readPC = Ide.Cmd(Ide.CmdIdReadPC, "ReadPC");
            // Download comes first, because without it a data packet is refused.
            Ide.Cmd(Ide.CmdIdDownload, "Download").SendForAck();
            // GOTO 2 and a NOP within DatLen, then a GOTO 0 past it.
            UsbDataCommand data = new UsbDataCommand(Ide.DatTypeRom, "Rom");
            byte[] image = { 0x02, 0x28, 0x00, 0x00, 0x00, 0x28 };
            image.CopyTo(data.Dat, 0);
            data.DatLen = 4;
            data.SendForAck();
            // A data type of 7 makes the send throw.
            data.DatType = 7;
            Assert.Throws<Exception>(() => data.SendForAck());

            step.SendForAck();
            readPC.SendForData();
            // ReadBuf[5] holds the PC; the first step runs the GOTO 2.
            Assert.Equal(2, readPC.ReadBuf[5]);
            step.SendForAck();
            readPC.SendForData();
            // PC 3 instead of the GOTO 0 placed past DatLen shows that those bytes were not
            // loaded.
            Assert.Equal(3, readPC.ReadBuf[5]);
        }
    }
}
