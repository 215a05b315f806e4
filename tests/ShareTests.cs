/*
 * Runs the whole share path through a shown MainForm: start sharing, pair a phone over loopback,
 * pull frames, and send captions that appear in the window's overlay. A borderless window of a
 * known colour is placed over the shared area, so the captured pixels can be checked. Probe.Window
 * selects a loopback network, and the test then sets the private region field directly. Every
 * caption follows a pull, because a caption is shown only for a frame the phone has already
 * received.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Security;
using System.Windows.Forms;
using Xunit;
using static Syvara.PcRemote.Tests.Probe;

namespace Syvara.PcRemote.Tests
{
    public class ShareTests : IDisposable
    {
        // Left of the centred main window, so nothing else covers it.
        static readonly Rectangle Area = new Rectangle(20, 200, 300, 120);
        /// <summary>
        /// The known colour (200, 40, 90) is what the captured frame's middle must show.
        /// </summary>
        readonly Form known = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Area, BackColor = Color.FromArgb(200, 40, 90), ShowInTaskbar = false };
        readonly MainForm form = Window();

        public ShareTests()
        {
            known.Show();
            // The shared area is set through the private field, because the test does not draw a
            // region interactively.
            Set(form, "region", Area);
            // Lets the known window reach the screen before a pull reads it.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        public void Dispose() { form.Dispose(); known.Dispose(); }

        [Fact]
        public void PullsGetFramesOfTheAreaWhileSharingIsOn()
        {
            NeonButton start = Get<NeonButton>(form, "start");
            start.PerformClick();
            using (SslStream phone = Pair(Server(form).PairingUri))
            {
                // Pairing alone is not enough: the status pill must reach the Sharing phase before
                // a pull returns a frame.
                Assert.True(Until(() => Get<StatusPill>(form, "pill").Phase == RemotePhase.Sharing));
                Dictionary<string, object> frame = Pull(phone);
                Assert.Equal("frame", frame["type"]);
                // fullHeight reports the height of the first screen, not the height of the area.
                Assert.Equal(Screen.AllScreens[0].Bounds.Height, frame["fullHeight"]);
                using (Bitmap image = new Bitmap(new MemoryStream(Convert.FromBase64String((string)frame["jpeg"]))))
                {
                    Assert.Equal(Area.Size, image.Size);
                    Color middle = image.GetPixel(150, 60);
                    // A tolerance of 12 per channel allows for JPEG loss.
                    Assert.True(Math.Abs(middle.R - 200) < 12 && Math.Abs(middle.G - 40) < 12 && Math.Abs(middle.B - 90) < 12, middle.ToString());
                }
                // Clicking start again stops sharing, so the next pull gets "paused".
                start.PerformClick();
                Assert.Equal("paused", Pull(phone)["type"]);
            }
        }

        [Fact]
        public void ACaptionFromThePhoneShowsInTheOverlayClearOfTheArea()
        {
            CaptionOverlay overlay = Get<CaptionOverlay>(form, "overlay");
            Get<NeonButton>(form, "start").PerformClick();
            using (SslStream phone = Pair(Server(form).PairingUri))
            {
                Pull(phone);
                Caption(phone, 1, "Gemi şafakta kalkıyor.");
                Ping(phone);
                Assert.True(Until(() => overlay.Visible));
                // The area's top is 200, so the overlay ends 8 pixels above it, at 192.
                Assert.Equal(Area.Top - 8, overlay.Bottom);
                Pull(phone);
                // An empty caption hides the overlay instead of showing an empty box.
                Caption(phone, 2, "");
                Ping(phone);
                Assert.True(Until(() => !overlay.Visible));
                Pull(phone);
                Caption(phone, 3, "Yeniden.");
                Ping(phone);
                Assert.True(Until(() => overlay.Visible));
            }
            // The phone's drop stops the share and clears the overlay.
            Assert.True(Until(() => !overlay.Visible && !Get<bool>(form, "sharing")));
        }
    }
}
