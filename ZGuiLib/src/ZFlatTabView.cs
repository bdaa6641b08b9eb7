/*
 * Shows a set of pages in a body panel, with slanted tabs and four navigation buttons in a header
 * strip along the bottom edge. OnSizeChanged splits the client area into body and header
 * rectangles and places the buttons and the body panel. OnPaint then lays out each tab's
 * HeaderBounds from its measured name and draws the tabs. Tab and button clicks go through
 * SwitchToTabpage, which sets SelectedIndex, hides every page and shows the chosen one. Pages are
 * added by name or by embedding a Form, and each lives both in TabPages and as a child of the body
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZGuiLib
{
    public class ZFlatTabView : Panel
    {
        /// <summary>
        /// Layout rectangles, rebuilt on every size change and read by painting and by page
        /// creation.
        /// </summary>
        Rectangle _rcBody;
        Rectangle _rcHeader;

        Rectangle _buttonsRect;
        Rectangle _tabsRect;

        Rectangle _clientRect;

        /// <summary>
        /// Position in TabPages of the shown page. It stays 0 while the list is empty, so every
        /// navigation button then does nothing, because SwitchToTabpage returns when the index is
        /// unchanged.
        /// </summary>
        public int SelectedIndex { get; private set; }

        /// <summary>
        /// Source of each new page's Index; it only counts up.
        /// </summary>
        int _index = 0;

        private const int HeaderHeight = 18;
        /// <summary>
        /// Each tab's bottom corners are pulled in by Slope, and neighbouring tabs overlap by the
        /// same amount.
        /// </summary>
        private const int Slope = 10;
        private const int ButtonCount = 4;

        /// <summary>
        /// These pass straight through to the buttons, which exist before the constructor body runs
        /// because they are created by field initializers.
        /// </summary>
        public ImageList ButtonFirstImages { get { return _tabButtonFirst.ImgList; } set { _tabButtonFirst.ImgList = value; } }
        public ImageList ButtonPrevImages { get { return _tabButtonPrev.ImgList; } set { _tabButtonPrev.ImgList = value; } }
        public ImageList ButtonNextImages { get { return _tabButtonNext.ImgList; } set { _tabButtonNext.ImgList = value; } }
        public ImageList ButtonLastImages { get { return _tabButtonLast.ImgList; } set { _tabButtonLast.ImgList = value; } }

        public List<ZFlatTabViewPage> TabPages { get { return _tabPages; } }

        public ZFlatTabView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, true);

            // The navigation buttons are children of this control; OnSizeChanged gives them their
            // position and size.
            Controls.Add(_tabButtonFirst);
            Controls.Add(_tabButtonPrev);
            Controls.Add(_tabButtonNext);
            Controls.Add(_tabButtonLast);

            SelectedIndex = 0;

            _tabButtonFirst.MouseClick += _tabButtonFirst_MouseClick;
            _tabButtonPrev.MouseClick += _tabButtonPrev_MouseClick;
            _tabButtonNext.MouseClick += _tabButtonNext_MouseClick;
            _tabButtonLast.MouseClick += _tabButtonLast_MouseClick;

            // Parent of every page; each page docks to fill it.
            _panelBody = new Panel();
            _panelBody.Parent = this;
            _panelBody.Visible = true;
        }

        private void _tabButtonLast_MouseClick(object sender, MouseEventArgs e)
        {
            SwitchToTabpage(Math.Max(TabPages.Count - 1, 0));
        }

        private void _tabButtonNext_MouseClick(object sender, MouseEventArgs e)
        {
            // Clamped to the last page: at index 2 of three pages, Min(3, 2) keeps 2 and nothing
            // changes.
            SwitchToTabpage(Math.Min(SelectedIndex + 1, Math.Max(TabPages.Count - 1, 0)));
        }

        private void _tabButtonPrev_MouseClick(object sender, MouseEventArgs e)
        {
            SwitchToTabpage(Math.Max(SelectedIndex - 1, 0));
        }

        private void _tabButtonFirst_MouseClick(object sender, MouseEventArgs e)
        {
            SwitchToTabpage(0);
        }
        
        List<ZFlatTabViewPage> _tabPages = new List<ZFlatTabViewPage>();
        
        ZButtonEx _tabButtonFirst = new ZButtonEx();
        ZButtonEx _tabButtonPrev = new ZButtonEx();
        ZButtonEx _tabButtonNext = new ZButtonEx();
        ZButtonEx _tabButtonLast = new ZButtonEx();

        Panel _panelBody;
        
        
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                Graphics g = e.Graphics;

                var rect = ClientRectangle;

                ZDrawHelper.DrawRectSunk2(g, rect);

                // Tabs are laid out at paint time, so HeaderBounds, which OnMouseDown hit-tests,
                // is empty until the first paint. Each tab is as wide as its measured name plus
                // 30, and tab i moves left by Slope times i. Widths 50 and 60 starting at x=66
                // give tabs spanning 66..116 and 106..166, which overlap by 10.
                var topleft = _tabsRect.Location;
                for (int i = 0; i < TabPages.Count; ++i)
                {
                    string name = TabPages[i].Name;
                    var size = g.MeasureString(name, Font);
                    int len = (int)size.Width;

                    len += 30;

                    Rectangle rectSel = new Rectangle(topleft, new Size(len, _rcHeader.Height));
                    rectSel.Offset(-Slope * i, 0);
                    TabPages[i].HeaderBounds = rectSel;

                    topleft.X += len;

                }


                // Unselected tabs are drawn first so the selected one, drawn last, covers the
                // corners it shares with its neighbours.
                for (int i = 0; i < TabPages.Count; ++i)
                {
                    if (SelectedIndex != i)
                    {
                        DrawTab(i,g, false);
                    }
                }

                // With an empty TabPages this indexing throws, and the catch writes the message to
                // the console, so the tab strip is not drawn.
                DrawTab(SelectedIndex, g, true);

                var cur = TabPages[SelectedIndex];
                // The header's top border is drawn on each side of the selected tab but not across
                // it, so that tab appears joined to the body.
                g.DrawLine(Pens.Black, _rcHeader.Location, cur.HeaderBounds.Location);
                g.DrawLine(Pens.Black, new Point(cur.HeaderBounds.Right, cur.HeaderBounds.Top), new Point(_rcHeader.Right - 1, _rcHeader.Top));
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("ZGuiLib.ZFlatTabView.OnPaint catch Exception:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Each tab is a trapezoid, full width along its top edge and narrowed by Slope on each
        /// side at the bottom. Its outline is stroked on three sides, leaving the top open.
        /// </summary>
        private void DrawTab(int index, Graphics g, bool selected)
        {
            SolidBrush brush = null;

            var tab = TabPages[index];

            var rect = tab.HeaderBounds;

            if (selected)
            {
                brush = new SolidBrush(Color.White);
            }
            else
            {
                brush = new SolidBrush(SystemColors.ButtonFace);
            }

            GraphicsPath path = new GraphicsPath();

            path.AddLine(new Point(rect.Left, rect.Top), new Point(rect.Left + Slope, rect.Bottom));
            path.AddLine(new Point(rect.Left + Slope, rect.Bottom), new Point(rect.Right - Slope, rect.Bottom));
            path.AddLine(new Point(rect.Right - Slope, rect.Bottom), new Point(rect.Right, rect.Top));
            path.CloseFigure();

            g.FillPath(brush, path);
            g.DrawLine(Pens.Black, new Point(rect.Left, rect.Top), new Point(rect.Left + Slope, rect.Bottom));
            g.DrawLine(Pens.Black, new Point(rect.Left + Slope, rect.Bottom), new Point(rect.Right - Slope, rect.Bottom));
            g.DrawLine(Pens.Black, new Point(rect.Right - Slope, rect.Bottom), new Point(rect.Right, rect.Top));

            StringFormat sfstr = new StringFormat();
            sfstr.Alignment = StringAlignment.Center;
            sfstr.LineAlignment = StringAlignment.Far;

            // A bold copy is made only for the selected tab, and only that copy is disposed; the
            // control's own Font stays with the control.
            Font fnt = null;

            if (selected)
            {
                fnt = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);
            }
            else
            {
                fnt= Font;
            }

            g.DrawString(tab.Name, fnt, Brushes.Black, rect, sfstr);

            brush.Dispose();
            path.Dispose();
            sfstr.Dispose();
            if (selected)
            {
                fnt.Dispose();
            }
        }

        /// <summary>
        /// Worked numbers for a 200x100 client: _clientRect is (1,1,198,98), the body (2,2,196,78)
        /// and the header (2,81,196,16). The buttons area is (2,81,64,16) and the tabs start at
        /// x=66. The four 16x16 buttons sit at x=2, 18, 34 and 50, with y=82.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            _clientRect = this.ClientRectangle;
            _clientRect.Inflate(-1,-1);

            _rcBody = new Rectangle(_clientRect.Location, new Size(_clientRect.Width, _clientRect.Height - HeaderHeight));
            _rcHeader = new Rectangle(new Point(_clientRect.X, _clientRect.Height - HeaderHeight), new Size(_clientRect.Width, HeaderHeight));

            _rcBody.Inflate(-1,-1);
            _rcHeader.Inflate(-1, -1);

            // Each button takes a square of header height, so the four of them take four heights
            // of width; the tabs get the rest.
            _buttonsRect = new Rectangle(_rcHeader.Location, new Size(_rcHeader.Height * ButtonCount, _rcHeader.Height));
            _tabsRect = new Rectangle(new Point(_buttonsRect.Right, _buttonsRect.Top), new Size(_rcHeader.Width - _buttonsRect.Width, _rcHeader.Height));

            Rectangle rcBtn = new Rectangle(_buttonsRect.Location, new Size(_buttonsRect.Height, _buttonsRect.Height));
            rcBtn.Offset(0, 1);

            _tabButtonFirst.Location = rcBtn.Location;
            _tabButtonFirst.Size = new Size(rcBtn.Height, rcBtn.Height);

            rcBtn.Offset(_buttonsRect.Height, 0);
            _tabButtonPrev.Location = rcBtn.Location;
            _tabButtonPrev.Size = new Size(rcBtn.Height, rcBtn.Height);

            rcBtn.Offset(_buttonsRect.Height, 0);
            _tabButtonNext.Location = rcBtn.Location;
            _tabButtonNext.Size = new Size(rcBtn.Height, rcBtn.Height);

            rcBtn.Offset(_buttonsRect.Height, 0);
            _tabButtonLast.Location = rcBtn.Location;
            _tabButtonLast.Size = new Size(rcBtn.Height, rcBtn.Height);

            _panelBody.Location = _rcBody.Location;
            _panelBody.Size = _rcBody.Size;

            this.Invalidate();
        }

        /// <summary>
        /// Only the first tab whose HeaderBounds contains the point is chosen. Where two tabs
        /// overlap, that is the lower index, even if the other tab is drawn on top.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            for (int i = 0; i < TabPages.Count; ++i)
            {
                if (TabPages[i].HeaderBounds.Contains(e.Location))
                {
                    SwitchToTabpage(i);
                    Invalidate();

                    return;
                }
            }
        }

        /// <summary>
        /// Returns at once when index is already selected, so clicking the current tab hides and
        /// shows nothing. Callers keep index inside TabPages; it is not checked here.
        /// </summary>
        private void SwitchToTabpage(int index)
        {
            if (SelectedIndex == index)
            {
                return;
            }

            SelectedIndex = index;

            // All pages are hidden before the target is raised and shown, so afterwards at most
            // one page in TabPages is visible.
            HideAllPages();

            TabPages[SelectedIndex].BringToFront();
            TabPages[SelectedIndex].Show();

            Invalidate();
        }

        private void HideAllPages()
        {
            for (int i = 0; i < TabPages.Count; ++i)
            {
                TabPages[i].Hide();
            }
        }

        /// <summary>
        /// Linear search on Name that returns the first match, or null when there is none. With
        /// duplicate names, ShowPage always reaches the earliest page.
        /// </summary>
        private ZFlatTabViewPage FindPage(string name)
        {
            for (int i = 0; i < TabPages.Count; ++i)
            {
                if (TabPages[i].Name == name)
                {
                    return TabPages[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Dock Fill overrides the Location and Size taken from the body rectangle and sizes the
        /// page to the body panel. Adding a page leaves the selection unchanged.
        /// </summary>
        public void AddPage(string name)
        {
            var page = new ZFlatTabViewPage();

            page.Name = name;
            page.Location = _rcBody.Location;
            page.Size = _rcBody.Size;
            page.Visible = true;
            page.Dock = System.Windows.Forms.DockStyle.Fill;

            page.Parent = _panelBody;

            // Index follows creation order, so after RemovePage it is no position in TabPages.
            page.Index = _index++;

            TabPages.Add(page);
        }

        public void AddPage(Form frm)
        {
            var page = new ZFlatTabViewPage();

            // A Form can take a parent control only once TopLevel is false; it then fills the page
            // with no border.
            frm.TopLevel = false;
            frm.Parent = page;

            frm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            frm.Visible = true;
            frm.Dock = System.Windows.Forms.DockStyle.Fill;

            // The page takes the form's Name, which is what ShowPage(Form) and RemovePage match
            // on.
            page.Name = frm.Name;
            page.Location = _rcBody.Location;
            page.Size = _rcBody.Size;
            page.Visible = true;
            page.Dock = System.Windows.Forms.DockStyle.Fill;

            page.Parent = _panelBody;

            page.Index = _index++;

            TabPages.Add(page);
        }



        public void RemovePage(string name)
        {
            // Walks backwards so that a removal does not step past the page after it.
            for (int i = TabPages.Count - 1; i >= 0; --i)
            {
                if (TabPages[i].Name == name)
                {
                    _panelBody.Controls.Remove(TabPages[i]);
                    TabPages.RemoveAt(i);
                }
            }

            // The page at the selected position is shown, the last one when that position is gone.
            // SwitchToTabpage skips the position already selected, so the selection is cleared first.
            int index = Math.Min(SelectedIndex, TabPages.Count - 1);
            SelectedIndex = -1;
            if (index >= 0)
            {
                SwitchToTabpage(index);
            }
            else
            {
                SelectedIndex = 0;
                Invalidate();
            }
        }

        public void ShowPage(string name)
        {
            var page = FindPage(name);
            if (page != null)
            {
                // IndexOf turns the page that FindPage returned into the position SwitchToTabpage
                // expects.
                SwitchToTabpage(TabPages.IndexOf(page));
            }
        }

        public void ShowPage(Form f)
        {
            ShowPage(f.Name);
        }
    }

    /// <summary>
    /// HeaderBounds is written by ZFlatTabView.OnPaint and read by its hit test; Index is assigned
    /// by AddPage.
    /// </summary>
    public class ZFlatTabViewPage: Panel
    {
        public Rectangle HeaderBounds { get; set; }
        public int Index { get; set; }
    }
}
