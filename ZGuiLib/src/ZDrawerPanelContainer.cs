using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZGuiLib
{
    /// <summary>
    /// Stacks panels with fixed 6 px splitters between them. The layout is built only when ReLayout
    /// is called.
    /// </summary>
    public class ZDrawerPanelContainer : Control
    {
        /// <summary>
        /// 배치 방향(true : 좌우, false : 상하)
        /// </summary>
        public bool Horizontal { get; set; }

        private List<ZDrawerPanel> _panels = new List<ZDrawerPanel>();
        private const int SPLITTER_WIDTH = 6;

        public ZDrawerPanelContainer()
        {
            Horizontal = false;
        }
        public void Add(ZDrawerPanel ctrl)
        {
            if (ctrl is ZDrawerPanel)
            {
                _panels.Add(ctrl);
            }
        }

        /// <summary>
        /// 마지막 컨트롤 하단을 채우고
        /// 상위부터 Splitter 크기만큼 제외하고 채운다.
        /// </summary>
        public void ReLayout()
        {
            // The splitters are made anew below, so the old ones are disposed; the panels stay.
            foreach (ZSplitterCtrl old in this.Controls.OfType<ZSplitterCtrl>().ToList())
            {
                old.Dispose();
            }
            this.Controls.Clear();

            int width;
            int height;
            DockStyle dock;
            // Space left after the splitters is split evenly. For example, a height of 300
            // with 3 panels gives (300 - 12) / 3 = 96 per panel.
            if (Horizontal == true)
            {
                width = ClientRectangle.Width - SPLITTER_WIDTH * (_panels.Count - 1);
                width = _panels.Count > 0 ? width / _panels.Count : 0;
                height = ClientRectangle.Height;
                dock = DockStyle.Left;
            }
            else
            {
                width = ClientRectangle.Height - SPLITTER_WIDTH * (_panels.Count - 1);
                height = _panels.Count > 0 ? width / _panels.Count : 0;
                width = ClientRectangle.Width;
                dock = DockStyle.Top;
            }

            int i = 0;
            List<Control> childs = new List<Control>();
            // Every panel except the last docks Top (Left when horizontal) with a splitter after
            // it. The last panel docks Fill and takes the remainder.
            for (i = 0; i < _panels.Count -1; ++i)
            {
                _panels[i].Dock = dock;
                _panels[i].Size = new Size(width, height);

                // Square, so the splitter keeps its thickness whichever way it docks.
                ZSplitterCtrl splitter = new ZSplitterCtrl();
                splitter.Size = new Size(SPLITTER_WIDTH, SPLITTER_WIDTH);
                splitter.Dock = dock;

                childs.Add(_panels[i]);
                childs.Add(splitter);
            }
            if (_panels.Count > 0)
            {
                _panels[i].Dock = DockStyle.Fill;
                _panels[i].Size = new Size(width, height);
                childs.Add(_panels[i]);
            }
            // Controls are added in reverse, because WinForms docks from the last child added.
            // This keeps the list order from top to bottom.
            for (i = childs.Count - 1; i >= 0; --i)
            {
                this.Controls.Add(childs[i]);
            }
        }
    }
}
