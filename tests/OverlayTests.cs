/*
 * Checks the caption overlay in three ways: the static MeasureLayout that sizes and places the
 * caption box, Present that puts the overlay above or below a shared area or hides it, and
 * ConfigureStyle that decides whether the phone's size and colour or the saved PC style wins.
 * Private fields are read through Probe.Get, and Probe.Until pumps the message loop until a timed
 * caption has expired.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Syvara.PcRemote.Tests.Probe;

namespace Syvara.PcRemote.Tests
{
    public class OverlayTests
    {
        static readonly Rectangle Screen1080 = new Rectangle(0, 0, 1920, 1080);

        [Fact]
        public void LayoutShrinksATallCaptionAndKeepsTheBoxOnScreen()
        {
            using (Bitmap canvas = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(canvas))
            {
                int size = 64;
                // Thirty lines at size 64 cannot fit an 800×400 bounds, so the size passed by ref
                // must come back smaller and the box must stay 8 pixels inside both edges.
                Rectangle tall = CaptionOverlay.MeasureLayout(g, string.Concat(Enumerable.Repeat("Satır\n", 30)), ref size, new Rectangle(0, 0, 800, 400), 50);
                Assert.True(size < 64);
                Assert.True(tall.Top >= 8 && tall.Bottom <= 392, tall.ToString());

                size = 32;
                Rectangle low = CaptionOverlay.MeasureLayout(g, "Kısa", ref size, Screen1080, 100);
                Assert.Equal(32, size);
                // A short caption keeps its size, and at position 100 the box sits 8 pixels above
                // the bottom: 1080 − 8 = 1072.
                Assert.Equal(1080 - 8, low.Bottom);
                // The box width is 88% of the bounds width: (int)(1920 × 0.88) = 1689, and the
                // next check centres it at 960 − 844 = 116.
                Assert.Equal((int)(1920 * 0.88), low.Width);
                Assert.Equal(960 - low.Width / 2, low.Left);
                Rectangle high = CaptionOverlay.MeasureLayout(g, "Kısa", ref size, new Rectangle(100, 50, 1920, 1080), 0);
                // Position 0 puts the top 8 pixels below the bounds' own top, which is offset: 50
                // + 8 = 58.
                Assert.Equal(58, high.Top);
            }
        }

        [Fact]
        public void TheCaptionGoesAboveTheAreaElseBelowElseNowhere()
        {
            using (CaptionOverlay overlay = new CaptionOverlay())
            {
                Assert.True(overlay.Present("Merhaba", 5000, 32, Color.White, Screen1080, 82, new Rectangle(0, 700, 1920, 300)));
                Assert.True(overlay.Visible);
                // The area starts at 700, so the caption fits above it and ends 8 pixels higher,
                // at 692.
                Assert.Equal(692, overlay.Bottom);
                Assert.True(overlay.Present("Merhaba", 5000, 32, Color.White, Screen1080, 82, new Rectangle(0, 0, 1920, 300)));
                // There is no room above an area that starts at 0, so the caption goes below it at
                // 300 + 8 = 308.
                Assert.Equal(308, overlay.Top);
                // An area from 40 to 1040 leaves only 40 pixels on either side, so Present returns
                // false and the overlay is hidden.
                Assert.False(overlay.Present("Merhaba", 5000, 32, Color.White, Screen1080, 82, new Rectangle(0, 40, 1920, 1000)));
                Assert.False(overlay.Visible);
            }
        }

        [Fact]
        public void ThePhoneStyleRulesUnlessThePcStyleIsPreferredAndTheCaptionExpires()
        {
            using (CaptionOverlay overlay = new CaptionOverlay())
            {
                CaptionStyle style = CaptionStyle.Defaults();
                style.FontSize = 40; style.TextColor = Color.Yellow;
                overlay.ConfigureStyle(style);
                overlay.Present("Merhaba", 400, 24, Color.Red, Screen1080, 30, new Rectangle(0, 700, 1920, 300));
                Assert.Equal(24, Get<int>(overlay, "fontSize"));
                // With PreferPcStyle off, the phone's size 24 and red colour override the
                // configured 40 and yellow.
                Assert.Equal(Color.Red, Get<Color>(overlay, "ink"));
                style.PreferPcStyle = true;
                overlay.ConfigureStyle(style);
                Assert.Equal(40, Get<int>(overlay, "fontSize"));
                // ToArgb is compared because Color equality also compares names, and Color.Yellow
                // is a named colour.
                Assert.Equal(Color.Yellow.ToArgb(), Get<Color>(overlay, "ink").ToArgb());
                // The 400 ms time to live must hide the overlay on its own.
                Assert.True(Until(() => !overlay.Visible));
                style.Enabled = false;
                overlay.ConfigureStyle(style);
                // With the style disabled, Present still returns true, but the overlay must not
                // become visible.
                Assert.True(overlay.Present("Merhaba", 5000, 24, Color.Red, Screen1080, 30, new Rectangle(0, 700, 1920, 300)));
                Assert.False(overlay.Visible);
            }
        }
    }
}
