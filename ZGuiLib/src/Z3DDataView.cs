/*
 * Shows an array of uint values as a scrollable hex grid, Column cells per row, with a row-address
 * column on the left and a column-index header on top, and lets the user edit single cells in
 * place. ReLayout turns Data's length, the cell sizes and the client size into rowCount, the
 * scroll-bar ranges and the visible line and column bounds; OnPaint draws from rowCount and the
 * two scroll-bar values. Mouse clicks and arrow keys set the selected cell (ckRow, ckCol), and a
 * double-click, Enter or a typed letter or digit calls ShowEdit, which lays a TextBox over that
 * cell. When that TextBox goes from shown to hidden, TxtEdit_VisibleChanged parses its text as
 * hex, writes it into Data and raises OnValueChanged with an EventArgsValueChanged. MaskData,
 * index for index with Data, shows a cell as "--" and locks it when its entry is 0.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using System.Reflection.Emit;
using System.Windows.Forms;

namespace ZGuiLib
{
    /// <summary>
    /// Carries one edited cell out of Z3DDataView: the view fills Addr with the cell's index into
    /// Data (row * Column + column), Value with the parsed value and Size with 1.
    /// </summary>
    public class EventArgsValueChanged : EventArgs
    {
        public uint Addr { get; set; }
        public uint Value { get; set; }
        public int Size { get; set; }

        public EventArgsValueChanged()
        {
        }
        public EventArgsValueChanged(uint addr, uint val, int sz)
        {
            this.Addr = addr;
            this.Value = val;
            this.Size = sz;
        }
    }

    /// <summary>
    /// The scroll bars and the edit TextBox are child controls inside the client area, so every
    /// layout and hit test below subtracts the visible bar's width or height from ClientRectangle.
    /// </summary>
    public class Z3DDataView : Control
    {
        /// <summary>
        /// Default backing arrays of 128 entries; the Data and MaskData setters ignore null, so
        /// these are only ever replaced by non-null arrays.
        /// </summary>
        private uint[] _data = new uint[128];
        private uint[] _maskData = new uint[128];
        /// <summary>
        /// HeaderWidth is the width of every data column as well as its header cell; Column is the
        /// number of cells per row and the divisor for rowCount.
        /// </summary>
        public int HeaderWidth { get; set; }
        public int HeaderHeight { get; set; }
        public int AddrAreaWidth { get; set; }
        public int CellHeight { get; set; }
        public int Column { get; set; }

        /// <summary>
        /// Recomputed only by ReLayout; OnKeyDown reads them to decide when an arrow key must
        /// scroll.
        /// </summary>
        public int FirstVisibleLine { get; set; }
        public int LastVisibleLine { get; set; }
        public int FirstVisibleColumn { get; set; }
        public int LastVisibleColumn { get; set; } 

        /// <summary>
        /// ReadOnly stops ShowEdit from opening the editor and TxtEdit_VisibleChanged from writing
        /// back; selection and scrolling still work.
        /// </summary>
        public bool ReadOnly { get; set; }

        public uint[] Data
        {
            get => _data;
            set
            {
                if (null != value)
                {
                    _data = value;
                }
            }
        }

        /// <summary>
        /// Read by index in step with Data: an entry above 0 shows the cell's value and allows
        /// editing it.
        /// </summary>
        public uint[] MaskData
        {
            get => _maskData;
            set
            {
                if (null != value)
                {
                    _maskData = value;
                }
            }
        }

        VScrollBar _vScrollBar = new VScrollBar();
        HScrollBar _hScrollBar = new HScrollBar();

        /// <summary>
        /// Selected cell, row-major like Data; -1 means none. A click in the blank area right of
        /// the last column can leave ckCol at Column or more, so OnKeyPress and OnMouseDoubleClick
        /// check the range before using it.
        /// </summary>
        private int ckCol = -1, ckRow = -1;

        private TextBox txtEdit;

        /// <summary>
        /// Raised after a committed edit, once Data already holds the new value.
        /// </summary>
        public EventHandler<EventArgsValueChanged> OnValueChanged;

        public Z3DDataView()
        {
            // All painting happens in OnPaint on a double buffer, and ResizeRedraw repaints the
            // whole control on every resize.
            this.SetStyle(
                ControlStyles.UserPaint | 
                ControlStyles.ResizeRedraw | 
                ControlStyles.AllPaintingInWmPaint | 
                ControlStyles.DoubleBuffer | 
                ControlStyles.OptimizedDoubleBuffer,true);
            
            // A fixed-pitch font keeps hex digits the same width in every cell.
            this.Font = new Font("Courier New", 12,FontStyle.Regular);
            this.CellHeight = this.HeaderHeight = 20;
            this.AddrAreaWidth = 80;
            this.HeaderWidth = 40;
            this.Column = 8;
            this.ReadOnly = false;
            // Default content: cell i holds i (shown as 00 to 7F) and every cell is unmasked.
            for (int i = 0; i < 128; ++i)
            {
                _data[i] = (uint)i;
                _maskData[i] = 1;
            }

            _vScrollBar.Parent = this;
            _vScrollBar.Visible = true;
            _vScrollBar.Minimum = 0;
            // These ranges are placeholders; ReLayout resets Maximum and LargeChange from the real
            // content and client sizes.
            _vScrollBar.Maximum = 10*CellHeight;
            _vScrollBar.SmallChange = CellHeight;
            _vScrollBar.LargeChange = CellHeight;
            _vScrollBar.ValueChanged += _vScrollBar_ValueChanged;
            // Docking puts the bar inside this control's client area, which is why the layout code
            // subtracts its width.
            _vScrollBar.Dock = DockStyle.Right;

            _hScrollBar.Parent = this;
            _hScrollBar.Visible = true;
            _hScrollBar.Minimum = 0;
            _hScrollBar.Maximum = 10*HeaderWidth;
            _hScrollBar.SmallChange = HeaderWidth;
            _hScrollBar.LargeChange = HeaderWidth;
            _hScrollBar.ValueChanged += _hScrollBar_ValueChanged;
            _hScrollBar.Dock = DockStyle.Bottom;

            // One TextBox is reused for all edits; ShowEdit moves it over the selected cell, and
            // it stays hidden otherwise.
            txtEdit = new TextBox();
            txtEdit.Parent = this;
            txtEdit.BorderStyle = BorderStyle.None;
            // Each way the editor gets hidden (Enter, lost focus, a click, scrolling or resizing)
            // ends in TxtEdit_VisibleChanged, which commits the text.
            txtEdit.LostFocus += TxtEdit_LostFocus;
            txtEdit.AcceptsReturn = true;
            txtEdit.Visible = false;
            txtEdit.VisibleChanged += TxtEdit_VisibleChanged;
            txtEdit.BackColor = Color.Yellow;
            txtEdit.KeyPress += TxtEdit_KeyPress;
        }

        /// <summary>
        /// Enter only hides the editor; the commit itself happens in TxtEdit_VisibleChanged.
        /// </summary>
        private void TxtEdit_KeyPress(object sender, KeyPressEventArgs e)
        {
            if ('\r' == e.KeyChar)
            {
                txtEdit.Hide();
            }
        }

        private void TxtEdit_LostFocus(object sender, EventArgs e)
        {
            txtEdit.Hide();
            Invalidate();
        }

        /// <summary>
        /// Allows one commit per ShowEdit: ShowEdit sets it to 0 and a successful commit raises it
        /// to 1, so a later hide without reopening writes nothing.
        /// </summary>
        private int updateCnt = 0;

        /// <summary>
        /// The editor is hidden, committing its text, because its position was computed for the old
        /// scroll offset; ReLayout then refreshes the visible line and column bounds that OnKeyDown
        /// uses.
        /// </summary>
        void _hScrollBar_ValueChanged(object sender, EventArgs e)
        {
            txtEdit.Hide();
            ReLayout();
            Invalidate();
        }

        void _vScrollBar_ValueChanged(object sender, EventArgs e)
        {
            txtEdit.Hide();
            ReLayout();
            Invalidate();
        }

        /// <summary>
        /// Number of grid rows, Data.Length divided by Column and rounded up; it stays 0 until the
        /// first ReLayout, so OnPaint draws no address or data rows before that.
        /// </summary>
        int rowCount = 0;

        /// <summary>
        /// Draws in three clipped passes (address column, column header row, data cells), each
        /// shifted by the matching scroll value, so the body scrolls under fixed headers.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                Rectangle rect = ClientRectangle;
                // Text is centered horizontally and aligned to the bottom of each cell.
                StringFormat format = StringFormat.GenericTypographic;
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                format.FormatFlags |= StringFormatFlags.NoWrap;
                format.LineAlignment = StringAlignment.Far;
                format.Alignment = StringAlignment.Center;
                Graphics graphics = e.Graphics;
                Rectangle dirtyRect = new Rectangle(new Point(rect.Left, rect.Top),
                    new Size(AddrAreaWidth, HeaderHeight));
                graphics.FillRectangle(Brushes.LightGray, dirtyRect);
                ZDrawHelper.DrawRectRaised2(graphics, dirtyRect);
                graphics.DrawString("Addr", Font, Brushes.Black, dirtyRect, format);
                // Clips to the address column below the header, so rows scrolled upward cannot
                // paint over the "Addr" corner.
                Rectangle clipRect = new Rectangle(new Point(rect.Left, rect.Top + HeaderHeight),
                    new Size(AddrAreaWidth, HeaderHeight*rowCount));
                graphics.SetClip(clipRect);
                // Starts at the top minus the vertical scroll and then steps down one header
                // height, so row i sits at HeaderHeight + i*CellHeight - scroll. Address cells are
                // HeaderHeight tall but step by CellHeight, so they match the data rows while the
                // two are equal (both 20 by default).
                dirtyRect = new Rectangle(new Point(rect.Left, rect.Top - _vScrollBar.Value),
                    new Size(AddrAreaWidth, HeaderHeight));
                dirtyRect.Offset(0, HeaderHeight);
                for (int i = 0; i < rowCount; ++i)
                {
                    graphics.FillRectangle(Brushes.LightGray, dirtyRect);
                    ZDrawHelper.DrawRectRaised2(graphics, dirtyRect);
                    // The row address is the index of the row's first cell; for example, row 3
                    // with Column 8 gives "0018H".
                    graphics.DrawString(string.Format("{0:X4}H",i*Column),Font,Brushes.Black, dirtyRect, format); 
                    dirtyRect.Offset(0,CellHeight);
                }

                // Header row clip, right of the address column, scrolled only horizontally.
                clipRect = new Rectangle(new Point(rect.Left + AddrAreaWidth, rect.Top),
                    new Size(HeaderWidth*Column, HeaderHeight));
                graphics.SetClip(clipRect);
                dirtyRect = new Rectangle(new Point(rect.Left + AddrAreaWidth-_hScrollBar.Value, rect.Top),
                    new Size(HeaderWidth, HeaderHeight));
                for (int i = 0; i < Column; ++i)
                {
                    graphics.FillRectangle(Brushes.LightGray, dirtyRect);
                    ZDrawHelper.DrawRectRaised2(graphics, dirtyRect);
                    graphics.DrawString(string.Format("{0:X}", i), Font, Brushes.Black, dirtyRect, format);
                    dirtyRect.Offset(HeaderWidth, 0);
                }

                // The extra pixel in width and height keeps the right and bottom border lines
                // inside the clip, since DrawRectangle draws them one pixel past the rectangle.
                clipRect = new Rectangle(new Point(rect.Left + AddrAreaWidth, rect.Top + HeaderHeight),
                    new Size(HeaderWidth * Column + 1, rowCount*CellHeight + 1));
                graphics.SetClip(clipRect);
                dirtyRect = new Rectangle(new Point(rect.Left + AddrAreaWidth - _hScrollBar.Value, rect.Top + HeaderHeight - _vScrollBar.Value),
                    new Size(HeaderWidth, CellHeight));

                // lineRect keeps the left edge of the current row, so each new row restarts at
                // column 0; idx advances row-major and equals r*Column + c.
                Rectangle lineRect = dirtyRect;
                int idx = 0;
                for (int r = 0; r < rowCount; ++r)
                {
                    for (int c = 0; c < Column; ++c)
                    {
                        // The selected cell gets its fill before the border and text are drawn
                        // over it.
                        if (ckRow == r && ckCol == c)
                        {
                            graphics.FillRectangle(Brushes.Aqua, dirtyRect);
                        }
                        graphics.DrawRectangle(Pens.LightGray,dirtyRect);
                        string val = "--";
                        // The length checks stop the last, partial row from reading past Data, and
                        // cells past the end of MaskData from reading past it; those cells show "--".
                        if (idx < Data.Length&& idx < MaskData.Length && MaskData[idx] > 0 )
                        {
                            // X2 pads to at least two digits; values above 0xFF print more digits
                            // and may not fit the cell.
                            val = string.Format("{0:X2}", Data[idx]);
                        }
                        graphics.DrawString(val,Font,Brushes.Black,dirtyRect,format);
                        dirtyRect.Offset(HeaderWidth, 0);
                        ++idx;
                    }
                    lineRect.Offset(0,CellHeight);
                    dirtyRect = lineRect;
                }
                base.OnPaint(e);
            }
            catch (Exception ex)
            {
                // Any exception ends this paint pass where it happened and is only written to the
                // console.
                Console.WriteLine(string.Format("ZGuiLib.Z3DDataView.OnPaint catch Exception:{0}",ex.Message));
            }
        }

        /// <summary>
        /// Resizing changes which scroll bars are needed and how many lines and columns fit, so
        /// ReLayout runs before the repaint; the open editor is hidden, committing its text, since
        /// its position no longer tracks the cell.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            ReLayout();
            Invalidate();
            txtEdit.Hide();
        }

        /// <summary>
        /// Must run after any change to Data, Column or the size values, because rowCount and the
        /// scroll ranges are only updated here; OnSizeChanged and both scroll handlers call it.
        /// </summary>
        public void ReLayout()
        {
            try
            {
                if (null == Data)
                {
                    Data = new uint[128];
                }
                // Rounds up: for example, 130 cells with Column 8 give 16 full rows plus one
                // partial row, 17 in all.
                rowCount = Data.Length/Column;
                if (Data.Length%Column > 0)
                {
                    rowCount += 1;
                }
                // The vertical bar's width is counted whether or not that bar is shown. When the
                // horizontal bar is hidden, its value is reset to 0 so no column stays scrolled
                // out of reach.
                if (ClientRectangle.Width > AddrAreaWidth + Column*HeaderWidth + _vScrollBar.Width)
                {
                    _hScrollBar.Visible = false;
                    _hScrollBar.Value = 0;
                }
                else
                {
                    _hScrollBar.Visible = true;
                }

                if (ClientRectangle.Height > HeaderHeight + rowCount*CellHeight + _hScrollBar.Height)
                {
                    _vScrollBar.Visible = false;
                    _vScrollBar.Value = 0;
                }
                else
                {
                    _vScrollBar.Visible = true;
                }

                int hOffset = 0;
                if (_hScrollBar.Visible)
                {
                    hOffset = _hScrollBar.Height;
                }

                // LargeChange is the visible data height and Maximum the full content height, so
                // the thumb reflects the visible share of the rows; Math.Max keeps LargeChange
                // from going negative on a very small control.
                _vScrollBar.LargeChange = Math.Max(0,ClientRectangle.Height - HeaderHeight - hOffset);
                _vScrollBar.Maximum = rowCount*CellHeight;

                int vOffset = 0;
                if (_vScrollBar.Visible)
                {
                    vOffset = _vScrollBar.Width;
                }
                _hScrollBar.LargeChange = Math.Max(0,ClientRectangle.Width - AddrAreaWidth - vOffset);
                _hScrollBar.Maximum = Column*HeaderWidth;

                // HeaderHeight is added before dividing by CellHeight, so with both set to 20 and
                // the value at 0, the first visible line comes out as 1; like LastVisibleLine, it is
                // taken 1 off before OnKeyDown compares it with the 0-based ckRow.
                FirstVisibleLine = (_vScrollBar.Value + HeaderHeight)/CellHeight;
                // Adds the whole number of rows that fit. For example, height 220, no horizontal
                // bar and both heights 20 give First 1 and Last 1 + 200/20 = 11, so OnKeyDown
                // scrolls once ckRow reaches 10, the first row below the fully visible rows 0 to
                // 9.
                LastVisibleLine = FirstVisibleLine + (ClientRectangle.Height - HeaderHeight - hOffset)/CellHeight;

                if (_vScrollBar.Visible)
                {
                    vOffset = _vScrollBar.Width;
                }
                // FirstVisibleColumn is 1-based by this +1, while ckCol is 0-based; the arrow-key
                // scrolling in OnKeyDown takes 1 off, as it does for LastVisibleColumn.
                FirstVisibleColumn = _hScrollBar.Value/HeaderWidth + 1;
                // Clamped to Column. For example, width 300, AddrAreaWidth 80, a vertical bar 17
                // wide, HeaderWidth 40 and no scroll give First 1 and Last 1 + 203/40 = 6, so
                // Right scrolls once ckCol reaches 5, the partly cut column.
                LastVisibleColumn = Math.Min(Column, FirstVisibleColumn + (ClientRectangle.Width - AddrAreaWidth - vOffset)/HeaderWidth);
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("ZGuiLib.Z3DDataView.ReLayout catch Exception:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Scrolls one CellHeight per wheel event, whatever the size of Delta.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            int hOffset = 0;
            if (_hScrollBar.Visible)
            {
                hOffset = _hScrollBar.Height;
            }
            if (e.Delta < 0)//down
            {
                // val is the content position of the visible bottom edge. For example, 16 rows
                // (Maximum 320), visible height 200 and value 100 give val 300; 300+20 is not
                // below 320, so the value grows by 320-300 = 20 and the last row lands at the
                // bottom.
                int val = _vScrollBar.Value + ClientRectangle.Height - HeaderHeight - hOffset;
                if (val + CellHeight < _vScrollBar.Maximum)
                {
                    _vScrollBar.Value += CellHeight;
                }
                else
                {
                    _vScrollBar.Value += Math.Max(0,_vScrollBar.Maximum - val);
                }
            }
            else //up
            {
                
                // Upward steps stop at Minimum instead of going below it.
                if (_vScrollBar.Value - CellHeight > _vScrollBar.Minimum)
                {
                    _vScrollBar.Value -= CellHeight;
                }
                else
                {
                    _vScrollBar.Value = _vScrollBar.Minimum;
                }
            }
        }

        /// <summary>
        /// Focus lets arrow and character keys reach OnKeyDown and OnKeyPress. Hiding the editor
        /// first commits any pending edit, and the selection is cleared unless the click lands in
        /// the data area.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            this.Focus();

            txtEdit.Hide();
            int hOffset = 0;
            if (_hScrollBar.Visible)
            {
                hOffset = _hScrollBar.Height;
            }
            int wOffset = 0;
            if (_vScrollBar.Visible)
            {
                wOffset = _vScrollBar.Width;
            }

            ckCol = ckRow = -1;

            Rectangle r = new Rectangle(new Point(AddrAreaWidth, HeaderHeight),
                new Size(ClientRectangle.Width - AddrAreaWidth-wOffset, ClientRectangle.Height - HeaderHeight-hOffset));
            Point pos = e.Location;
            if (r.Contains(pos))
            {
                // Click position plus scroll offset, less the header sizes, divided by the cell
                // size. For example, X 130 with no horizontal scroll gives (130-80)/40 = column 1,
                // and Y 65 with vertical value 20 gives (65+20-20)/20 = row 3.
                ckCol = (e.Location.X+_hScrollBar.Value - AddrAreaWidth)/HeaderWidth;
                ckRow = (e.Location.Y +_vScrollBar.Value - HeaderHeight)/CellHeight;
            }
            Invalidate();
        }

        /// <summary>
        /// Recomputes the cell as OnMouseDown does and opens the editor only for a cell that exists
        /// and whose mask entry is above 0.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int hOffset = 0;
            if (_hScrollBar.Visible)
            {
                hOffset = _hScrollBar.Height;
            }
            int wOffset = 0;
            if (_vScrollBar.Visible)
            {
                wOffset = _vScrollBar.Width;
            }
            Rectangle r = new Rectangle(new Point(AddrAreaWidth, HeaderHeight),
                new Size(ClientRectangle.Width - AddrAreaWidth - wOffset, ClientRectangle.Height - HeaderHeight - hOffset));
            Point pos = e.Location;
            if (r.Contains(pos))
            {
                ckCol = (e.Location.X + _hScrollBar.Value - AddrAreaWidth)/HeaderWidth;
                ckRow = (e.Location.Y + _vScrollBar.Value - HeaderHeight)/CellHeight;
                // This range check drops double-clicks right of the last column or below the last
                // row.
                if (ckCol < Column&&ckRow < rowCount)
                {
                    int idx = ckCol + ckRow*Column;
                    // Cells of the last row past the end of Data, and cells past the end of
                    // MaskData, have no value to edit; a mask value of 0 makes the cell read-only
                    // and shown as "--".
                    if (idx < Data.Length && idx < MaskData.Length && MaskData[idx] > 0)
                    {
                        ShowEdit();
                    }
                }
            }
        }

        /// <summary>
        /// Positions the TextBox over the selected cell in client coordinates. For example, ckCol 2
        /// and ckRow 1 with no scrolling give (160, 40), 40 by 20, which Inflate shrinks to (161,
        /// 41), 38 by 18, so the cell's grid lines stay visible.
        /// </summary>
        private void ShowEdit()
        {
            if (ReadOnly)
            {
                return;
            }
            Rectangle r = new Rectangle(new Point(ckCol*HeaderWidth + AddrAreaWidth-_hScrollBar.Value, ckRow*CellHeight + HeaderHeight-_vScrollBar.Value), new Size(HeaderWidth, CellHeight));
            r.Inflate(-1,-1);

            txtEdit.Location = r.Location;
            txtEdit.Size = r.Size;

            // Callers open the editor only on a cell inside Data.
            txtEdit.Text = string.Format("{0:X2}",Data[ckRow*Column + ckCol]);
            // Selecting all text lets typing replace the old value outright.
            txtEdit.SelectAll();
            txtEdit.Show();
            txtEdit.Focus();

            // Reset so the next hide of this editor can commit once.
            updateCnt = 0;
        }

        /// <summary>
        /// Raised on both show and hide; only a hide with updateCnt still 0 commits. Parsing is
        /// hexadecimal with the invariant culture, so "1A" stores 26.
        /// </summary>
        private void TxtEdit_VisibleChanged(object sender, EventArgs e)
        {
            if (ReadOnly)
            {
                return;
            }
            if (!txtEdit.Visible && updateCnt < 1)
            {
                uint val = 0;
                // When TryParse fails (empty text, letters beyond F, too many digits), the cell
                // keeps its value and no event fires; the view takes the focus back all the same.
                if (!uint.TryParse(txtEdit.Text, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out val))
                {
                    Focus();
                    return;
                }
                // Data is written and the grid repainted before OnValueChanged runs, so handlers
                // also see the new value in Data; the event's Addr is the same cell index used
                // here.
                Data[ckRow*Column + ckCol] = val;
                Invalidate();
                updateCnt++;
                OnValueChanged?.Invoke(this,new EventArgsValueChanged((uint)(ckRow * Column + ckCol),val,1));
                Focus();
            }
        }

        /// <summary>
        /// Arrow keys move the selection one cell, clamped to the grid, and scroll one cell step
        /// when it reaches a hidden or partly hidden edge; each scroll-bar change runs ReLayout
        /// through its ValueChanged handler. With no selection, Right or Down sets only one
        /// coordinate to 0, so no cell is highlighted until the other is set too.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (Keys.Left == e.KeyCode)
            {
                if (ckCol > 0)
                {
                    ckCol--;
                }
                if (ckCol < FirstVisibleColumn - 1)
                {
                    if (_hScrollBar.Value > 0)
                    {
                        _hScrollBar.Value = Math.Max(0, _hScrollBar.Value - HeaderWidth);
                    }
                }
            }
            else if (Keys.Right == e.KeyCode)
            {
                if (ckCol < Column - 1)
                {
                    ckCol++;
                }
                if (ckCol >= LastVisibleColumn - 1)
                {
                    int vOffset = 0;
                    if (_vScrollBar.Visible)
                    {
                        vOffset = _vScrollBar.Width;
                    }
                    // Scrolls only while the right edge of the view is still short of the content
                    // width, then by one column, capped at Maximum.
                    if (_hScrollBar.Value + ClientRectangle.Width - AddrAreaWidth - vOffset < _hScrollBar.Maximum)
                    {
                        _hScrollBar.Value = Math.Min(_hScrollBar.Maximum, _hScrollBar.Value + HeaderWidth);
                    }
                }
            }
            else if (Keys.Up == e.KeyCode)
            {
                if (ckRow > 0)
                {
                    ckRow--;
                }
                // FirstVisibleLine - 1 is the top visible row as a 0-based index; moving above it
                // steps the view up one row, never past Minimum.
                if (ckRow < FirstVisibleLine - 1)
                {
                    if (_vScrollBar.Value - CellHeight > _vScrollBar.Minimum)
                    {
                        _vScrollBar.Value -= CellHeight;
                    }
                    else
                    {
                        _vScrollBar.Value = _vScrollBar.Minimum;
                    }
                }
            }
            else if (Keys.Down == e.KeyCode)
            {
                if (ckRow < rowCount - 1)
                {
                    ckRow++;
                }
                // Same stepping as a downward wheel event: one row, or just the remainder up to
                // Maximum near the end.
                if (ckRow >= LastVisibleLine - 1)
                {
                    int hOffset = 0;
                    if (_hScrollBar.Visible)
                    {
                        hOffset = _hScrollBar.Height;
                    }
                    int val = _vScrollBar.Value + ClientRectangle.Height - HeaderHeight - hOffset;
                    if (val + CellHeight < _vScrollBar.Maximum)
                    {
                        _vScrollBar.Value += CellHeight;
                    }
                    else
                    {
                        _vScrollBar.Value += Math.Max(0, _vScrollBar.Maximum - val);
                    }
                }
            }
            Invalidate();
        }

        /// <summary>
        /// Enter opens the editor with the current value. A letter or digit opens it and replaces
        /// the text with that character, caret after it, so typing continues at once. Nothing
        /// happens without a selected cell that is in range and unmasked.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (ckRow < 0 || ckCol < 0 || ckCol >= Column || ckRow >= rowCount)
            {
                return;
            }
            int idx = ckCol + ckRow*Column;
            if (idx >= Data.Length || idx >= MaskData.Length || MaskData[idx] < 1)
            {
                return;
            }
            if (e.KeyChar == '\r')
            {
                ShowEdit();
            }
            else if (e.KeyChar != '\b' && char.IsLetterOrDigit(e.KeyChar))
            {
                ShowEdit();
                txtEdit.Text = string.Format("{0}",e.KeyChar);
                txtEdit.SelectionStart = 1;
            }
        }

        /// <summary>
        /// Without this, WinForms treats the arrow keys as dialog navigation keys, and they would
        /// not reach OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Left:
                case Keys.Right:
                case Keys.Up:
                case Keys.Down:
                    return true;
            }
            return base.IsInputKey(keyData);
        }
    }
}
