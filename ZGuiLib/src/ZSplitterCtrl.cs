/*
 * A WinForms Splitter that paints a raised double-line ridge along its length, vertical when
 * docked left or right and horizontal when docked top or bottom.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ZGuiLib
{
    public class ZSplitterCtrl : Splitter
    {
        public ZSplitterCtrl()
            : base()
        {
        }


        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Rectangle rc = this.ClientRectangle;

            if (this.Dock == DockStyle.Left || this.Dock == DockStyle.Right)
            {
                // Trims 2 pixels from each side, then draws light-light, control face, dark and
                // dark-dark from left to right; an 8-pixel-wide splitter gets lines at x=2, 3, 4
                // and 5.
                rc.Inflate(-2, 0);
                e.Graphics.DrawLine(ZDrawHelper.PenLightLight, new Point(rc.Left, rc.Top), new Point(rc.Left, rc.Bottom));
                e.Graphics.DrawLine(ZDrawHelper.PenDrakDrak, new Point(rc.Right - 1, rc.Top), new Point(rc.Right - 1, rc.Bottom));
                e.Graphics.DrawLine(ZDrawHelper.PenControlFace, new Point(rc.Left + 1, rc.Top), new Point(rc.Left + 1, rc.Bottom));
                e.Graphics.DrawLine(ZDrawHelper.PenDrak, new Point(rc.Right - 2, rc.Top), new Point(rc.Right - 2, rc.Bottom));
            }
            else if(this.Dock == DockStyle.Top || this.Dock == DockStyle.Bottom)
            {
                // The same four lines stacked top to bottom, after trimming 2 pixels above and
                // below.
                rc.Inflate(0, -2);
                e.Graphics.DrawLine(ZDrawHelper.PenLightLight, new Point(rc.Left, rc.Top), new Point(rc.Right, rc.Top));
                e.Graphics.DrawLine(ZDrawHelper.PenDrakDrak, new Point(rc.Left, rc.Bottom - 1), new Point(rc.Right, rc.Bottom - 1));
                e.Graphics.DrawLine(ZDrawHelper.PenControlFace, new Point(rc.Left, rc.Top + 1), new Point(rc.Right, rc.Top + 1));
                e.Graphics.DrawLine(ZDrawHelper.PenDrak, new Point(rc.Left, rc.Bottom - 2), new Point(rc.Right, rc.Bottom - 2));
            }
        }
    }
}
