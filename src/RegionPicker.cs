/*
 * Shows a borderless, topmost, semi-transparent black form over the given bounds and lets the user
 * drag out a rectangle on it. A mouse press anchors both corners, moves update the far corner and
 * repaint, and release accepts the area only if it is at least 120×40. On acceptance it stores the
 * area in screen coordinates and closes with OK. Escape closes with Cancel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Syvara.PcRemote
{
    internal sealed class RegionPicker : Form
    {
        private Point start, end;
        private bool dragging;
        public Rectangle SelectedArea;

        public RegionPicker(Rectangle bounds)
        {
            Bounds = bounds;
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            BackColor = Color.Black;
            Opacity = 0.45;
            Cursor = Cursors.Cross;
            DoubleBuffered = true;
            // Needed so Escape reaches OnKeyDown whichever control has focus.
            KeyPreview = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        { start = end = e.Location; dragging = true; }
        protected override void OnMouseMove(MouseEventArgs e)
        { if (dragging) { end = e.Location; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            end = e.Location;
            dragging = false;
            Rectangle value = Selection();
            // A smaller drag leaves the form open, and the next mouse press starts a fresh
            // selection.
            if (value.Width >= 120 && value.Height >= 40)
            {
                // Converts from form to screen coordinates: with the form at Left 1920, Top 0 and
                // a selection at (100, 200) sized 300×60, the result is (2020, 200, 300, 60).
                SelectedArea = new Rectangle(Left + value.Left, Top + value.Top, value.Width, value.Height);
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
        }

        private Rectangle Selection()
        {
            // Normalizes the corners so dragging up or left still gives positive sizes: start
            // (300, 200) and end (100, 50) give left 100, top 50, width 200, height 150.
            return Rectangle.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
                Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            NeonPalette.Smooth(graphics);
            Rectangle value = Selection();
            if (value.Width > 0 && value.Height > 0)
            {
                using (SolidBrush wash = new SolidBrush(Color.FromArgb(40, NeonPalette.Mint)))
                    graphics.FillRectangle(wash, value);
                using (Pen pen = new Pen(NeonPalette.Mint, 3f)) graphics.DrawRectangle(pen, value);
                using (Font small = new Font("Segoe UI Semibold", 11f))
                using (SolidBrush text = new SolidBrush(NeonPalette.Mint))
                    graphics.DrawString(value.Width + " × " + value.Height, small, text,
                        value.Left + 6, Math.Max(0, value.Top - 26));
            }
            using (Font helpFont = new Font("Segoe UI Semibold", 16f))
            {
                SizeF size = graphics.MeasureString("Oyunun altyazı alanını sürükleyerek seç  ·  ESC: Vazgeç", helpFont);
                // The pill is the measured text plus 20 px padding per side horizontally and 11 px
                // vertically, which matches the text origin at (50, 41).
                RectangleF pill = new RectangleF(30f, 30f, size.Width + 40f, size.Height + 22f);
                using (GraphicsPath path = NeonPalette.Rounded(pill, 14f))
                using (SolidBrush cream = new SolidBrush(NeonPalette.Cream)) graphics.FillPath(cream, path);
                using (SolidBrush ink = new SolidBrush(NeonPalette.MintInk))
                    graphics.DrawString("Oyunun altyazı alanını sürükleyerek seç  ·  ESC: Vazgeç", helpFont, ink, 50f, 41f);
            }
        }
    }
}
