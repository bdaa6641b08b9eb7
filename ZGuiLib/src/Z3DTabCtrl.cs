/*
 * Draws a tab control entirely by hand, with tabs along one edge and one panel per page filling
 * the rest. AddPage parents each page's panel to the control. OnSizeChanged then splits the client
 * area into a header strip, a tab strip, optional navigation buttons and a content area for the
 * current TabPosition, lays out every page's tab button along the strip and sizes every panel to
 * the content area. OnPaint draws from those stored rectangles, and OnMouseClick hit-tests the
 * same tab bounds to pick the selected page and show only its panel. Layout runs only on a size
 * change, so pages added or settings changed afterwards take effect at the next resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZGuiLib
{
    public class Z3DTabCtrl : Control
    {
        /// <summary>
        /// Read only by OnSizeChanged; when false, the previous, next and hide button rectangles
        /// keep what they last held, Empty at first.
        /// </summary>
        public bool ShowNavigationButton { get; set; }
        /// <summary>
        /// Also read only by OnSizeChanged, so a change shows after the next resize. Left and Right
        /// stack tabs along y; Top and Bottom run them along x.
        /// </summary>
        public TabAlignment TabPosition { get; set; }
        /// <summary>
        /// Set by a tab click. Setting it directly changes only which tab is drawn raised, not
        /// which panel is visible; an out-of-range value draws no raised tab.
        /// </summary>
        public int SelectedIndex { get; set; }

        /// <summary>
        /// List order is the tab order and the index space of SelectedIndex.
        /// </summary>
        List<Z3DTabPage> Pages = new List<Z3DTabPage>();

        /// <summary>
        /// Thickness of the header strip across its edge, in pixels.
        /// </summary>
        const int HeaderHeight = 26;
        /// <summary>
        /// Gap before the first tab along the strip; also the extra length a tab gets when its page
        /// has an image.
        /// </summary>
        const int HeaderOffset = 20;
        /// <summary>
        /// Also the side of the square icon drawn in a tab, and the step between the stacked
        /// navigation buttons in both directions.
        /// </summary>
        const int NavigationButtonWidth = 16;
        const int NavigationButtonHeight = 16;

        /// <summary>
        /// Layout rectangles, recomputed by OnSizeChanged and read by OnPaint; rcTabBtn is the
        /// strip the tabs sit in.
        /// </summary>
        Rectangle rcHeader = Rectangle.Empty;
        Rectangle rcTabBtn = Rectangle.Empty;
        Rectangle rcHideBtn = Rectangle.Empty;
        Rectangle rcPrevBtn = Rectangle.Empty;
        Rectangle rcNextBtn = Rectangle.Empty;

        /// <summary>
        /// rcContent is the client area minus the header and is framed in OnPaint.
        /// </summary>
        Rectangle rcClient = Rectangle.Empty;
        Rectangle rcContent = Rectangle.Empty;

        public Z3DTabCtrl()
        {
            // ResizeRedraw repaints the whole control on resize, and double buffering with all
            // painting in WM_PAINT avoids flicker from the many overlapping line draws.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            TabPosition = TabAlignment.Bottom;
            // Only assigned here, so tabs are drawn and hit-tested with a zero shift.
            tabButtonOffset = 0;
            ShowNavigationButton = false;
        }
        /// <summary>
        /// Any exception is caught and written to the console. With no page at SelectedIndex, e.g.
        /// with no pages, no tab is drawn selected.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                // The content frame is drawn first and unclipped, so the tabs painted next can
                // cover its edge.
                ZDrawHelper.Draw3DFrame(e.Graphics, rcContent);

                // The clip is the tab strip grown 5 px up and down and then moved up 3, i.e. 8 px
                // above and 2 px below the strip, leaving room for the selected tab's lines two
                // rows above its top.
                Rectangle clip = rcTabBtn;
                clip.Inflate(0, 5);
                clip.Offset(0, -3);

                // A raised first tab widens 3 px past the strip's left edge, so the clip gains 10
                // px on the left (inflate 5 each side, then shift left 5).
                if (SelectedIndex == 0)
                {
                    clip.Inflate(5, 0);
                    clip.Offset(-5, 0);
                    e.Graphics.SetClip(clip);
                }
                else
                    e.Graphics.SetClip(clip);

                // Unselected tabs go first and the selected one last, so its wider outline
                // overlaps its neighbours.
                for (int i = 0; i < Pages.Count; ++i)
                {
                    if (SelectedIndex != i)
                        DrawTab(e.Graphics, Pages[i], tabButtonOffset, false);
                }
                if (SelectedIndex >= 0 && SelectedIndex < Pages.Count)
                    DrawTab(e.Graphics, Pages[SelectedIndex], tabButtonOffset, true);
                // The clip is reset before the buttons, which sit outside the tab strip.
                e.Graphics.ResetClip();

                ZDrawHelper.DrawButton(e.Graphics, State.Normal, rcPrevBtn);
                ZDrawHelper.DrawButton(e.Graphics, State.Normal, rcNextBtn);
                ZDrawHelper.DrawButton(e.Graphics, State.Normal, rcHideBtn);
            }
            catch(Exception ex)
            {
                Console.WriteLine(string.Format("ZGuiLib.Z3DTabCtrl.OnPaint catch Exception:{0}", ex.Message));
            }
        }
        /// <summary>
        /// Draws one tab as a raised 3D box from page.TabButtonBounds shifted by offset along x.
        /// The selected form is 3 px wider on each side and reaches 4 px lower than the unselected
        /// one, whose bottom is pulled 2 px up.
        /// </summary>
        void DrawTab(Graphics g, Z3DTabPage page, int offset, bool selected)
        {
            // Text is centred both ways, never wrapped and not clipped to its rectangle.
            StringFormat format = StringFormat.GenericTypographic;
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            format.FormatFlags |= StringFormatFlags.NoWrap;
            format.FormatFlags |= StringFormatFlags.NoClip;
            format.Alignment = StringAlignment.Center;
            format.LineAlignment = StringAlignment.Center;

            Rectangle rect = page.TabButtonBounds;
            g.PageUnit = GraphicsUnit.Pixel;

            // Net effect of the two inflates and the offset: left −3, width +6, top unchanged,
            // height +2. E.g. bounds (20, 0, 54, 23) become (17, 0, 60, 25).
            if (selected == true)
            {
                rect.Inflate(3, 2);
                rect.Inflate(0, -1);
                rect.Offset(offset, 1);
                g.FillRectangle(SystemBrushes.Control, rect);

                // The two rows just above the tab are repainted in the face colour, so nothing
                // drawn earlier there separates the raised tab from the area above it.
                g.DrawLine(ZDrawHelper.PenControlFace, new Point(rect.Left, rect.Top - 1), new Point(rect.Right - 1, rect.Top - 1));
                g.DrawLine(ZDrawHelper.PenControlFace, new Point(rect.Left, rect.Top - 2), new Point(rect.Right - 1, rect.Top - 2));
                // Light left edge, dark and black right and bottom edges, giving the
                // lit-from-top-left raised look.
                g.DrawLine(ZDrawHelper.PenLightLight, new Point(rect.Left, rect.Top - 1), new Point(rect.Left, rect.Bottom - 3));
                g.DrawLine(ZDrawHelper.PenControlFace, new Point(rect.Left + 1, rect.Top), new Point(rect.Left + 1, rect.Bottom - 3));
                g.DrawLine(ZDrawHelper.PenDrak, new Point(rect.Left + 1, rect.Bottom - 2), new Point(rect.Left + 1, rect.Bottom - 1));
                g.DrawLine(ZDrawHelper.PenBlack, new Point(rect.Left + 1, rect.Bottom - 1), new Point(rect.Right - 1, rect.Bottom - 1));
                g.DrawLine(ZDrawHelper.PenDrak, new Point(rect.Left + 1, rect.Bottom - 1), new Point(rect.Right - 2, rect.Bottom - 1));
                g.DrawLine(ZDrawHelper.PenBlack, new Point(rect.Left + 3, rect.Bottom), new Point(rect.Right - 2, rect.Bottom));
                g.DrawLine(ZDrawHelper.PenBlack, new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom - 2));
                g.DrawLine(ZDrawHelper.PenDrak, new Point(rect.Right - 1, rect.Top - 2), new Point(rect.Right - 1, rect.Bottom - 2));
                g.DrawLine(ZDrawHelper.PenDrak, new Point(rect.Right - 1, rect.Bottom - 2), new Point(rect.Right - 2, rect.Bottom - 2));

                // The text area is the tab inset 2 px and moved 1 px down.
                rect.Inflate(-2, -2);
                rect.Offset(0, 1);

                if (page.Img == null)
                    g.DrawString(page.Text, Font, Brushes.Black, rect, format);
                else
                {
                    // Icon: a 16 px square 4 px from the left and 1 px down. Text: narrowed 16 px
                    // each side then moved 12 right, so in a 56 px wide area the text spans from
                    // 28 px in to 4 px short of the right edge, clear of the icon at 4 to 20 px.
                    Rectangle rc1 = new Rectangle(rect.Location, new Size(NavigationButtonWidth, NavigationButtonWidth));
                    Rectangle rc2 = rect;

                    rc1.Offset(4, 1);
                    rc2.Inflate(-NavigationButtonWidth, 0);
                    rc2.Offset(12, 0);
                    // The whole image, measured in pixels, is scaled into the 16 px square.
                    GraphicsUnit unit = GraphicsUnit.Pixel;
                    g.DrawImage(page.Img,
                          rc1,
                        page.Img.GetBounds(ref unit), GraphicsUnit.Pixel);
                    g.DrawString(page.Text, Font, Brushes.Black, rc2, format);
                }
            }
            else
            {
                // Unselected: the top stays and the bottom moves 2 px up, e.g. (20, 0, 54, 23)
                // becomes (20, 0, 54, 21).
                rect.Inflate(0, -1);
                rect.Offset(offset, -1);
                g.FillRectangle(SystemBrushes.Control, rect);

                // Same edges as the selected form, minus the two top rows, and with the right dark
                // line starting at the top rather than 2 px above it.
                g.DrawLine(ZDrawHelper.PenLightLight, new Point(rect.Left, rect.Top), new Point(rect.Left, rect.Bottom - 3));
                g.DrawLine(ZDrawHelper.PenControlFace, new Point(rect.Left + 1, rect.Top), new Point(rect.Left + 1, rect.Bottom - 3));
                g.DrawLine(ZDrawHelper.PenDrak, new Point(rect.Left + 1, rect.Bottom - 2), new Point(rect.Left + 1, rect.Bottom - 1));
                g.DrawLine(ZDrawHelper.PenBlack, new Point(rect.Left + 1, rect.Bottom - 1), new Point(rect.Right - 1, rect.Bottom - 1));
                g.DrawLine(ZDrawHelper.PenDrak, new Point(rect.Left + 1, rect.Bottom - 1), new Point(rect.Right - 2, rect.Bottom - 1));
                g.DrawLine(ZDrawHelper.PenBlack, new Point(rect.Left + 3, rect.Bottom), new Point(rect.Right - 2, rect.Bottom));
                g.DrawLine(ZDrawHelper.PenBlack, new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom - 2));
                g.DrawLine(ZDrawHelper.PenDrak, new Point(rect.Right - 1, rect.Top), new Point(rect.Right - 1, rect.Bottom - 2));
                g.DrawLine(ZDrawHelper.PenDrak, new Point(rect.Right - 1, rect.Bottom - 2), new Point(rect.Right - 2, rect.Bottom - 2));

                // Inset 2 px without the extra 1 px drop the selected tab gets.
                rect.Inflate(-2, -2);

                Rectangle rc1;
                Rectangle rc2;

                if (page.Img == null)
                {
                    rc1 = rect;
                    g.DrawString(page.Text, Font, Brushes.Black, rc1, format);
                }
                else
                {
                    // Same icon and text split as the selected tab, except the icon is not dropped
                    // by 1 px.
                    rc1 = new Rectangle(rect.Location, new Size(NavigationButtonWidth, NavigationButtonWidth));
                    rc2 = rect;
                    rc1.Offset(4, 0);
                    rc2.Inflate(-NavigationButtonWidth, 0);
                    rc2.Offset(12, 0);
                    GraphicsUnit unit = GraphicsUnit.Pixel;
                    g.DrawImage(page.Img, rc1, page.Img.GetBounds(ref unit), GraphicsUnit.Pixel);
                    g.DrawString(page.Text, Font, Brushes.Black, rc2, format);
                }
            }
        }
        /// <summary>
        /// Recomputes the layout rectangles, then the tab bounds, then the panel bounds, and
        /// repaints. AddPage and the property setters do not call it.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            rcClient = ClientRectangle;

            // The 26 px header minus a 16 px button leaves 10, so a 5 px shift centres each
            // navigation button across the header.
            int offset = 5;

            // Left: a 26 px column down the left edge, with tabs starting 20 px down. With buttons
            // the strip loses 3 × 16 px at its end and the buttons stack there; at 200 px height
            // the strip runs from 20 to 152 and the buttons start at 152, 168 and 184.
            if (TabPosition == TabAlignment.Left)
            {
                if (ShowNavigationButton)
                {
                    rcHeader = new Rectangle(rcClient.Location, new Size(HeaderHeight, rcClient.Height));
                    rcTabBtn = new Rectangle(new Point(rcHeader.Left, rcHeader.Top + HeaderOffset), new Size(rcHeader.Width, rcHeader.Height - 3 * NavigationButtonWidth - HeaderOffset));
                    rcPrevBtn = new Rectangle(new Point(rcTabBtn.Left, rcTabBtn.Bottom), new Size(NavigationButtonWidth, NavigationButtonHeight));
                    rcPrevBtn.Offset(offset, 0);
                    rcNextBtn = rcPrevBtn;
                    rcNextBtn.Offset(0, NavigationButtonWidth);
                    rcHideBtn = rcNextBtn;
                    rcHideBtn.Offset(0, NavigationButtonWidth);
                    rcContent = new Rectangle(new Point(rcHeader.Right, rcHeader.Top), new Size(rcClient.Width - rcHeader.Width, rcClient.Height));
                }
                else
                {
                    rcHeader = new Rectangle(rcClient.Location, new Size(HeaderHeight, rcClient.Height));
                    rcTabBtn = new Rectangle(new Point(rcHeader.Left, rcHeader.Top + HeaderOffset), new Size(rcHeader.Width, rcHeader.Height - HeaderOffset));
                    rcContent = new Rectangle(new Point(rcHeader.Right, rcHeader.Top), new Size(rcClient.Width - rcHeader.Width, rcClient.Height));
                }
            }
            else if (TabPosition == TabAlignment.Bottom)
            {
                // Bottom: a 26 px row along the bottom, with tabs starting 20 px in. With buttons
                // they follow the strip in a row; at 300 px width the strip spans 20 to 252 and
                // the buttons start at 252, 268 and 284.
                if (ShowNavigationButton)
                {
                    rcHeader = new Rectangle(new Point(rcClient.Left, rcClient.Bottom - HeaderHeight), new Size(rcClient.Width, HeaderHeight));
                    rcTabBtn = new Rectangle(new Point(rcHeader.Left + HeaderOffset, rcHeader.Bottom - HeaderHeight), new Size(rcHeader.Width - 3 * NavigationButtonWidth - HeaderOffset, rcHeader.Height));
                    rcPrevBtn = new Rectangle(new Point(rcTabBtn.Right, rcTabBtn.Top), new Size(NavigationButtonWidth, NavigationButtonHeight));
                    rcPrevBtn.Offset(0, offset);
                    rcNextBtn = rcPrevBtn;
                    rcNextBtn.Offset(NavigationButtonWidth, 0);
                    rcHideBtn = rcNextBtn;
                    rcHideBtn.Offset(NavigationButtonWidth, 0);
                    rcContent = new Rectangle(new Point(rcClient.Left, rcClient.Top), new Size(rcClient.Width, rcClient.Height - rcHeader.Height));
                }
                else
                {
                    rcHeader = new Rectangle(new Point(rcClient.Left, rcClient.Bottom - HeaderHeight), new Size(rcClient.Width, HeaderHeight));
                    rcTabBtn = new Rectangle(new Point(rcHeader.Left + HeaderOffset, rcHeader.Bottom - HeaderHeight), new Size(rcHeader.Width - HeaderOffset, rcHeader.Height));
                    rcContent = new Rectangle(new Point(rcClient.Left, rcClient.Top), new Size(rcClient.Width, rcClient.Height - rcHeader.Height));
                }
            }
            else if (TabPosition == TabAlignment.Top)
            {
                // Top mirrors Bottom, with the header at the top and the content below it.
                if (ShowNavigationButton)
                {
                    rcHeader = new Rectangle(new Point(rcClient.Left, rcClient.Top), new Size(rcClient.Width, HeaderHeight));
                    rcTabBtn = new Rectangle(new Point(rcHeader.Left + HeaderOffset, rcHeader.Top), new Size(rcHeader.Width - 3 * NavigationButtonWidth - HeaderOffset, rcHeader.Height));
                    rcPrevBtn = new Rectangle(new Point(rcTabBtn.Right, rcTabBtn.Top), new Size(NavigationButtonWidth, NavigationButtonHeight));
                    rcPrevBtn.Offset(0, offset);
                    rcNextBtn = rcPrevBtn;
                    rcNextBtn.Offset(NavigationButtonWidth, 0);
                    rcHideBtn = rcNextBtn;
                    rcHideBtn.Offset(NavigationButtonWidth, 0);
                    rcContent = new Rectangle(new Point(rcHeader.Left, rcHeader.Bottom), new Size(rcClient.Width, rcClient.Height - rcHeader.Height));
                }
                else
                {
                    rcHeader = new Rectangle(new Point(rcClient.Left, rcClient.Top), new Size(rcClient.Width, HeaderHeight));
                    rcTabBtn = new Rectangle(new Point(rcHeader.Left + HeaderOffset, rcHeader.Top), new Size(rcHeader.Width - HeaderOffset, rcHeader.Height));
                    rcContent = new Rectangle(new Point(rcHeader.Left, rcHeader.Bottom), new Size(rcClient.Width, rcClient.Height - rcHeader.Height));
                }
            }
            else if (TabPosition == TabAlignment.Right)
            {
                // Right mirrors Left, with the header against the right edge and the content to
                // its left.
                if (ShowNavigationButton)
                {
                    rcHeader = new Rectangle(new Point(rcClient.Right - HeaderHeight, rcClient.Top), new Size(HeaderHeight, rcClient.Height));
                    rcTabBtn = new Rectangle(new Point(rcHeader.Left, rcHeader.Top + HeaderOffset), new Size(rcHeader.Width, rcHeader.Height - 3 * NavigationButtonWidth - HeaderOffset));
                    rcPrevBtn = new Rectangle(new Point(rcTabBtn.Left, rcTabBtn.Bottom), new Size(NavigationButtonWidth, NavigationButtonHeight));
                    rcPrevBtn.Offset(offset, 0);
                    rcNextBtn = rcPrevBtn;
                    rcNextBtn.Offset(0, NavigationButtonWidth);
                    rcHideBtn = rcNextBtn;
                    rcHideBtn.Offset(0, NavigationButtonWidth);
                    rcContent = new Rectangle(rcClient.Location, new Size(rcClient.Width - rcHeader.Width, rcClient.Height));
                }
                else
                {
                    rcHeader = new Rectangle(new Point(rcClient.Right - HeaderHeight, rcClient.Top), new Size(HeaderHeight, rcClient.Height));
                    rcTabBtn = new Rectangle(new Point(rcHeader.Left, rcHeader.Top + HeaderOffset), new Size(rcHeader.Width, rcHeader.Height - HeaderOffset));
                    rcContent = new Rectangle(rcClient.Location, new Size(rcClient.Width - rcHeader.Width, rcClient.Height));
                }
            }

            // Tabs are placed left to right along x, or top to bottom along y for the Left and
            // Right positions, where the header is only 26 px wide.
            int tabx = rcTabBtn.Left;
            int taby = rcTabBtn.Top;

            // A temporary Graphics for measuring tab text; it is disposed once the tab loop ends.
            Graphics g = CreateGraphics();

            for (int i = 0; i < Pages.Count; ++i)
            {
                Z3DTabPage page = Pages[i];
                // Tab length is the measured text width plus 14 px, plus 20 more with an image: a
                // 40 px label gives 54, or 74 with an icon.
                int length = (int)ZDrawHelper.GetStringSize(g, Font, page.Text).Width + 14;
                int height = rcTabBtn.Height;
                if (page.Img != null)
                    length += HeaderOffset;

                // Horizontal tabs are 3 px shorter than the strip.
                height -= 3;

                if (TabPosition == TabAlignment.Left || TabPosition == TabAlignment.Right)
                {
                    // On a vertical strip the length runs along y and the tab is 3 px narrower
                    // than the strip.
                    page.TabButtonBounds = new Rectangle(new Point(tabx, taby), new Size(rcTabBtn.Width - 3, length));
                    // Each tab starts 1 px after the previous one; tabs running past the strip's
                    // end are cut off by OnPaint's clip.
                    taby += length + 1;
                }
                else
                {
                    page.TabButtonBounds = new Rectangle(new Point(tabx, taby), new Size(length, height));
                    tabx += length + 1;
                }
            }

            g.Dispose();

            // Every panel gets the same bounds, the content area inset 5 px on each side: a 300 ×
            // 174 area at (0, 0) gives panels at (5, 5) sized 290 × 164. Only visibility tells
            // them apart.
            Rectangle rcContentEx = rcContent;
            rcContentEx.Inflate(-5, -5);
            for (int i = 0; i < Pages.Count; ++i)
            {
                Pages[i].Content.Location = rcContentEx.Location;
                Pages[i].Content.Size = rcContentEx.Size;
            }

            Invalidate();
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Undoes the draw-time shift so the point matches the stored, unshifted tab bounds.
            Point pt = new Point(e.X - tabButtonOffset, e.Y);
            for (int i = 0; i < Pages.Count; ++i)
            {
                // Hit-tests the stored bounds, not the widened raised shape, and the first match
                // wins; clicks outside every tab, the navigation buttons included, do nothing.
                if (Pages[i].TabButtonBounds.Contains(pt) == true)
                {
                    SelectedIndex = i;
                    // Every panel is hidden and the hit one shown, even when it was already
                    // selected.
                    HideAllPages();
                    Pages[i].Content.Visible = true;
                    Invalidate();
                    return;
                }
            }
        }
        void HideAllPages()
        {
            for (int i = 0; i < Pages.Count; ++i)
            {
                if (Pages[i].Content != null)
                    Pages[i].Content.Visible = false;
            }
        }

        /// <summary>
        /// Tab Button의 x position offset
        /// </summary>
        private int tabButtonOffset;

        /// <summary>
        /// Parents the panel and appends the page without hiding the panel, changing SelectedIndex
        /// or laying out; tab and panel bounds come only with the next OnSizeChanged.
        /// </summary>
        public void AddPage(Z3DTabPage page)
        {
            page.Content.Parent = this;
            Pages.Add(page);
        }
        /// <summary>
        /// The removed pages' panels are taken out of this control.
        /// </summary>
        public void ClearPages()
        {
            for (int i = 0; i < Pages.Count; ++i)
            {
                Controls.Remove(Pages[i].Content);
            }
            // SelectedIndex is left unchanged; OnPaint's range check then draws no raised tab.
            Pages.Clear();
        }
    }
    /// <summary>
    /// One tab page: label text, an optional icon, tab bounds written by the control's layout, and
    /// its own panel.
    /// </summary>
    public class Z3DTabPage
    {
        public Image Img { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// tab button의 위치 정보
        /// </summary>
        public Rectangle TabButtonBounds { get; set; }
        /// <summary>
        /// parent-child관계가 설정된 컨트롤
        /// </summary>
        public Panel Content { get { return _content; } }
        /// <summary>
        /// Created with the page and never replaced, so Content is not null.
        /// </summary>
        private Panel _content = new Panel();

        public Z3DTabPage()
        {
            // Default label when no name is given.
            Text = "tab";
        }
        public Z3DTabPage(string name)
        {
            Text = name;
        }
    }
}
