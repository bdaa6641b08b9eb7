/*
 * Builds one fixed-size window holding ZGuiLib's controls on small sample data and prints the
 * events they raise. The MainForm constructor fills each control, wires its events to console
 * output, and positions it with Place, which sets absolute bounds before adding it to the form.
 * Print formats the value-changed arguments that several controls share. ListItem and TreeNode
 * build the rows of the two tree controls, and Drawers builds the two drawer containers. Program
 * starts the window on an STA thread with visual styles on.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZGuiLib;

namespace ZGuiLibExample
{
    /// <summary>
    /// One window with every ZGuiLib control on small sample data; each event the controls raise is
    /// printed to standard output.
    /// </summary>
    class MainForm : Form
    {
        public MainForm()
        {
            Text = "ZGuiLib example";
            ClientSize = new Size(1100, 770);

            ZHexDataView hex = new ZHexDataView();
            // With Dock None, the bounds Place sets decide the view's size.
            hex.Dock = DockStyle.None;
            // 300 values of i*7 masked to a byte, wrapping after 255: 0, 7, 14, and so on, with
            // index 37 giving 259 & 0xFF = 3.
            hex.Data = Enumerable.Range(0, 300).Select(i => (uint)(i * 7 & 0xFF)).ToArray();
            // OldData starts as a copy of Data, so only the entries changed below differ from it.
            hex.OldData = (uint[])hex.Data.Clone();
            hex.DataMask = Enumerable.Repeat(1u, 300).ToArray();
            hex.AddrMap = Enumerable.Range(0, 300).Select(i => (uint)i).ToArray();
            for (int i = 0; i < 4; i++)
            {
                // Zeroes the mask of entries 40 to 43. OldData becomes 0xEE at 5, 22, 39 and 56,
                // where Data holds 0x23, 0x9A, 0x11 and 0x88, so those four differ.
                hex.DataMask[40 + i] = 0;
                hex.OldData[5 + 17 * i] = 0xEE;
            }
            hex.OnValueChanged += (s, e) => Print("ZHexDataView.OnValueChanged", e);
            Place(hex, 10, 10, 520, 190);

            Z3DDataView data = new Z3DDataView();
            // 64 values counting down from 255 to 192.
            data.Data = Enumerable.Range(0, 64).Select(i => (uint)(255 - i)).ToArray();
            data.OnValueChanged += (s, e) => Print("Z3DDataView.OnValueChanged", e);
            Place(data, 10, 210, 520, 180);

            ZListTreeViewEx listTree = new ZListTreeViewEx();
            // Columns and rows go on the inner TreeListView, which is also the control that raises
            // the events below.
            ZListTreeView list = listTree.TreeListView;
            list.Columns.Add("Name", 200);
            list.Columns.Add("Address", 120);
            list.Columns.Add("Value", 120);
            // Two parent rows, at 0x03 and 0x81, each showing value 0x18. Each has two level-1
            // children named after the parent with .3 and .4, showing value 1.
            foreach (int addr in new[] { 0x03, 0x81 })
            {
                ZListTreeViewItem item = ListItem(addr == 0x03 ? "status" : "option", 0, addr, 0x18);
                item.AddItem(ListItem(item.Text + ".3", 1, addr, 1));
                item.AddItem(ListItem(item.Text + ".4", 1, addr, 1));
                list.AddItem(item);
            }
            list.OnValueChanged += (s, e) => Print("ZListTreeView.OnValueChanged", e);
            // Prints the text of the sub-item that was double-clicked, not the whole row.
            list.OnListTreeViewDoubleClick += (s, e) => Console.WriteLine("ZListTreeView.OnListTreeViewDoubleClick {0}", e.SubItem.Text);
            Place(listTree, 10, 400, 520, 170);

            ZHeaderTreeView headerTree = new ZHeaderTreeView();
            foreach (string column in new[] { "Name", "Address", "Value" })
            {
                // Three header cells of 150 pixels each, matching the three cells each TreeNode
                // builds.
                headerTree.Header.Columns.Add(new ZHeaderCell { Text = column, Width = 150 });
            }
            ZTreeNodeEx parent = TreeNode("counter", 0x20, "00");
            parent.Nodes.Add(TreeNode("counter.low", 0x20, "00"));
            parent.Nodes.Add(TreeNode("counter.high", 0x21, "00"));
            headerTree.TreeView.Nodes.Add(parent);
            headerTree.TreeView.Nodes.Add(TreeNode("flags", 0x22, "5A"));
            // Expanded after every node is added, so the counter's two children show at start.
            headerTree.TreeView.ExpandAll();
            // The value-changed event comes from the inner TreeView, not from the header wrapper.
            headerTree.TreeView.OnValueChanged += (s, e) => Print("ZTreeViewEx.OnValueChanged", e);
            Place(headerTree, 10, 580, 520, 180);

            Z3DTabCtrl tabCtrl = new Z3DTabCtrl();
            foreach (string name in new[] { "Registers", "Watch", "Stack" })
            {
                Z3DTabPage page = new Z3DTabPage(name);
                page.Content.Controls.Add(new Label { Text = name + " page", AutoSize = true });
                // Only the Registers content starts visible; the content of the other two pages
                // starts hidden.
                page.Content.Visible = name == "Registers";
                tabCtrl.AddPage(page);
            }
            Place(tabCtrl, 540, 10, 550, 140);

            ZFlatTabView flatTab = new ZFlatTabView();
            foreach (string name in new[] { "Output", "Build", "Find" })
            {
                flatTab.AddPage(name);
                // The label goes on the last entry of TabPages, the page that AddPage has just
                // made from the name.
                flatTab.TabPages.Last().Controls.Add(new Label { Text = name + " page", AutoSize = true });
            }
            Form formPage = new Form { Name = "Symbols" };
            formPage.Controls.Add(new Label { Text = "Symbols form page", AutoSize = true });
            // The overload taking a Form adds a whole form as the fourth page; that form is given
            // a Name but no Text.
            flatTab.AddPage(formPage);
            Place(flatTab, 540, 160, 550, 150);

            ZDrawerPanelContainer vertical = Drawers(false);
            Place(vertical, 540, 320, 270, 220);
            // ReLayout runs after Place, so the panels are arranged within the container's final
            // bounds.
            vertical.ReLayout();
            ZDrawerPanelContainer horizontal = Drawers(true);
            Place(horizontal, 820, 320, 270, 220);
            horizontal.ReLayout();

            Z3DFrameCtrl frame = new Z3DFrameCtrl();
            frame.ContentCtrl.Controls.Add(new Label { Text = "Z3DFrameCtrl", AutoSize = true });
            Place(frame, 540, 550, 160, 90);

            ZButton button = new ZButton();
            ZButtonEx buttonEx = new ZButtonEx();
            ZCloseButton closeButton = new ZCloseButton();
            ZDrawerButton drawerButton = new ZDrawerButton { Direction = DirectionType.Right };
            Control[] buttons = { button, buttonEx, closeButton, drawerButton };
            for (int i = 0; i < buttons.Length; i++)
            {
                Control b = buttons[i];
                // b is declared inside the loop, so each Click handler names its own button's
                // type.
                b.Click += (s, e) => Console.WriteLine("{0}.Click", b.GetType().Name);
                // Four 32x24 buttons 40 pixels apart, at x 710, 750, 790 and 830.
                Place(b, 710 + 40 * i, 550, 32, 24);
            }

            Panel splitHost = new Panel { BorderStyle = BorderStyle.FixedSingle };
            // WinForms docks the last added control first: the left label takes 80 pixels, the
            // splitter takes the next 6, and the Fill label, added first, takes what remains.
            splitHost.Controls.Add(new Label { Text = "right", Dock = DockStyle.Fill, BackColor = Color.White });
            splitHost.Controls.Add(new ZSplitterCtrl { Dock = DockStyle.Left, Width = 6 });
            splitHost.Controls.Add(new Label { Text = "left", Dock = DockStyle.Left, Width = 80, BackColor = Color.White });
            Place(splitHost, 710, 590, 160, 50);

            TreeView typeTree = new TreeView();
            ZTypeTreeNode project = new ZTypeTreeNode("project") { Text = "sample", NDPath = "sample.prj" };
            project.Nodes.Add(new ZTypeTreeNode("source") { Text = "main.asm", NDPath = "main.asm" });
            project.Nodes.Add(new ZTypeTreeNode("listing") { Text = "main.lst", NDPath = "main.lst" });
            typeTree.Nodes.Add(project);
            typeTree.ExpandAll();
            // The casts hold because every node added to typeTree is a ZTypeTreeNode.
            typeTree.AfterSelect += (s, e) => Console.WriteLine("TreeView.AfterSelect {0} {1}", ((ZTypeTreeNode)e.Node).NDType, ((ZTypeTreeNode)e.Node).NDPath);
            Place(typeTree, 880, 550, 210, 210);
        }

        void Place(Control c, int x, int y, int width, int height)
        {
            // Bounds are set before the control is added, so it appears at its final place.
            c.Bounds = new Rectangle(x, y, width, height);
            Controls.Add(c);
        }

        static void Print(string what, EventArgsValueChanged e)
        {
            // Address as four hex digits and value as at least two, for example Addr:0003
            // Value:18.
            Console.WriteLine("{0} Addr:{1:X4} Value:{2:X2} Size:{3}", what, e.Addr, e.Value, e.Size);
        }

        static ZListTreeViewItem ListItem(string name, int level, int addr, int value)
        {
            // Text fills the Name column; the two sub-items fill Address and Value.
            ZListTreeViewItem item = new ZListTreeViewItem { Text = name, Level = level, Size = 1 };
            // Hex with an H suffix: 0x81 gives 0081H, and in the next line a value of 1 gives 01H.
            item.SubItems.Add(string.Format("{0:X04}H", addr));
            item.SubItems.Add(string.Format("{0:X02}H", value));
            return item;
        }

        static ZTreeNodeEx TreeNode(string name, uint addr, string value)
        {
            ZTreeNodeEx node = new ZTreeNodeEx { Text = name, Addr = addr };
            foreach (string text in new[] { name, addr.ToString("X4"), value })
            {
                // OldText starts equal to Text in every cell.
                node.Cells.Add(new ZTreeNodeCell { Text = text, OldText = text });
            }
            // The value cell, the third, is the node's key cell.
            node.KeyCell = node.Cells[2];
            return node;
        }

        /// <summary>
        /// Two drawer panels; the drawer button collapses a panel to its header and expands it
        /// again.
        /// </summary>
        static ZDrawerPanelContainer Drawers(bool horizontal)
        {
            ZDrawerPanelContainer container = new ZDrawerPanelContainer { Horizontal = horizontal };
            for (int i = 0; i < 2; i++)
            {
                // A horizontal container gets its headers on the left, a vertical one on top.
                ZDrawerPanel panel = new ZDrawerPanel { HeaderPosition = horizontal ? DirectionType.Left : DirectionType.Top };
                // Declared inside the loop, so each panel's handler keeps its own saved size.
                Size expanded = Size.Empty;
                panel.OnDrawerButtonClicked += (s, e) =>
                {
                    Console.WriteLine("ZDrawerPanel.OnDrawerButtonClicked Expanded:{0}", panel.Expanded);
                    // When Expanded is true, the content is shown at the saved size; otherwise the
                    // current size is saved first and then the content is hidden. Before any
                    // collapse, the saved size is still Size.Empty.
                    if (panel.Expanded)
                    {
                        panel.ShowContent(new Rectangle(Point.Empty, expanded));
                    }
                    else
                    {
                        expanded = panel.Size;
                        panel.HideContent();
                    }
                };
                panel.OnCloseButtonClicked += (s, e) => Console.WriteLine("ZDrawerPanel.OnCloseButtonClicked");
                container.Add(panel);
            }
            return container;
        }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Must run before the first window is created to take effect.
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
