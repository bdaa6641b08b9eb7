/*
 * A collapsible panel: a 16-pixel header strip on the top or left holds a close button, a drawer
 * button and a grip, and the rest holds a content Panel. Each resize recomputes the header, body
 * and grip rectangles, places both buttons and the content panel, then repaints the grip. The
 * drawer button only flips Expanded and its arrow and raises an event; HideContent and ShowContent
 * change the size, which triggers that same relayout. Right and Bottom headers get no header
 * layout or grip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZGuiLib
{
    public class ZDrawerPanel : Control
    {        
        private Panel _contentCtrl = new Panel();

        public event EventHandler OnDrawerButtonClicked;
        public event EventHandler OnCloseButtonClicked;
        
        protected ZDrawerButton DrawerButton;
        protected ZCloseButton CloseButton;
        /// <summary>
        /// Computed in OnSizeChanged and read by OnPaint and ContentReLayout; empty until the first
        /// resize.
        /// </summary>
        protected Rectangle _rcHeader = Rectangle.Empty;
        protected Rectangle _rcBody = Rectangle.Empty;
        protected Rectangle _rcHandler = Rectangle.Empty;
        public DirectionType HeaderPosition { get; set; }
        public bool Expanded { get; set; }
        /// <summary>
        /// Header thickness, also the size HideContent collapses to; the buttons are
        /// BUTTON_WIDTH-pixel squares.
        /// </summary>
        private const int HEADER_HEIGHT = 16;
        private const int BUTTON_WIDTH = 12;

        public Panel ContentCtrl
        {
            get { return _contentCtrl; }
        }
        
        public ZDrawerPanel()
            : base()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw, true);

            DrawerButton = new ZDrawerButton();
            CloseButton = new ZCloseButton();
            DrawerButton.Parent = this;
            CloseButton.Parent = this;
            // Expanded starts true so the first layout shows the expanded arrow.
            Expanded = true;
            
            DrawerButton.MouseClick += new MouseEventHandler(DrawerButton_MouseClick);
            CloseButton.MouseClick += new MouseEventHandler(CloseButton_MouseClick);

            HeaderPosition = DirectionType.Top;
            _contentCtrl.Visible = true;
            _contentCtrl.Parent = this;
        }

        /// <summary>
        /// The event is raised before Hide, so handlers still see the panel visible.
        /// </summary>
        void CloseButton_MouseClick(object sender, MouseEventArgs e)
        {
            if (OnCloseButtonClicked != null)
            {
                OnCloseButtonClicked.Invoke(this, new EventArgs());
            }
            this.Hide();
        }

        /// <summary>
        /// Flips Expanded and points the arrow; it does not resize the panel or hide the content.
        /// </summary>
        void DrawerButton_MouseClick(object sender, MouseEventArgs e)
        {
            this.Expanded = !this.Expanded;
            if (HeaderPosition == DirectionType.Top)
            {
                DrawerButton.Direction = Expanded ? DirectionType.Top : DirectionType.Bottom;
            }
            else if (HeaderPosition == DirectionType.Left)
            {
                DrawerButton.Direction = Expanded ? DirectionType.Left : DirectionType.Right;
            }
            if (OnDrawerButtonClicked != null)
            {
                OnDrawerButtonClicked.Invoke(this, new EventArgs());
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            if (HeaderPosition == DirectionType.Top)
            {
                // Two 3-pixel strips, at 3 and 7 pixels below the grip's top, each drawn with a
                // light top and a dark bottom edge, give two raised ridges across the grip.
                Rectangle rcHandlerMoveLine = new Rectangle(this._rcHandler.Location, new Size(this._rcHandler.Width, 3));
                rcHandlerMoveLine.Offset(0, 3);
                ZDrawHelper.Draw3DRectangle(g, rcHandlerMoveLine);
                rcHandlerMoveLine.Offset(0, 4);
                ZDrawHelper.Draw3DRectangle(g, rcHandlerMoveLine);
            }
            else if(HeaderPosition == DirectionType.Left)
            {
                // Same grip turned sideways: vertical strips 3 and 7 pixels right of the grip's
                // left edge.
                Rectangle rcHandlerMoveLine = new Rectangle(new Point(this._rcHandler.Left, this._rcHandler.Top), new Size(3, this._rcHandler.Height));

                rcHandlerMoveLine.Offset(3, 0);
                ZDrawHelper.Draw3DRectangle(g, rcHandlerMoveLine);
                rcHandlerMoveLine.Offset(4, 0);
                ZDrawHelper.Draw3DRectangle(g, rcHandlerMoveLine);
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // Layout works in a 4-pixel inset. Top example: a 200x150 client gives header
            // (4,4,192,16), body (4,20,192,126), grip width 192-24-2=166, drawer button at (172,4)
            // and close button at (184,4), ending at the inset's right edge, x=196.
            Rectangle rc = this.ClientRectangle;
            rc.Inflate(-4, -4);
            if (HeaderPosition == DirectionType.Top)
            {
                _rcHeader = new Rectangle(rc.Location,
                    new Size(rc.Width, HEADER_HEIGHT));

                _rcBody = new Rectangle(new Point(rc.X, rc.Y + HEADER_HEIGHT),
                    new Size(rc.Width, rc.Height - HEADER_HEIGHT));

                _rcHandler = new Rectangle(_rcHeader.Location,
                    new Size(rc.Width - BUTTON_WIDTH * 2 - 2, HEADER_HEIGHT));

                Rectangle rcBtn = new Rectangle(new Point(_rcHandler.Right + 2, _rcHandler.Top), new Size(BUTTON_WIDTH, BUTTON_WIDTH));

                DrawerButton.Location = rcBtn.Location;
                DrawerButton.Size = new Size(rcBtn.Width, rcBtn.Height);
                // The arrow follows Expanded, as the drawer button sets it, so a collapse that
                // resizes the panel keeps its arrow.
                DrawerButton.Direction = Expanded ? DirectionType.Top : DirectionType.Bottom;

                rcBtn.Offset(rcBtn.Width, 0);

                CloseButton.Location = rcBtn.Location;
                CloseButton.Size = new Size(rcBtn.Width, rcBtn.Height);

            }
            else if(HeaderPosition == DirectionType.Left)
            {
                // Left example: a 150x200 client gives header (4,4,16,192), body (20,4,126,192),
                // close button at (4,4), drawer button at (4,16) and a grip from y=30, 166 pixels
                // tall.
                _rcHeader = new Rectangle(rc.Location,
                    new Size(HEADER_HEIGHT, rc.Height));

                _rcBody = new Rectangle(new Point(rc.X + HEADER_HEIGHT, rc.Y),
                    new Size(rc.Width - HEADER_HEIGHT, rc.Height));

                // Left header: close button on top, drawer button below it, and the grip starts 26
                // pixels down, after both buttons and a 2-pixel gap, and ends with the header.
                _rcHandler = new Rectangle(new Point(_rcHeader.Left, _rcHeader.Top + BUTTON_WIDTH * 2 + 2),
                    new Size(HEADER_HEIGHT, _rcHeader.Height - BUTTON_WIDTH * 2 - 2));

                Rectangle rcBtn = new Rectangle(new Point(_rcHeader.Left, _rcHeader.Top),
                    new Size(BUTTON_WIDTH, BUTTON_WIDTH));

                CloseButton.Location = rcBtn.Location;
                CloseButton.Size = new Size(rcBtn.Width, rcBtn.Height);

                rcBtn.Offset(0, rcBtn.Height);
                DrawerButton.Location = rcBtn.Location;
                DrawerButton.Size = new Size(rcBtn.Width, rcBtn.Height);
                DrawerButton.Direction = Expanded ? DirectionType.Left : DirectionType.Right;
            }

            // The content panel follows _rcBody, so the rectangles must be computed first.
            ContentReLayout();

            // Repaints so the grip lines follow the new _rcHandler.
            this.Invalidate();
        }

        protected void ContentReLayout()
        {
            this.ContentCtrl.Location = _rcBody.Location;
            this.ContentCtrl.Size = _rcBody.Size;
        }

        /// <summary>
        /// Collapses the panel to the header's 16-pixel thickness, keeping the other dimension, and
        /// hides the content; the size change reruns the layout.
        /// </summary>
        public void HideContent()
        {
            if (HeaderPosition == DirectionType.Top)
            {
                this.Size = new Size(this.ClientRectangle.Width, HEADER_HEIGHT);
            }
            else if (HeaderPosition == DirectionType.Left)
            {
                this.Size = new Size(HEADER_HEIGHT, this.ClientRectangle.Height);
            }
            this.ContentCtrl.Visible = false;
        }

        /// <summary>
        /// Only rc.Size is used; its location is ignored. The content is shown again after the
        /// resize.
        /// </summary>
        public void ShowContent(Rectangle rc)
        {
            this.Size = rc.Size;
            this.ContentCtrl.Visible = true;
        }

        public void EnableCloseButton(bool en)
        {
            this.CloseButton.Enabled = en;
        }

        public void EnableDrawerButton(bool en)
        {
            this.DrawerButton.Enabled = en;
        }
    }
}
