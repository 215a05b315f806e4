/*
 * Drives the main window through its buttons, its dialogs and its private fields, which are read
 * and invoked by name through the Probe helpers. Each dialog test registers a WhenShown handler
 * before the click that opens the dialog. The handler then acts on the dialog while PerformClick
 * is still running, and Rethrow follows each click. Together the tests cover picking the screen
 * area, arming sharing, the help guide, saving the caption design, and the pairing link's whole
 * life.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Security;
using System.Windows.Forms;
using Xunit;
using ZXing;
using static Syvara.PcRemote.Tests.Probe;

namespace Syvara.PcRemote.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Sends a left press at the first point and a release at the second, so the picker sees
        /// one complete drag.
        /// </summary>
        static void Drag(RegionPicker picker, int x1, int y1, int x2, int y2)
        {
            Call(picker, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
            Call(picker, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 0, x2, y2, 0));
        }

        [Fact]
        public void TheAreaStartsAsTheBottomOfTheDisplayAndIsPickedByDragging()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Rectangle screen = Screen.AllScreens[0].Bounds;
                // The default area is the lower 35% of the first screen at full width; on a
                // 1920×1080 screen that is 702 px down from the top and 378 px tall.
                Assert.Equal(new Rectangle(screen.Left, screen.Top + (int)(screen.Height * 0.65), screen.Width, (int)(screen.Height * 0.35)), Get<Rectangle>(form, "region"));
                DialogResult afterSmallDrag = DialogResult.OK;
                // The first drag of 90×20 px must leave DialogResult at None, so a drag that small
                // is not accepted. The second drag runs from the bottom-right corner to the
                // top-left, which checks that a backward drag still gives a positive rectangle.
                WhenShown(f => f is RegionPicker, f => { Drag((RegionPicker)f, 10, 10, 100, 30); afterSmallDrag = f.DialogResult; Drag((RegionPicker)f, 400, 300, 100, 200); });
                Get<NeonButton>(form, "select").PerformClick();
                Rethrow();
                Assert.Equal(DialogResult.None, afterSmallDrag);
                // The backward drag from (400,300) to (100,200) becomes x 100, y 200, 300 wide and
                // 100 tall, offset by the screen origin.
                Assert.Equal(new Rectangle(screen.Left + 100, screen.Top + 200, 300, 100), Get<Rectangle>(form, "region"));
                Assert.Equal("Seçili alan: 300 × 100 px", Get<Label>(form, "regionInfo").Text);
                // Escape cancels the picker, so the area picked before must stay unchanged, and
                // the window must be back in the Normal state.
                WhenShown(f => f is RegionPicker, f => Call(f, "OnKeyDown", new KeyEventArgs(Keys.Escape)));
                Get<NeonButton>(form, "select").PerformClick();
                Rethrow();
                Assert.Equal(new Rectangle(screen.Left + 100, screen.Top + 200, 300, 100), Get<Rectangle>(form, "region"));
                Assert.Equal(FormWindowState.Normal, form.WindowState);
            }
        }

        [Fact]
        public void TheStartButtonArmsAndStopsSharing()
        {
            using (MainForm form = Window())
            {
                NeonButton start = Get<NeonButton>(form, "start");
                start.PerformClick();
                Assert.True(Get<bool>(form, "sharing"));
                Assert.Equal("PAYLAŞIM HAZIR · DURDUR", start.Text);
                // Arming only waits for a phone, so the pill shows Waiting rather than a connected
                // phase; a second click brings back Idle and the original label.
                Assert.Equal(RemotePhase.Waiting, Get<StatusPill>(form, "pill").Phase);
                start.PerformClick();
                Assert.False(Get<bool>(form, "sharing"));
                Assert.Equal("PAYLAŞIMI BAŞLAT", start.Text);
                Assert.Equal(RemotePhase.Idle, Get<StatusPill>(form, "pill").Phase);
            }
        }

        [Fact]
        public void TheHelpButtonShowsTheSetupGuide()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                // The guide text is read from the private constant itself, so the check does not
                // depend on its wording.
                string guide = (string)typeof(MainForm).GetField("HELP_TEXT", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetRawConstantValue();
                bool shown = false;
                WhenShown(f => f.Text == "ONİJARV · PC kurulumu", f => { shown = Find(f, guide) is TextBox; f.Close(); });
                Get<NeonButton>(form, "help").PerformClick();
                Rethrow();
                Assert.True(shown);
            }
        }

        [Fact]
        public void TheCaptionDesignIsSavedCancelledAndReset()
        {
            // XDG_DATA_HOME is pointed at a fresh temp folder, so saved settings go there; the
            // finally block restores the old value and deletes the folder.
            string data = Path.Combine(Path.GetTempPath(), "syvara-data-" + Guid.NewGuid().ToString("N"));
            string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                Assert.StartsWith(data, CaptionStyle.SettingsPath);
                using (MainForm form = new MainForm())
                {
                    form.Show();
                    bool paused = false;
                    Action<int, string> edit = (size, button) => WhenShown(f => f is CaptionSettingsForm, f =>
                    {
                        // configuring is read while the dialog is open, to show that captions are
                        // paused during editing.
                        paused = Get<bool>(form, "configuring");
                        // A size of zero means pressing the reset button instead of typing a size.
                        if (size > 0) Get<NumericUpDown>(f, "fontSize").Value = size;
                        else ((Button)Find(f, "Varsayılana dön")).PerformClick();
                        ((Button)Find(f, button)).PerformClick();
                    });
                    NeonButton customize = Get<NeonButton>(form, "customize");
                    edit(40, "Kaydet"); customize.PerformClick(); Rethrow();
                    Assert.True(paused);
                    Assert.False(Get<bool>(form, "configuring"));
                    Assert.Equal(40, Get<CaptionStyle>(form, "captionStyle").FontSize);
                    Assert.Contains("\"fontSize\":40", File.ReadAllText(CaptionStyle.SettingsPath));
                    // A second window loads the saved file and must start with 40, which shows the
                    // size outlives the form that saved it.
                    using (MainForm next = new MainForm()) Assert.Equal(40, Get<CaptionStyle>(next, "captionStyle").FontSize);

                    edit(50, "Vazgeç"); customize.PerformClick(); Rethrow();
                    Assert.Equal(40, Get<CaptionStyle>(form, "captionStyle").FontSize);
                    // Cancelling the 50 change must leave both the form's style and the overlay's
                    // style at 40.
                    Assert.Equal(40, Get<CaptionStyle>(Get<CaptionOverlay>(form, "overlay"), "style").FontSize);

                    edit(0, "Kaydet"); customize.PerformClick(); Rethrow();
                    // Reset and save give 32, which is both the default size and the value written
                    // to the file.
                    Assert.Equal(32, Get<CaptionStyle>(form, "captionStyle").FontSize);
                    Assert.Contains("\"fontSize\":32", File.ReadAllText(CaptionStyle.SettingsPath));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }

        [Fact]
        public void TheWindowShowsTheLinkAndItsQrAndFollowsThePhone()
        {
            using (MainForm form = Window())
            {
                TextBox pair = Get<TextBox>(form, "pair");
                PictureBox qr = Get<PictureBox>(form, "qr");
                string link = pair.Text;
                // The text box and the QR image must both carry the server's exact pairing URI.
                Assert.Equal(Server(form).PairingUri, link);
                Assert.Equal(link, new BarcodeReader().Decode((Bitmap)qr.Image).Text);
                Get<NeonButton>(form, "copy").PerformClick();
                Assert.Equal(link, Clipboard.GetText());

                SslStream phone = Pair(link);
                // Pairing events arrive from the server off the UI thread, so Until polls for the
                // change.
                Assert.True(Until(() => Get<StatusPill>(form, "pill").Text == "Telefon bağlı"));
                Assert.Equal("Telefon eşleşti. Bu anahtar yeniden kullanılamaz.", pair.Text);
                Assert.Null(qr.Image);
                phone.Dispose();
                Assert.True(Until(() => Get<Label>(form, "state").Text == "Telefon bağlantısı kesildi. Paylaşım durdu."));
                // Once the phone drops, a new link is issued automatically, and it must differ
                // from the used one.
                Assert.True(Until(() => pair.Text.StartsWith("onipc://") && pair.Text != link));

                string dropped = pair.Text;
                Get<NeonButton>(form, "renew").PerformClick();
                Assert.NotEqual(dropped, pair.Text);
                Assert.Equal(pair.Text, new BarcodeReader().Decode((Bitmap)qr.Image).Text);
                using (Pair(pair.Text)) Assert.True(Until(() => Get<StatusPill>(form, "pill").Text == "Telefon bağlı"));
                Assert.True(Until(() => pair.Text.StartsWith("onipc://")));

                // Backdating the lease by 11 minutes and firing the refresh tick by hand makes the
                // lease expire without waiting; the link text is replaced and the QR is cleared.
                Set(Get<PairingLease>(Server(form), "pairing"), "issued", DateTime.UtcNow.AddMinutes(-11));
                Call(Get<Timer>(form, "refresh"), "OnTick", EventArgs.Empty);
                Assert.Equal("Eşleştirme süresi doldu. Yeni eşleştirme oluştur.", pair.Text);
                Assert.Null(qr.Image);
            }
        }
    }
}
