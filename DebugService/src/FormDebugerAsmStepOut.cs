/*
 * Runs a step-out as a background task while a modal dialog shows progress. When the dialog is
 * first shown, DoOnStepOut starts OnStepOut on a worker task and schedules OnStepOutEnded on the
 * UI context to close the dialog. The task reads and changes the shared Debuger state: MachCodes,
 * CurrentPC and its command objects. It reads the PC through GetPC, which first asks ramReader to
 * pause so both do not use the USB link at once. Subscribers to OnProcessorState decide after each
 * stop or step whether to finish. The Stop button and errors set closeWindow, which the task's
 * loops poll.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace DebugService
{
    /// <summary>
    /// Modal dialog that runs the target until the current routine returns. Each pass decodes the
    /// instruction at CurrentPC. A call is run over like step-over, a return is single-stepped and
    /// ends the loop, and anything else is single-stepped. The dialog closes itself on the UI thread
    /// when the loop ends, after showing any error that ended it.
    /// </summary>
    public class FormDebugerAsmStepOut : Form
    {
        /// <summary>
        /// Must be assigned before the dialog is shown. GetPC sets its stopReadNext flag and waits
        /// on its stopReadData event.
        /// </summary>
        public DataReader ramReader;
        public IDebuger Debuger { get; set; }
        System.Threading.ManualResetEventSlim taskStoped;
        /// <summary>
        /// Written by the Stop button on the UI thread and by the task, and read by both loops of
        /// the task, so it is volatile.
        /// </summary>
        private volatile bool closeWindow;

        private System.ComponentModel.IContainer components = null;
        private Label label1;
        private ProgressBar progressBar1;
        private Button buttonStop;

        public event EventHandler<ProcessorStateEventArgs> OnProcessorState;

        public FormDebugerAsmStepOut()
        {
            InitializeComponent();
        }



        /// <summary>
        /// Counts UpdateUI calls, and the bar shows cnt % 50 so it cycles 0..49 within Maximum 50.
        /// The value argument is ignored. A call from the task increments cnt twice, once before
        /// the Invoke and once inside it, so the bar moves two steps per call.
        /// </summary>
        int cnt = 0;
        delegate void UpdateUI_(int value);

        void UpdateUI(int value)
        {
            cnt++;
            if (this.InvokeRequired)
            {
                UpdateUI_ UpdateUIDelegate = new UpdateUI_(UpdateUI);
                this.Invoke(UpdateUIDelegate, new object[] { value });
            }
            else
                this.progressBar1.Value = cnt % 50;
        }

        /// <summary>
        /// Runs on the UI thread from the Shown handler, so FromCurrentSynchronizationContext
        /// captures the UI context. The continuation is attached before Start so it cannot miss the
        /// task's end.
        /// </summary>
        void DoOnStepOut()
        {
            progressBar1.Step = 1;
            progressBar1.Minimum = 0;
            progressBar1.Maximum = 50;

            taskStoped = new System.Threading.ManualResetEventSlim(false);
            closeWindow = false;
            Task t = new Task(OnStepOut);
            t.ContinueWith(OnStepOutEnded, TaskScheduler.FromCurrentSynchronizationContext());
            t.Start();
        }

        /// <summary>
        /// Runs on the UI thread once the step-out task has ended, however it ended.
        /// </summary>
        void OnStepOutEnded(Task t)
        {
            // Task wraps the thrown exception in an AggregateException, so the inner one carries
            // the real message.
            if (t.IsFaulted)
            {
                Exception e = t.Exception.InnerException;
                DebugServiceGlobal.ErrorOutput(e.Message + e.StackTrace);
                MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            this.Close();
        }

        /// <summary>
        /// Also ends when a handler reports Stop, or when the PC reaches the reset address or goes
        /// beyond MaxRomSize. MachCodes is indexed by the PC, so the PC must lie inside that table.
        /// </summary>
        void OnStepOut()
        {

            // One instruction is handled per pass. Calls are checked before returns, so a code
            // that matches both patterns is treated as a call.
            while (!closeWindow)
            {
                // 检查当前行是否是CALL 或者 RET 指令

                uint code = Debuger.MachCodes[Debuger.CurrentPC];

                bool isCall = false;
                bool isRet = false;
                InstItem callItem = null;
                InstItem retItem = null;

                // 匹配CALL指令码
                for (int i = 0; i < Debuger.CallInsts.Count; i++)
                {
                    // The first matching pattern wins; see InstItem for a worked match.
                    if ((code & Debuger.CallInsts[i].MaskValue) == Debuger.CallInsts[i].Value)
                    {
                        callItem = Debuger.CallInsts[i];
                        isCall = true;
                        DebugServiceGlobal.DebugOutput(string.Format("Find call inst,CurInst[{0:X4}] CallInstValue:[{1:X4}] CallInstMaskValue:[{2:X4}]", code, callItem.Value, callItem.MaskValue));
                        break;
                    }
                }

                for (int i = 0; i < Debuger.RetInsts.Count; i++)
                {
                    if ((code & Debuger.RetInsts[i].MaskValue) == Debuger.RetInsts[i].Value)
                    {
                        retItem = Debuger.RetInsts[i];
                        isRet = true;
                        DebugServiceGlobal.DebugOutput(string.Format("Find Ret inst,CurInst[{0:X4}] RetInstValue:[{1:X4}] RetInstMaskValue:[{2:X4}]", code, retItem.Value, retItem.MaskValue));
                        break;
                    }
                }

                if (isCall == true)
                {
                    DebugServiceGlobal.DebugOutput("Find call inst in OnStepOut,this inst will be executed like stepover");

                    // The breakpoint goes on PC + 1, so the call runs to completion and the target
                    // stops on return. Example with MaxRomSize 0x0FFF: at PC 0x0FFF, 0x1000 is
                    // greater than the limit, so the address wraps to 0.
                    uint addrToBreak = Debuger.CurrentPC + 1;
                    if (addrToBreak > Debuger.MaxRomSize)
                    {
                        DebugServiceGlobal.WarningOutput("PC Value Overflow,will set to 0");
                        addrToBreak = 0;
                    }

                    DebugServiceGlobal.DebugOutput(string.Format("At Call Inst,Will run to addr:[{0:X4}]", addrToBreak));

                    // Only 16 bits are sent, low byte first: 0x1234 gives Dat[0] = 0x34 and Dat[1]
                    // = 0x12.
                    Debuger.CmdRunToAddr.Dat[0] = (byte)(addrToBreak & 0xFF);
                    Debuger.CmdRunToAddr.Dat[1] = (byte)((addrToBreak >> 8) & 0xFF);
                    Debuger.CmdRunToAddr.SendForAck();

                    // 等待所有断点的地方
                    while (!closeWindow)
                    {
                        // Polls with no delay. A reply counts as a stop report only when bytes 1–2
                        // hold the slave header and bytes 3–4 the query-stop type and ID. Any
                        // other reply just advances the bar and polls again.
                        try
                        {
                            Debuger.CmdQueryState.SendForData();
                            if (Debuger.CmdQueryState.ReadBuf[1] == UsbCommand.PKG_S_HEADER0 && Debuger.CmdQueryState.ReadBuf[2] == UsbCommand.PKG_S_HEADER1 && Debuger.CmdQueryState.ReadBuf[3] == UsbCommand.CMD_S_ID_PKG_TYPE_QUERY_STOP && Debuger.CmdQueryState.ReadBuf[4] == UsbCommand.CMD_S_ID_ACK_QUERY_STOP)
                            {
                                // The stop report is acknowledged before handlers run. Handlers
                                // receive a fresh ProcessorState, so State.Stop stays false unless
                                // one of them sets it.
                                Debuger.CmdAckOK.Send(false);


                                var state = new ProcessorStateEventArgs();
                                state.Command = Debuger.CmdQueryState;
                                state.State  = new ProcessorState();
                                if (OnProcessorState != null)
                                    OnProcessorState(this, state);
                                // Invoke blocks the task until the UI thread has updated the
                                // label, and it throws if the form's handle is gone.
                                this.Invoke(new MethodInvoker(delegate { this.label1.Text = state.State.Tip; }));
                                if (state.State.Stop)
                                    break;
                            }

                            UpdateUI(0);
                        }
                        catch (Exception e)
                        {
                            DebugServiceGlobal.ErrorOutput(e.Message + e.StackTrace);
                            MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            // Ends both loops; the dialog closes when the task has ended.
                            closeWindow = true;
                        }
                    }

                    // Reached when a handler reports a stop or closeWindow is set; the PC is read
                    // again either way.
                    Debuger.CurrentPC = GetPC();

                }
                else if (isRet == true)
                {
                    DebugServiceGlobal.DebugOutput("Find Reset Inst");
                    // After the return instruction is single-stepped, the loop breaks at once. The
                    // reset and MaxRomSize check below does not run for this path.
                    Debuger.CmdStep.SendForAck();
                    Debuger.CurrentPC = GetPC();
                    break;
                }
                else
                {
                    // 不是Call 或者Reset指令
                    Debuger.CmdStep.SendForAck();
                    // The PC is re-read after every single step, since the next pass indexes
                    // MachCodes with it.
                    Debuger.CurrentPC = GetPC();

                    var state = new ProcessorStateEventArgs();
                    state.Command = Debuger.CmdStep;
                    state.State = new ProcessorState();
                    if (OnProcessorState != null)
                        OnProcessorState(this, state);
                    if (state.State.Stop)
                        break;
                }

                // Runs after call and plain-step passes. The message box here is shown from the
                // task thread, not the UI thread.
                if (Debuger.CurrentPC == Debuger.ResetAddr || Debuger.CurrentPC > Debuger.MaxRomSize)
                {
                    MessageBox.Show("程序运行到了复位地址处，跳出过程失败", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                }

                UpdateUI(0);
            }

            DebugServiceGlobal.WarningOutput("Stepout task finished");
        }

        /// <summary>
        /// Shows FormQueryMachineState modally with the debugger's pause, query and ack commands,
        /// refreshing CurrentPC when it closes. This form's OnProcessorState subscribers are
        /// attached to that dialog only while it is shown.
        /// </summary>
        void WaitStop()
        {
            FormQueryMachineState fq = new FormQueryMachineState();
            fq.CmdAckNG = Debuger.CmdAckNG;
            fq.CmdAckOK = Debuger.CmdAckOK;
            fq.CmdPause = Debuger.CmdPause;
            fq.CmdQueryState = Debuger.CmdQueryState;
            fq.OnProcessorState += OnProcessorState;
            fq.ShowDialog();
            fq.OnProcessorState -= OnProcessorState;
            Debuger.CurrentPC = GetPC();
        }

        /// <summary>
        /// Asks the reader to stop after its current command and waits at most 200 ms for it to go
        /// idle; the result of that wait is not checked. PCAddrL and PCAddrH go little-endian into
        /// Dat[0..3] and Dat[4..7]. The PC is rebuilt from the reply as ReadBuf[6] * 0x100 +
        /// ReadBuf[5], so bytes 0x34 and 0x12 give 0x1234. The reply is then acknowledged.
        /// </summary>
        uint GetPC()
        {
            uint ret = 0;
            DebugServiceGlobal.DebugOutput(string.Format("GetCurrentPC:OLD PC AT:[{0:X4}]", Debuger.CurrentPC));
            ramReader.stopReadNext = true;
            ramReader.stopReadData.Wait(200);
            DebugServiceGlobal.DebugOutput("stopReadData");
            Debuger.CmdReadPC.Dat[0] = (byte)(Debuger.PCAddrL & 0xFF);
            Debuger.CmdReadPC.Dat[1] = (byte)((Debuger.PCAddrL >> 8) & 0xFF);
            Debuger.CmdReadPC.Dat[2] = (byte)((Debuger.PCAddrL >> 16) & 0xFF);
            Debuger.CmdReadPC.Dat[3] = (byte)((Debuger.PCAddrL >> 24) & 0xFF);
            Debuger.CmdReadPC.Dat[4] = (byte)(Debuger.PCAddrH & 0xFF);
            Debuger.CmdReadPC.Dat[5] = (byte)((Debuger.PCAddrH >> 8) & 0xFF);
            Debuger.CmdReadPC.Dat[6] = (byte)((Debuger.PCAddrH >> 16) & 0xFF);
            Debuger.CmdReadPC.Dat[7] = (byte)((Debuger.PCAddrH >> 24) & 0xFF);
            Debuger.CmdReadPC.SendForData();
            ret = (uint)Debuger.CmdReadPC.ReadBuf[6] * 0x100 + Debuger.CmdReadPC.ReadBuf[5];
            DebugServiceGlobal.DebugOutput(string.Format("NEW PC at:[{0:X4}]", ret));
            Debuger.CmdAckOK.Send(false);
            return ret;
        }

        /// <summary>
        /// The step-out starts from Shown rather than the constructor, so DoOnStepOut runs on the
        /// UI thread with a live window to Invoke on.
        /// </summary>
        private void FormDebugerAsmStepOut_Shown(object sender, EventArgs e)
        {
            DoOnStepOut();
        }

        /// <summary>
        /// Closes at once without waiting for the task. The task stops at its next check of
        /// closeWindow, which can be after a USB exchange that is still under way.
        /// </summary>
        private void buttonStop_Click(object sender, EventArgs e)
        {
            DebugServiceGlobal.WarningOutput("StepOut command is stoped by user");
            closeWindow = true;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.buttonStop = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(231, 40);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(221, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "跳出过程命令正在执行中，请稍等......";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(15, 86);
            this.progressBar1.Margin = new System.Windows.Forms.Padding(4);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(605, 29);
            this.progressBar1.TabIndex = 1;
            // 
            // buttonStop
            // 
            this.buttonStop.Location = new System.Drawing.Point(271, 135);
            this.buttonStop.Margin = new System.Windows.Forms.Padding(4);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(94, 29);
            this.buttonStop.TabIndex = 2;
            this.buttonStop.Text = "停止";
            this.buttonStop.UseVisualStyleBackColor = true;
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // 
            // FormDebugerAsmStepOut
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(635, 190);
            this.ControlBox = false;
            this.Controls.Add(this.buttonStop);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormDebugerAsmStepOut";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "跳出过程";
            this.Shown += new System.EventHandler(this.FormDebugerAsmStepOut_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
