using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Syvara.PcRemote
{
    /// <summary>--self-test: the parts the program rests on, without a window or the network.</summary>
    internal static class SelfTest
    {
        public static int Run()
        {
            int failed = 0;
            failed += Check("caption layout", delegate
            {
                int size = 32;
                Rectangle screen = new Rectangle(0, 0, 1920, 1080);
                Rectangle box;
                using (Bitmap canvas = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(canvas))
                    box = CaptionOverlay.MeasureLayout(g, string.Concat(Enumerable.Repeat("A caption line\n", 40)), ref size, screen, 82);
                return size < 32 && screen.Contains(box) ? null : "font " + size + " px, box " + box;
            });
            failed += Check("caption style save and load", delegate
            {
                string folder = Path.Combine(Path.GetTempPath(), "syvara-self-test-" + Guid.NewGuid().ToString("N"));
                try
                {
                    CaptionStyle style = new CaptionStyle { FontSize = 44, TextColor = Color.FromArgb(255, 128, 0), YPercent = 60, Alignment = ContentAlignment.MiddleLeft, PreferPcStyle = true, Outline = false };
                    style.Normalize();
                    style.Save(Path.Combine(folder, "caption-style.json"));
                    CaptionStyle loaded = CaptionStyle.Load(Path.Combine(folder, "caption-style.json"));
                    bool same = loaded.FontSize == 44 && loaded.TextColor.ToArgb() == style.TextColor.ToArgb() && loaded.YPercent == 60 && loaded.Alignment == style.Alignment && loaded.PreferPcStyle && !loaded.Outline && loaded.FontFamily == style.FontFamily;
                    return same ? null : "the loaded style differs from the saved one";
                }
                finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
            });
            failed += Check("wire message", delegate
            {
                Dictionary<string, object> message = Wire.Message("caption");
                message["text"] = "Gemi şafakta kalkıyor.";
                using (MemoryStream stream = new MemoryStream())
                {
                    Wire.Write(stream, message);
                    stream.Position = 0;
                    Dictionary<string, object> read = Wire.Read(stream, 1024);
                    return Wire.Text(read, "type", 16) == "caption" && Wire.Number(read, "v", 2, 2) == 2 && Wire.Text(read, "text", 600) == "Gemi şafakta kalkıyor." ? null : "the message read back differs";
                }
            });
            failed += Check("pairing key", delegate
            {
                PairingLease lease = new PairingLease();
                string key = lease.Current;
                if (key.Length != 43) return "the key has " + key.Length + " characters";
                return lease.Consume(key) && !lease.Consume(key) && lease.Current.Length == 0 ? null : "the key is not single-use";
            });
            failed += Check("pairing QR code", delegate
            {
                using (Image image = QrCode.Render("onipc://192.168.1.100:45000/v2?key=self-test", 5))
                    return image != null && image.Width > 0 ? null : "no image";
            });
            Console.WriteLine(failed == 0 ? "self-test: all checks passed" : "self-test: " + failed + " check(s) failed");
            return failed == 0 ? 0 : 1;
        }

        /// <summary>Prints one line for the check; the check returns null when it passes, else why not.</summary>
        private static int Check(string name, Func<string> check)
        {
            string why;
            try { why = check(); }
            catch (Exception error) { why = error.GetType().Name + ": " + error.Message; }
            Console.WriteLine(name + ": " + (why == null ? "ok" : "failed, " + why));
            return why == null ? 0 : 1;
        }
    }

    /// <summary>
    /// --controlled-window-test: a window of its own shows a known subtitle line, which is read
    /// as a share reads it, and a caption is presented clear of that area.
    /// </summary>
    internal static class ControlledWindowTest
    {
        public static int Run(string path)
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            Rectangle area = new Rectangle(screen.Left + screen.Width / 8, screen.Top + screen.Height * 2 / 3, screen.Width * 3 / 4, 120);
            string failure = null;
            using (Form window = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = area, BackColor = Color.FromArgb(16, 16, 16), TopMost = true, ShowInTaskbar = false })
            using (CaptionOverlay overlay = new CaptionOverlay())
            {
                window.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "The ship leaves at dawn, captain.", ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 28f, FontStyle.Bold) });
                window.Show();
                // Lets the window reach the screen before it is read.
                for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(50); }
                try
                {
                    CapturedFrame frame = DesktopFrameCapture.Read(area, screen.Height);
                    File.WriteAllBytes(path, frame.Jpeg);
                    using (MemoryStream stream = new MemoryStream(frame.Jpeg))
                    using (Bitmap image = new Bitmap(stream))
                    {
                        int light = 0;
                        for (int y = 0; y < image.Height; y += 2)
                            for (int x = 0; x < image.Width; x += 2)
                                if (image.GetPixel(x, y).GetBrightness() > 0.8f) light++;
                        if (image.Size != area.Size) failure = "the frame is " + image.Width + " × " + image.Height + ", not " + area.Width + " × " + area.Height;
                        else if (light < 50) failure = "the subtitle line is not in the frame";
                    }
                    if (failure == null && !overlay.Present("Gemi şafakta kalkıyor, kaptan.", 5000, 32, Color.White, screen, 82, area))
                        failure = "the caption was not presented";
                    else if (failure == null && !overlay.CaptureExcluded && overlay.Bounds.IntersectsWith(area))
                        failure = "the caption covers the captured area";
                }
                catch (Exception error) { failure = error.GetType().Name + ": " + error.Message; }
                overlay.Clear();
                window.Close();
            }
            Console.WriteLine(failure == null ? "controlled window test: ok, frame saved to " + path : "controlled window test: failed, " + failure);
            return failure == null ? 0 : 1;
        }
    }
}
