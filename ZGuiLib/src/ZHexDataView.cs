/*
 * A scrollable hex grid control that shows an array of values as rows of fixed-width cells, with
 * an address column on the left and, for byte data, a character column on the right. ReLayout
 * turns the client size, the scroll positions, the font metrics and the format mode into lines and
 * cells, and painting walks those lines. Mouse clicks and arrow keys move one selection through
 * the static CellSelectedInfo, and ReLayout re-finds it by address after each rebuild.
 * Double-clicking, or typing on the view, opens a text box over the selected cell. Hiding that box
 * parses its hex text, writes it into Data and raises OnValueChanged.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ZGuiLib
{
    /// <summary>
    /// One painted value in a line. Its rectangle and view address are set by the owning line.
    /// </summary>
    public class ZHexDataCell
    {
        public ZHexDataLine DataLine { get; set; }
        public Rectangle Bounds { get; set; }
        /// <summary>
        /// View address, which is the index used for DataMask and as the key into AddrMap. It can
        /// run past the end of Data on the last line.
        /// </summary>
        public int Addr { set; get; }

        public bool Selected { set; get; }

        /// <summary>
        /// Selection state shared by every cell and every view. Keyboard handling, ReLayout and
        /// ShowEdit all read it, and any constructed cell resets it.
        /// </summary>
        public static ZHexDataCellSelectedInfo CellSelectedInfo { get; set; }
        /// <summary>
        /// Each new cell clears the shared selection: CurSelCell goes to null and Row and Column to
        /// -1. This is why ReLayout saves the selected address before it builds new cells and
        /// matches it again afterwards.
        /// </summary>
        public ZHexDataCell()
        {
            CellSelectedInfo = new ZHexDataCellSelectedInfo();
            CellSelectedInfo.CurSelCell = null;
            CellSelectedInfo.Row = -1;
            CellSelectedInfo.Column = -1;
        }

        /// <summary>
        /// Chooses the colours, formats the value for the data type and draws it clipped to Bounds.
        /// </summary>
        public void OnPaint(Graphics g)
        {
            StringFormat fmtText = StringFormat.GenericTypographic;
            fmtText.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            fmtText.LineAlignment = StringAlignment.Near;
            Brush backBrush = Brushes.White;
            Brush textBrush = Brushes.Black;
            // A cell past the end of Data draws nothing at all, so that part of the last line
            // keeps the line's white background.
            if (Addr > this.DataLine.HexView.Data.Length - 1)
            {
                return;
            }
            // The current value and the baseline are both read through AddrMap, but the mask below
            // is indexed by the view address itself.
            uint newData = this.DataLine.HexView.Data[this.DataLine.HexView.AddrMap[Addr]];
            uint oldData = this.DataLine.HexView.OldData[this.DataLine.HexView.AddrMap[Addr]];
            // A value that differs from OldData is drawn white on red, unless the cell is masked.
            if (newData != oldData && this.DataLine.HexView.DataMask[Addr] != 0)
            {
                backBrush = Brushes.Red;
                textBrush = Brushes.White;
            }
            // Selection is checked after the change colour, so a selected cell that also changed
            // is drawn dark blue.
            if (Selected)
            {
                backBrush = Brushes.DarkBlue;
                textBrush = Brushes.White;
            }
            
            string strData = "";
            // The value is masked to the type's width and zero-padded. For example, 0x12345 as
            // DTWord gives "2345", and 0x7 as DTByte gives "07".
            if (this.DataLine.HexView.DataType == DataType.DTByte)
            {
                strData = string.Format("{0:X2}", newData & 0xff);
            }
            else if (this.DataLine.HexView.DataType == DataType.DTWord)
            {
                strData = string.Format("{0:X4}", newData & 0xffff);
            }
            else if (this.DataLine.HexView.DataType == DataType.DTDowrd)
            {
                strData = string.Format("{0:X8}", newData & 0xffffffffu);
            }
            // A masked cell shows "--" whatever the data type.
            if (this.DataLine.HexView.DataMask[Addr] == 0)
            {
                strData = "--";
            }
            g.FillRectangle(backBrush, Bounds);
            g.DrawString(strData, DataLine.HexView.Font, textBrush, Bounds, fmtText);
        }
    }
    /// <summary>
    /// One visible row: its address label, its cells and, for bytes, the character column. ReLayout
    /// creates a row for each visible line on every layout.
    /// </summary>
    public class ZHexDataLine
    {
        public ZHexDataView HexView { get; set; }
        public Rectangle Bounds { get; set; }
        public Rectangle AddrBounds { get; set; }
        public Rectangle DataBounds { get; set; }
        public Rectangle TextBounds { get; set; }
        public ZHexDataCell[] Cells
        {
            get;
            private set;
        }
        /// <summary>
        /// Set by ReLayout to the negative horizontal scroll value.
        /// </summary>
        public int DataOffset { set; get; }
        public int Addr { get; set; }
        /// <summary>
        /// Number of leading cells whose address lies inside Data. Hit-testing and keyboard
        /// movement stop here.
        /// </summary>
        public int DataCount { get; set; }
        Brush _backBrush = Brushes.White;


        /// <summary>
        /// Must run after HexView, Addr and DataBounds are set, because it builds the cells from
        /// them. Each call replaces the whole Cells array.
        /// </summary>
        public void OnSizeChanged()
        {
            Cells = new ZHexDataCell[HexView.DatCountPerLine];
            // For example, a byte view (DataChar 2, SpaceChar 1) with a 10 px character width
            // gives 30 px cells. Cell i then starts at DataBounds.X + 30·i.
            int cellWidth = (int)System.Math.Round((HexView.DataChar + HexView.SpaceChar) * HexView.CharSize.Width);
            Rectangle rcCell = new Rectangle(this.DataBounds.Location, new Size(cellWidth, this.DataBounds.Height));
            for (int i = 0; i < HexView.DatCountPerLine; i++)
            {
                Cells[i] = new ZHexDataCell();
                Cells[i].DataLine = this;
                Cells[i].Bounds = rcCell;
                Cells[i].Addr = i + this.Addr;
                rcCell.Offset(cellWidth, 0);
            }
            // DataCount stops at the first address past the end. With 65535 values, a line at
            // 65520 holds addresses 65520 to 65535, and 65535 is the first one past index 65534,
            // so DataCount is 15.
            DataCount = Cells.Length;
            for (int i = 0; i < Cells.Length; i++)
            {
                if (Cells[i].Addr > HexView.Data.Length - 1)
                {
                    DataCount = i;
                    break;
                }
            }
        }
        /// <summary>
        /// Renumbers the existing cells from the line's Addr and leaves their rectangles unchanged.
        /// </summary>
        public void UpdateAddr()
        {
            for (int i = 0; i < Cells.Length; i++)
            {
                Cells[i].Addr = i + this.Addr;
            }
        }
        /// <summary>
        /// Paints the background, then the address label, then every cell, then the character
        /// column. The cells draw on top of the line fill.
        /// </summary>
        public void OnPaint(Graphics g)
        {
            g.FillRectangle(_backBrush, Bounds);

            StringFormat fmtText = StringFormat.GenericTypographic;
            fmtText.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            fmtText.LineAlignment = StringAlignment.Near;
            g.FillRectangle(Brushes.White, AddrBounds);
            // The address is shown as at least five uppercase hex digits and a colon. For example,
            // 100 is shown as "00064:".
            g.DrawString(string.Format("{0:X5}:", this.Addr), HexView.Font, Brushes.Black, AddrBounds, fmtText);
            for(int i = 0; i < HexView.DatCountPerLine; i++)
            {
                Cells[i].OnPaint(g);
            }
            // The character column is only drawn for byte data. It stops at the end of Data, so a
            // short last line gets a shorter string.
            if(HexView.TextAreaVisible && HexView.DataType == DataType.DTByte)
            {
                string strOut = "";
                byte[] bout = new byte[1];
                for(int i = 0; i < HexView.DatCountPerLine; i++)
                {
                    int dataAddr = this.Addr + i;
                    if(dataAddr > HexView.Data.Length - 1)
                    {
                        break;
                    }
                    byte d = (byte)HexView.Data[HexView.AddrMap[dataAddr]];
                    // A space is shown as "." like the non-printable bytes. Only 0x21 to 0x7E are
                    // decoded through Encoding.Default, one byte at a time.
                    if(d == 0x20)
                    {
                        strOut += ".";
                    }else if(d >= 0x20 && d <= 0x7e)
                    {
                        bout[0] = d;
                        strOut += System.Text.Encoding.Default.GetString(bout);
                    }
                    else
                    {
                        strOut += ".";
                    }
                }
                g.DrawString(strOut, HexView.Font, Brushes.Black, TextBounds, fmtText);
            }
        }
    }

    /// <summary>
    /// Owns the data arrays, the layout of the visible lines, both scroll bars, the edit box and
    /// the input handling.
    /// </summary>
    public class ZHexDataView : Control
    {
        /// <summary>
        /// Number of hex digits in the address column. One more character is added for the colon.
        /// </summary>
        int AddrWidth
        {
            get;
            set;
        }
        /// <summary>
        /// Address shown on the first line when the vertical scroll is at the top. Goto sets it,
        /// and lines count up from it, so lines need not start on a multiple of the line width.
        /// </summary>
        public int AddrOffset
        {
            get;
            set;
        }
        public int AddrLength
        {
            get;
            set;
        }
        public bool TextAreaVisible
        {
            get;
            set;
        }

        /// <summary>
        /// Size of one measured character, used for every column and row position.
        /// </summary>
        SizeF _charSize = new SizeF();
        public float LineHeight { get; private set; }
        public int LineCount { get; private set; }
        Rectangle _rcClient = new Rectangle();
        public int SpaceChar { get; private set; }

        /// <summary>
        /// Values per line. ReLayout resets it from Mode: 8, 16, or as many as fit in the width for
        /// AUTO.
        /// </summary>
        int _datCountPerLine = 16;
        public SizeF CharSize
        {
            get
            {
                return _charSize;
            }
            private set
            {
                _charSize = value;
            }
        }
        public int DatCountPerLine
        {
            get
            {
                return _datCountPerLine;
            }
            private set
            {
                _datCountPerLine = value;
            }
        }
        /// <summary>
        /// Hex digits per value, set by the DataType setter.
        /// </summary>
        public int DataChar { get; private set; }
        public FormatMode Mode { get; set; }
        /// <summary>
        /// Lines built by the last ReLayout. They cover only the rows that fit in the client area.
        /// </summary>
        ZHexDataLine[] _visibleDataLines;
        public uint[] Data { get; set; }
        /// <summary>
        /// Baseline that Data is compared with. Cells whose value differs are drawn red.
        /// </summary>
        public uint[] OldData { get; set; }
        /// <summary>
        /// Per-address mask indexed by view address. Zero means the cell shows "--", cannot be
        /// edited and ignores typed keys.
        /// </summary>
        public uint[] DataMask { get; set; }
        //遍历数据时的索引->真实数据索引的映射
        public uint[] AddrMap { get; set; }
        public bool ReadOnly { set; get; }

        VScrollBar _vScrollBar = new VScrollBar();
        HScrollBar _hScrollBar = new HScrollBar();
        public event System.EventHandler HexViewClientSizeChanged;
        DataType _dataType = DataType.DTString;
        /// <summary>
        /// Setting the type also sets DataChar to 2, 4 or 8 digits. Any other type, including
        /// DTString, uses 2. The layout only changes at the next ReLayout.
        /// </summary>
        public DataType DataType
        {
            get
            {
                return _dataType;
            }
            set
            {
                _dataType = value;
                switch (_dataType)
                {
                    case DataType.DTByte:
                        DataChar = 2;
                        break;
                    case DataType.DTWord:
                        DataChar = 4;
                        break;
                    case DataType.DTDowrd:
                        DataChar = 8;
                        break;
                    default:
                        DataChar = 2;
                        break;
                }
            }
        }

        /// <summary>
        /// The order below matters: the edit box and the arrays must exist before the font is set,
        /// which is explained in the existing comment, and the scroll bars use the line height
        /// measured from that font.
        /// </summary>
        public ZHexDataView()
        {
            // The control paints itself double-buffered and repaints on every resize, so the whole
            // grid is redrawn from _visibleDataLines each time.
            SetStyle(ControlStyles.UserPaint
                        | ControlStyles.ResizeRedraw
                        | ControlStyles.AllPaintingInWmPaint
                        | ControlStyles.DoubleBuffer
                        | ControlStyles.OptimizedDoubleBuffer, true);

            AddrOffset = 0;
            AddrWidth = 5;
            DataType = DataType.DTByte;
            SpaceChar = 1;
            TextAreaVisible = true;
            Dock = DockStyle.Fill;

            txtEdit = new TextBox();
            txtEdit.Parent = this;
            txtEdit.BorderStyle = BorderStyle.None;
            txtEdit.LostFocus += new System.EventHandler(this.TxtEdit_LostFocus);
            txtEdit.AcceptsReturn = true;
            txtEdit.Visible = false;
            txtEdit.VisibleChanged += new System.EventHandler(this.TxtEdit_VisibleChanged);
            txtEdit.BackColor = Color.Yellow;
            txtEdit.KeyPress += new KeyPressEventHandler(TxtEdit_KeyPress);

            this.Mode = FormatMode.HEX16;
            this.ReadOnly = false;
            // Each array holds 65535 entries. Data and OldData start equal, so nothing is marked
            // as changed, and AddrMap starts as the identity, so view address i reads Data[i].
            this.Data = new uint[65535];
            this.OldData = new uint[65535];
            this.AddrMap = new uint[65535];
            this.DataMask = new uint[65535];
            for(int i = 0; i < 65535; i++)
            {
                this.Data[i] = (uint)i;
                this.OldData[i] = (uint)i;
                this.AddrMap[i] = (uint)i;
                this.DataMask[i] = (uint)i;
            }
            // The first 100 addresses are masked and shown as "--".
            for(int i = 0; i < 100; i++)
            {
                this.DataMask[i] = 0;
            }

            // A fixed-pitch font is needed because every column position is computed from the
            // width of one measured 'M'. Measuring creates the handle, which raises OnSizeChanged
            // under Mono, so this comes last, once the edit box and the data exist.
            Font = new System.Drawing.Font("Courier New", 12, FontStyle.Regular);
            _charSize = GetCharSize('M');
            LineHeight = _charSize.Height;

            _vScrollBar.Parent = this;
            _vScrollBar.Visible = true;
            _vScrollBar.Minimum = 0;
            // The vertical bar works in pixels. SmallChange is one line, and LargeChange is
            // replaced by the client height on the first ReLayout.
            _vScrollBar.Maximum = (int)(10 * LineHeight);
            _vScrollBar.SmallChange = (int)LineHeight;
            _vScrollBar.LargeChange = (int)LineHeight * 10;
            _vScrollBar.ValueChanged += new EventHandler(_vScrollBar_ValueChanged);
            _vScrollBar.Dock = DockStyle.Right;

            _hScrollBar.Parent = this;
            _hScrollBar.Visible = true;
            _hScrollBar.Minimum = 0;
            _hScrollBar.Maximum = (int)(10 * LineHeight);
            _hScrollBar.SmallChange = (int)_charSize.Width;
            _hScrollBar.LargeChange = (int)_charSize.Width * 10;
            _hScrollBar.ValueChanged += new EventHandler(this._hScrollBar_ValueChanged);
            _hScrollBar.Dock = DockStyle.Bottom;
        }

        /// <summary>
        /// Enter (13) hides the box, and hiding it is what commits the value through
        /// TxtEdit_VisibleChanged.
        /// </summary>
        private void TxtEdit_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13)
            {
                txtEdit.Hide();
            }
        }

        /// <summary>
        /// Leaving the box also commits it, and the view is repainted to show the new value.
        /// </summary>
        private void TxtEdit_LostFocus(object sender, System.EventArgs e)
        {
            txtEdit.Hide();
            Invalidate();
        }

        /// <summary>
        /// Commits the edit when the box becomes hidden. The event also fires when the box is
        /// shown, and that case is skipped by the Visible test.
        /// </summary>
        private void TxtEdit_VisibleChanged(object sender, System.EventArgs e)
        {
            if (this.ReadOnly)
            {
                return;
            }
            // updateCnt is reset to 0 by ShowEdit and raised after one commit. When Enter hides
            // the box and the lost focus hides it again, only the first hide writes and raises the
            // event.
            if (!txtEdit.Visible && updateCnt < 1)
            {
                uint newData = 0;
                // Text that does not parse as hex, or no text, leaves the data as it was and
                // reports nothing; the view takes the focus back all the same.
                if (!UInt32.TryParse(txtEdit.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out newData))
                {
                    this.Focus();
                    return;
                }

                // The value is written through AddrMap, where painting reads it.
                this.Data[this.AddrMap[ZHexDataCell.CellSelectedInfo.CurSelCell.Addr]] = newData;
                this.Invalidate();

                // Addr is the view address, not the mapped index written above. Size is 1, 2 or 4
                // bytes, depending on DataType.
                EventArgsValueChanged eventArgs = new EventArgsValueChanged();
                eventArgs.Addr = (uint)ZHexDataCell.CellSelectedInfo.CurSelCell.Addr;
                eventArgs.Value = newData;
                eventArgs.Size = 1;
                if(this.DataType == DataType.DTWord)
                {
                    eventArgs.Size = 2;
                }
                else if(this.DataType == DataType.DTDowrd)
                {
                    eventArgs.Size = 4;
                }
                updateCnt++;
                OnValueChanged?.Invoke(this, eventArgs);
                this.Focus();
            }
        }

        /// <summary>
        /// Raised once per committed edit with the address, the parsed value and the size of the
        /// value.
        /// </summary>
        public EventHandler<EventArgsValueChanged> OnValueChanged;

        /// <summary>
        /// Scrolling sideways shifts the whole layout left by the bar's value. Setting Value from
        /// code, as the arrow keys do, also comes through here.
        /// </summary>
        private void _hScrollBar_ValueChanged(object sender, System.EventArgs e)
        {
            // The edit box is hidden, which commits it, while its cell is still selected; the
            // layout may drop a cell that scrolls out of view.
            txtEdit.Hide();
            ReLayout();
            Invalidate();

            HexViewClientSizeChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Runs whenever the vertical value changes, including changes made from code by the wheel,
        /// Goto and the arrow keys. Each change rebuilds the visible lines.
        /// </summary>
        private void _vScrollBar_ValueChanged(object sender, System.EventArgs e)
        {
            txtEdit.Hide();
            ReLayout();
            Invalidate();
            HexViewClientSizeChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Clears the client area, draws the border, then lets each visible line paint its own
        /// part. An exception is only written to the console, including one raised when no layout
        /// has built _visibleDataLines yet.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                var rcClient = this.ClientRectangle;
                g.FillRectangle(Brushes.White, rcClient);
                ZDrawHelper.DrawRectSunk2(g, rcClient);
                g.FillRectangle(Brushes.White, _rcClient);

                for (int i = 0; i < _visibleDataLines.Length; i++)
                {
                    _visibleDataLines[i].OnPaint(g);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("ZGuiLib.ZHexDataView.OnPaint catch Exception:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Measures one character in pixels with the typographic format and the current Font. It
        /// needs a handle to create the Graphics.
        /// </summary>
        private SizeF GetCharSize(char objTestChar)
        {
            char[] ts = new char[1] { objTestChar };
            StringFormat fmtText = StringFormat.GenericTypographic;
            fmtText.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            Graphics g = CreateGraphics();
            g.PageUnit = GraphicsUnit.Pixel;
            string strTest = new string(ts);
            SizeF szTestSize = g.MeasureString(strTest, this.Font, PointF.Empty, fmtText);
            g.Dispose();
            return szTestSize;
        }

        /// <summary>
        /// A resize commits any open edit, then rebuilds the lines so that the number of rows, and
        /// in AUTO mode the number of values per line, follow the new size.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            txtEdit.Hide();
            ReLayout();
            Invalidate();

            HexViewClientSizeChanged?.Invoke(this, e);
        }
        TextBox txtEdit;
        /// <summary>
        /// Builds the first layout, so the visible lines exist before painting or mouse input.
        /// </summary>
        public void Init()
        {
            ReLayout();
        }

        /// <summary>
        /// For example, Goto(100) shows a first line labelled "00064:" that holds addresses 100 to
        /// 115 in HEX16 mode. Addresses past the end of Data are ignored.
        /// </summary>
        public void Goto(int addr)
        {
            if(addr > Data.Length - 1)
            {
                return;
            }
            this.AddrOffset = addr;
            // addr becomes the first line, so the view scrolls back to the top.
            _vScrollBar.Value = 0;
            ReLayout();
            Invalidate();
        }

        /// <summary>
        /// Layout results kept for keyboard handling: the number of rows built, the top line and
        /// address, and the range of data columns in view.
        /// </summary>
        int curVisibleLineCount;
        int firstVisibleLine;
        int firstVisibleAddr;
        int firstVisibleColumn;
        int lastVisibleColumn;

        /// <summary>
        /// Computes every rectangle from the client size, the scroll values and CharSize, then
        /// replaces _visibleDataLines. Any failure is written to the console and leaves the earlier
        /// lines in place.
        /// </summary>
        public void ReLayout()
        {
            try
            {
                Rectangle rcAddr = new Rectangle();
                Rectangle rcData = new Rectangle();
                Rectangle rcText = new Rectangle();
                float textLeft = 0;
                int textColumn = 0;
                //保存之前选择的地址
                if (ZHexDataCell.CellSelectedInfo != null &&
                    ZHexDataCell.CellSelectedInfo.CurSelCell != null &&
                    ZHexDataCell.CellSelectedInfo.CurSelCell.Selected)
                {
                    // The address is kept rather than the cell, because the new cells built below
                    // replace the shared selection.
                    selectedCellAddr = ZHexDataCell.CellSelectedInfo.CurSelCell.Addr;
                    ZHexDataCell.CellSelectedInfo.CurSelCell.Selected = false;
                }

                int vertScrollWidth = 0;
                int horScrollHeight = 0;
                if (_vScrollBar.Visible)
                {
                    vertScrollWidth = _vScrollBar.Width;
                }
                if (_hScrollBar.Visible)
                {
                    horScrollHeight = _hScrollBar.Height;
                }
                _rcClient = ClientRectangle;
                // Moving the origin left by the horizontal scroll value makes every column scroll
                // together. The area also loses the width and height of whichever bars are
                // visible.
                _rcClient = new Rectangle(new Point(_rcClient.Location.X - _hScrollBar.Value,  _rcClient.Location.Y),
                    new Size(_rcClient.Width - vertScrollWidth, _rcClient.Height - horScrollHeight));
                // A 2 px margin is left for the border, and the area is clamped to empty when the
                // control is too small.
                _rcClient.Inflate(-2, -2);
                if (_rcClient.Width < 0 || _rcClient.Height < 0)
                {
                    _rcClient = new Rectangle(_rcClient.Location, Size.Empty);
                }
                // The gap before the character column is four characters wide, and each value adds
                // one character to that column.
                if (TextAreaVisible)
                {
                    textLeft = CharSize.Width * 4;
                    textColumn = 1;
                }

                // For example, with a 10 px character and AddrWidth 5, the address column is 60 px
                // wide.
                float addrWidth = (AddrWidth + 1) * _charSize.Width;
                float dataWidth = _rcClient.Width - addrWidth - textLeft;

                int cellColumn = DataChar + SpaceChar;

                // In AUTO mode, a byte view with a 10 px character needs 10·(3+1) = 40 px per
                // value. A 740 px area leaves 740−60−40 = 640 px, which gives 16 values per line.
                // At least one value per line is kept.
                if (Mode == FormatMode.AUTO)
                {
                    this._datCountPerLine = (int)(dataWidth / (_charSize.Width * (cellColumn + textColumn)));
                    if (this._datCountPerLine <= 0)
                    {
                        this._datCountPerLine = 1;
                    }
                }
                else if (Mode == FormatMode.HEX8)
                {
                    this._datCountPerLine = 8;
                }
                else if (Mode == FormatMode.HEX16)
                {
                    this._datCountPerLine = 16;
                }

                // For example, 65535 values from offset 0 at 16 per line give 4095 full lines and
                // 15 values left over, so there are 4096 lines.
                int totalDataLength = Data.Length - this.AddrOffset;
                int lineCount = totalDataLength / _datCountPerLine;
                int byteLeftCount = totalDataLength % _datCountPerLine;
                LineCount = lineCount;
                if (byteLeftCount > 0)
                {
                    this.LineCount++;
                }
                rcAddr.Location = _rcClient.Location;
                rcAddr.Size = new Size((int)System.Math.Round(addrWidth), (int)System.Math.Round(_charSize.Height));
                
                rcData.Location = new Point(rcAddr.Right, _rcClient.Top);
                rcData.Size = new Size((int)System.Math.Round(_datCountPerLine * _charSize.Width * cellColumn), (int)System.Math.Round(_charSize.Height));
                rcText = Rectangle.Empty;
                if (TextAreaVisible)
                {
                    // The character column starts after the gap and is one character wide per
                    // value.
                    rcText.Location = new Point((int)(rcData.Right + textLeft), _rcClient.Top);
                    rcText.Size = new Size((int)(_datCountPerLine * _charSize.Width), (int)System.Math.Round(_charSize.Height));
                }

                

                //垂直滚动条
                this.curVisibleLineCount = (int)System.Math.Round(_rcClient.Height / LineHeight);
                this.firstVisibleLine = (int)System.Math.Round(_vScrollBar.Value / LineHeight);
                this.firstVisibleAddr = this.firstVisibleLine * this.DatCountPerLine + AddrOffset;
                // One page is one client height. The maximum allows one line past the last one.
                _vScrollBar.LargeChange = _rcClient.Height;
                _vScrollBar.Maximum = (int)System.Math.Round((LineCount + 1) * LineHeight);

                //水平滚动条
                if(rcAddr.Width + rcData.Width + (int)textLeft + rcText.Width > _rcClient.Width)
                {
                    // The bar appears only when the address, data, gap and text columns together
                    // are wider than the area. Its range is that total width.
                    _hScrollBar.Visible = true;
                    _hScrollBar.LargeChange = _rcClient.Width;
                    _hScrollBar.Maximum = rcAddr.Width + rcData.Width + (int)textLeft + rcText.Width;
                }
                else
                {
                    _hScrollBar.Visible = false;
                }
                // AUTO mode already fits the line to the width, so it never scrolls sideways.
                if(Mode == FormatMode.AUTO)
                {
                    _hScrollBar.Visible = false;
                }

                // Near the end, fewer rows are built than fit on screen. If the top line is past
                // the last line, none are built.
                if(curVisibleLineCount + firstVisibleLine >= LineCount)
                {
                    curVisibleLineCount = LineCount - firstVisibleLine;
                }
                if(curVisibleLineCount < 0)
                {
                    curVisibleLineCount = 0;
                }

                _visibleDataLines = new ZHexDataLine[curVisibleLineCount];

                Rectangle rcLine = new Rectangle(_rcClient.Location, new Size(_rcClient.Width, (int)System.Math.Round(_charSize.Height)));
                for (int i = 0; i < curVisibleLineCount; i++)
                {
                    _visibleDataLines[i] = new ZHexDataLine();
                    _visibleDataLines[i].HexView = this;
                    // Lines follow on from the first visible address, and each is one character
                    // height below the last.
                    _visibleDataLines[i].Addr = i * _datCountPerLine + firstVisibleAddr;
                    _visibleDataLines[i].Bounds = rcLine;
                    _visibleDataLines[i].AddrBounds = rcAddr;
                    _visibleDataLines[i].DataBounds = rcData;
                    _visibleDataLines[i].TextBounds = rcText;
                    _visibleDataLines[i].DataOffset = -_hScrollBar.Value;
                    rcAddr.Offset(0, (int)System.Math.Round(_charSize.Height));
                    rcLine.Offset(0, (int)System.Math.Round(_charSize.Height));
                    rcData.Offset(0, (int)System.Math.Round(_charSize.Height));
                    rcText.Offset(0, (int)System.Math.Round(_charSize.Height));
                    _visibleDataLines[i].OnSizeChanged();
                }

                //将之前选择的addr反映到显示中
                for (int i = 0; i < this._visibleDataLines.Length; i++)
                {
                    // Selects the first cell, in row order, whose address matches the saved one.
                    // If that address is not in view, nothing is selected, but selectedCellAddr is
                    // kept, so scrolling back selects it again.
                    for (int j = 0; j < this._visibleDataLines[i].Cells.Length; j++)
                    {
                        if (_visibleDataLines[i].Cells[j].Addr == selectedCellAddr)
                        {
                            ZHexDataCell.CellSelectedInfo.Row = i;
                            ZHexDataCell.CellSelectedInfo.Column = j;
                            ZHexDataCell.CellSelectedInfo.CurSelCell = _visibleDataLines[i].Cells[j];
                            ZHexDataCell.CellSelectedInfo.CurSelCell.Selected = true;
                            break;
                        }
                    }
                }

                // Data columns in view, in cell widths measured after the address column. For
                // example, with a 150 px scroll, a 60 px address column and 30 px cells, the first
                // column is (150−60)/30+1 = 4. Left and Right use these to decide when to scroll.
                firstVisibleColumn = (int)((_hScrollBar.Value - addrWidth) / (_charSize.Width * cellColumn)) + 1;
                lastVisibleColumn = System.Math.Min(this.DatCountPerLine,
                    (int)(firstVisibleColumn + (_rcClient.Width) / (_charSize.Width * cellColumn))) - 1;
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("ZGuiLib.ZHexDataView.ReLayout catch Exception:{0}", e.Message));
            }

        }

        /// <summary>
        /// Each wheel step scrolls three lines. A negative delta scrolls down, and the page is held
        /// so that its bottom does not pass the bar's maximum.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            int horScrollHeight = 0;
            if (_hScrollBar.Visible)
            {
                horScrollHeight = _hScrollBar.Height;
            }
            if (e.Delta < 0)
            {
                int curBottom = _vScrollBar.Value + ClientRectangle.Height - horScrollHeight;
                if (curBottom + (int)(3 * LineHeight) < _vScrollBar.Maximum)
                {
                    _vScrollBar.Value += (int)(3 * LineHeight);
                }
                else
                {
                    // Near the end, only the remaining distance is scrolled, which is never
                    // negative.
                    _vScrollBar.Value += System.Math.Max(0, _vScrollBar.Maximum - curBottom);
                }
            }
            else
            {
                if (_vScrollBar.Value - (int)(3 * LineHeight) > _vScrollBar.Minimum)
                {
                    _vScrollBar.Value -= (int)(3 * LineHeight);
                }
                else
                {
                    _vScrollBar.Value = _vScrollBar.Minimum;
                }
            }
            // The scroll has already rebuilt the layout through ValueChanged, so the edit box is
            // hidden, and that commits it.
            txtEdit.Hide();
        }
        /// <summary>
        /// Returns the first visible address and the number of values that fit in the full client
        /// height, cut off at the end of Data. For example, with LineHeight 18, scroll 36, 16 per
        /// line and 360 px height, it returns (32, 320).
        /// </summary>
        public Tuple<int, int> GetVisableAddr()
        {
            int firstVisibleLine = (int)System.Math.Round(_vScrollBar.Value / LineHeight);
            int firstVisibleAddr = this.AddrOffset + this._datCountPerLine * firstVisibleLine;
            int visibleDataCount = (int)(ClientRectangle.Height / LineHeight * _datCountPerLine);
            if (visibleDataCount + firstVisibleAddr > this.Data.Length)
            {
                visibleDataCount = this.Data.Length - firstVisibleAddr;
            }
            return new Tuple<int, int>(firstVisibleAddr, visibleDataCount);
        }
        /// <summary>
        /// Takes the focus so the view gets keys, then selects the cell under a left click, or
        /// nothing if the click misses every cell.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Button == MouseButtons.Left)
            {
                // Every visible cell is deselected, so at most one cell stays selected.
                ZHexDataCell lastCell = ZHexDataCell.CellSelectedInfo.CurSelCell;
                //全部赋值为false
                for (int i = 0; i < this._visibleDataLines.Length; i++)
                {
                    for (int j = 0; j < this._visibleDataLines[i].Cells.Length; j++)
                    {
                        _visibleDataLines[i].Cells[j].Selected = false;
                    }
                }

                // A click outside every cell with data leaves nothing selected and forgets the
                // saved address and the selected cell.
                selectedCellAddr = -1;
                ZHexDataCell.CellSelectedInfo.CurSelCell = null;
                for (int i = 0; i < this._visibleDataLines.Length; i++)
                {
                    // Only cells with data are tested, so a click on the empty end of the last
                    // line selects nothing.
                    for (int j = 0; j < this._visibleDataLines[i].DataCount; j++)
                    {
                        if (_visibleDataLines[i].Cells[j].Bounds.Contains(e.Location))
                        {
                            _visibleDataLines[i].Cells[j].Selected = true;
                            ZHexDataCell.CellSelectedInfo.CurSelCell = _visibleDataLines[i].Cells[j];
                            ZHexDataCell.CellSelectedInfo.Row = i;
                            ZHexDataCell.CellSelectedInfo.Column = j;
                            if (lastCell != null && ZHexDataCell.CellSelectedInfo.CurSelCell != lastCell)
                            {
                                lastCell.Selected = false;
                            }
                            Invalidate();
                            return;
                        }
                    }
                }
                Invalidate();
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Address of the selected cell, carried from one layout to the next. -1 means no
        /// selection.
        /// </summary>
        int selectedCellAddr = -1;

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            for (int i = 0; i < this._visibleDataLines.Length; i++)
            {
                for (int j = 0; j < this._visibleDataLines[i].DataCount; j++)
                {
                    // Masked cells, and cells past the end of Data, cannot be edited. The edit
                    // opens on the cell that the preceding mouse-down selected.
                    if (this._visibleDataLines[i].Cells[j].Bounds.Contains(e.Location) && DataMask[_visibleDataLines[i].Cells[j].Addr] != 0)
                    {
                        ShowEdit();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Places the text box exactly over the selected cell and fills it with the current value.
        /// Does nothing when the view is read-only or no cell is selected.
        /// </summary>
        private void ShowEdit()
        {
            if (ReadOnly)
            {
                return;
            }
            var curCell = ZHexDataCell.CellSelectedInfo.CurSelCell;
            if (curCell == null)
            {
                return;
            }
            var rc = ZHexDataCell.CellSelectedInfo.CurSelCell.Bounds;
            this.txtEdit.Location = rc.Location;
            this.txtEdit.Size = rc.Size;
            // The value is read through AddrMap, as painting does, and formatted with at least two
            // hex digits.
            this.txtEdit.Text = string.Format("{0:X2}", Data[AddrMap[curCell.Addr]]);
            this.txtEdit.SelectAll();
            this.txtEdit.Show();
            this.txtEdit.Focus();
            // Opens a new edit session, so the next hide may commit once.
            updateCnt = 0;
        }

        /// <summary>
        /// Number of commits since the edit box was last shown.
        /// </summary>
        int updateCnt;
        /// <summary>
        /// Moves the selection with the arrow keys and scrolls when it reaches an edge. Scrolling
        /// from code rebuilds the lines at once, so Row and Column are restored from the values
        /// saved here before the move is made.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            ZHexDataCell curCell = ZHexDataCell.CellSelectedInfo.CurSelCell;
            if (curCell == null)
            {
                return;
            }
            int dataColumn = DataChar + SpaceChar;
            int lastRow = ZHexDataCell.CellSelectedInfo.Row;
            int lastColumn = ZHexDataCell.CellSelectedInfo.Column;
            // Before moving left, the view scrolls three cells back when the selection is left of
            // the first visible column. Column 0 does not move.
            if (e.KeyData == Keys.Left)
            {
                if (ZHexDataCell.CellSelectedInfo.Column < firstVisibleColumn)
                {
                    _hScrollBar.Value = System.Math.Max(0, (int)(_hScrollBar.Value - _charSize.Width * (dataColumn * 3)));
                }
                // The scroll just above may have run ReLayout, which rewrites Row and Column, so
                // the values from before the key are restored.
                ZHexDataCell.CellSelectedInfo.Row = lastRow;
                ZHexDataCell.CellSelectedInfo.Column = lastColumn;
                if (ZHexDataCell.CellSelectedInfo.Column > 0)
                {
                    ZHexDataCell nextCell = curCell.DataLine.Cells[(ZHexDataCell.CellSelectedInfo.Column - 1)];
                    nextCell.Selected = true;
                    ZHexDataCell.CellSelectedInfo.CurSelCell = nextCell;
                    ZHexDataCell.CellSelectedInfo.Column = ZHexDataCell.CellSelectedInfo.Column - 1;
                }
            }
            else if (e.KeyData == Keys.Right)
            {
                // Scrolls three cells right when the selection is at or past the last visible
                // column, unless the bar is already within one client width of its end. The move
                // stops at the line's last cell with data.
                if (ZHexDataCell.CellSelectedInfo.Column >= lastVisibleColumn)
                {
                    if (_hScrollBar.Value < _hScrollBar.Maximum - ClientRectangle.Width)
                    {
                        _hScrollBar.Value = System.Math.Min(_hScrollBar.Maximum, (int)(_hScrollBar.Value + _charSize.Width * (dataColumn * 3)));
                    }
                }
                ZHexDataLine curLine = _visibleDataLines[ZHexDataCell.CellSelectedInfo.Row];
                if (ZHexDataCell.CellSelectedInfo.Column < curLine.DataCount - 1)
                {
                    ZHexDataCell nextCell = curCell.DataLine.Cells[(ZHexDataCell.CellSelectedInfo.Column + 1)];
                    nextCell.Selected = true;
                    ZHexDataCell.CellSelectedInfo.CurSelCell = nextCell;
                    ZHexDataCell.CellSelectedInfo.Column = ZHexDataCell.CellSelectedInfo.Column + 1;
                    ZHexDataCell.CellSelectedInfo.Row = lastRow;
                }
            }
            else if (e.KeyData == Keys.Down)
            {
                // On the last visible row, the view scrolls down one line. The bottom row then
                // holds the next line's addresses, so keeping the same row index moves the
                // selection down by one line.
                if (ZHexDataCell.CellSelectedInfo.Row >= this.curVisibleLineCount - 1)
                {
                    int horScrollHeight = 0;
                    if (_hScrollBar.Visible)
                    {
                        horScrollHeight = _hScrollBar.Height;
                    }
                    int curBottom = _vScrollBar.Value + ClientRectangle.Height - horScrollHeight;
                    if (curBottom + (int)LineHeight < _vScrollBar.Maximum)
                    {
                        _vScrollBar.Value += (int)LineHeight;
                    }
                    else
                    {
                        _vScrollBar.Value += System.Math.Max(0, _vScrollBar.Maximum - curBottom);
                    }
                }
                ZHexDataCell.CellSelectedInfo.Row = lastRow;
                ZHexDataCell.CellSelectedInfo.Column = lastColumn;
                ZHexDataLine nextLine = null;
                if (ZHexDataCell.CellSelectedInfo.Row < (this.curVisibleLineCount - 1))
                {
                    nextLine = _visibleDataLines[ZHexDataCell.CellSelectedInfo.Row + 1];
                    ZHexDataCell.CellSelectedInfo.Row = ZHexDataCell.CellSelectedInfo.Row + 1;
                }
                else
                {
                    nextLine = _visibleDataLines[_visibleDataLines.Length - 1];
                    ZHexDataCell.CellSelectedInfo.Row = _visibleDataLines.Length - 1;
                }
                if (nextLine != null)
                {
                    // The column is clamped to the target line's data. For example, on a last line
                    // with DataCount 15, column 15 becomes 14.
                    if (ZHexDataCell.CellSelectedInfo.Column >= nextLine.DataCount - 1)
                    {
                        ZHexDataCell.CellSelectedInfo.Column = nextLine.DataCount - 1;
                    }
                    ZHexDataCell nextCell = nextLine.Cells[ZHexDataCell.CellSelectedInfo.Column];
                    nextCell.Selected = true;
                    ZHexDataCell.CellSelectedInfo.CurSelCell = nextCell;
                }
            }
            else if (e.KeyData == Keys.Up)
            {
                // On the top row, the view scrolls up one line, then keeps row 0, which now shows
                // the previous line. Otherwise the selection moves up one row.
                if (ZHexDataCell.CellSelectedInfo.Row <= 0)
                {
                    if (_vScrollBar.Value - (int)LineHeight > _vScrollBar.Minimum)
                    {
                        _vScrollBar.Value -= (int)LineHeight;
                    }
                    else
                    {
                        _vScrollBar.Value = _vScrollBar.Minimum;
                    }
                }
                ZHexDataCell.CellSelectedInfo.Row = lastRow;
                ZHexDataCell.CellSelectedInfo.Column = lastColumn;
                ZHexDataLine nextLine = null;
                if (ZHexDataCell.CellSelectedInfo.Row <= 0)
                {
                    nextLine = _visibleDataLines[0];
                    ZHexDataCell.CellSelectedInfo.Row = 0;
                }
                else
                {
                    nextLine = _visibleDataLines[ZHexDataCell.CellSelectedInfo.Row - 1];
                    ZHexDataCell.CellSelectedInfo.Row = ZHexDataCell.CellSelectedInfo.Row - 1;
                }
                if (nextLine != null)
                {
                    if (ZHexDataCell.CellSelectedInfo.Column >= nextLine.DataCount - 1)
                    {
                        ZHexDataCell.CellSelectedInfo.Column = nextLine.DataCount - 1;
                    }
                    ZHexDataCell nextCell = nextLine.Cells[ZHexDataCell.CellSelectedInfo.Column];
                    nextCell.Selected = true;
                    ZHexDataCell.CellSelectedInfo.CurSelCell = nextCell;
                }
            }
            // The rebuild drops the old cells, which may still carry Selected flags, and selects
            // the cell again from the address saved from the new selection.
            ReLayout();
            Invalidate();
        }
        /// <summary>
        /// Enter opens the editor with the current value. A letter or digit opens it with only that
        /// character. Backspace does nothing. Nothing happens on a masked cell.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            var curCell = ZHexDataCell.CellSelectedInfo.CurSelCell;
            if (curCell != null && DataMask[curCell.Addr] == 0)
            {
                return;
            }
            if (e.KeyChar == 13)
            {
                ShowEdit();
            }
            else if (e.KeyChar == 8)
            {

            }
            else if (Char.IsLetterOrDigit(e.KeyChar))
            {
                // The typed character replaces the text that ShowEdit filled in, and the caret
                // goes after it, so typing starts a new value.
                ShowEdit();
                this.txtEdit.Text = string.Format("{0}", e.KeyChar);
                this.txtEdit.SelectionStart = 1;
            }
            Invalidate();
        }

        /// <summary>
        /// Arrow keys would otherwise move the focus to another control. Marking them as input keys
        /// sends them to OnKeyDown.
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
