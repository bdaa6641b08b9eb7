/*
 * Puts each ZGuiLib control into a shown Form and drives it as a user would, either by calling its
 * protected input handlers through reflection or, for the list view, by sending raw mouse messages
 * to Mono's internal item area. Value edits follow one path: a mouse-down and a double-click open
 * an inline TextBox, and hiding that box commits. Every OnValueChanged is recorded in changes, and
 * exceptions that escape UI event handling land in errors. Tests then check layout numbers, which
 * cells open for editing, and that bad or masked input raises no change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZGuiLib;

namespace Tests
{
    /// <summary>
    /// The controls in a shown window, driven through their public surface and their own input
    /// handlers.
    /// </summary>
    public class ZGuiLibTests : IDisposable
    {
        /// <summary>
        /// A fresh Form per test, since xUnit creates one instance per test; disposing it in
        /// Dispose also disposes every control Show added to it.
        /// </summary>
        readonly Form form = new Form { ClientSize = new Size(640, 480) };
        /// <summary>
        /// Application.ThreadException receives exceptions thrown while the UI handles events such
        /// as paint, so a test can assert that none happened.
        /// </summary>
        readonly List<Exception> errors = new List<Exception>();
        readonly List<EventArgsValueChanged> changes = new List<EventArgsValueChanged>();

        public ZGuiLibTests()
        {
            Application.ThreadException += OnThreadException;
        }

        public void Dispose()
        {
            // ThreadException is static, so leaving the handler attached would keep earlier
            // instances collecting errors.
            Application.ThreadException -= OnThreadException;
            form.Dispose();
        }

        void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            errors.Add(e.Exception);
        }

        void OnValueChanged(object sender, EventArgsValueChanged e)
        {
            changes.Add(e);
        }

        T Show<T>(T control, int width, int height) where T : Control
        {
            // Docking is cleared so the given size holds; Show, Refresh and DoEvents then create
            // the handle, lay out and paint before the test measures anything.
            control.Dock = DockStyle.None;
            control.Size = new Size(width, height);
            form.Controls.Add(control);
            form.Show();
            form.Refresh();
            Application.DoEvents();
            return control;
        }

        /// <summary>
        /// Calls the control's own protected handler, as a mouse event would.
        /// </summary>
        static void Mouse(Control c, string handler, Point p)
        {
            Handle(c, handler, new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        }

        static void Handle(Control c, string handler, EventArgs e)
        {
            // GetMethod with Instance and NonPublic also finds protected handlers inherited from
            // Control, and Invoke dispatches virtually, so the control's own override runs.
            c.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
        }

        /// <summary>
        /// Clicks p, in the list's client coordinates, the way Mono's ListView takes a click: its
        /// item area gets the button messages and reads the place from the pointer, which is moved
        /// there first. twice makes it a double-click.
        /// </summary>
        static void Click(ListView list, Point p, bool twice)
        {
            // The private item_control field of Mono's ListView is the child that receives the
            // button messages.
            Control items = (Control)typeof(ListView).GetField("item_control", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(list);
            Cursor.Position = list.PointToScreen(p);
            // The pointer position is re-read in that child's coordinates, so each message carries
            // the point relative to it rather than to the list.
            p = items.PointToClient(Cursor.Position);
            MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            // WM_LBUTTONDOWN, WM_LBUTTONUP and WM_LBUTTONDBLCLK.
            foreach (int msg in twice ? new[] { 0x201, 0x202, 0x203, 0x202 } : new[] { 0x201, 0x202 })
            {
                // lParam packs Y into the high word and X into the low one, so (30, 5) gives 5 <<
                // 16 | 30 = 327710; wParam is 1 while the button is down and 0 on release.
                wndProc.Invoke(items, new object[] { Message.Create(items.Handle, msg, (IntPtr)(msg == 0x202 ? 0 : 1), (IntPtr)(p.Y << 16 | p.X)) });
            }
            Application.DoEvents();
        }

        static Point Center(Rectangle rc)
        {
            // Integer halves round down, so a 5 by 5 rectangle at (10, 20) gives (12, 22).
            return new Point(rc.Left + rc.Width / 2, rc.Top + rc.Height / 2);
        }

        /// <summary>
        /// Double-clicks p; when the edit box opens, types text and leaves it, which commits.
        /// Returns whether the edit box opened.
        /// </summary>
        static bool Edit(Control c, Point p, string text)
        {
            // Both handlers are called, in the order a real double-click delivers them.
            Mouse(c, "OnMouseDown", p);
            Mouse(c, "OnMouseDoubleClick", p);
            // The edit box is told apart from any other child TextBox by its yellow background;
            // Single throws unless exactly one matches.
            TextBox edit = c.Controls.OfType<TextBox>().Single(t => t.BackColor == Color.Yellow);
            // A hidden edit box means the control refused the cell, as it does for masked or empty
            // positions.
            if (!edit.Visible)
            {
                return false;
            }
            edit.Text = text;
            edit.Hide();
            return true;
        }

        [Fact]
        public void HexDataViewLaysOutItsDataAndCommitsAnEdit()
        {
            ZHexDataView hex = new ZHexDataView();
            Application.DoEvents();
            Assert.Empty(errors);
            hex.Data = new uint[40];
            hex.OldData = new uint[40];
            hex.DataMask = Enumerable.Repeat(1u, 40).ToArray();
            hex.DataMask[18] = 0;
            // Display index i shows data element i ^ 1.
            hex.AddrMap = Enumerable.Range(0, 40).Select(i => (uint)(i ^ 1)).ToArray();
            hex.OnValueChanged += OnValueChanged;
            Show(hex, 600, 200);
            // 40 values make three lines at 16 per line, the last one holding 8.
            Assert.Equal(3, hex.LineCount);
            Assert.Equal(Tuple.Create(0, 40), hex.GetVisableAddr());

            // Each cell is three characters wide after a six-character address.
            SizeF ch = hex.CharSize;
            // x skips the 2 px margin, the six-character address and col three-character cells,
            // plus one character to land inside the cell; y is the middle of the line.
            Func<int, int, Point> cell = (line, col) => new Point(2 + (int)(ch.Width * (6 + 3 * col + 1)), 2 + (int)(hex.LineHeight * (line + 0.5)));
            Assert.True(Edit(hex, cell(1, 1), "A5"));
            Assert.Equal(new[] { "17 A5 1" }, changes.Select(e => e.Addr + " " + e.Value.ToString("X") + " " + e.Size));
            Assert.Equal(0xA5u, hex.Data[16]);
            Assert.Equal(0u, hex.Data[17]);
            // Text that is not hex opens the box but commits nothing.
            Assert.True(Edit(hex, cell(1, 1), "zz"));
            Assert.False(Edit(hex, cell(1, 2), "11"));
            // Line 2 holds data from column 0 to 7 only.
            Assert.False(Edit(hex, cell(2, 10), "11"));
            Assert.Single(changes);
            Assert.Equal(0xA5u, hex.Data[16]);
        }

        [Fact]
        public void HexDataViewGoesToAnAddressAndCommitsAnEditWhenScrolled()
        {
            ZHexDataView hex = Show(new ZHexDataView(), 600, 200);
            hex.OnValueChanged += OnValueChanged;
            VScrollBar bar = hex.Controls.OfType<VScrollBar>().Single();
            bar.Value = (int)(hex.LineHeight * 5);
            Assert.Equal(80, hex.GetVisableAddr().Item1);
            hex.Goto(0x200);
            // Goto brings 0x200, which is 512, to the first visible line.
            Assert.Equal(0x200, hex.GetVisableAddr().Item1);

            // Open on the first line, the edit box is committed as that line scrolls away.
            Point first = new Point(2 + (int)(hex.CharSize.Width * 7), 2 + (int)(hex.LineHeight / 2));
            Mouse(hex, "OnMouseDown", first);
            Mouse(hex, "OnMouseDoubleClick", first);
            TextBox edit = hex.Controls.OfType<TextBox>().Single();
            Assert.True(edit.Visible);
            edit.Text = "5A";
            bar.Value = (int)(hex.LineHeight * 3);
            Assert.False(edit.Visible);
            Assert.Equal(new[] { "512 5A" }, changes.Select(e => e.Addr + " " + e.Value.ToString("X")));
            Assert.Equal(0x5Au, hex.Data[0x200]);
        }

        [Fact]
        public void DataViewCommitsAnEditAtRowTimesColumn()
        {
            Z3DDataView view = new Z3DDataView();
            view.Data = Enumerable.Range(0, 20).Select(i => (uint)i).ToArray();
            view.MaskData[11] = 0;
            view.OnValueChanged += OnValueChanged;
            Show(view, 500, 200);
            // x starts after the address area and steps one header width per column; y starts
            // below the header; the extra 5 px puts the point inside the cell.
            Func<int, int, Point> cell = (row, col) => new Point(view.AddrAreaWidth + col * view.HeaderWidth + 5, view.HeaderHeight + row * view.CellHeight + 5);
            Assert.True(Edit(view, cell(1, 2), "3C"));
            // Row 1, column 2 is address 10, so rows hold 8 values: 1 * 8 + 2 = 10.
            Assert.Equal(new[] { "10 3C" }, changes.Select(e => e.Addr + " " + e.Value.ToString("X")));
            Assert.Equal(0x3Cu, view.Data[10]);
            Assert.True(Edit(view, cell(1, 2), "zz"));
            // Column 3 of row 1 is address 11, masked through MaskData[11] = 0.
            Assert.False(Edit(view, cell(1, 3), "11"));
            // Row 2 ends with Data at column 3; neither a double-click nor Enter opens column 5.
            Assert.False(Edit(view, cell(2, 5), "11"));
            Handle(view, "OnKeyPress", new KeyPressEventArgs('\r'));
            Assert.False(view.Controls.OfType<TextBox>().Single().Visible);
            Assert.Single(changes);
            Assert.Equal(0x3Cu, view.Data[10]);

            // More values than the default mask covers: those past it show "--" and the whole grid
            // is painted.
            bool painted = false;
            view.Paint += (s, e) => painted = true;
            view.Data = new uint[200];
            view.ReLayout();
            // Refresh paints at once, so painted is set before the assertion if painting the
            // larger grid completes.
            view.Refresh();
            Assert.True(painted);
        }

        [Fact]
        public void ListTreeViewExpandsCollapsesAndEditsValues()
        {
            ZListTreeViewEx ex = new ZListTreeViewEx();
            ZListTreeView list = ex.TreeListView;
            list.Columns.Add("Name", 150);
            list.Columns.Add("Address", 100);
            list.Columns.Add("Value", 100);
            ZListTreeViewItem parent = new ZListTreeViewItem { Text = "flags" };
            parent.SubItems.Add("0020H");
            parent.SubItems.Add("00H");
            foreach (string bit in new[] { "carry", "zero" })
            {
                // Size is 2 for zero, which later shows in the event's size and in the
                // written-back text.
                ZListTreeViewItem child = new ZListTreeViewItem { Text = bit, Level = 1, Size = bit == "zero" ? 2 : 1 };
                child.SubItems.Add("0021H");
                child.SubItems.Add("01H");
                parent.AddItem(child);
                if (bit == "carry")
                {
                    // Already expanded, so its own child comes out with it, directly below.
                    child.Expanded = true;
                    child.AddItem(new ZListTreeViewItem { Text = "borrow", Level = 2 });
                }
            }
            // The parent starts collapsed, so only flags is in Items until its plus box is
            // clicked.
            list.AddItem(parent);
            list.OnValueChanged += OnValueChanged;
            ListViewItem.ListViewSubItem clicked = null;
            list.OnListTreeViewDoubleClick += (s, e) => clicked = e.SubItem;
            Show(ex, 420, 200);

            Click(list, Center(parent.PlusBounds), false);
            Assert.Equal(new[] { "flags", "carry", "borrow", "zero" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            TextBox edit = list.Controls.OfType<TextBox>().Single();
            // Items[3] is zero, and SubItems[2] is its Value column, which opens the edit box on a
            // double-click.
            Click(list, Center(list.Items[3].SubItems[2].Bounds), true);
            Assert.True(edit.Visible);
            edit.Text = "7F";
            edit.Hide();
            // The address comes from the row's Address text 0021H, that is 33, the value is 0x7F =
            // 127, and the size is the item's Size, 2.
            Assert.Equal(new[] { "33 127 2" }, changes.Select(e => e.Addr + " " + e.Value + " " + e.Size));
            // The committed value is written back in the same hex-with-H form, four digits here.
            Assert.Equal("007FH", list.Items[3].SubItems[2].Text);
            Click(list, Center(list.Items[3].SubItems[2].Bounds), true);
            edit.Text = "zz";
            edit.Hide();
            Assert.Single(changes);
            Assert.Equal("007FH", list.Items[3].SubItems[2].Text);
            // A double-click on the Address column opens no edit box but raises
            // OnListTreeViewDoubleClick with the clicked subitem.
            Click(list, Center(list.Items[1].SubItems[1].Bounds), true);
            Assert.False(edit.Visible);
            Assert.Equal("0021H", clicked.Text);
            // Collapsing removes every descendant, including borrow under the still-expanded
            // carry.
            Click(list, Center(parent.PlusBounds), false);
            Assert.Equal(new[] { "flags" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
        }

        [Fact]
        public void HeaderTreeViewLaysOutColumnsAndEditsTheKeyCell()
        {
            ZHeaderTreeView view = new ZHeaderTreeView();
            foreach (int width in new[] { 120, 80, 60 })
            {
                view.Header.Columns.Add(new ZHeaderCell { Width = width, Text = "C" + width });
            }
            ZTreeNodeEx node = new ZTreeNodeEx { Text = "count", Addr = 0x20 };
            foreach (string text in new[] { "count", "0020", "05" })
            {
                node.Cells.Add(new ZTreeNodeCell { Text = text, OldText = text });
            }
            // KeyCell marks the Value cell as the one a double-click edits.
            node.KeyCell = node.Cells[2];
            view.TreeView.Nodes.Add(node);
            // A row with no value to edit has no key cell.
            ZTreeNodeEx group = new ZTreeNodeEx { Text = "flags" };
            group.Cells.Add(new ZTreeNodeCell { Text = "flags" });
            view.TreeView.Nodes.Add(group);
            view.TreeView.OnValueChanged += OnValueChanged;
            Show(view, 420, 200);
            // 420 less 16 for the scroll bar and 4 for the border; the last column takes the rest.
            Assert.Equal(new[] { 0, 120, 200 }, view.Header.Columns.Select(c => c.ClientRect.Left));
            Assert.Equal(200, view.Header.Columns[2].ClientRect.Width);
            // A row with one cell gets only the first column's width.
            Assert.Equal(120, group.Cells[0].Bounds.Width);

            view.TreeView.SelectedNode = node;
            Assert.True(Edit(view.TreeView, Center(node.KeyCell.Bounds), "2A"));
            // The node's Addr 0x20 gives 32, and the text 2A is read as hex, 42.
            Assert.Equal(new[] { "32 42" }, changes.Select(e => e.Addr + " " + e.Value));
            Assert.Equal("2A", node.KeyCell.Text);
            // Text that is not hex opens the box but leaves the cell text unchanged and raises
            // nothing.
            Assert.True(Edit(view.TreeView, Center(node.KeyCell.Bounds), "zz"));
            Assert.Single(changes);
            Assert.Equal("2A", node.KeyCell.Text);
        }

        [Fact]
        public void TabCtrlSelectsTheClickedPage()
        {
            Z3DTabCtrl tabs = new Z3DTabCtrl();
            Z3DTabPage[] pages = { new Z3DTabPage("One"), new Z3DTabPage("Two") };
            foreach (Z3DTabPage page in pages)
            {
                tabs.AddPage(page);
            }
            Show(tabs, 300, 150);
            // Tabs on the default strip run left to right.
            Assert.True(pages[1].TabButtonBounds.Left > pages[0].TabButtonBounds.Right);
            Mouse(tabs, "OnMouseClick", Center(pages[1].TabButtonBounds));
            Assert.Equal(1, tabs.SelectedIndex);
            // Only the selected page's content is visible.
            Assert.Equal(new[] { false, true }, pages.Select(p => p.Content.Visible));
            tabs.ClearPages();
            // ClearPages detaches each page's content, so the same pages can be added to the
            // second control below.
            Assert.All(pages, p => Assert.Null(p.Content.Parent));

            // A strip on the left stacks the tabs down its 26 px.
            Z3DTabCtrl left = new Z3DTabCtrl { TabPosition = TabAlignment.Left };
            foreach (Z3DTabPage page in pages)
            {
                left.AddPage(page);
            }
            Show(left, 300, 150);
            Assert.True(pages[1].TabButtonBounds.Top > pages[0].TabButtonBounds.Bottom);
            Assert.True(pages[1].TabButtonBounds.Right <= 26);
            Mouse(left, "OnMouseClick", Center(pages[1].TabButtonBounds));
            Assert.Equal(1, left.SelectedIndex);
        }

        [Fact]
        public void FlatTabViewSelectsPagesByTabNameAndButtons()
        {
            ZFlatTabView view = new ZFlatTabView();
            view.AddPage("A");
            view.AddPage("B");
            view.AddPage("C");
            Form page = new Form { Name = "F" };
            // A Form page takes its Name, F, as its tab name, as the later name checks show.
            view.AddPage(page);
            Show(view, 500, 150);
            view.ShowPage("C");
            Assert.Equal(2, view.SelectedIndex);
            view.Refresh();
            Mouse(view, "OnMouseDown", Center(view.TabPages[1].HeaderBounds));
            Assert.Equal(1, view.SelectedIndex);
            view.ShowPage(page);
            Assert.Equal(3, view.SelectedIndex);

            // First, Prev, Next and Last, staying within the pages.
            ZButtonEx[] buttons = view.Controls.OfType<ZButtonEx>().ToArray();
            // Disabled, a button with only its enabled image draws none.
            view.ButtonFirstImages = new ImageList();
            view.ButtonFirstImages.Images.Add(new Bitmap(16, 16));
            buttons[0].Enabled = false;
            buttons[0].Refresh();
            Assert.Empty(errors);
            buttons[0].Enabled = true;
            List<int> selected = new List<int>();
            // From index 3, the clicks Next, Prev, Prev, First, Prev, Last, Next give 3, 2, 1, 0,
            // 0, 3, 3: Next and Prev stop at the ends.
            foreach (int b in new[] { 2, 1, 1, 0, 1, 3, 2 })
            {
                Mouse(buttons[b], "OnMouseClick", new Point(2, 2));
                selected.Add(view.SelectedIndex);
            }
            Assert.Equal(new[] { 3, 2, 1, 0, 0, 3, 3 }, selected);
            Assert.True(view.TabPages[3].Visible);
            Assert.False(view.TabPages[0].Visible);

            // Removal takes every page of the name out of the headers and the body, and shows the
            // page at the selected position, or the last one when that position is gone.
            view.AddPage("D");
            view.AddPage("D");
            // With A selected, the selected position is 0.
            view.ShowPage("A");
            List<ZFlatTabViewPage> removed = view.TabPages.Where(p => p.Name == "A" || p.Name == "D").ToList();
            view.RemovePage("A");
            view.RemovePage("D");
            Assert.Equal(new[] { "B", "C", "F" }, view.TabPages.Select(p => p.Name));
            Assert.All(removed, p => Assert.Null(p.Parent));
            // Position 0 survives the removal, so its new occupant B is shown.
            Assert.Equal(new[] { true, false, false }, view.TabPages.Select(p => p.Visible));
            view.ShowPage(page);
            Assert.Equal(new[] { false, false, true }, view.TabPages.Select(p => p.Visible));
            view.RemovePage("F");
            // Removing F at position 2 leaves only positions 0 and 1, so the last page, C at index
            // 1, is shown.
            Assert.Equal(1, view.SelectedIndex);
            Assert.True(view.TabPages[1].Visible);
        }

        [Fact]
        public void DrawerPanelsLayOutAndCollapse()
        {
            ZDrawerPanelContainer container = new ZDrawerPanelContainer { Horizontal = true };
            ZDrawerPanel[] panels = { new ZDrawerPanel(), new ZDrawerPanel() };
            foreach (ZDrawerPanel p in panels)
            {
                p.HeaderPosition = DirectionType.Left;
                container.Add(p);
            }
            Show(container, 306, 200);
            container.ReLayout();
            Application.DoEvents();
            // The two panels plus one more control make three children.
            Assert.Equal(3, container.Controls.Count);
            Assert.Equal(new[] { DockStyle.Left, DockStyle.Fill }, panels.Select(p => p.Dock).ToArray());
            // 306 px splits into 150, a 6 px gap and 150: the first panel docks Left and the last
            // fills the rest from 156.
            Assert.Equal(new[] { 0, 156 }, panels.Select(p => p.Left));
            Assert.Equal(new[] { 150, 150 }, panels.Select(p => p.Width));

            ZDrawerPanelContainer vertical = new ZDrawerPanelContainer();
            ZDrawerPanel[] stacked = { new ZDrawerPanel(), new ZDrawerPanel() };
            foreach (ZDrawerPanel p in stacked)
            {
                vertical.Add(p);
            }
            Show(vertical, 200, 306);
            vertical.ReLayout();
            // A second ReLayout must leave the stacked tops where the first one put them.
            vertical.ReLayout();
            Application.DoEvents();
            Assert.Equal(new[] { 0, 156 }, stacked.Select(p => p.Top));
            Assert.All(panels.Concat(stacked), p => Assert.Empty(p.ContentCtrl.Controls));

            ZDrawerPanel panel = Show(new ZDrawerPanel(), 200, 150);
            List<string> events = new List<string>();
            panel.OnDrawerButtonClicked += (s, e) => events.Add("drawer " + panel.Expanded);
            panel.OnCloseButtonClicked += (s, e) => events.Add("close");
            // The drawer button's event sees Expanded as false.
            Mouse(panel.Controls.OfType<ZDrawerButton>().Single(), "OnMouseClick", new Point(2, 2));
            panel.HideContent();
            Assert.Equal(DirectionType.Bottom, panel.Controls.OfType<ZDrawerButton>().Single().Direction);
            // Collapsed, the panel keeps its width, shrinks to a 16 px header with its content
            // hidden, and the drawer arrow points Bottom.
            Assert.Equal(new Size(200, 16), panel.Size);
            Assert.False(panel.ContentCtrl.Visible);
            // ShowContent takes the rectangle to fill and shows the content again.
            panel.ShowContent(new Rectangle(0, 0, 200, 150));
            Assert.Equal(new Size(200, 150), panel.Size);
            Assert.True(panel.ContentCtrl.Visible);
            Mouse(panel.Controls.OfType<ZCloseButton>().Single(), "OnMouseClick", new Point(2, 2));
            Assert.Equal(new[] { "drawer False", "close" }, events);
            // The close button raises its event and hides the whole panel.
            Assert.False(panel.Visible);
        }
    }
}
