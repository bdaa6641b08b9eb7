/*
 * Combines a header control and a tree view in one sunken frame. The tree view is handed the
 * header's column list, and on each resize the header sits at the top and the tree fills the rest,
 * both inset 2 px with 16 px kept free at the right and bottom. Painting draws the frame and then
 * asks both children to repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZGuiLib
{
    public class ZHeaderTreeView : Panel
    {
        public ZTreeViewEx TreeView { get { return _treeView; } }
        public ZHeaderCtrl Header { get { return _headerCtrl; } }
        private ZHeaderCtrl _headerCtrl = new ZHeaderCtrl();
        private ZTreeViewEx _treeView = new ZTreeViewEx();
        private HScrollBar hScrollbar = new HScrollBar();
        private VScrollBar vScrollbar = new VScrollBar();

        public ZHeaderTreeView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            _headerCtrl.Parent = this;
            _headerCtrl.Dock = DockStyle.None;
            // Fixed header height; resize keeps it and gives the rest to the tree view.
            _headerCtrl.Height = 18;

            _treeView.Parent = this;
            _treeView.Dock = DockStyle.None;
            // Keeps the selected node highlighted after the tree loses focus.
            _treeView.HideSelection = false;
            _treeView.Columns = _headerCtrl.Columns;
        }
        private void HScrollbar_ValueChanged(object sender, EventArgs e)
        {

        }
        private void VScrollbar_ValueChanged(object sender, EventArgs e)
        {
            _treeView.Location = new Point(_treeView.Location.X, -vScrollbar.Value);
            Invalidate();
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // E.g. a 300 × 200 client gives 284 × 184, inset to (2, 2, 280, 180): header at (2, 2)
            // sized 280 × 18, tree at (2, 20) sized 280 × 162.
            Rectangle rect = new Rectangle(this.ClientRectangle.Location, new Size(this.ClientRectangle.Width - 16, this.ClientRectangle.Height - 16));
            
            rect.Inflate(-2, -2);

            _headerCtrl.Location = rect.Location;
            _headerCtrl.Size = new Size(rect.Width, _headerCtrl.Height);
            // The tree view starts right below the header, inside the same 2 px inset.
            _treeView.Location = new Point(rect.Left, rect.Top + _headerCtrl.Height);
            _treeView.Size = new Size(rect.Width, rect.Height - _headerCtrl.Height);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            ZDrawHelper.DrawRectSunk2(e.Graphics, this.ClientRectangle);
            // Both children are invalidated on every paint of this panel.
            _headerCtrl.Invalidate();
            _treeView.Invalidate();
        }
    }
}
