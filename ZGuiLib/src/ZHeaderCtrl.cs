/*
 * Draws a row of header columns as 3D boxes. ZHeaderCtrl lays its cells out left to right on each
 * resize, stretching the last one to the right edge, and each cell paints itself raised, or sunken
 * while pressed. A mouse down presses the cell under the pointer and a mouse up releases all of
 * them; moving near an inner column boundary shows a split cursor. Cells added after a resize have
 * no bounds until the next one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZGuiLib
{
    public class ZHeaderCell
    {
        public int Width { get; set; }
        public string Text { get; set; }
        public Rectangle ClientRect { get; set; }
        public Color CellBackgroundColor { get; set; }
        public Color CellForeColor { get; set; }
        public bool Selected { get; set; }
        public ZHeaderCell()
        {
            CellBackgroundColor = Color.White;
            CellForeColor = Color.Black;
        }
        /// <summary>
        /// A new Font is created on every paint, 2 points smaller than the control font, and
        /// disposed after drawing.
        /// </summary>
        public void OnPaint(Graphics g, Font font)
        {
            Font headerFont = new Font("Courier New", font.Size - 2f, FontStyle.Regular);
            Rectangle rect;

            // Pressed: dark outer edges top-left and light ones bottom-right give a sunken look,
            // and the text moves 1 px right and down.
            if (Selected == true)
            {
                rect = ClientRect;
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenDrakDrak, ZDrawHelper.PenLightLight, rect);
                rect.Inflate(-1, -1);
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenDrak, ZDrawHelper.PenLight, rect);
                rect.Inflate(-1, -1);
                rect.Offset(1, 1);
                g.DrawString(Text, headerFont, Brushes.Black, rect);
            }
            else
            {
                // Released: the same two rings with the colours swapped, giving a raised look.
                rect = ClientRect;
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenLightLight, ZDrawHelper.PenDrakDrak, rect);
                rect.Inflate(-1, -1);
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenLight, ZDrawHelper.PenDrak, rect);
                rect.Inflate(-1, -1);
                g.DrawString(Text, headerFont, Brushes.Black, rect);
            }
            headerFont.Dispose();
        }
    }
    public class ZHeaderCtrl : Panel
    {
        /// <summary>
        /// The list cannot be replaced from outside, but cells can be added to or removed from it.
        /// </summary>
        public List<ZHeaderCell> Columns { get { return _columns; } private set{_columns = value;} }
        private List<ZHeaderCell> _columns = new List<ZHeaderCell>();

        public ZHeaderCtrl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.FillRectangle(SystemBrushes.ButtonFace, this.ClientRectangle);
            for (int i = 0; i < Columns.Count; ++i)
                Columns[i].OnPaint(e.Graphics, this.Font);
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // Cells are placed edge to edge, each as tall as the control: widths 100 and 80 give x
            // = 0 and x = 100.
            int x = 0;
            for (int i = 0; i < Columns.Count; ++i)
            {
                Rectangle rect = new Rectangle(x, this.ClientRectangle.Y, Columns[i].Width, this.Height);
                Columns[i].ClientRect = rect;
                x += Columns[i].Width;
            }

            if (Columns.Count > 0)
            {
                // Last cell width = client width − end of the row + its own width. With a 300 px
                // client and widths 100 + 80 that is 300 − 180 + 80 = 200, reaching the edge; at
                // 150 px it shrinks to 50. At zero or less the cell keeps its set width.
                int width = this.ClientRectangle.Width - x + Columns[Columns.Count - 1].ClientRect.Width;
                if (width > 0)
                {
                    Rectangle rect = new Rectangle(Columns[Columns.Count - 1].ClientRect.Location, new Size(width, this.Height));
                    Columns[Columns.Count - 1].ClientRect = rect;
                }
            }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Only the first cell containing the point is pressed; a press outside all cells just
            // repaints.
            for (int i = 0; i < Columns.Count; ++i)
            {
                if (Columns[i].ClientRect.Contains(e.Location) == true)
                {
                    Columns[i].Selected = true;
                    break;
                }
            }

            this.Invalidate();
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            // All cells are released, whichever was pressed.
            for (int i = 0; i < Columns.Count; ++i)
                Columns[i].Selected = false;

            this.Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Reset on each move, then switched to a split cursor inside an 8 px band centred on
            // the right edge of any cell but the last.
            this.Cursor = Cursors.Arrow;

            for (int i = 0; i < Columns.Count-1; ++i)
            {
                Rectangle rc = new Rectangle(
                    new Point(Columns[i].ClientRect.Right - 4, Columns[i].ClientRect.Top),
                    new Size(8, Columns[i].ClientRect.Height)
                    );
                if (rc.Contains(e.Location) == true)
                    this.Cursor = Cursors.VSplit;
            }
        }
    }
}
