/*
 * Static GDI+ drawing routines that build bevels from one-pixel lines in system colors.
 * Draw3DRectangle is the primitive: the other drawing routines call it on a rectangle, shrink the
 * rectangle by one pixel, and call again, so stacked rings form raised, sunken, framed or button
 * edges. Two measuring helpers return typographic text sizes in pixels.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZGuiLib
{
    public class ZDrawHelper
    {
        /// <summary>
        /// These pens are static and shared by every caller, so disposing or changing one affects
        /// all later drawing.
        /// </summary>
        public static Pen PenLight = new Pen(SystemColors.ControlLight);
        public static Pen PenLightLight = new Pen(SystemColors.ControlLightLight);
        public static Pen PenDrak = new Pen(SystemColors.ControlDark);
        public static Pen PenDrakDrak = new Pen(SystemColors.ControlDarkDark);
        public static Pen PenWindow = new Pen(SystemColors.Window);
        public static Pen PenControlFace = new Pen(SystemColors.Control);
        public static Pen PenBlack = new Pen(Color.Black);
        public static Pen PenWhite = new Pen(Color.White);

        public static void Draw3DRectangle(Graphics g, Rectangle objrc)
        {
            Draw3DRectangle(g, ZDrawHelper.PenLightLight, ZDrawHelper.PenDrak, objrc);
        }

        public static void Draw3DRectangle(Graphics g, Pen light, Pen dark, Rectangle objrc)
        {
            // Shrinking by one puts Right and Bottom on the last pixel inside objrc: a 10x10 rect
            // at (0,0) draws its dark edges at x=9 and y=9. Dark lines are drawn last, so they
            // take the top-right and bottom-left corners.
            Rectangle rc = new Rectangle(objrc.Location, new Size(objrc.Width - 1, objrc.Height - 1));
            g.DrawLine(light, rc.Location, new Point(rc.Right, rc.Top));
            g.DrawLine(light, rc.Location, new Point(rc.Left, rc.Bottom));

            g.DrawLine(dark, new Point(rc.Left, rc.Bottom), new Point(rc.Right, rc.Bottom));
            g.DrawLine(dark, new Point(rc.Right, rc.Top), new Point(rc.Right, rc.Bottom));
        }


        /// <summary>
        /// Only Normal and Down draw anything; other states leave the area untouched. Down swaps
        /// the Normal pens so the two rings read as pressed.
        /// </summary>
        public static void DrawButton(Graphics g, State s, Rectangle rc)
        {
            Rectangle rcInner = rc;
            rcInner.Inflate(-1, -1);
            if (s == State.Normal)
            {
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenWindow, ZDrawHelper.PenDrakDrak, rc);
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenLightLight, ZDrawHelper.PenDrak, rcInner);
            }
            else if (s == State.Down)
            {
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenDrakDrak, ZDrawHelper.PenWindow, rc);
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenDrak, ZDrawHelper.PenLightLight, rcInner);
            }
            
        }

        /// <summary>
        /// Two rings, outer light over dark-dark and inner light-light over dark; rc is a copy, so
        /// Inflate leaves the caller's rectangle alone.
        /// </summary>
        public static void DrawRectRaised2(Graphics g, Rectangle rc)
        {

	        ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenLight,ZDrawHelper. PenDrakDrak, rc);
            rc.Inflate(-1, -1);
	        ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenLightLight,ZDrawHelper. PenDrak, rc);
        }

        /// <summary>
        /// Mirror of DrawRectRaised2: the dark edges on the top-left give a sunken look.
        /// </summary>
        public static void DrawRectSunk2(Graphics g, Rectangle rc)
        {
            Draw3DRectangle(g, ZDrawHelper.PenDrak, ZDrawHelper.PenLightLight, rc);
            rc.Inflate(-1, -1);
            Draw3DRectangle(g, ZDrawHelper.PenDrakDrak, ZDrawHelper.PenLight, rc);
        }

        /// <summary>
        /// Five rings, one pixel each: a black-edged outer ring, a raised ring, a plain face ring,
        /// a sunken ring and a black inner edge, so content must start five pixels in.
        /// </summary>
        public static void Draw3DFrame(Graphics g, Rectangle rc)
        {
            ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenControlFace, Pens.Black, rc);
            rc.Inflate(-1, -1);
            ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenLightLight, ZDrawHelper.PenDrak, rc);
            rc.Inflate(-1, -1);
            ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenControlFace, ZDrawHelper.PenControlFace, rc);
            rc.Inflate(-1, -1);
            ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenDrak, ZDrawHelper.PenLightLight, rc);
            rc.Inflate(-1, -1);
            ZDrawHelper.Draw3DRectangle(g, Pens.Black, ZDrawHelper.PenControlFace, rc);
        }

        public static void DrawButton(ZButtonEx btn, Graphics g, Rectangle rect, ButtonState bs, bool en)
        {
            // rcInner ends inset two pixels in both branches and is where the image goes; a 20x20
            // rect gives (2,2,16,16), or (3,3,16,16) when pushed.
            Rectangle rcInner = new Rectangle(rect.Location, new Size(rect.Width, rect.Height));
 
            if (bs == ButtonState.Pushed)
            {
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenDrakDrak, ZDrawHelper.PenLightLight, rcInner);
                rcInner.Inflate(-1, -1);
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenDrak, ZDrawHelper.PenControlFace, rcInner);
                rcInner.Inflate(-1, -1);
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenDrak, ZDrawHelper.PenControlFace, rcInner);

                // Pushed shifts the image one pixel down-right for a pressed look.
                rcInner.Offset(1, 1);
            }
            else
            {
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenDrakDrak, ZDrawHelper.PenDrakDrak, rcInner);
                rcInner.Inflate(-1, -1);
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenLightLight, ZDrawHelper.PenDrak, rcInner);
                rcInner.Inflate(-1, -1);
                ZDrawHelper.Draw3DRectangle(g, ZDrawHelper.PenControlFace, ZDrawHelper.PenDrak, rcInner);
            }

            // Image 0 is shown when enabled and image 1 when disabled; each is stretched from its
            // full size into rcInner, and a missing image leaves just the bevel.
            if (en)
            {
                if (btn.ImgList != null && btn.ImgList.Images.Count > 0 && btn.ImgList.Images[0] != null)
                {
                    Image img = btn.ImgList.Images[0];
                    g.DrawImage(img, rcInner, new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
                }
            }
            else
            {
                if (btn.ImgList != null && btn.ImgList.Images.Count > 1 && btn.ImgList.Images[1] != null)
                {
                    Image img = btn.ImgList.Images[1];
                    g.DrawImage(img, rcInner, new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
                }
            }
        }

        public static SizeF GetCharSize(Graphics g, Font f, char objTestChar)
        {
            char[] objData = new char[]{objTestChar};

            // GenericTypographic drops GDI+ padding, and MeasureTrailingSpaces keeps a lone space
            // from measuring as zero width.
            StringFormat objFormat = StringFormat.GenericTypographic;
            objFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            // This sets the page unit on the caller's Graphics, and it stays set after return.
            g.PageUnit = GraphicsUnit.Pixel;

            string str = new string(objData);
            SizeF objSizeF = g.MeasureString(str, 
                f, Point.Empty, objFormat);

            return objSizeF;
        }

        /// <summary>
        /// Same measurement as GetCharSize but for a whole string, with the same effect on the
        /// caller's page unit.
        /// </summary>
        public static SizeF GetStringSize(Graphics g, Font f, string objTestString)
        {
            StringFormat objFormat = StringFormat.GenericTypographic;
            objFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            g.PageUnit = GraphicsUnit.Pixel;

            SizeF objSizeF = g.MeasureString(objTestString,
                f, Point.Empty, objFormat);

            return objSizeF;
        }
    }
}
