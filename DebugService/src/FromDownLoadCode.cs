/*
 * Downloads code through a modal progress dialog. When the dialog is shown, a task sends
 * CmdDownload and waits for its acknowledgement. It then sends each package in DataCmdList, again
 * waiting for an acknowledgement, and advances the bar by one per package. UpdateUI and
 * ShowMessageBox marshal to the UI thread. DownSuccess ends true only if every package was
 * acknowledged. The dialog closes itself from the finally step whether the download succeeded or
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DebugService
{
    class FromDownLoadCode : Form
    {
        delegate void UpdateUI_(int value);
        delegate void ShowMessageBox_(string str);

        /// <summary>
        /// Bar position, one per acknowledged package. DoShown sets Maximum to DataCmdList.Count,
        /// replacing the 100 set in the constructor, so the last package fills the bar.
        /// </summary>
        int count = 0;

        private System.ComponentModel.IContainer components = null;
        private ProgressBar progressBar1;

        public UsbHID Usb { get; set; }
        public bool DownSuccess { get; set; }
        public UsbCommand CmdDownload { get; set; }
        public List<UsbDataCommand> DataCmdList { get; set; }



        public FromDownLoadCode()
        {
            InitializeComponent();
            progressBar1.Step = 1;
            progressBar1.Minimum = 0;
            progressBar1.Maximum = 100;
        }

        /// <summary>
        /// Value 1 advances the bar and value 2 closes the dialog; any other value does nothing.
        /// </summary>
        public void UpdateUI(int value)
        {
            if (this.InvokeRequired)
            {
                UpdateUI_ UpdateUIDelegate = new UpdateUI_(UpdateUI);
                this.Invoke(UpdateUIDelegate, new object[] { value });
            }
            else
            {
                if (value == 1)
                {
                    this.progressBar1.Value = ++count;
                }
                else if (value == 2)
                {
                    this.Close();
                }
            }
        }

        public void ShowMessageBox(string str)
        {
            if (this.InvokeRequired)
            {
                ShowMessageBox_ ShowMessageBoxDelegate = new ShowMessageBox_(ShowMessageBox);
                this.Invoke(ShowMessageBoxDelegate, new object[] { str });
            }
            else
            {
                MessageBox.Show(str, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        private void FromDownLoadCode_Shown(object sender, EventArgs e)
        {
            DoShown();
        }

        void DoShown()
        {
            progressBar1.Minimum = 0;
            progressBar1.Maximum = DataCmdList.Count;

            // 启动下载线程
            Task t = new Task(DoDownload);
            // The task is not awaited. It ends the dialog itself through UpdateUI(2).
            t.Start();
        }

        void DoDownload()
        {
            try
            {
                // Cleared first, so a dialog reused after a failure cannot report a stale success.
                DownSuccess = false;
                // 发送下载命令
                CmdDownload.SendForAck();
                DebugServiceGlobal.InfoOutput(string.Format("Download Data Start:Packages Count:{0}", DataCmdList.Count));
                // 发送数据
                for (int i = 0; i < DataCmdList.Count; i++)
                {
                    DebugServiceGlobal.InfoOutput(string.Format("Download Data:Package:{0}", i));
                    DataCmdList[i].SendForAck();
                    UpdateUI(1);
                }
                DownSuccess = true;
            }
            catch (Exception e)
            {
                DebugServiceGlobal.ErrorOutput(e.Message + e.StackTrace);
                ShowMessageBox(e.Message);
            }
            finally
            {
                UpdateUI(2);
            }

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
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(15, 15);
            this.progressBar1.Margin = new System.Windows.Forms.Padding(4);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(815, 29);
            this.progressBar1.TabIndex = 2;
            // 
            // FromDownLoadCode
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(845, 58);
            this.ControlBox = false;
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FromDownLoadCode";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "下载代码";
            this.Shown += new System.EventHandler(this.FromDownLoadCode_Shown);
            this.ResumeLayout(false);
        }

    }
}
