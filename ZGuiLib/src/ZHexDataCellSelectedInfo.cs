/*
 * Holds a selected hex data cell together with its row and column.
 */
using System.Windows.Forms;
using ZGuiLib;

namespace ZGuiLib
{
    public class ZHexDataCellSelectedInfo
    {
        public ZHexDataCell CurSelCell { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
    }
}
