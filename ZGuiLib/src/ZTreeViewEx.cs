/*
 * Draws a tree whose rows carry extra text cells placed under column rectangles, with dotted
 * connector lines, plus/minus boxes and in-place hex editing of one cell per row. OnDrawNode
 * paints each row, stores each cell's Bounds, and colours the row by selection, hover or a changed
 * value. OnMouseMove and OnMouseLeave repaint the hovered row directly. Double-clicking a row's
 * KeyCell opens a borderless text box over it. Hiding that box commits the parsed value to the
 * cell and raises OnValueChanged with the node's Addr.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;


namespace ZGuiLib
{
    /// <summary>
    /// A Text that differs from OldText makes the row draw in the changed colour. Bounds is set on
    /// every draw and used for the double-click hit test.
    /// </summary>
    public class ZTreeNodeCell
    {
        public string Text { get; set; }
        public string OldText { get; set; }

        public Rectangle Bounds { get; set; }

        public object Dat { get; set; }
    }

    /// <summary>
    /// KeyCell is the editable cell. It gets Bounds, and so can be opened for editing, only when it
    /// is also one of Cells. ReadOnly blocks the editor from opening.
    /// </summary>
    public class ZTreeNodeEx : TreeNode
    {
        public List<ZTreeNodeCell> Cells { get; private set; }
        public ZTreeNodeCell KeyCell { get; set; }

        public uint Addr { get; set; }

        public bool ReadOnly { get; set; }

        public ZTreeNodeEx()
        {
            Cells = new List<ZTreeNodeCell>();
            
        }
    }

    public class ZTreeViewEx : TreeView
    {
        public const int WM_PRINTCLIENT = 0x0318;
        public const int PRF_CLIENT = 0x00000004;

        /// <summary>
        /// Cell i of every row is placed from Columns[i].ClientRect, so this list must be set and
        /// hold at least as many entries as any row has cells.
        /// </summary>
        public List<ZHeaderCell> Columns
        {
            get;
            set;
        }

        /// <summary>
        /// Fill brushes for focused selection, unfocused selection and hover rows.
        /// </summary>
        SolidBrush selectedBrush = new SolidBrush(Color.FromArgb(209, 232, 255));
        Pen selectedPen = new Pen(Color.FromArgb(102, 167, 232), 1f);

        SolidBrush inactiveSelectedBrush = new SolidBrush(Color.FromArgb(247, 247, 247));
        Pen inactiveSelectedPen = new Pen(Color.FromArgb(222, 222, 222), 1f);

        SolidBrush hotBrush = new SolidBrush(Color.FromArgb(229, 243, 251));
        Pen hotPen = new Pen(Color.FromArgb(112, 192, 231), 1f);

        public Pen _penLine = new Pen(Color.Black);

        TextBox txtEdit;

        public ZTreeViewEx()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserMouse | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, true);

            DrawMode = TreeViewDrawMode.OwnerDrawAll;
            HotTracking = true;

            HideSelection = false;
            ItemHeight = 20;

            ShowLines = true;

            ItemHeight = 20;
            BackColor = Color.White;
            ShowLines = true;
            HotTracking = true;
            Indent = 20;
            Scrollable = true;

            BorderStyle = BorderStyle.None;

            _penLine.DashStyle = DashStyle.Dot;

            this.Font = new Font("Courier New", 10.0f, FontStyle.Regular);
            // Enter, focus loss and the messages in WndProc all hide this box, and every hide
            // leads to TxtEdit_VisibleChanged, which does the commit.
            txtEdit = new TextBox();
            txtEdit.Parent = this;
            txtEdit.BorderStyle = BorderStyle.None;
            txtEdit.LostFocus += new System.EventHandler(TxtEdit_LostFocus);
            txtEdit.AcceptsReturn = true;
            txtEdit.Visible = false;
            txtEdit.VisibleChanged += new System.EventHandler(TxtEdit_VisibleChanged);
            txtEdit.BackColor = System.Drawing.Color.Yellow;
            txtEdit.KeyPress += TxtEdit_KeyPress;
        }

        /// <summary>
        /// Resetting updateCnt allows one commit for this edit session.
        /// </summary>
        void ShowEdit(Rectangle rc, string text)
        {
            txtEdit.Location = rc.Location;
            txtEdit.Size = rc.Size;
            txtEdit.Text = text;
            txtEdit.SelectAll();
            txtEdit.Show();
            txtEdit.Focus();
            updateCnt = 0;
        }

        /// <summary>
        /// Enter only hides the box; the commit happens in TxtEdit_VisibleChanged.
        /// </summary>
        private void TxtEdit_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                txtEdit.Hide();
            }
        }

        private void TxtEdit_LostFocus(object sender, System.EventArgs e)
        {
            txtEdit.Hide();
        }

        /// <summary>
        /// Public delegate field, invoked directly with this control as sender after a successful
        /// commit.
        /// </summary>
        public System.EventHandler<EventArgsValueChanged> OnValueChanged;
        
        /// <summary>
        /// Commits made since the editor was last shown; a second hide in the same edit commits
        /// nothing.
        /// </summary>
        int updateCnt = 0;

        /// <summary>
        /// Runs on both show and hide. It does work only on a hide with a selected node and no
        /// commit yet for this edit.
        /// </summary>
        private void TxtEdit_VisibleChanged(object sender, System.EventArgs e)
        {
            if (SelectedNode == null)
            {
                return;
            }

            if (!txtEdit.Visible && updateCnt < 1)
            {
                uint v = 0;
                // Parsed as hex; text that does not parse, such as "zz", leaves the cell as it was
                // and reports nothing. Values above 0xFF print wider: 0x1A3 gives "1A3". Size is
                // always reported as 1.
                if (!uint.TryParse(txtEdit.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v))
                {
                    Focus();
                    return;
                }

                Invalidate();
                
                var node = SelectedNode as ZTreeNodeEx;
                if (node != null && node.KeyCell != null)
                {
                    // OldText is left alone here, so the row draws in the changed colour until
                    // OldText equals Text again.
                    node.KeyCell.Text = string.Format("{0:X2}", v);

                    EventArgsValueChanged eventArgs = new EventArgsValueChanged();
                    eventArgs.Addr = node.Addr;
                    eventArgs.Value = v;
                    eventArgs.Size = 1;

                    updateCnt++;

                    if (OnValueChanged != null)
                    {
                        OnValueChanged(this, eventArgs);
                    }
                }

                Focus();
            }
        }

        protected override void WndProc(ref Message m)
        {
            // For these three messages the editor is hidden, which runs the commit path, and the
            // whole control repaints before default handling.
            if (m.Msg == 0x0114 || m.Msg == 0x0115 || m.Msg == 0x020A)
            {
                txtEdit.Hide();
                this.Invalidate();
            }
            base.WndProc(ref m);
        }

        protected override void OnDrawNode(DrawTreeNodeEventArgs e)
        {
            try
            {

                if (e.Node == null || !e.Node.IsVisible)
                {
                    return;
                }

                base.OnDrawNode(e);

                // node is null for plain TreeNode rows. The colour checks allow that, but the cell
                // drawing below needs a ZTreeNodeEx with at least one cell. Anything else ends in
                // the catch, which only writes to the console.
                ZTreeNodeEx node = e.Node as ZTreeNodeEx;
                {
                    // Despite its name this is the text brush: black, or white on the dark
                    // changed-value fill.
                    Brush brushBackground = Brushes.Black;

                    Rectangle rect = new Rectangle(e.Node.Bounds.Left, e.Bounds.Top, e.Bounds.Width - 3, e.Bounds.Height - 1);

                    // The fill is chosen in this order: selection (focused or not), hover on a row
                    // with text, a KeyCell whose Text differs from OldText, else white. The same
                    // brush refills each cell before its text is drawn.
                    Brush brushFill = null;
                    if (e.Node.IsSelected)
                    {
                        // draw selection rectangle
                        if (Focused)
                        {
                            brushFill = selectedBrush;
                            e.Graphics.FillRectangle(selectedBrush, rect);
                        }
                        else
                        {
                            // draw selection rectangle
                            brushFill = inactiveSelectedBrush;
                            e.Graphics.FillRectangle(inactiveSelectedBrush, rect);
                        }
                    }
                    else if ((e.State & TreeNodeStates.Hot) != 0 && e.Node.Text != "")
                    {
                        // draw hover rectangle
                        brushFill = hotBrush;
                        e.Graphics.FillRectangle(hotBrush, rect);
                    }
                    else if (node != null && node.KeyCell != null && node.KeyCell.Text != node.KeyCell.OldText)
                    {             
                        brushFill = Brushes.DarkBlue;
                        e.Graphics.FillRectangle(Brushes.DarkBlue, rect);
                        brushBackground = Brushes.White;
                    }
                    else
                    {
                        // clear the background
                        brushFill = Brushes.White;
                        e.Graphics.FillRectangle(Brushes.White, e.Bounds);
                    }
                    // A square of row height is shrunk by 5 and moved 24 left. For ItemHeight 20
                    // and Bounds.Left 40 it becomes (21, top+5, 10, 10), centred at x=26. That is
                    // Bounds.Left minus 14, the x used for the leaf and ancestor lines.
                    Rectangle rectPlus = new Rectangle(e.Node.Bounds.Left, e.Node.Bounds.Top, e.Bounds.Height, e.Bounds.Height);
                    rectPlus.Inflate(-5, -5);
                    rectPlus.Offset(-24, 0);
                    if (ShowLines)
                    {
                        if (e.Node.Nodes.Count > 0)
                        {
                            e.Graphics.DrawLine(_penLine, rectPlus.Right, rectPlus.Top + rectPlus.Height / 2, e.Node.Bounds.Left, rectPlus.Top + rectPlus.Height / 2);
                            // The line below the box is drawn only when a next sibling follows.
                            e.Graphics.DrawLine(_penLine, rectPlus.Left + rectPlus.Width / 2, e.Node.Bounds.Top, rectPlus.Left + rectPlus.Width / 2, rectPlus.Top - 2);

                            if (e.Node != null && e.Node.NextNode != null)
                            {
                                e.Graphics.DrawLine(_penLine, rectPlus.Left + rectPlus.Width / 2, rectPlus.Bottom + 2, rectPlus.Left + rectPlus.Width / 2, e.Node.Bounds.Bottom);
                            }
                        }
                        else
                        {
                            e.Graphics.DrawLine(_penLine, rectPlus.Left + rectPlus.Width / 2, rectPlus.Top + rectPlus.Height / 2, e.Node.Bounds.Left, rectPlus.Top + rectPlus.Height / 2);

                            int nWidth = 14;
                            e.Graphics.DrawLine(_penLine, e.Node.Bounds.Left - nWidth, e.Node.Bounds.Top, e.Node.Bounds.Left - nWidth, e.Node.Bounds.Top + e.Node.Bounds.Height / 2);

                            if (e.Node.NextNode != null)
                            {
                                e.Graphics.DrawLine(_penLine, e.Node.Bounds.Left - nWidth, e.Node.Bounds.Top + e.Node.Bounds.Height / 2, e.Node.Bounds.Left - nWidth, e.Node.Bounds.Bottom);
                            }
                        }

                        // For each ancestor with a next sibling, that ancestor's vertical line is
                        // continued through this row at its Left minus 14.
                        for (var parent = e.Node.Parent; parent != null; parent = parent.Parent)
                        {
                            int nWidth = 14;
                            if (parent.NextNode != null)
                            {
                                e.Graphics.DrawLine(_penLine, parent.Bounds.Left - nWidth, e.Node.Bounds.Top, parent.Bounds.Left - nWidth, e.Node.Bounds.Top + e.Node.Bounds.Height / 2);
                                e.Graphics.DrawLine(_penLine, parent.Bounds.Left - nWidth, e.Node.Bounds.Top + e.Node.Bounds.Height / 2, parent.Bounds.Left - nWidth, e.Node.Bounds.Bottom);
                            }
                        }
                    }

                    if (e.Node.Nodes.Count > 0)
                    {
                        e.Graphics.DrawRectangle(Pens.Black, rectPlus);

                        Rectangle rectInside = new Rectangle(rectPlus.Location, rectPlus.Size);
                        rectInside.Inflate(-3, -3);

                        if (e.Node.IsExpanded)
                        {
                            e.Graphics.DrawLine(Pens.Black, rectInside.Left, rectInside.Top + rectInside.Height / 2, rectInside.Right, rectInside.Top + rectInside.Height / 2);
                        }
                        else
                        {
                            e.Graphics.DrawLine(Pens.Black, rectInside.Left, rectInside.Top + rectInside.Height / 2, rectInside.Right, rectInside.Top + rectInside.Height / 2);
                            e.Graphics.DrawLine(Pens.Black, rectInside.Left + rectInside.Width / 2, rectInside.Top, rectInside.Left + rectInside.Width / 2, rectInside.Bottom);
                        }
                    }

                    Rectangle rectText = new Rectangle(e.Node.Bounds.Left, e.Node.Bounds.Top + 4, e.Node.Bounds.Width + 2, e.Node.Bounds.Height);

                    Brush brushBK = brushFill;
                    // Cell 0 starts at the node's left edge with column 0's width. Cells 1 and up
                    // take their column's horizontal range, starting 4 pixels lower. The
                    // double-click test reads these stored Bounds.
                    node.Cells[0].Bounds = new Rectangle(e.Node.Bounds.Location, new Size(Columns[0].ClientRect.Width, e.Node.Bounds.Height));
                    e.Graphics.FillRectangle(brushBK, node.Cells[0].Bounds);

                    rectText.Width += 4;
                    rectText.Height -= 4;
                    e.Graphics.DrawString(node.Cells[0].Text, e.Node.TreeView.Font, brushBackground, rectText);


                    if (node.Cells.Count > 1)
                    {
                        for (int i = 1; i < node.Cells.Count; ++i)
                        {
                            node.Cells[i].Bounds = new Rectangle(new Point(Columns[i].ClientRect.Left, rectText.Top), new Size(Columns[i].ClientRect.Width, rectText.Height));

                            brushBK = brushFill;
                            e.Graphics.FillRectangle(brushBK, node.Cells[i].Bounds);
                            e.Graphics.DrawString(node.Cells[i].Text, e.Node.TreeView.Font, brushBackground, node.Cells[i].Bounds);
                        }
                    }


                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(string.Format("ZGuiLib.ZTreeViewEx.OnDrawNode catch Exception:{0}", ex.Message));
            }
        }

        /// <summary>
        /// The row last painted as hot; OnMouseLeave redraws it in the default state.
        /// </summary>
        TreeNode currentNode = null;

        /// <summary>
        /// Hover is painted on a CreateGraphics surface by calling OnDrawNode directly: first the
        /// new row as Hot, then the previous row as Default. Nothing is redrawn while the pointer
        /// stays on the same row.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            TreeNode node = GetNodeAt(e.Location);

            Graphics g = this.CreateGraphics();

            if (currentNode != node)
            {
                if (node != null)
                {
                    OnDrawNode(new DrawTreeNodeEventArgs(g, node,
                    new Rectangle(node.Bounds.Left, node.Bounds.Y, this.Width - 4, node.Bounds.Height), (TreeNodeStates.Hot)));
                }

                if (currentNode != null)
                {
                    OnDrawNode(new DrawTreeNodeEventArgs(g, currentNode,
                    new Rectangle(currentNode.Bounds.Left, currentNode.Bounds.Y, this.Width - 4, currentNode.Bounds.Height), (TreeNodeStates.Default)));
                }
            }

            currentNode = node;

            g.Dispose();
        }

        /// <summary>
        /// Depth-first search on Y only, with both edges excluded: a row from 40 to 60 matches Y 41
        /// through 59. Invisible nodes never match, but their children are still searched.
        /// </summary>
        protected TreeNode GetNodeAtPoint(TreeNodeCollection nodes, Point pt)
        {
            foreach (TreeNode tn in nodes)
            {
                if (tn.IsVisible)
                {
                    if (pt.Y < tn.Bounds.Bottom)
                    {
                        if (pt.Y > tn.Bounds.Top)
                        {
                            return tn;
                        }
                    }
                }
                if (tn.Nodes.Count > 0)
                {
                    var tn2 = GetNodeAtPoint(tn.Nodes, pt);
                    if (tn2 != null)
                    {
                        return tn2;
                    }
                }
            }
            return null;
        }


        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                if (!this.DesignMode)
                {
                    // WS_EX_COMPOSITED
                    cp.ExStyle |= 0x02000000;
                }


                return cp;
            }
        }

        protected override void OnMouseLeave(System.EventArgs e)
        {
            base.OnMouseLeave(e);

            if (currentNode != null)
            {
                Graphics g = this.CreateGraphics();

                OnDrawNode(new DrawTreeNodeEventArgs(g, currentNode,
                    new Rectangle(new Point(0, currentNode.Bounds.Location.Y), new Size(this.Width - 4, currentNode.Bounds.Height)), (TreeNodeStates.Default)));

                g.Dispose();
                currentNode = null;
            }
        }


        /// <summary>
        /// Selects the node when the click falls in its row, measured from the node's left edge
        /// across the control's width; the base method is not called.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            TreeNode node = GetNodeAt(e.Location);

            if (node == null)
            {
                return;
            }

            Rectangle rectNode = new Rectangle(node.Bounds.Location, new Size(this.Width, node.Bounds.Height));
            if (node != null && rectNode.Contains(e.Location))
            {
                SelectedNode = node;
            }
        }



        /// <summary>
        /// Selecting needs a click at least 20 pixels right of the node's left edge. The editor
        /// opens only for a click inside KeyCell's last drawn Bounds on a node that is not
        /// ReadOnly, whether or not the selection changed.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            TreeNode node = GetNodeAt(e.Location);

            if (node == null)
            {
                return;
            }

            var nodeEx= node as ZTreeNodeEx;

            Rectangle rect = new Rectangle(new Point(node.Bounds.Location.X+20, node.Bounds.Location.Y), new Size(this.Width-20, node.Bounds.Height));
            if (rect.Contains(e.Location))
            {
                SelectedNode = node;
            }
            
            if (nodeEx != null && nodeEx.KeyCell != null && nodeEx.KeyCell.Bounds.Contains(e.Location) && !nodeEx.ReadOnly)
            {
                ShowEdit(nodeEx.KeyCell.Bounds, nodeEx.KeyCell.Text);
            }
        }


    }
}
