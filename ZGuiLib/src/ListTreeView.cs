/*
 * Shows a hierarchy of rows in a details-mode ListView that paints its own tree column and lets
 * one value column be edited in place. Only the rows currently in the ListView's Items are shown.
 * Expanding a row inserts its children right below it, and collapsing removes them again, while
 * each row keeps its own child list and Expanded flag. The first column is drawn as indented text
 * with a box marker and dotted connecting lines, and the other columns are drawn as plain cells.
 * Double-clicking the third column of a writable row opens a borderless text box over it. When
 * that box hides, its text is parsed, written back to the row and passed to OnValueChanged
 * together with the address parsed from the second column.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZGuiLib
{
  /// <summary>
  /// Carries the cell that was double-clicked when the double-click lands on a column other than
  /// the first or the editable third one.
  /// </summary>
  public class ListTreeViewDoubleClickEventArgs : EventArgs
  {
    public ListViewItem.ListViewSubItem SubItem { get; set; }

    public ListTreeViewDoubleClickEventArgs(ListViewItem.ListViewSubItem item)
    {
        SubItem = item;
    }
  }
  
  public class ZListTreeView : ListView
  {
    public bool ShowLevelLine { get; set; }
    public bool ShowIntervalLine { get; set; }
    /// <summary>
    /// Selects how values are shown and parsed: 0 is hexadecimal with a trailing 'H' and 1 is
    /// unsigned decimal. Any other value shows an empty string in the value cell but still parses
    /// typed input as hexadecimal.
    /// </summary>
    public int DataDisplayFormat { get; set; }

    public event EventHandler<ListTreeViewDoubleClickEventArgs> OnListTreeViewDoubleClick;
    /// <summary>
    /// Called once for each finished edit whose text parses, with the address, the new value and
    /// the row's size.
    /// </summary>
    public EventHandler<EventArgsValueChanged> OnValueChanged;

    List<ZListTreeViewItem> _items = new List<ZListTreeViewItem>();
    Pen _linePen = new Pen(Color.Black);
    /// <summary>
    /// Last row passed to AddItem, so that the next one can be linked as its NextItem. NextItem
    /// decides whether a row's vertical lines continue below it.
    /// </summary>
    ZListTreeViewItem _prevItem;
    /// <summary>
    /// Bounds of the first column header, recorded at the last header paint. The tree column's
    /// rectangles are cut at its right edge.
    /// </summary>
    Rectangle _header0Bounds;
    int _dirPlusVLineMargin;
    /// <summary>
    /// Gap in pixels between the marker box or the text and the horizontal connector line.
    /// </summary>
    const int _dirPlusHLineMargin = 2;
    TextBox txtEdit;

    public ZListTreeView()
    {
      // Painting goes to an off-screen buffer, and ResizeRedraw repaints the whole control on
      // every resize.
      this.SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserMouse |
          ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, true);
      this.UpdateStyles();

      this.View = View.Details;
      // With OwnerDraw set, OnDrawColumnHeader and OnDrawSubItem do all of the drawing. Details
      // view is needed for the columns and for per-cell drawing.
      this.OwnerDraw = true;
      this.FullRowSelect = true;
      this.ShowLevelLine = true;
      this.HotTracking = false;
      this.ShowIntervalLine = true;

      _linePen.DashStyle = DashStyle.Dot;

      // One text box is reused for every edit. It is a child of the list, so its Location is in
      // the list's client coordinates, which are the same coordinates as the cell bounds.
      txtEdit = new TextBox();
      txtEdit.Parent = this;
      txtEdit.BorderStyle = BorderStyle.None;
      // Losing focus ends the edit the same way Enter does: hiding the box raises VisibleChanged,
      // which commits the edit.
      txtEdit.LostFocus += TxtEdit_LostFocus;
      txtEdit.AcceptsReturn = true;
      txtEdit.Visible = false;
      txtEdit.VisibleChanged += TxtEdit_VisibleChanged;
      txtEdit.BackColor = Color.Yellow;
      txtEdit.KeyPress += TxtEdit_KeyPress;

      DataDisplayFormat = 0;
    }

    /// <summary>
    /// Enter only hides the box; the value is committed in TxtEdit_VisibleChanged.
    /// </summary>
    private void TxtEdit_KeyPress(object sender, KeyPressEventArgs e)
    {
      if( e.KeyChar == '\r' )
      {
        txtEdit.Hide();
      }
    }

    private void TxtEdit_LostFocus(object sender, EventArgs e)
    {
      txtEdit.Hide();
    }

    /// <summary>
    /// Pads to two digits for size 1, to four for size 2 and to eight otherwise, then appends 'H'.
    /// For example, 26 with size 2 gives "001AH". A negative int always prints all eight digits, so
    /// -1 gives "FFFFFFFFH" for any size.
    /// </summary>
    private string GetHexDataString( int value, int size )
    {
      switch (size)
      {
      case 1:
        return string.Format("{0:X02}H", value);
      case 2:
        return string.Format("{0:X04}H", value);
      case 3:
        return string.Format("{0:X08}H", value);
      case 4:
        return string.Format("{0:X08}H", value);
      default:
        break;
      }
      return string.Format("{0:X08}H", value);
    }

    /// <summary>
    /// Casts to uint so that the value prints unsigned: a stored -1 shows as 4294967295. The size
    /// argument does not change the output.
    /// </summary>
    private string GetDecDataString( int value, int size )
    {
      return string.Format("{0}", (uint)value);
    }

    private string GetFormatDataString( int value, int size )
    {
      switch ( DataDisplayFormat )
      {
      case 0:
        return GetHexDataString( value, size );
      case 1:
        return GetDecDataString(value, size);
      default:
        break;
      }
      return "";
    }

    /// <summary>
    /// Set to 0 by ShowEdit and raised after a successful commit. Any later VisibleChanged
    /// notification while the box is hidden then writes and reports nothing.
    /// </summary>
    int updateCnt = 0;
    private void TxtEdit_VisibleChanged(object sender, EventArgs e)
    {
      // Commits only when the box has just become hidden and the current edit has not yet been
      // committed.
      if (txtEdit.Visible || updateCnt >= 1)
        return;
      uint value = 0;
      bool parsed;
      // The text is parsed in the current display format, and hex text must come without the 'H'
      // suffix. For example, "1a" gives 26 in hex mode. A value outside the uint range, such as
      // hex "100000000", fails to parse.
      if( DataDisplayFormat == 0 )
      {
        parsed = uint.TryParse(txtEdit.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value);
      }
      else if (DataDisplayFormat == 1)
      {
        parsed = uint.TryParse(txtEdit.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
      }
      else
      {
        parsed = uint.TryParse(txtEdit.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value);
      }
      // Text that is not a number leaves the row as it was and reports nothing; the list takes
      // the focus back all the same.
      if (!parsed)
      {
        Focus();
        return;
      }
      {
        // Invalidate only queues a repaint, so the text written below is already in place when the
        // repaint happens.
        Invalidate();
      }

      uint addr = 0;
      // Writes the new value back into the edited row's third column, reformatted for the row's
      // size. For example, hex input "1a" on a row with Size 1 becomes "1AH".
      SelectedListItem.SubItems[2].Text = GetFormatDataString((int)value, SelectedListItem.Size);
      // The address comes from the second column and is parsed like the value; in hex mode its
      // last character is dropped first, so "0040H" gives 64. Text that does not parse leaves addr
      // at 0, and the event is still raised.
      string s = SelectedListItem.SubItems[1].Text;
      if (DataDisplayFormat == 0)
      {
        s = s.Substring(0, s.Length - 1);
        uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out addr);
      }
      else if (DataDisplayFormat == 1)
      {
        uint.TryParse(s, out addr);
      }
      else
      {
        //default hex
        s = s.Substring(0, s.Length - 1);
        uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out addr);
      }
      EventArgsValueChanged eventArgs = new EventArgsValueChanged();
      // Size is the row's Size, so listeners write back the whole value.
      eventArgs.Addr = addr; eventArgs.Value = value; eventArgs.Size = SelectedListItem.Size;
      // Counted before the listeners run, so any VisibleChanged raised while they run returns
      // early.
      updateCnt++;
      if( OnValueChanged != null )
        OnValueChanged(this, eventArgs);

      Focus();
    }

    protected override void WndProc(ref Message m)
    {
      if ( m.Msg == 0x0014 ) // disable Background Erase
      {
        return;
      }
      // For these three messages, any open editor is closed, which commits its text, and the whole
      // list is queued for repaint before default handling continues.
      if (m.Msg == 0x0114 || m.Msg == 0x0115 || m.Msg == 0x020A )
      {
        txtEdit.Hide();
        Invalidate();
      }
      base.WndProc(ref m);
    }

    /// <summary>
    /// A header is drawn as a raised button, or as sunken with its text shifted one pixel when its
    /// state is Selected. The bounds of column 0 are stored for OnDrawSubItem, which cuts the tree
    /// column at their right edge.
    /// </summary>
    protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
    {
        if ( e.ColumnIndex == 0 )
          _header0Bounds = e.Bounds;
        Rectangle bounds = e.Bounds;
        StringFormat stringFormat = new StringFormat();
        stringFormat.LineAlignment = StringAlignment.Center;
        Graphics g = e.Graphics;
        g.FillRectangle(SystemBrushes.ButtonFace, bounds);
        ColumnHeader column = Columns[e.ColumnIndex];
        if (e.State == ListViewItemStates.Selected)
        {
            ZDrawHelper.DrawRectSunk2(g, bounds);
            bounds.Offset(1, 1);
        }
        else
        {
            ZDrawHelper.DrawRectRaised2(g, bounds);
        }
        g.DrawString(column.Text, this.Font, Brushes.Black, bounds, stringFormat);
        stringFormat.Dispose();
        return;
    }

    /// <summary>
    /// Column 0 is drawn as a tree cell: a marker box, dotted lines linking the row to its siblings
    /// and ancestors, then the text. The other columns are plain text cells. Selected rows get
    /// white text on black. Any exception is written to the console and the cell stays partly
    /// drawn, so a row that is not a ZListTreeViewItem shows only its white fill.
    /// </summary>
    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
    {
      try
      {
        ZListTreeViewItem item = e.Item as ZListTreeViewItem;
        Graphics g = e.Graphics;
        g.FillRectangle(Brushes.White, e.Bounds);
        if (e.ColumnIndex == 0) //treeview
        {
          ListViewItem.ListViewSubItem subItem0 = item.SubItems[0];
          Rectangle rc0 = item.SubItem0Bounds;
          Rectangle plusRc = item.PlusBounds;
          Rectangle plustextRc = item.TextBounds;
          // Each rectangle is cut at the first column's right edge so that a deeply indented row
          // does not draw into the next column. For example, with the header's right edge at 150,
          // a text area starting at 140 with width 80 shrinks to width 10.
          if ( rc0.Right > _header0Bounds.Right)
          {
            rc0 = new Rectangle( rc0.Location, new Size( _header0Bounds.Right - rc0.Left, rc0.Height ) );
          }
          if (plusRc.Right > _header0Bounds.Right)
          {
            plusRc = new Rectangle(plusRc.Location, new Size(_header0Bounds.Right - plusRc.Left, plusRc.Height));
          }
          if (plustextRc.Right > _header0Bounds.Right)
          {
            plustextRc = new Rectangle( plustextRc.Location, new Size(_header0Bounds.Right - plustextRc.Left, plustextRc.Height));
          }

          // The marker box is PlusBounds shrunk by 4 pixels on each side, and the sign lines are
          // inset 2 pixels more. For a 20-pixel row, the box is 12 by 12 and the sign lines are 8
          // pixels long.
          plusRc.Inflate(-4, -4);
          Rectangle plusSignRc = new Rectangle(plusRc.Location, plusRc.Size);
          plusSignRc.Inflate(-2, -2);
          Point top = new Point(plusSignRc.Left + plusSignRc.Width / 2, plusSignRc.Top);
          Point bottom = new Point(plusSignRc.Left + plusSignRc.Width / 2, plusSignRc.Bottom);
          Point left = new Point(plusSignRc.Left, plusSignRc.Top + plusSignRc.Height / 2);
          Point right = new Point(plusSignRc.Right, plusSignRc.Top + plusSignRc.Height / 2);
          Point middle = new Point(plusSignRc.Left + plusSignRc.Width / 2, plusSignRc.Top + plusSignRc.Height / 2);

          //draw '+' or '-'
          if (item.Items.Count > 0)
          {
            // Only rows with children get a marker: a single bar when expanded and a cross when
            // collapsed.
            if (item.Expanded)
            {
              g.DrawRectangle(Pens.Black, plusRc);
              g.DrawLine(Pens.Black, left, right);
            }
            else
            {
              g.DrawRectangle(Pens.Black, plusRc);
              g.DrawLine(Pens.Black, top, bottom);
              g.DrawLine(Pens.Black, left, right);
            }
          }


          //draw level line
          if( ShowLevelLine )
          {
            // This row's vertical line runs through the centre of its PlusBounds and always starts
            // at the row's top. It reaches the row's bottom only when NextItem is set, so the last
            // sibling's line ends at its marker box or its midpoint.
            Rectangle subItemRc = item.PlusBounds;
            if (subItemRc.Right > _header0Bounds.Right)
            {
              subItemRc = new Rectangle(subItemRc.Location, new Size(_header0Bounds.Right - subItemRc.Left, subItemRc.Height));
            }
            int xCenter = subItemRc.Left + subItemRc.Width / 2;
            int middleY = subItemRc.Top + subItemRc.Height / 2;
            Point top1 = new Point(xCenter, subItemRc.Top);
            Point bottom1 = new Point(xCenter, subItemRc.Bottom);
            // A parent row's horizontal connector starts just right of its marker box. A leaf's
            // connector starts at the centre of the box, where its vertical line bends.
            if (item.Items.Count > 0)
            {
              g.DrawLine(_linePen, new Point(plusRc.Right + _dirPlusHLineMargin, left.Y), new Point(plustextRc.Left - _dirPlusHLineMargin, left.Y));
              Point top2 = new Point(xCenter, plusRc.Top - _dirPlusVLineMargin);
              Point bottom2 = new Point(xCenter, plusRc.Bottom + _dirPlusVLineMargin);
              g.DrawLine(_linePen, top1, top2);
              if (item.NextItem != null)
              {
                e.Graphics.DrawLine(_linePen, bottom1, bottom2);
              }
            }
            else
            {
              int center2 = plusRc.Left + plusRc.Width / 2;
              g.DrawLine(_linePen, new Point(center2, left.Y), new Point(plustextRc.Left - _dirPlusHLineMargin, left.Y));
              Point middle1 = new Point(xCenter, middleY);
              g.DrawLine(_linePen, top1, middle1);
              if (item.NextItem != null)
              {
                g.DrawLine(_linePen, middle1, bottom1);
              }
            }

            // Every ancestor that has a following sibling draws a full-height vertical line
            // through this row at the centre of its own marker. In this way, the branch lines of
            // open parents continue down past all of their descendants.
            for (var parentItem = item.ParentItem; parentItem != null; parentItem = parentItem.ParentItem)
            {
              Rectangle subItemRc2 = parentItem.PlusBounds;
              Rectangle rc02 = item.Bounds;
              if (subItemRc2.Right > _header0Bounds.Right)
              {
                subItemRc2 = new Rectangle(new Point(subItemRc2.Location.X, rc02.Y), new Size(_header0Bounds.Right - subItemRc2.Left, rc02.Height));
              }

              int xCenter2 = subItemRc2.Left + subItemRc2.Width / 2;
              int middle2Y = subItemRc.Top + subItemRc2.Height / 2;
              Point top3 = new Point(xCenter2, subItemRc.Top);
              Point bottom3 = new Point(xCenter2, subItemRc.Bottom);
              Point middle3 = new Point(xCenter2, middle2Y);

              if (parentItem.NextItem != null)
              {
                g.DrawLine(_linePen, top3, middle3);
                g.DrawLine(_linePen, middle3, bottom3);
              }
            }
          }

          StringFormat sf = new StringFormat();
          sf.LineAlignment = StringAlignment.Center;

          // The text highlight leaves a one-pixel strip above and below, where the interval lines
          // fall.
          plustextRc.Inflate(0, -1);
          if ((e.ItemState & ListViewItemStates.Selected) != 0)
          {
            g.FillRectangle(Brushes.Black, plustextRc);
            g.DrawString(subItem0.Text, this.Font, Brushes.White, plustextRc, sf);
          }
          else
          {
            g.FillRectangle(Brushes.White, plustextRc);
            g.DrawString(subItem0.Text, this.Font, Brushes.Black, plustextRc, sf);
          }
          sf.Dispose();

          if ( ShowIntervalLine )
            g.DrawRectangle(_linePen, new Rectangle(0, rc0.Top, rc0.Right, rc0.Height));
        }
        else //continue draw DataGuiItem ext cols
        {
          // Uses the cell's own bounds. The right edge of the last cell follows the width that
          // OnSizeChanged gives the last column.
          ListViewItem.ListViewSubItem subItem = item.SubItems[e.ColumnIndex];
          Rectangle rc = subItem.Bounds;
          Rectangle rcSub = rc;
          rcSub.Inflate(0, -1);

          StringFormat sf = new StringFormat();
          sf.LineAlignment = StringAlignment.Center;

          if ((e.ItemState & ListViewItemStates.Selected) != 0)
          {
            g.FillRectangle(Brushes.Black, rcSub);
            g.DrawString(subItem.Text, this.Font, Brushes.White, rcSub, sf);
          }
          else
          {
            g.FillRectangle(Brushes.White, rcSub);
            g.DrawString(subItem.Text, this.Font, Brushes.Black, rcSub, sf);
          }
          sf.Dispose();

          if (ShowIntervalLine)
          {
            Rectangle rcNext = rc;
            g.DrawRectangle(_linePen, rcNext);
          }
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(string.Format( "ZGuiLib.ZListTreeView.OnDrawSubItem catch Exception:{0}", ex.Message ) );
      }
    }

    /// <summary>
    /// A single click toggles a row only when it lands inside the unclipped marker square. On a row
    /// without children, toggling only flips Expanded.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
      base.OnMouseClick(e);
      var item = this.GetItemAt(e.X, e.Y) as ZListTreeViewItem;
      if (item != null)
      {
        if (item.PlusBounds.Contains(e.Location))
        {
          if (item.Expanded)
            this.CollapseItem(item);
          else
            this.ExpandItem(item);

          this.Refresh();
        }
      }
    }

    /// <summary>
    /// Every mouse move and hover repaints the whole control.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
      this.Invalidate();
    }

    protected override void OnMouseHover(EventArgs e)
    {
      this.Invalidate();
    }

    /// <summary>
    /// Row that was last double-clicked. The edit commit writes into this row and reads the address
    /// from it.
    /// </summary>
    ZListTreeViewItem SelectedListItem;
    /// <summary>
    /// Cells are tested from the last column down to column 1, and the first hit ends the handler.
    /// A hit on column 2 opens the editor on a writable row and does nothing on a read-only row.
    /// Any other hit column raises OnListTreeViewDoubleClick. Only if none of these cells is hit
    /// does a double-click inside column 0 toggle the row.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
      base.OnMouseDoubleClick(e);
      var item = this.GetItemAt(e.X, e.Y) as ZListTreeViewItem;
      if (item != null)
      {
        Rectangle rc0 = item.SubItems[0].Bounds;
        SelectedListItem = item;
        for (int i = item.SubItems.Count - 1; i > 0; i-- )
        {
          ListViewItem.ListViewSubItem subItem = item.SubItems[i];
          Rectangle rc = subItem.Bounds;
          if ( subItem.Bounds.Contains(e.Location))
          {
              if ( i == 2 )
              {
                if (!item.ReadOnly) //allow 2nd column data edit
                {
                  // The editor is filled with text in the form the commit parses: hex without its
                  // suffix, and decimal as shown.
                  if (DataDisplayFormat == 0)
                  {
                    ShowEdit(rc, subItem.Text.Substring(0, subItem.Text.Length - 1));//exclude 'H'
                  }
                  else if (DataDisplayFormat == 1)
                  {
                    ShowEdit(rc, subItem.Text);
                  }
                  else
                  {
                    ShowEdit(rc, subItem.Text.Substring(0, subItem.Text.Length - 1));//exclude 'H'
                  }
                }
              }
              else 
              {
                if( OnListTreeViewDoubleClick != null )
                  OnListTreeViewDoubleClick(this, new ListTreeViewDoubleClickEventArgs(subItem));
              }
            return;
          }
        }

        if (rc0.Contains(e.Location))
        {
          if (item.Expanded)
            this.CollapseItem(item);
          else
            this.ExpandItem(item);

          this.Refresh();
        }
      }
    }

    /// <summary>
    /// Inserts the row's children into the ListView below the row and sets Expanded, even on a row
    /// without children. The row must be shown while its children are not.
    /// </summary>
    protected void ExpandItem(ZListTreeViewItem ltvt)
    {
      if (ltvt.Items.Count > 0)
      {
        // Children are inserted directly below the parent row. An expanded child then inserts its
        // own children below itself, and the next child goes after them.
        int index = ltvt.Index + 1;
        for (int i = 0; i < ltvt.Items.Count; i++)
        {
          ZListTreeViewItem childItem = ltvt.Items[i];
          int count = this.Items.Count;
          this.Items.Insert(index, ltvt.Items[i]);
          if (childItem.Expanded)
          {
            this.ExpandItem(childItem);
          }
          // Moves on by the number of rows this step added, including the child's expanded
          // descendants. For example, a child with two visible grandchildren moves index on by 3.
          index += this.Items.Count - count;
        }
      }
      ltvt.Expanded = true;
    }

    /// <summary>
    /// Removes the row's children from the ListView, collapsing each expanded child first so that
    /// its own rows go before it. Every child is removed at the same index because the rows below
    /// shift up, so this needs the children to be shown in order directly under the row. Collapsing
    /// clears Expanded on the whole subtree, so a later ExpandItem reopens only one level.
    /// </summary>
    protected void CollapseItem(ZListTreeViewItem ltvt)
    {
      if (ltvt.Items.Count > 0)
      {
        int index = ltvt.Index + 1;
        for (int i = 0; i < ltvt.Items.Count; i++)
        {
          ZListTreeViewItem childItem = ltvt.Items[i];
          if (childItem.Expanded)
          {
            this.CollapseItem(childItem);
          }
          this.Items.RemoveAt(index);
        }
      }
      ltvt.Expanded = false;
    }

    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams cp = base.CreateParams;
        return cp;
      }
    }

    /// <summary>
    /// Resizes the last column so that the columns end 6 pixels short of the control's right edge.
    /// The gap is measured from the right edge of SubItems[0].Bounds of the row whose index equals
    /// the last column's index; if there is no such row, the width stays as it is. For example,
    /// with width 400, row right edge 350 and column width 100, the new width is 100 + 50 - 6 =
    /// 144.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
      base.OnSizeChanged(e);
      //this resize treeview last column to expand to parentControl 
      if (this.Columns.Count > 0 && this.Visible )
      {
        int lastColIndex = this.Columns.Count - 1;
        var col = this.Columns[lastColIndex];
        if (col == null)
          return;
        int oriColWidth = col.Width;
        if (this.Items.Count > lastColIndex && this.Items[lastColIndex] != null)
        {
          if( this.Items[lastColIndex].SubItems.Count > 0 )
            if (this.Items[lastColIndex].SubItems[0] != null)
            {
                oriColWidth += this.Width - this.Items[lastColIndex].SubItems[0].Bounds.Right;
            }
          Columns[lastColIndex].Width = oriColWidth - 6;
        }
      }
    }

    /// <summary>
    /// Adds a top-level row and links the previously added top-level row to it through NextItem.
    /// </summary>
    public void AddItem(ZListTreeViewItem item)
    {
      this.Items.Add(item);
      if (_prevItem != null)
      {
        _prevItem.NextItem = item;
      }
      _prevItem = item;
    }

    /// <summary>
    /// Places the editor exactly over the cell, selects all of its text so that typing replaces it,
    /// and focuses it. updateCnt is reset after Show, so the next hide commits the edit.
    /// </summary>
    void ShowEdit( Rectangle rc, string text ) 
    {
      txtEdit.Location = rc.Location;
      txtEdit.Size = rc.Size;
      txtEdit.Text = text;
      txtEdit.SelectAll();
      txtEdit.Show();
      txtEdit.Focus();
      updateCnt = 0;
    }

  }
}
