/*
 * Draws an X across a ZButton, gray when disabled, nudged one pixel down-right while Selected.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZGuiLib
{
    public class ZCloseButton : ZButton
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle rc = this.ClientRectangle;
            // A 12x12 client gives (3,3,6,6), shifted to (2,2); Selected moves it back to (3,3).
            rc.Inflate(-3, -3);
            rc.Offset(-1, -1);
            if (this.Selected)
            {
                rc.Offset(1, 1);
            }
            Pen p = this.Enabled ? new Pen(Color.Black, 2) : new Pen(Color.Gray, 2);
            e.Graphics.DrawLine(p, new Point(rc.Left, rc.Top), new Point(rc.Right, rc.Bottom));
            e.Graphics.DrawLine(p, new Point(rc.Left, rc.Bottom), new Point(rc.Right, rc.Top));
            p.Dispose();
        }
    }
}
