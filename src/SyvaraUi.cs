/*
 * Starts the app in one of several modes chosen from the command-line arguments, and defines the
 * custom-painted WinForms controls it uses. Each control turns on user painting with double
 * buffering, fills its whole client area with the parent's back colour so the corners outside its
 * rounded shape blend in, and multiplies layout offsets by k = DpiX / 96. That scale is meaningful
 * because Main marks the process DPI-aware before any window exists. StatusPill is the one
 * animated control: a timer advances a phase value that drives the glow of its dot, and runs only
 * while the phase is Sharing or Waiting. NeonCombo instead paints over the native combo box after
 * each WM_PAINT.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Syvara.PcRemote
{
    static class Program
    {
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            // The self-test branch exits before DPI awareness and visual styles are set up, so it
            // runs without any of the UI setup below.
            if (args.Length > 0 && args[0] == "--self-test")
            {
                Environment.Exit(SelfTest.Run());
                return;
            }
            // Must precede creating any window so the forms render at real pixel size and
            // the Graphics DPI gives the scale used in painting.
            SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // This mode needs exactly two arguments, the flag and one value passed to the test.
            if (args.Length == 2 && args[0] == "--controlled-window-test")
            {
                Environment.Exit(ControlledWindowTest.Run(args[1]));
                return;
            }
            // Smoke mode has no message loop. DoEvents pumps pending show and paint messages once
            // so the form has laid out before the preview is saved, and then the form is closed.
            if (args.Length > 0 && args[0] == "--ui-smoke")
            {
                using (MainForm form = new MainForm())
                {
                    form.Show();
                    Application.DoEvents();
                    form.SaveUiPreview();
                    form.Close();
                }
                return;
            }
            Application.Run(new MainForm());
        }
    }

    /// <summary>Small pill that shows the session phase with a living neon dot.</summary>
    sealed class StatusPill : Control
    {
        /// <summary>
        /// Setting this through Phase, not directly, is what starts or stops the pulse timer.
        /// </summary>
        RemotePhase phase = RemotePhase.Idle;
        /// <summary>
        /// Animation phase. It grows by 0.08 on every 60 ms tick, so sin(2t) completes a cycle in
        /// about 39 ticks, roughly 2.4 s.
        /// </summary>
        float t;
        readonly Timer pulse = new Timer { Interval = 60 };

        public StatusPill()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Font = new Font("Segoe UI Semibold", 9.5f);
            ForeColor = NeonPalette.Cream;
            pulse.Tick += delegate { t += 0.08f; Invalidate(); };
        }

        public RemotePhase Phase
        {
            get { return phase; }
            set
            {
                phase = value;
                // Only Sharing and Waiting pulse. Every other phase stops the timer and resets t
                // to 0, which freezes the glow at its midpoint: sin(0) = 0 gives glow 0.5 and
                // alpha 75.
                if (phase == RemotePhase.Sharing || phase == RemotePhase.Waiting) pulse.Start();
                else { pulse.Stop(); t = 0; }
                Invalidate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to the control, so it is released together with the control.
            if (disposing) pulse.Dispose();
            base.Dispose(disposing);
        }

        public Color Dot
        {
            get
            {
                // Any phase not listed here, Idle included, gets the muted colour.
                switch (phase)
                {
                    case RemotePhase.Sharing: return NeonPalette.Pink;
                    case RemotePhase.Paired: return NeonPalette.Mint;
                    case RemotePhase.Waiting: return NeonPalette.Clay;
                    case RemotePhase.Offline: return Color.FromArgb(230, 110, 110);
                    default: return NeonPalette.Muted;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            NeonPalette.Smooth(g);
            float k = e.Graphics.DpiX / 96f;
            // Painting the parent's colour first makes the area outside the rounded pill match
            // whatever the pill sits on.
            Color back = Parent != null ? Parent.BackColor : NeonPalette.Deep;
            using (SolidBrush bb = new SolidBrush(back)) g.FillRectangle(bb, ClientRectangle);

            // The 1 px inset and the 2.5 px width reduction keep the 1 px outline inside the
            // client area so it is not clipped. A radius of half the height makes both ends full
            // semicircles.
            RectangleF pill = new RectangleF(1, 1, Width - 2.5f, Height - 2.5f);
            using (GraphicsPath gp = NeonPalette.Rounded(pill, Height / 2f))
            {
                using (SolidBrush brush = new SolidBrush(NeonPalette.Panel)) g.FillPath(brush, gp);
                using (Pen pen = new Pen(NeonPalette.Line, 1f)) g.DrawPath(pen, gp);
            }

            float r = 8f * k;
            float x = 16f * k;
            float cy = Height / 2f;
            // glow runs from 0 to 1, so the halo alpha 40 + 70·glow runs from 40 to 110 around a
            // solid inner dot of half the radius.
            float glow = (float)(0.5 + 0.5 * Math.Sin(t * 2f));
            using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)(40 + 70 * glow), Dot)))
                g.FillEllipse(brush, x - r, cy - r, r * 2f, r * 2f);
            using (SolidBrush brush = new SolidBrush(Dot))
                g.FillEllipse(brush, x - r / 2f, cy - r / 2f, r, r);

            // Text starts 30k in, just past the dot (centre 16k, halo radius 8k), and keeps an 8k
            // right margin, with an ellipsis if it overflows.
            TextRenderer.DrawText(g, Text, Font, new Rectangle((int)(30 * k), 0, Width - (int)(38 * k), Height), ForeColor,
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }
    }

    /// <summary>Left navigation rail with brand mark, Anu and the local-only note.</summary>
    sealed class SideBar : Panel
    {
        string bubble = "Telefonla eşleşelim, patron.";
        public string Bubble
        {
            get { return bubble; }
            // The setter repaints only on a real change. Version, below, is a plain field read at
            // paint time, so a new value appears only on the next repaint.
            set { if (bubble != value) { bubble = value; Invalidate(); } }
        }
        public string Version = "";

        public SideBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = NeonPalette.Deep;
        }

        /// <summary>
        /// Opens a temporary Graphics on each read just to get the DPI scale, so OnPaint reads it
        /// once into a local.
        /// </summary>
        float K { get { using (Graphics g = CreateGraphics()) return g.DpiX / 96f; } }

        /// <summary>
        /// A square whose side is the sidebar width minus 28k margins on each side. For example,
        /// width 280 at 96 DPI gives a 224×224 square at (28, 104).
        /// </summary>
        public Rectangle PortraitBounds
        {
            get
            {
                float k = K;
                return new Rectangle((int)(28 * k), (int)(104 * k), Width - (int)(56 * k), Width - (int)(56 * k));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            NeonPalette.Smooth(g);
            float k = K;
            using (SolidBrush back = new SolidBrush(BackColor)) g.FillRectangle(back, ClientRectangle);
            using (Pen divider = new Pen(NeonPalette.Line, 1f)) g.DrawLine(divider, Width - 1, 0, Width - 1, Height);

            float x = 28 * k;
            float y = 30 * k;
            // Font sizes are in points, and GDI+ turns points into pixels using the device DPI, so
            // the text already scales and only the pixel offsets are multiplied by k.
            using (Font wordmark = new Font("Segoe UI Black", 25f))
            using (SolidBrush cream = new SolidBrush(NeonPalette.Cream))
            {
                g.DrawString("SYVOVAN", wordmark, cream, x - 3 * k, y - 6 * k);
                float wordWidth = g.MeasureString("SYVOVAN", wordmark).Width;
                using (Font sparkle = new Font("Segoe UI Symbol", 13f))
                using (SolidBrush mint = new SolidBrush(NeonPalette.Mint))
                    g.DrawString("✦", sparkle, mint, x + wordWidth - 12 * k, y + 2 * k);

                // The vertical rule and the two small labels are placed after the measured
                // wordmark width, so they follow the wordmark's rendered size.
                float labelX = x + wordWidth + 18 * k;
                using (Pen line = new Pen(NeonPalette.Line))
                    g.DrawLine(line, labelX, y + 4 * k, labelX, y + 36 * k);
                using (Font small = new Font("Segoe UI Semibold", 8f))
                using (SolidBrush muted = new SolidBrush(NeonPalette.Muted))
                {
                    g.DrawString("PC REMOTE", small, muted, labelX + 10 * k, y + 6 * k);
                    g.DrawString("WINDOWS", small, muted, labelX + 10 * k, y + 21 * k);
                }
            }

            // Anu portrait medallion
            Rectangle r = PortraitBounds;
            RectangleF p = new RectangleF(r.X, r.Y, r.Width, r.Height);
            using (GraphicsPath halo = new GraphicsPath())
            {
                // The halo ellipse extends 12% past the portrait on the left and right and 8%
                // above and below. The gradient fades from alpha 46 mint at the centre to fully
                // transparent at the edge.
                halo.AddEllipse(p.X - p.Width * 0.12f, p.Y - p.Height * 0.08f, p.Width * 1.24f, p.Height * 1.16f);
                using (PathGradientBrush brush = new PathGradientBrush(halo))
                {
                    brush.CenterColor = Color.FromArgb(46, NeonPalette.Mint);
                    brush.SurroundColors = new[] { Color.FromArgb(0, NeonPalette.Mint) };
                    g.FillPath(brush, halo);
                }
            }
            using (GraphicsPath gp = NeonPalette.Rounded(p, 22 * k))
            {
                Image img = Art.Get("anu-sitting.png");
                if (img != null)
                {
                    // The clip is saved and restored around the image so the rounded clip does not
                    // affect anything drawn afterwards.
                    GraphicsState save = g.Save();
                    g.SetClip(gp);
                    g.DrawImage(img, p);
                    g.Restore(save);
                }
                else using (SolidBrush brush = new SolidBrush(NeonPalette.Panel)) g.FillPath(brush, gp);
                using (Pen pen = new Pen(Color.FromArgb(70, NeonPalette.Clay), 1.3f)) g.DrawPath(pen, gp);
            }

            // An empty bubble text skips the speech bubble completely.
            if (bubble.Length > 0)
            {
                using (Font f = new Font("Segoe UI Semibold", 9.5f))
                {
                    // Measures wrapped text at the width available inside the portrait. The 1000
                    // px height only acts as a loose cap.
                    Size measured = TextRenderer.MeasureText(bubble, f, new Size((int)(p.Width - 40 * k), 1000), TextFormatFlags.WordBreak);
                    // The bubble sits 34k above the portrait's bottom edge and grows upward with
                    // its text. Its width is the text width plus 26k padding, capped at the
                    // portrait width minus 28k.
                    RectangleF b = new RectangleF(p.X + 14 * k, p.Bottom - measured.Height - 34 * k,
                        Math.Min(p.Width - 28 * k, measured.Width + 26 * k), measured.Height + 18 * k);
                    using (GraphicsPath gp = NeonPalette.Rounded(b, 12 * k))
                    using (GraphicsPath tail = new GraphicsPath())
                    {
                        // The tail is a triangle that hangs from the bubble's lower-left, with its
                        // tip 11k below the bubble. Its top edge starts 1 px inside the bubble, so
                        // no seam shows between them.
                        tail.AddPolygon(new[] { new PointF(b.X + 22 * k, b.Bottom - 1), new PointF(b.X + 38 * k, b.Bottom - 1), new PointF(b.X + 18 * k, b.Bottom + 11 * k) });
                        using (SolidBrush brush = new SolidBrush(NeonPalette.Cream))
                        {
                            g.FillPath(brush, tail);
                            g.FillPath(brush, gp);
                        }
                    }
                    TextRenderer.DrawText(g, bubble, f, Rectangle.Round(new RectangleF(b.X + 13 * k, b.Y + 9 * k, b.Width - 20 * k, b.Height - 12 * k)),
                        NeonPalette.MintInk, TextFormatFlags.WordBreak);
                }
            }

            using (Font small = new Font("Segoe UI", 8.5f))
            {
                // The footer box covers 44k of height that ends 20k above the bottom. Its text is
                // bottom-aligned, so the Version line lands lowest.
                Rectangle foot = new Rectangle((int)(28 * k), Height - (int)(64 * k), Width - (int)(56 * k), (int)(44 * k));
                TextRenderer.DrawText(g, "Yerel ağ · Şifreli bağlantı · Bulut yok\n" + Version, small, foot, Color.FromArgb(150, NeonPalette.Muted),
                    TextFormatFlags.WordBreak | TextFormatFlags.Bottom);
            }
        }
    }

    /// <summary>Numbered setup instruction card with an illustration glancing out of the top right.</summary>
    sealed class StepCard : Panel
    {
        public Image Figure;
        public string Number = "01";
        public string Title = "";
        public Color Accent = NeonPalette.Mint;
        public bool Active = true;

        public StepCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = NeonPalette.Panel;
        }

        /// <summary>
        /// The height of the number-and-title band in device pixels: 60 logical pixels, for example
        /// 90 at 144 DPI.
        /// </summary>
        public int HeaderHeight { get { using (Graphics g = CreateGraphics()) return (int)(60 * g.DpiX / 96f); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            NeonPalette.Smooth(g);
            float k = e.Graphics.DpiX / 96f;
            Color back = Parent != null ? Parent.BackColor : NeonPalette.Night;
            using (SolidBrush bb = new SolidBrush(back)) g.FillRectangle(bb, ClientRectangle);

            // The card's rounded body is filled with its own BackColor over the parent-coloured
            // background, so only the corners show the parent.
            RectangleF outer = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath gp = NeonPalette.Rounded(outer, 16 * k))
            {
                using (SolidBrush brush = new SolidBrush(BackColor)) g.FillPath(brush, gp);
                // Active cards get a faint accent-coloured outline (alpha 70), and inactive ones
                // get the neutral line colour.
                using (Pen pen = new Pen(Active ? Color.FromArgb(70, Accent) : NeonPalette.Line, 1.2f)) g.DrawPath(pen, gp);
            }

            using (Font num = new Font("Segoe UI Semibold", 9f))
            using (SolidBrush brush = new SolidBrush(Accent))
                g.DrawString(Number, num, brush, 22f * k, 22f * k);
            using (Font title = new Font("Segoe UI Semibold", 14f))
            using (SolidBrush brush = new SolidBrush(NeonPalette.Cream))
                g.DrawString(Title, title, brush, 52f * k, 15f * k);

            if (Figure != null)
            {
                // The figure is always 74k tall, with its width taken from its aspect ratio. A
                // 100×50 image at k = 1 is drawn 148×74, 18 px from the right edge and 8 px from
                // the top.
                float h = 74f * k;
                float w = h * Figure.Width / Figure.Height;
                g.DrawImage(Figure, Width - w - 18 * k, 8f * k, w, h);
            }
        }
    }

    /// <summary>Small all-caps label with a mint lead-in dot.</summary>
    sealed class Eyebrow : Control
    {
        public Eyebrow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Font = new Font("Segoe UI Semibold", 8f);
            ForeColor = NeonPalette.Muted;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            NeonPalette.Smooth(g);
            float k = e.Graphics.DpiX / 96f;
            Color back = Parent != null ? Parent.BackColor : NeonPalette.Night;
            using (SolidBrush bb = new SolidBrush(back)) g.FillRectangle(bb, ClientRectangle);

            float cy = Height / 2f;
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(70, NeonPalette.Mint)))
                g.FillEllipse(glow, 0, cy - 6 * k, 12 * k, 12 * k);
            using (SolidBrush dot = new SolidBrush(NeonPalette.Mint))
                g.FillEllipse(dot, 3 * k, cy - 3 * k, 6 * k, 6 * k);

            float x = 22 * k;
            // Spaces are not drawn. They only advance x by 38% of the font's line height.
            float gap = Font.GetHeight(g) * 0.38f;
            using (SolidBrush brush = new SolidBrush(ForeColor))
            foreach (char ch in Text)
            {
                if (ch == ' ') { x += gap; continue; }
                string s = ch.ToString();
                // Each character is drawn and measured on its own with the typographic format,
                // which leaves out GDI+'s default padding. Adding 2.2k after each character gives
                // the even letter spacing. The text is drawn as given and is not wrapped, so
                // anything past the width is clipped.
                g.DrawString(s, Font, brush, x, cy - Font.GetHeight(g) / 2f, StringFormat.GenericTypographic);
                x += g.MeasureString(s, Font, PointF.Empty, StringFormat.GenericTypographic).Width + 2.2f * k;
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }
    }

    /// <summary>Rounded host slot.</summary>
    sealed class Slot : Panel
    {
        public Color Fill = NeonPalette.Deep;
        public float Radius = 12;

        public Slot()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            NeonPalette.Smooth(g);
            float k = e.Graphics.DpiX / 96f;
            Color back = Parent != null ? Parent.BackColor : NeonPalette.Panel;
            using (SolidBrush bb = new SolidBrush(back)) g.FillRectangle(bb, ClientRectangle);
            // Radius is in logical pixels and is scaled here. Changing Fill or Radius does not
            // trigger a repaint by itself.
            using (GraphicsPath gp = NeonPalette.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Radius * k))
            {
                using (SolidBrush brush = new SolidBrush(Fill)) g.FillPath(brush, gp);
                using (Pen pen = new Pen(NeonPalette.Line, 1f)) g.DrawPath(pen, gp);
            }
        }
    }

    /// <summary>Owner-drawn dark dropdown with a neon chevron.</summary>
    sealed class NeonCombo : ComboBox
    {
        public NeonCombo()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            DrawMode = DrawMode.OwnerDrawFixed;
            BackColor = NeonPalette.Deep;
            ForeColor = NeonPalette.Cream;
            Font = new Font("Segoe UI", 10f);
            ItemHeight = 24;
        }

        protected override void WndProc(ref Message m)
        {
            // The native control paints first, and the code below then draws over its arrow button
            // and 3D border with the dark theme.
            base.WndProc(ref m);
            if (m.Msg != 0x000F || Width < 8 || Height < 8) return; // WM_PAINT
            using (Graphics g = Graphics.FromHwnd(Handle))
            {
                float k = g.DpiX / 96f;
                // A strip 26k wide at the right edge is cleared over the native drop-down button,
                // and the chevron is centred in it.
                int area = (int)(26 * k);
                using (SolidBrush back = new SolidBrush(BackColor))
                    g.FillRectangle(back, Width - area - 1, 1, area, Height - 2);
                using (Pen pen = new Pen(NeonPalette.PanelEdge, 1f)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                // The inner rectangle in the back colour covers the native control's own border
                // pixels just inside the custom 1 px edge.
                using (Pen pad = new Pen(BackColor, 1f)) g.DrawRectangle(pad, 1, 1, Width - 3, Height - 3);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float cx = Width - area / 2f - 2;
                float cy = Height / 2f;
                using (Pen pen = new Pen(Enabled ? NeonPalette.Mint : NeonPalette.Muted, 1.6f * k))
                {
                    // Two strokes meet at (cx, cy + 2k) to form a downward V, mint when enabled
                    // and muted when disabled.
                    g.DrawLine(pen, cx - 4 * k, cy - 2 * k, cx, cy + 2 * k);
                    g.DrawLine(pen, cx, cy + 2 * k, cx + 4 * k, cy - 2 * k);
                }
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // The highlight applies only to rows in the open list. The edit portion of the closed
            // box also reports Selected, and without the ComboBoxEdit check it would stay
            // highlighted.
            bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
            using (SolidBrush back = new SolidBrush(selected ? NeonPalette.PanelEdge : NeonPalette.Deep))
                e.Graphics.FillRectangle(back, e.Bounds);
            // Index is negative when there is no item to draw, for example an empty selection, so
            // only the background is painted.
            if (e.Index < 0) return;
            // The 8 px text inset is not DPI-scaled, unlike the offsets in the other controls.
            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font,
                new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height),
                selected ? NeonPalette.Mint : NeonPalette.Cream,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}
