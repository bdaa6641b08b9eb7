/*
 * Wraps the tree list in a panel that draws a sunken frame and keeps the list inset 2 pixels on
 * each side, and defines the row type the list uses. Each row holds its children, its parent, its
 * next sibling, an indent level and an Expanded flag. From its first cell's bounds shifted right
 * 30 pixels per level, a row derives its marker square and its text area.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZGuiLib
{
  public class ZListTreeViewEx : Panel
  {
    public ZListTreeView TreeListView
    {
      get { return treeListView1; }
    }

    private ZListTreeView treeListView1 = new ZListTreeView();
    public ZListTreeViewEx()
    {
      this.SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserMouse |
          ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, true);
      treeListView1.Parent = this;
      treeListView1.Dock = DockStyle.None;
      treeListView1.BorderStyle = BorderStyle.None;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
      base.OnSizeChanged(e);
      Rectangle rc = this.ClientRectangle;
      rc.Inflate(-2, -2);
      treeListView1.Location = rc.Location;
      treeListView1.Size = rc.Size;
    }

    /// <summary>
    /// Draws the frame in the 2-pixel border around the list, then repaints the list at once, so
    /// every paint of the panel also repaints the whole list.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      ZDrawHelper.DrawRectSunk2(e.Graphics, this.ClientRectangle);
      treeListView1.Refresh();
    }
  }

  public class ZListTreeViewItem : ListViewItem
  {
    const int PlusTextDistance = 10;
    const int SubItemOffset = 30;

    public bool ReadOnly { get; set; }
    public bool Expanded { get; set; }
    public int Level { get; set; }
    public int Size { get; set; }
    public ZListTreeViewItem ParentItem
    {
      get { return _parentItem; }
    }
    public ZListTreeViewItem NextItem
    {
      get { return _nextItem; }
      set { _nextItem = value; }
    }

    /// <summary>
    /// A square as tall as the row at the indented left edge. For example, at level 2 with a
    /// 20-pixel row starting at x 0, it spans x 60 to 80.
    /// </summary>
    public Rectangle PlusBounds
    {
      get
      {
        return new Rectangle(SubItem0Bounds.Left, SubItem0Bounds.Top, SubItem0Bounds.Height, SubItem0Bounds.Height);
      }
    }

    /// <summary>
    /// Starts 10 pixels right of the marker square and fills the rest of the indented cell; in the
    /// same example, the text starts at x 90.
    /// </summary>
    public Rectangle TextBounds
    {
      get
      {
        return new Rectangle(SubItem0Bounds.Left + SubItem0Bounds.Height + PlusTextDistance,
            SubItem0Bounds.Top, SubItem0Bounds.Width - SubItem0Bounds.Height - PlusTextDistance, SubItem0Bounds.Height);
      }
    }

    /// <summary>
    /// AddItem does not set Level, so the indentation matches the tree depth only when callers set
    /// it.
    /// </summary>
    public Rectangle SubItem0Bounds
    {
      get
      {
        Rectangle rc = this.SubItems[0].Bounds;
        int shiftX = SubItemOffset * Level;
        return new Rectangle( rc.Left + shiftX, rc.Top, rc.Width - shiftX, rc.Height);
      }
    }

    public List<ZListTreeViewItem> Items
    {
      get { return _items; }
    }

    List<ZListTreeViewItem> _items = new List<ZListTreeViewItem>();
    ZListTreeViewItem _parentItem;
    ZListTreeViewItem _nextItem;
    ZListTreeViewItem _prevItem;

    public ZListTreeViewItem()
    {
      ReadOnly = false;
    }

    /// <summary>
    /// Sets the child's parent and links the previously added child to it as NextItem. The child's
    /// Level is left as the caller set it.
    /// </summary>
    public void AddItem( ZListTreeViewItem item )
    {
      item._parentItem = this;
      Items.Add(item);
      if (_prevItem != null)
      {
        _prevItem.NextItem = item;
      }
      _prevItem = item;
    }

  }

}
