/*
 * CaptionPreview draws a letterboxed model of one display with a sample two-line caption laid out
 * from a CaptionStyle, and lets the user drag that caption. A drag reports the new caption centre
 * as percentages through Moved. The preview redraws only when SetStyle is called or the control is
 * invalidated. CaptionStyle holds the settings and clamps them in Normalize. It reads and writes
 * them as a small versioned JSON file under local application data, falling back to defaults on
 * any bad input. OnPaint recomputes the scene and caption rectangles, and the mouse handlers rely
 * on them, so hit-testing only works after at least one paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Syvara.PcRemote {
    /// <summary>
    /// Paints a scaled preview of the caption area and turns left-button drags on the caption box
    /// into Moved events.
    /// </summary>
    internal sealed class CaptionPreview : Control {
        /// <summary>
        /// scene and captionBox are rebuilt on every paint and read by the mouse handlers.
        /// dragOffset is the pointer's distance from the caption centre when the drag started.
        /// </summary>
        private readonly Size displaySize; private RectangleF scene; private RectangleF captionBox; private bool dragging; private PointF dragOffset; public event Action<double,double> Moved;
        private CaptionStyle style = CaptionStyle.Defaults();
        /// <summary>
        /// A non-positive display size falls back to 1920×1080, so the aspect ratio in OnPaint
        /// never divides by zero. The SetStyle call here resolves to the base Control overload, not
        /// the CaptionStyle one.
        /// </summary>
        public CaptionPreview(Size size) { displaySize = size.Width > 0 && size.Height > 0 ? size : new Size(1920,1080); DoubleBuffered = true; BackColor = NeonPalette.Night; Cursor = Cursors.SizeAll; MinimumSize = new Size(160,120); SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true); AccessibleName = "Altyazı çıkış alanı önizlemesi"; }
        /// <summary>
        /// Keeps its own copy, so later changes to the caller's object do not show until SetStyle
        /// is called again.
        /// </summary>
        public void SetStyle(CaptionStyle value) { style = value.Clone(); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            // Fits the display's aspect ratio inside the client area with a 2 px margin and
            // centres it. Example: client 404×304 gives a 400×300 limit; 16:9 gives width min(400,
            // 533)=400, height 225, top (304−225)/2=39.5.
            base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; float maxWidth = Math.Max(1, ClientSize.Width - 4), maxHeight = Math.Max(1, ClientSize.Height - 4), aspect = (float)displaySize.Width / displaySize.Height, width = Math.Min(maxWidth, maxHeight * aspect), height = width / aspect; scene = new RectangleF((ClientSize.Width - width) / 2f, (ClientSize.Height - height) / 2f, width, height);
            using (var bg = new LinearGradientBrush(scene, Color.FromArgb(18, 47, 49), Color.FromArgb(8, 15, 25), 90f)) g.FillRectangle(bg, scene);
            var mountains = new[] { new PointF(scene.Left, scene.Bottom), new PointF(scene.Left, scene.Top + height * .62f), new PointF(scene.Left + width * .22f, scene.Top + height * .36f), new PointF(scene.Left + width * .46f, scene.Top + height * .69f), new PointF(scene.Left + width * .70f, scene.Top + height * .28f), new PointF(scene.Right, scene.Top + height * .63f), new PointF(scene.Right, scene.Bottom) };
            using (var brush = new SolidBrush(Color.FromArgb(20,56,61))) g.FillPolygon(brush, mountains); using (var pen = new Pen(NeonPalette.Line)) g.DrawRectangle(pen, scene.X, scene.Y, scene.Width, scene.Height);
            using (var font = new Font("Segoe UI", 9f, FontStyle.Bold)) using (var brush = new SolidBrush(NeonPalette.Mint)) g.DrawString("SEÇİLİ EKRAN  ·  " + displaySize.Width + " × " + displaySize.Height, font, brush, scene.Left + 12f, scene.Top + 12f);
            // Caption width is a share of the scene width. Font size scales by scene width over
            // display width, with an 11 px floor. Example: 32 × 400/1920 ≈ 6.7, so 11 is used.
            float captionWidth = (float)(scene.Width * style.WidthPercent / 100.0), fontSize = Math.Max(11f, (float)(style.FontSize * scene.Width / displaySize.Width));
            using (var captionFont = new Font(style.FontFamily, fontSize, style.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel)) {
                // Height comes from measuring the sample text wrapped at the inner width, plus 16
                // px padding. It is at least 42 and at most the scene height minus 8.
                float captionHeight = Math.Min(scene.Height - 8f, Math.Max(42f, g.MeasureString("Girdiğin dünya değişir.\nSYVOVAN seninle kalır.", captionFont, Math.Max(20, (int)captionWidth - 16)).Height + 16f));
                // XPercent and YPercent place the caption's centre, not its corner.
                float left = (float)(scene.Left + scene.Width * style.XPercent / 100.0 - captionWidth / 2f), top = (float)(scene.Top + scene.Height * style.YPercent / 100.0 - captionHeight / 2f);
                // Keeps the box at least 2 px inside the scene, so the drawn position can differ
                // from the stored percentages near the edges.
                left = Math.Max(scene.Left + 2f, Math.Min(scene.Right - captionWidth - 2f, left)); top = Math.Max(scene.Top + 2f, Math.Min(scene.Bottom - captionHeight - 2f, top)); captionBox = new RectangleF(left, top, captionWidth, captionHeight);
                // When captions are disabled, only placeholder text is drawn and no background or
                // border is drawn.
                if (!style.Enabled) using (var brush = new SolidBrush(NeonPalette.Muted)) g.DrawString("Altyazı bu ekranda gizli", captionFont, brush, captionBox);
                else {
                    // Maps opacity 0..1 to an alpha of 0..255 for a near-black backing box.
                    using (var brush = new SolidBrush(Color.FromArgb((int)(255 * style.BackgroundOpacity), 5, 10, 16))) g.FillRectangle(brush, captionBox);
                    // Only MiddleLeft and MiddleRight map to near and far alignment; every other
                    // value centres the text.
                    using (var sf = new StringFormat { Alignment = style.Alignment == ContentAlignment.MiddleLeft ? StringAlignment.Near : style.Alignment == ContentAlignment.MiddleRight ? StringAlignment.Far : StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    using (var path = new GraphicsPath()) { var textRect = new RectangleF(captionBox.X + 8f, captionBox.Y + 6f, captionBox.Width - 16f, captionBox.Height - 12f); path.AddString("Girdiğin dünya değişir.\nSYVOVAN seninle kalır.", captionFont.FontFamily, (int)captionFont.Style, fontSize, textRect, sf); if (style.Outline) using (var pen = new Pen(Color.FromArgb(5,10,16), Math.Max(1f, fontSize * .10f)) { LineJoin = LineJoin.Round }) g.DrawPath(pen, path); using (var brush = new SolidBrush(style.TextColor)) g.FillPath(brush, path); }
                    // The dashed border marks the area that OnMouseDown accepts for dragging.
                    using (var pen = new Pen(Color.FromArgb(200, NeonPalette.Mint))) { pen.DashStyle = DashStyle.Dash; g.DrawRectangle(pen, captionBox.X, captionBox.Y, captionBox.Width, captionBox.Height); }
                }
            }
        }
        /// <summary>
        /// A drag starts only for the left button, with captions enabled and the press inside the
        /// last painted box. Storing the offset stops the box centre from jumping to the pointer.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left && style.Enabled && captionBox.Contains(e.Location)) { dragging = true; Capture = true; dragOffset = new PointF(e.X - (captionBox.Left + captionBox.Width / 2f), e.Y - (captionBox.Top + captionBox.Height / 2f)); } }
        /// <summary>
        /// Converts the implied centre back to scene percentages without clamping, so the values
        /// may fall outside the ranges Normalize enforces. Example: with the scene at left 2, width
        /// 400, a centre at x=202 gives 50.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (!dragging || scene.Width <= 0 || scene.Height <= 0) return; double x = (e.X - dragOffset.X - scene.Left) / scene.Width * 100f; double y = (e.Y - dragOffset.Y - scene.Top) / scene.Height * 100f; var handler = Moved; if (handler != null) handler(x, y); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; }
        /// <summary>
        /// Losing capture (for example to another window) also ends the drag.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) dragging = false; }
    }

    /// <summary>
    /// Caption settings with defaults, range clamping and JSON persistence.
    /// </summary>
    internal sealed class CaptionStyle {
        public bool Enabled = true; public string FontFamily = "Segoe UI"; public int FontSize = 32; public Color TextColor = Color.White; public double BackgroundOpacity = .35; public double WidthPercent = 88, XPercent = 50, YPercent = 82; public ContentAlignment Alignment = ContentAlignment.MiddleCenter; public bool Outline = true, Bold = true, PreferPcStyle;
        /// <summary>
        /// Rounded alias for YPercent; setting it replaces YPercent directly.
        /// </summary>
        public int PositionPercent { get { return (int)Math.Round(YPercent); } set { YPercent = value; } }
        public static string SettingsPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYVARA-PC-Remote", "caption-style.json"); } }
        public static CaptionStyle Defaults() { return new CaptionStyle(); }
        public CaptionStyle Clone() { return (CaptionStyle)MemberwiseClone(); }
        /// <summary>
        /// NaN or infinity returns the fallback rather than a clamped value.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum, double fallback) { if (double.IsNaN(value) || double.IsInfinity(value)) return fallback; return Math.Max(minimum, Math.Min(maximum, value)); }
        public void Normalize() {
            // XPercent is limited so the box stays at least 1% from both edges. Example: width 88
            // gives a half of 44 and an allowed centre of 45..55; width 30 allows 16..84.
            FontSize = Math.Max(16, Math.Min(96, FontSize)); WidthPercent = Clamp(WidthPercent, 30, 95, 88); double safeHalf = WidthPercent / 2.0; XPercent = Clamp(XPercent, safeHalf + 1, 99 - safeHalf, 50); YPercent = Clamp(YPercent, 5, 90, 82); BackgroundOpacity = Clamp(BackgroundOpacity, 0, .95, .35);
            // Only the three middle alignments are kept. The text colour is forced fully opaque.
            if (Alignment != ContentAlignment.MiddleLeft && Alignment != ContentAlignment.MiddleCenter && Alignment != ContentAlignment.MiddleRight) Alignment = ContentAlignment.MiddleCenter; TextColor = Color.FromArgb(255, TextColor.R, TextColor.G, TextColor.B);
            // Rejects empty, overlong or path-like names before trying to create the font family.
            if (string.IsNullOrWhiteSpace(FontFamily) || FontFamily.Length > 96 || FontFamily.IndexOfAny(new[] { '\r', '\n', '\0', '/', '\\' }) >= 0) FontFamily = "Segoe UI";
            // Replaces the name with the family's resolved name, or with Segoe UI when the family
            // is unknown or lacks the needed style.
            try { using (var family = new FontFamily(FontFamily)) FontFamily = family.IsStyleAvailable(Bold ? FontStyle.Bold : FontStyle.Regular) ? family.Name : "Segoe UI"; } catch (ArgumentException) { FontFamily = "Segoe UI"; }
        }
        /// <summary>
        /// Accepts only numeric values as produced by the deserializer. Strings such as "32" fall
        /// back instead of being parsed.
        /// </summary>
        private static double Number(IDictionary<string, object> data, string key, double fallback) { object v; if (!data.TryGetValue(key, out v) || !(v is int || v is long || v is double || v is decimal)) return fallback; try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return fallback; } }
        private static bool Boolean(IDictionary<string, object> data, string key, bool fallback) { object v; return data.TryGetValue(key, out v) && v is bool ? (bool)v : fallback; }
        private static string Text(IDictionary<string, object> data, string key, string fallback) { object v; return data.TryGetValue(key, out v) && v is string ? (string)v : fallback; }
        public static CaptionStyle Load() { return Load(SettingsPath); }
        public static CaptionStyle Load(string path) {
            // Files over 8192 bytes, non-object JSON, more than 20 keys or a version other than 1
            // all return defaults. The strict UTF-8 decoder throws on invalid bytes, which the
            // ArgumentException handler turns into defaults.
            CaptionStyle result = Defaults(); try { using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length > 8192) return result; string json; using (var reader = new StreamReader(stream, new UTF8Encoding(false, true))) json = reader.ReadToEnd(); var serializer = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 4 }; var data = serializer.DeserializeObject(json) as IDictionary<string, object>; if (data == null || data.Count > 20 || Number(data, "version", 0) != 1) return result;
                // Each missing or wrongly typed key keeps its default. Ranges other than font size
                // are applied by the Normalize call at the end.
                result.Enabled = Boolean(data, "enabled", true); result.PreferPcStyle = Boolean(data, "preferPcStyle", false); result.FontFamily = Text(data, "fontFamily", "Segoe UI"); result.FontSize = (int)Clamp(Number(data, "fontSize", 32), 16, 96, 32); result.WidthPercent = Number(data, "widthPercent", 88); result.XPercent = Number(data, "xPercent", 50); result.YPercent = Number(data, "yPercent", 82); result.BackgroundOpacity = Number(data, "backgroundOpacity", .35); result.Outline = Boolean(data, "outline", true); result.Bold = Boolean(data, "bold", true);
                string alignment = Text(data, "alignment", "center"); result.Alignment = alignment == "left" ? ContentAlignment.MiddleLeft : alignment == "right" ? ContentAlignment.MiddleRight : ContentAlignment.MiddleCenter;
                // Only the exact form #RRGGBB is accepted; anything else leaves the text white.
                string hex = Text(data, "textColor", "#FFFFFF"); int rgb; if (hex.Length == 7 && hex[0] == '#' && int.TryParse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb)) result.TextColor = Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
                } result.Normalize(); }
            catch (IOException) { return Defaults(); } catch (UnauthorizedAccessException) { return Defaults(); } catch (ArgumentException) { return Defaults(); } catch (InvalidOperationException) { return Defaults(); } catch (FormatException) { return Defaults(); } return result;
        }
        public void Save() { Save(SettingsPath); }
        public void Save(string path) {
            // Normalizes a clone, so saving never changes this instance.
            CaptionStyle safe = Clone(); safe.Normalize(); var data = new Dictionary<string, object>();
            data["version"] = 1; data["enabled"] = safe.Enabled; data["preferPcStyle"] = safe.PreferPcStyle; data["fontFamily"] = safe.FontFamily; data["fontSize"] = safe.FontSize; data["textColor"] = "#" + safe.TextColor.R.ToString("X2") + safe.TextColor.G.ToString("X2") + safe.TextColor.B.ToString("X2"); data["backgroundOpacity"] = safe.BackgroundOpacity; data["widthPercent"] = safe.WidthPercent; data["xPercent"] = safe.XPercent; data["yPercent"] = safe.YPercent; data["alignment"] = safe.Alignment == ContentAlignment.MiddleLeft ? "left" : safe.Alignment == ContentAlignment.MiddleRight ? "right" : "center"; data["outline"] = safe.Outline; data["bold"] = safe.Bold;
            // The temporary file sits in the destination directory so that the replace or move
            // stays on one volume.
            var bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(data)); var destination = Path.GetFullPath(path); var directory = Path.GetDirectoryName(destination); Directory.CreateDirectory(directory); var temporary = Path.Combine(directory, ".caption-style-" + Guid.NewGuid().ToString("N") + ".tmp");
            // Data is flushed to disk before it replaces the target. The finally block removes the
            // temporary file if any step failed.
            try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
