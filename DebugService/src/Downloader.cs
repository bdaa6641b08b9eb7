/*
 * Runs a code download through a modal FromDownLoadCode dialog, handing it the download command,
 * the data commands and a caption. It returns the dialog's DownSuccess flag once the dialog
 * closes.
 */
using System.Collections.Generic;

namespace DebugService
{
    public class Downloader
    {
        public UsbCommand CmdDownload { get; set; }
        public List<UsbDataCommand> DataCmdList { get; set; }
        public string Caption { get; set; }
        public Downloader()
        {

        }
        public bool DownLoad()
        {
            FromDownLoadCode form = new FromDownLoadCode();
            form.Text = Caption;
            form.CmdDownload = CmdDownload;
            form.DataCmdList = DataCmdList;
            form.ShowDialog();
            form.Dispose();
            return form.DownSuccess;
        }
    }
}
