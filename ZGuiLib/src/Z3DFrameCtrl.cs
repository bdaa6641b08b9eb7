/*
 * Hosts a child Panel inside a painted border: paint draws ZDrawHelper.Draw3DFrame over the client
 * area and each resize fits the panel inside it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ZGuiLib
{
    public class Z3DFrameCtrl : Control
    {
        private Panel _contentCtrl = new Panel();

        public Panel ContentCtrl
        {
            get { return _contentCtrl; }
        }        
        
        public Z3DFrameCtrl()
            : base()
        {
            // ResizeRedraw repaints the whole frame on resize, not just the newly exposed strip.
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw, true);

            _contentCtrl.Parent = this;
            _contentCtrl.Visible = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            
            Rectangle rt = this.ClientRectangle;

            ZDrawHelper.Draw3DFrame(g, rt);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            if (this.ContentCtrl != null)
            {                
                Rectangle rc = ClientRectangle;
                // Five pixels matches Draw3DFrame's five one-pixel rings, so the panel covers none
                // of the border; a 100x60 client gives a panel at (5,5) sized 90x50.
                rc.Inflate(-5, -5);
                this.ContentCtrl.Location = rc.Location;
                this.ContentCtrl.Size = rc.Size;
            }
        }
    }
}
