/*
 * Draws two owner-painted push buttons. ZButton paints its face through ZDrawHelper.DrawButton. It
 * uses State.Down while the protected Selected flag is set and State.Normal otherwise. Mouse down
 * sets the flag and mouse up clears it, and each calls Invalidate so the next paint shows the
 * change. ZDrawerButton paints that face first, then fills a small triangle over it whose
 * orientation follows Direction and which moves one pixel down and right while pressed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZGuiLib
{
    public class ZButton : Control
    {
        /// <summary>
        /// Set between mouse down and mouse up, and read by both painters to draw the pressed look.
        /// </summary>
        protected bool Selected { get; set; }

        public ZButton()
        {
            // ResizeRedraw repaints the whole face on a size change, since everything drawn is
            // derived from ClientRectangle.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }


        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (Selected)
            {
                ZDrawHelper.DrawButton(e.Graphics, State.Down, ClientRectangle);
            }
            else
            {
                ZDrawHelper.DrawButton(e.Graphics, State.Normal, ClientRectangle);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // While disabled, the press is ignored completely: the base handler does not run and
            // the face stays normal.
            if (Enabled)
            {
                base.OnMouseDown(e);
                Selected = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (Enabled)
            {
                base.OnMouseUp(e);
                Selected = false;
                Invalidate();
            }
        }
    }


    public class ZDrawerButton : ZButton
    {
        protected DirectionType _direction;

        public DirectionType Direction
        {
            get
            {
                return _direction;
            }
            set
            {
                _direction = value;
                Invalidate();
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var rect = ClientRectangle;

            var brush = Enabled ? Brushes.Black : Brushes.Gray;

            Point[] points = new Point[3];

            // Each branch shrinks the client rectangle, moves it one pixel up and left, and moves
            // it back while pressed. For a 16x16 Top button, Inflate(-2,-3) gives (2,3,12,10) and
            // Offset gives (1,2,12,10), so the points are (1,2), (13,2) and (7,12): the flat edge
            // is on top and the point at the bottom.
            if (Direction == DirectionType.Top)
            {
                rect.Inflate(-2, -3);
                rect.Offset(-1, -1);
                
                if (Selected)
                {
                    rect.Offset(1, 1);
                }

                points[0].X = rect.Left;
                points[0].Y = rect.Top;
                points[1].X = rect.Right;
                points[1].Y = rect.Top;
                points[2].X = rect.Left + rect.Width / 2;
                points[2].Y = rect.Bottom;
            }
            else if (Direction == DirectionType.Left)
            {
                // Left and Right shrink more across than down, so the flat edge is vertical and
                // the point sits at mid-height on the other side.
                rect.Inflate(-3, -2);

                rect.Offset(-1, -1);

                if (Selected)
                {
                    rect.Offset(1, 1);
                }

                points[0].X = rect.Left;
                points[0].Y = rect.Top;
                points[1].X = rect.Left;
                points[1].Y = rect.Bottom;
                points[2].X = rect.Right;
                points[2].Y = rect.Top + rect.Height / 2;
            }
            else if (Direction == DirectionType.Bottom)
            {
                rect.Inflate(-2, -3);
                rect.Offset(-1, -1);

                if (Selected)
                {
                    rect.Offset(1, 1);
                }

                points[0].X = rect.Left;
                points[0].Y = rect.Bottom;
                points[1].X = rect.Right;
                points[1].Y = rect.Bottom;
                points[2].X = rect.Left + rect.Width / 2;
                points[2].Y = rect.Top;
            }
            else if (Direction == DirectionType.Right)
            {
                rect.Inflate(-3, -2);
                rect.Offset(-1, -1);

                if (Selected)
                {
                    rect.Offset(1, 1);
                }

                points[0].X = rect.Right;
                points[0].Y = rect.Top;
                points[1].X = rect.Right;
                points[1].Y = rect.Bottom;
                points[2].X = rect.Left;
                points[2].Y = rect.Top + rect.Height / 2;
            }

            // If Direction matches none of the four branches, all three points stay at (0,0) and
            // nothing visible is filled.
            e.Graphics.FillPolygon(brush, points);
        }
    }

}
