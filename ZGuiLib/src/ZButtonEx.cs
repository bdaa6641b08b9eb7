/*
 * A panel drawn as a button that looks pushed from mouse down until mouse up, with the drawing and
 * this.Enabled handed to ZDrawHelper.DrawButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZGuiLib
{
    public class ZButtonEx : Panel
    {
        /// <summary>
        /// Starts at the enum default, ButtonState.Normal.
        /// </summary>
        ButtonState _bs;
        public ImageList ImgList { get; set; }

        public ZButtonEx()
        {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            ZDrawHelper.DrawButton(this, g, this.ClientRectangle, _bs, this.Enabled);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            _bs = ButtonState.Pushed;
            this.Invalidate();
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            _bs = ButtonState.Normal;
            this.Invalidate();
        }
    }
}
