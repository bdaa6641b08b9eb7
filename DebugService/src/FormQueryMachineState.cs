/*
 * A modal dialog that polls the target until the processor reports a stop. Each timer tick
 * advances a cycling progress bar and sends CmdQueryState. When a stop-query reply arrives, it
 * acks, raises OnProcessorState so subscribers can fill in the tip and the Stop flag, and closes
 * once Stop is set. The stop button pauses the target instead, and any exception closes the dialog
 * after a message box. The timer starts in the constructor, but a Windows Forms timer ticks
 * through the message loop, so commands set before ShowDialog are in place for the first tick.
 */
using System;
using System.Windows.Forms;

namespace DebugService
{
    partial class FormQueryMachineState : Form
    {
        private const int ProgressBarMaxValue = 10;
        private Timer queryTimer;
        private int count;
        public UsbCommand CmdQueryState { get; set; }
        public UsbCommand CmdPause { get; set; }
        public UsbCommand CmdAckOK { get; set; }
        public UsbCommand CmdAckNG { get; set; }
        public event EventHandler<ProcessorStateEventArgs> OnProcessorState;

        public FormQueryMachineState()
        {
            InitializeComponent();
            count = 0;
            progressBar1.Minimum = 0;
            progressBar1.Maximum = ProgressBarMaxValue;
            progressBar1.Step = 1;
            queryTimer = new Timer();
            queryTimer.Interval = 100;
            queryTimer.Tick += QueryTimer_Tick;
            queryTimer.Start();
        }

        private void QueryTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Cycles 1 to 9 and then 0, e.g. count 10 shows 0 and count 11 shows 1, so the bar
                // keeps moving without an end.
                progressBar1.Value = ++count % ProgressBarMaxValue;
                CmdQueryState.SendForData();
                // Replies that lack these header and type bytes are ignored, and polling continues
                // on the next tick.
                if (CmdQueryState.ReadBuf[1] == UsbCommand.PKG_S_HEADER0 && CmdQueryState.ReadBuf[2] == UsbCommand.PKG_S_HEADER1 &&
                   CmdQueryState.ReadBuf[3] == UsbCommand.CMD_S_ID_PKG_TYPE_QUERY_STOP && CmdQueryState.ReadBuf[4] == UsbCommand.CMD_S_ID_ACK_QUERY_STOP)
                {
                    CmdAckOK.Send(false);
                    var stateArgs = new ProcessorStateEventArgs();
                    stateArgs.Command = CmdQueryState;
                    stateArgs.State = new ProcessorState();
                    OnProcessorState?.Invoke(this, stateArgs);
                    label1.Text = stateArgs.State.Tip;
                    if (stateArgs.State.Stop)
                    {
                        Close();
                    }
                }
            }
            catch (Exception msg)
            {

                DebugServiceGlobal.ErrorOutput(msg.Message + msg.StackTrace);
                // The timer is stopped before the message box, since the box runs a message loop
                // in which further ticks would fire.
                queryTimer.Stop();
                MessageBox.Show(msg.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Stops polling before sending the pause, so no query is in flight alongside it. Setting
        /// DialogResult closes the modal dialog even when the pause fails. No OnProcessorState
        /// event is raised on this path.
        /// </summary>
        private void buttonStop_Click(object sender, EventArgs e)
        {
            try
            {
                queryTimer.Stop();
                CmdPause.SendForAck();
                DebugServiceGlobal.DebugOutput("Machine stoped by user");
                DialogResult = DialogResult.OK;
            }
            catch (Exception msg)
            {
                DebugServiceGlobal.ErrorOutput(msg.Message + msg.StackTrace);
                MessageBox.Show(msg.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Unhooks and disposes the timer so no tick reaches a closed form.
        /// </summary>
        private void FormQueryMachineState_FormClosed(object sender, FormClosedEventArgs e)
        {
            queryTimer.Tick -= QueryTimer_Tick;
            queryTimer.Dispose();
        }
    }
}
