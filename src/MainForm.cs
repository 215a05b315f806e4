/*
 * A Windows Forms window pairs this PC with a phone over a private local network, shows the
 * pairing link and its QR code, and lets the user pick a screen region to share and start or stop
 * sharing it. The constructor builds every control and picks the first display and the first
 * private address, which starts a RemoteServer. That server calls back from outside the UI:
 * CaptureArea hands it frames of the chosen region, and the Caption callback draws returned text
 * through CaptionOverlay. The sharing, configuring and closing flags gate both directions. Server
 * events reach the controls through OnUi, and each handler checks that its server is still the
 * current one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace Syvara.PcRemote
{
    /// <summary>
    /// Main window that owns the one RemoteServer, the caption overlay and the caption style, and
    /// lays out all controls by hand.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Shown in the sidebar with a leading "v".
        /// </summary>
        public const string AppVersion = "1.1.0";
        /// <summary>
        /// Setup guide shown read-only in the dialog opened by ShowHelp. Lines are separated with
        /// CRLF so the multiline TextBox breaks them.
        /// </summary>
        private const string HELP_TEXT = "ONİJARV • YEREL KURULUM REHBERİ\r\n\r\nWindows 'tanınmayan uygulama' uyarısı: Uygulama henüz dijital imzalı değil. Yalnız downloads.example/syvara adresinden indirdiysen 'Ek bilgi' → 'Yine de çalıştır' ile aç. Defender'ı kapatma.\r\n\r\nÜcretsiz süre: İlk gün 30 dakika, sonra her gün 11 dakika (Türkiye saatiyle 10.00'da yenilenir). Süre yalnız telefonda çeviri açıkken işler.\r\n\r\nGörüntü gitmiyorsa: Eşleşmek paylaşımı açmaz. Altyazı alanını seç ve PAYLAŞIMI BAŞLAT'a bas (eşleşmeden önce de basabilirsin). Telefonda PC Remote ekranı açık kalsın.\r\n\r\n1  Telefonda SYVOVAN → PC Remote’u aç. Bu PC ile aynı özel Wi-Fi’ye bağlan. Mobil veri veya misafir ağında cihazlar birbirini görmeyebilir.\r\n\r\n2  QR’ı telefonun kamerasıyla tara; SYVOVAN’de açılan bilgiyi EŞLEŞTİR ile onayla. Kameran onipc bağlantısını açmazsa PC’deki bağlantıyı güvenli biçimde telefona kopyalayıp alana yapıştır. Anahtarı başkasıyla paylaşma.\r\n\r\n3  Oyunu pencereli veya kenarlıksız tam ekrana al. İngilizce altyazıyı aç. Altyazı alanını seç ve PAYLAŞIMI BAŞLAT’a bas.\r\n\r\n4  Telefonda PC ALTYAZISINI ÇEVİR’e bas. Yazı boyutu, konum ve rengini telefondan seç. PC ALTYAZI TASARIMI düğmesiyle sürükleyerek konum, font, arka plan ve hizalamayı da değiştirebilirsin. Bu ayar oyundan okunan alanı değiştirmez. Çeviri telefon işlemcisinde çalışır; PC’ye yalnız Türkçe metin döner.\r\n\r\nBAĞLANMIYORSA\r\nPC’de doğru Wi-Fi adaptörünü seç. Windows ağ izninde yalnız özel ev ağına izin ver. VPN, misafir ağı ve AP isolation cihazları ayırabilir. Yeni QR oluşturup tekrar eşleştir.\r\n\r\nGÖRÜNTÜ / ALTYAZI YOKSA\r\nPaylaşım PC’den açık mı? Telefon SYVOVAN ekranında mı? Çeviri modeli hazır mı? Seçili alanda İngilizce altyazı var mı? Menü ve Türkçe satırlar çevrilmemelidir. Korumalı içerik ve özel tam ekran için kısıtları aşmaya çalışmayız.\r\n\r\nSOHBETLE YARDIM\r\nTelefondaki PC Remote ekranında ONİJARV İLE KURULUM YARDIMI’na dokun. Bu PC paneli yerel yönergeler içerir; ayrı yapay zekâ modeli çalıştırmaz. Bu düğmeyle ONİJARV'a geçince bağlantın korunur; geri tuşuyla PC Remote ekranına dön. SYVOVAN'den çıkınca PC paylaşımı kapanır ve yeniden eşleştirme gerekir.\r\n\r\nGİZLİLİK\r\nPaylaşım başlangıçta kapalıdır. Yalnız seçtiğin ekran bölgesi yerel ağda şifrelenerek telefona gider. Uygulama klavye/fare denetimi yapmaz. Bağlantı kesildiğinde paylaşım ve anahtar iptal edilir.";
        /// <summary>
        /// Replaced, never reused, by StartServer. It is null when no private address exists, when
        /// binding failed, or after SaveUiPreview.
        /// </summary>
        private RemoteServer server;
        private readonly CaptionOverlay overlay = new CaptionOverlay();
        private CaptionStyle captionStyle = CaptionStyle.Load();
        /// <summary>
        /// Volatile because CaptureArea and the caption callback read it when the server calls in.
        /// Only the UI thread writes it, in StartSharing, StopSharing and FormClosing.
        /// </summary>
        private volatile bool sharing;
        /// <summary>
        /// True only while the caption settings dialog is open. CaptureArea returns no frame during
        /// that time.
        /// </summary>
        private volatile bool configuring;
        private readonly NeonCombo displays = new NeonCombo();
        private readonly NeonCombo networks = new NeonCombo();
        private readonly TextBox pair = new TextBox();
        private readonly Label state = new Label();
        private readonly Label regionInfo = new Label();
        private readonly NeonButton start = new NeonButton();
        private readonly NeonButton copy = new NeonButton();
        private readonly NeonButton renew = new NeonButton();
        private readonly NeonButton select = new NeonButton();
        private readonly NeonButton help = new NeonButton();
        private readonly NeonButton customize = new NeonButton();
        private readonly PictureBox qr = new PictureBox();
        /// <summary>
        /// Kept parallel to the items in networks: each address is added together with its label,
        /// so networks.SelectedIndex also indexes this list.
        /// </summary>
        private readonly List<IPAddress> addresses = new List<IPAddress>();
        /// <summary>
        /// Capture rectangle in desktop coordinates. The display handler resets it to a default,
        /// and PickRegion replaces it.
        /// </summary>
        private Rectangle region;
        private Screen selectedScreen;
        private readonly Color background = NeonPalette.Night;
        private readonly Color panel = NeonPalette.Panel;
        private readonly Color mint = NeonPalette.Mint;
        private readonly Color pink = NeonPalette.Pink;
        private readonly SideBar side = new SideBar();
        private readonly StatusPill pill = new StatusPill();
        private readonly Panel content = new Panel();
        private readonly Eyebrow eyebrow = new Eyebrow();
        private readonly Label heading = new Label();
        private readonly Label intro = new Label();
        private readonly Label pairGuide = new Label();
        private readonly Label networkCaption = new Label();
        private readonly Label displayCaption = new Label();
        private readonly Label screenNote = new Label();
        private readonly StepCard pairCard = new StepCard();
        private readonly StepCard areaCard = new StepCard();
        private readonly StepCard shareCard = new StepCard();
        private readonly Slot qrSlot = new Slot();
        private readonly Slot pairSlot = new Slot();
        private readonly Timer refresh = new Timer();
        /// <summary>
        /// Set first thing in FormClosing so LayoutAll and OnUi stop touching controls that are
        /// being torn down.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Re-entry guard for LayoutAll. Setting label bounds can raise events that would lay out
        /// again.
        /// </summary>
        private bool laying;
        /// <summary>
        /// DPI factor relative to 96 DPI. Every pixel constant goes through S so the manual layout
        /// scales.
        /// </summary>
        private float k = 1f;

        public MainForm()
        {
            Text = "SYVOVAN PC Remote";
            // Automatic scaling is off because all sizes are scaled by hand through k. Leaving
            // both on would scale twice.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            // At 144 DPI, k = 144 / 96 = 1.5, so S(1080f) gives 1620.
            using (Graphics scale = CreateGraphics()) { k = scale.DpiX / 96f; }
            Icon appIcon = Art.AppIcon();
            if (appIcon != null) { Icon = appIcon; }
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // The preferred size is capped at the primary working area minus 24 px, so on a small
            // screen the window never starts larger than the screen.
            Size = new Size(Math.Min(S(1080f), area.Width - 24), Math.Min(S(900f), area.Height - 24));
            MinimumSize = new Size(Math.Min(S(900f), area.Width - 24), Math.Min(S(620f), area.Height - 24));
            StartPosition = FormStartPosition.CenterScreen; BackColor = background; ForeColor = NeonPalette.Cream;
            Font = new Font("Segoe UI", 10.0f);
            overlay.ConfigureStyle(captionStyle);
            side.Version = "v" + AppVersion;
            content.BackColor = background; content.AutoScroll = true;
            Controls.Add(content); Controls.Add(side);
            pill.Text = "Eşleşme bekleniyor"; side.Controls.Add(pill);
            help.Text = "ONİJARV · Kurulum yardımı"; help.Glyph = "?"; help.ForeColor = NeonPalette.Mint;
            help.Click += delegate { ShowHelp(); }; side.Controls.Add(help);
            eyebrow.Text = "SYVOVAN PC REMOTE / WINDOWS"; content.Controls.Add(eyebrow);
            heading.Text = "Bilgisayarın sahne.\nTelefonun çevirmen."; heading.Font = new Font("Segoe UI Semibold", 24.0f); heading.ForeColor = NeonPalette.Cream; content.Controls.Add(heading);
            intro.Text = "Aynı ev ağında, şifreli bağlantıyla Türkçe altyazı. Çeviri telefonundaki SYVOVAN'de yapılır. Ücretsiz kullanım telefondaki SYVOVAN hakkından düşer: ilk gün 30 dakika, sonra her gün 11 dakika. Süre yalnız çeviri açıkken işler."; intro.ForeColor = NeonPalette.Muted; intro.Font = new Font("Segoe UI", 10.5f); content.Controls.Add(intro);
            pairCard.Number = "01"; pairCard.Title = "Telefonunla eşleştir"; pairCard.Accent = pink; pairCard.Figure = Art.Get("syvara-head.png"); content.Controls.Add(pairCard);
            qrSlot.Fill = Color.White; qrSlot.Radius = 14;
            qr.SizeMode = PictureBoxSizeMode.Zoom; qr.BackColor = Color.White;
            qrSlot.Controls.Add(qr); pairCard.Controls.Add(qrSlot);
            pairGuide.Text = "Telefonda SYVOVAN → PC Remote'u aç ve bu QR'ı tara. Kamera açmazsa bağlantıyı kopyalayıp telefona yapıştır. Anahtar tek kullanımlık ve 10 dakika geçerli."; pairGuide.ForeColor = NeonPalette.Muted; pairCard.Controls.Add(pairGuide);
            networkCaption.Text = "YEREL AĞ"; networkCaption.Font = new Font("Segoe UI Semibold", 8f); networkCaption.ForeColor = NeonPalette.Mint; pairCard.Controls.Add(networkCaption);
            pairCard.Controls.Add(networks);
            pair.Multiline = true; pair.ReadOnly = true; pair.BackColor = NeonPalette.Deep; pair.ForeColor = NeonPalette.Muted; pair.BorderStyle = BorderStyle.None; pair.Font = new Font("Consolas", 8.5f); pair.TabStop = false;
            pairSlot.Controls.Add(pair); pairCard.Controls.Add(pairSlot);
            // Copies only when the box holds a pairing link. It also holds status sentences, such
            // as the expired or paired messages, and those are never copied.
            copy.Text = "Bağlantıyı kopyala"; copy.Click += delegate { if (pair.Text.StartsWith("onipc://")) Clipboard.SetText(pair.Text); }; pairCard.Controls.Add(copy);
            // Renewing first stops sharing. When the certificate must be renewed, the whole server
            // is rebuilt through StartServer; otherwise the existing server only issues a new
            // pairing key.
            renew.Text = "Yeni eşleştirme"; renew.Glyph = "↻"; renew.Click += delegate { StopSharing(); if (server != null) { if (server.CertificateRenewalRequired) StartServer(); else server.Renew(); } }; pairCard.Controls.Add(renew);
            areaCard.Number = "02"; areaCard.Title = "Altyazı alanını seç"; areaCard.Accent = mint; content.Controls.Add(areaCard);
            displayCaption.Text = "EKRAN"; displayCaption.Font = networkCaption.Font; displayCaption.ForeColor = NeonPalette.Mint; areaCard.Controls.Add(displayCaption);
            areaCard.Controls.Add(displays);
            select.Text = "Alanı seç"; select.Glyph = "⌖"; select.Click += PickRegion;
            areaCard.Controls.Add(select);
            customize.Text = "Altyazı tasarımı"; customize.Glyph = "✎"; customize.ForeColor = pink; customize.Click += delegate { ShowCaptionSettings(); };
            areaCard.Controls.Add(customize);
            regionInfo.ForeColor = NeonPalette.Cream; regionInfo.Font = new Font("Segoe UI Semibold", 9.5f); areaCard.Controls.Add(regionInfo);
            screenNote.Text = "Yalnız seçtiğin alan telefona gider; ses, dosya ve kumanda aktarılmaz. Oyunu pencereli veya kenarlıksız tam ekranda aç; özel tam ekran ve korumalı video desteklenmeyebilir."; screenNote.ForeColor = NeonPalette.Muted; screenNote.Font = new Font("Segoe UI", 9f); areaCard.Controls.Add(screenNote);
            shareCard.Number = "03"; shareCard.Title = "Paylaşımı başlat"; shareCard.Accent = mint; content.Controls.Add(shareCard);
            start.Kind = ButtonKind.Solid; start.Glyph = "↗"; start.Text = "PAYLAŞIMI BAŞLAT"; start.BackColor = mint; start.ForeColor = NeonPalette.MintInk; start.Font = new Font("Segoe UI Semibold", 13f);
            // One button toggles both ways, based on the volatile sharing flag.
            start.Click += delegate { if (sharing) StopSharing(); else StartSharing(); }; shareCard.Controls.Add(start);
            state.ForeColor = NeonPalette.Muted; state.Font = new Font("Segoe UI", 9.5f); shareCard.Controls.Add(state);
            Label[] texts = new[] { heading, intro, pairGuide, networkCaption, displayCaption, screenNote, regionInfo, state };
            foreach (Label label in texts) { label.AutoSize = false; label.BackColor = Color.Transparent; label.UseMnemonic = false; }
            foreach (NeonButton ghost in new[] { copy, renew, select, customize, help }) ghost.Kind = ButtonKind.Ghost;
            copy.ForeColor = renew.ForeColor = select.ForeColor = NeonPalette.Cream;

            // Status text can wrap to more lines, so the share card is laid out again. The laying
            // check skips this when LayoutAll itself is running.
            state.TextChanged += delegate { if (!laying) LayoutAll(); };
            Resize += delegate { LayoutAll(); };

            foreach (Screen screen in Screen.AllScreens) { displays.Items.Add(DisplayName(screen)); }
            // Switching display stops sharing and resets the region to roughly the lower 35
            // percent of that screen at full width. On a 1920×1080 screen at the origin, that is
            // about 702 px down and 378 px tall.
            displays.SelectedIndexChanged += delegate {
                StopSharing();
                selectedScreen = Screen.AllScreens[displays.SelectedIndex];
                region = new Rectangle(selectedScreen.Bounds.Left, selectedScreen.Bounds.Top + (int)(selectedScreen.Bounds.Height * 0.65), selectedScreen.Bounds.Width, (int)(selectedScreen.Bounds.Height * 0.35));
                UpdateRegion();
            };
            // Selecting the first display lets the handler above set selectedScreen and the
            // default region. Later code such as PickRegion and CaptureArea reads selectedScreen.
            displays.SelectedIndex = 0;
            // Collects every private unicast address on adapters that are up and not loopback. One
            // adapter can add several entries, one per address.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                if (adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                        if (Wire.PrivateAddress(address.Address)) { addresses.Add(address.Address); networks.Items.Add(adapter.Name + " · " + address.Address); }
            // Each network choice rebuilds the server on that address. Selecting index 0 on the
            // next line therefore starts the first server.
            networks.SelectedIndexChanged += delegate { StartServer(); };
            // With no private address, no server is created and the start button is disabled.
            // RefreshPhase then shows the offline phase because server is null.
            if (addresses.Count > 0) networks.SelectedIndex = 0; else { state.Text = "Özel yerel ağa bağlanıp uygulamayı yeniden aç."; start.Enabled = false; RefreshPhase(); }
            // Checks every 10 seconds, on the UI thread, since this is the Windows Forms timer.
            refresh.Interval = 10000;
            refresh.Tick += delegate
            {
                // A certificate renewal is done only while no phone is connected, so a live
                // session is never rebuilt under the user.
                if (server != null && !server.Connected && server.CertificateRenewalRequired)
                {
                    StartServer();
                }
                else if (server != null && !server.Connected && server.PairingUri.Length == 0)
                {
                    pair.Text = "Eşleştirme süresi doldu. Yeni eşleştirme oluştur.";
                    Image old = qr.Image; qr.Image = null; if (old != null) old.Dispose();
                }
            };
            refresh.Start();
            // The order matters: closing blocks further UI callbacks, sharing is cleared so
            // CaptureArea returns null, then the server and overlay are disposed.
            FormClosing += delegate { closing = true; refresh.Stop(); sharing = false; if (server != null) server.Dispose(); overlay.Dispose(); };
            LayoutAll();
        }

        /// <summary>
        /// Scales a 96-DPI pixel value by k and rounds to the nearest pixel.
        /// </summary>
        private int S(float v) { return (int)Math.Round(v * k); }

        /// <summary>
        /// Builds the combo label. A device name like \\.\DISPLAY2 becomes "Ekran 2", the primary
        /// screen gets a marker, and the screen's pixel size is appended.
        /// </summary>
        private static string DisplayName(Screen screen)
        {
            string name = screen.DeviceName.Replace("\\\\.\\", "").Replace("DISPLAY", "Ekran ");
            return name + (screen.Primary ? " (ana)" : "") + " · " + screen.Bounds.Width + "×" + screen.Bounds.Height;
        }

        /// <summary>
        /// Measures the wrapped height at the given width. Empty text is measured as "A" so an
        /// empty label still takes one line, the width is at least 1, and S(2f) is added as slack.
        /// </summary>
        private int TextHeight(Label label, int width)
        {
            return TextRenderer.MeasureText(label.Text.Length == 0 ? "A" : label.Text, label.Font, new Size(Math.Max(1, width), int.MaxValue), TextFormatFlags.WordBreak).Height + S(2f);
        }

        // One continuous top-to-bottom flow; the longer texts take their
        // measured height at the current width.
        private void LayoutAll()
        {
            // Skips while closing, and returns if a layout is already running further up the
            // stack.
            if (closing || laying) return;
            laying = true;
            SuspendLayout(); content.SuspendLayout();
            try
            {
                // The sidebar is sized first; the status pill and the help
                // button sit below its portrait.
                int side_width = S(300f);
                side.SetBounds(0, 0, side_width, ClientSize.Height);
                // The content panel takes the rest of the width, at least 1 px, so a very narrow
                // client area never gives it a negative size.
                content.SetBounds(side_width, 0, Math.Max(1, ClientSize.Width - side_width), ClientSize.Height);
                Rectangle art = side.PortraitBounds;
                pill.SetBounds(S(28f), art.Bottom + S(22f), side_width - S(56f), S(36f));
                help.SetBounds(S(28f), pill.Bottom + S(12f), side_width - S(56f), S(42f));

                int pad = S(40f);
                // Text width is the panel minus padding on both sides and room for a vertical
                // scrollbar, but never below S(560f). A narrower window leaves content past the
                // right edge.
                int width = Math.Max(S(560f), content.ClientSize.Width - pad * 2 - SystemInformation.VerticalScrollBarWidth);
                // AutoScrollPosition is zero or negative once scrolled. Adding it places controls
                // in scrolled coordinates, and subtracting it again at the end recovers the full
                // content height.
                int x = pad + content.AutoScrollPosition.X;
                int y = S(30f) + content.AutoScrollPosition.Y;
                eyebrow.SetBounds(x, y, width, S(20f));
                y += S(30f);
                heading.SetBounds(x, y, width, TextHeight(heading, width));
                y = heading.Bottom + S(8f);
                int col = Math.Min(width, S(680f));
                intro.SetBounds(x, y, col, TextHeight(intro, col));
                y = intro.Bottom + S(22f);

                // Card one: QR left, guidance and settings right.
                int inner = width - S(48f);
                int header = pairCard.HeaderHeight;
                int qrSize = S(196f);
                qrSlot.SetBounds(S(24f), header, qrSize, qrSize);
                qr.SetBounds(S(10f), S(10f), qrSize - S(20f), qrSize - S(20f));
                int rx = S(24f) + qrSize + S(24f);
                int right = Math.Max(S(220f), width - rx - S(24f));
                int ry = header;
                // The guidance text is S(76f) narrower than the right column, but at least S(200f)
                // wide.
                int gw = Math.Max(S(200f), right - S(76f));
                pairGuide.SetBounds(rx, ry, gw, TextHeight(pairGuide, gw));
                ry = pairGuide.Bottom + S(8f);
                networkCaption.SetBounds(rx, ry, right, S(18f));
                ry += S(20f);
                networks.SetBounds(rx, ry, right, S(30f));
                ry = networks.Bottom + S(10f);
                pairSlot.SetBounds(rx, ry, right, S(48f));
                pair.SetBounds(S(10f), S(7f), right - S(20f), S(36f));
                ry = pairSlot.Bottom + S(10f);
                // Two buttons share the right column with a 10 px gap. With right = 400 at k = 1,
                // each gets (400 - 10) / 2 = 195 px.
                int halfButton = (right - S(10f)) / 2;
                copy.SetBounds(rx, ry, halfButton, S(40f));
                renew.SetBounds(rx + halfButton + S(10f), ry, right - halfButton - S(10f), S(40f));
                ry = copy.Bottom;
                // The card is as tall as the taller of the QR column and the right column, plus
                // bottom padding.
                pairCard.SetBounds(x, y, width, Math.Max(header + qrSize, ry) + S(24f));
                y = pairCard.Bottom + S(16f);

                // Card two: display selection, area, settings.
                int header2 = areaCard.HeaderHeight;
                // The display picker is S(360f) narrower than the inner width, clamped to
                // S(200f)–S(320f). With inner = 652 at k = 1 it gets 292 px.
                int pickWidth = Math.Max(S(200f), Math.Min(S(320f), inner - S(360f)));
                displayCaption.SetBounds(S(24f), header2, pickWidth, S(18f));
                displays.SetBounds(S(24f), header2 + S(20f), pickWidth, S(30f));
                int rx2 = S(24f) + pickWidth + S(14f);
                // The two action buttons split the space right of the picker, each at least
                // S(130f). The second takes whatever remains after the first and the gap.
                int actionWidth = Math.Max(S(130f), (width - rx2 - S(24f) - S(10f)) / 2);
                select.SetBounds(rx2, header2 + S(16f), actionWidth, S(40f));
                customize.SetBounds(rx2 + actionWidth + S(10f), header2 + S(16f), Math.Max(S(130f), width - rx2 - actionWidth - S(10f) - S(24f)), S(40f));
                header2 += S(66f);
                regionInfo.SetBounds(S(24f), header2, inner, S(22f));
                header2 += S(26f);
                screenNote.SetBounds(S(24f), header2, inner, TextHeight(screenNote, inner));
                areaCard.SetBounds(x, y, width, screenNote.Bottom + S(20f));
                y = areaCard.Bottom + S(16f);

                // Card three: the big action and its status line.
                int header3 = shareCard.HeaderHeight;
                start.SetBounds(S(24f), header3, inner, S(58f));
                // The status line grows with wrapped text, but never below one line of S(22f).
                state.SetBounds(S(24f), start.Bottom + S(12f), inner, Math.Max(S(22f), TextHeight(state, inner)));
                shareCard.SetBounds(x, y, width, state.Bottom + S(20f));
                y = shareCard.Bottom + S(32f);

                // Only the vertical minimum is set. This is the total content height in unscrolled
                // coordinates, so the panel scrolls when the cards are taller than the window.
                content.AutoScrollMinSize = new Size(0, y - content.AutoScrollPosition.Y);
            }
            finally { content.ResumeLayout(true); ResumeLayout(true); laying = false; }
            // The sidebar is repainted after bounds change, since it draws its own portrait and
            // bubble.
            side.Invalidate();
        }

        /// <summary>
        /// Chooses the phase in priority order: no server, sharing with a phone, sharing armed
        /// without one, connected but not sharing, then idle. It also sets the pill text and the
        /// sidebar bubble to match.
        /// </summary>
        private void RefreshPhase()
        {
            RemotePhase phase; string bubble;
            if (server == null) { phase = RemotePhase.Offline; pill.Text = "Yerel ağ bekleniyor"; bubble = "Wi-Fi'ye bağlanınca buradayım, patron."; }
            else if (sharing && server.Connected) { phase = RemotePhase.Sharing; pill.Text = "Paylaşım açık · çeviri telefonda"; bubble = "Altyazıları yakaladım, patron!"; }
            else if (sharing) { phase = RemotePhase.Waiting; pill.Text = "Paylaşım hazır · telefon bekleniyor"; bubble = "QR'ı okut, hemen başlıyoruz."; }
            else if (server.Connected) { phase = RemotePhase.Paired; pill.Text = "Telefon bağlı"; bubble = "Bağlandık! Paylaşımı başlat, patron."; }
            else { phase = RemotePhase.Idle; pill.Text = "Eşleşme bekleniyor"; bubble = "Telefonla eşleşelim, patron."; }
            pill.Phase = phase; side.Bubble = bubble;
        }

        /// <summary>
        /// Marshals work to the UI thread with BeginInvoke, so server threads never block on the
        /// form. It does nothing once closing or disposed, and ignores the
        /// InvalidOperationException that a missing or destroyed window handle can raise.
        /// </summary>
        private void OnUi(Action action)
        {
            if (closing || IsDisposed) return;
            try { if (InvokeRequired) BeginInvoke(action); else action(); }
            catch (InvalidOperationException) { }
        }

        private void StartServer()
        {
            // Sharing is stopped and the previous server disposed before binding, so two servers
            // never run at once.
            StopSharing();
            if (server != null) server.Dispose();
            try
            {
                // Uses the address parallel to the selected network entry.
                server = new RemoteServer(addresses[networks.SelectedIndex]);
                // Captured by every callback below. Events from a server that has since been
                // replaced fail the bound == server check and are ignored.
                RemoteServer bound = server;
                server.State += text => OnUi(delegate { if (bound == server) state.Text = text; });
                server.Changed += delegate
                {
                    OnUi(delegate
                    {
                        if (bound != server) return;
                        // A Changed event while not connected stops sharing, and that includes
                        // sharing that was only armed.
                        if (!server.Connected) StopSharing();
                        UpdatePairing();
                    });
                };
                // The server pulls frames through CaptureArea, which returns null whenever sharing
                // is off.
                server.Capture = CaptureArea;
                server.Caption = delegate(string text, int ttl, int size, string color, int pos)
                {
                    OnUi(delegate
                    {
                        // Captions are drawn only while sharing and only for the current server.
                        // Empty text clears the overlay.
                        if (bound != server || !sharing) return;
                        if (text.Length == 0) { overlay.Clear(); return; }
                        // Color arrives as an HTML-style string and is parsed with
                        // ColorTranslator. A false return from Present leads to the message asking
                        // for a narrower region.
                        if (!overlay.Present(
                            text,
                            ttl,
                            size,
                            ColorTranslator.FromHtml(color),
                            selectedScreen.Bounds,
                            pos,
                            region))
                        {
                            state.Text = "Bu Windows ekran yakalamadan altyazıyı dışlayamıyor. Daha dar bir altyazı alanı seç.";
                        }
                    });
                };
                UpdatePairing();
                state.Text = "Paylaşım kapalı. Telefonunla eşleştirebilirsin.";
            }
            catch (Exception)
            {
                // A failed bind leaves no server. Sharing then reports that the connection is not
                // ready, and the phase shows offline.
                server = null;
                state.Text = "Yerel bağlantı açılamadı. Wi-Fi bağlantısını kontrol et.";
                RefreshPhase();
            }
        }

        /// <summary>
        /// An empty pairing URI means the key has been used, so the box shows the paired message,
        /// the QR is cleared and copying is disabled. A non-empty URI is shown as text and as a QR.
        /// </summary>
        private void UpdatePairing()
        {
            string uri = server.PairingUri;
            pair.Text = uri.Length == 0 ? "Telefon eşleşti. Bu anahtar yeniden kullanılamaz." : uri;
            Image previous = qr.Image;
            qr.Image = uri.Length == 0 ? null : QrCode.Render(uri, 5);
            // The old image is disposed only after the new one is assigned, so the PictureBox
            // never holds a disposed image.
            if (previous != null) previous.Dispose();
            copy.Enabled = uri.Length > 0;
            RefreshPhase();
        }

        private void UpdateRegion()
        {
            regionInfo.Text = "Seçili alan: " + region.Width + " × " + region.Height + " px";
        }

        private void PickRegion(object sender, EventArgs e)
        {
            StopSharing();
            // The window is minimized so it does not cover the area being picked, then restored
            // whether or not the picker was accepted.
            WindowState = FormWindowState.Minimized;
            using (RegionPicker picker = new RegionPicker(selectedScreen.Bounds))
                if (picker.ShowDialog() == DialogResult.OK) { region = picker.SelectedArea; UpdateRegion(); }
            WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// With no phone connected, sharing is armed: the flag is set, so CaptureArea starts
        /// returning frames as soon as the server asks. With a phone connected, sharing starts
        /// right away.
        /// </summary>
        private void StartSharing()
        {
            if (server == null)
            {
                state.Text = "Yerel bağlantı hazır değil. Ağ seçimini kontrol et.";
                return;
            }
            if (!server.Connected)
            {
                sharing = true;
                start.Text = "PAYLAŞIM HAZIR · DURDUR"; start.Glyph = "■"; start.BackColor = pink;
                state.Text = "PAYLAŞIM HAZIR · Telefon eşleşince seçili alan otomatik gönderilmeye başlar.";
                RefreshPhase();
                return;
            }
            sharing = true;
            start.Text = "PAYLAŞIMI DURDUR"; start.Glyph = "■"; start.BackColor = pink;
            state.Text = "PAYLAŞIM AÇIK · Seçtiğin alan telefona aktarılıyor. Telefon SYVOVAN ekranında açık kalsın.";
            RefreshPhase();
        }

        private void StopSharing()
        {
            // Resets the button to its start look and clears any caption already on screen.
            sharing = false; overlay.Clear(); start.Text = "PAYLAŞIMI BAŞLAT"; start.Glyph = "↗"; start.BackColor = mint; start.Invalidate(); RefreshPhase();
        }

        // No frames are handed out while the dialog is open. The overlay
        // follows the live preview and returns to the previous style if
        // the dialog is cancelled.
        private void ShowCaptionSettings()
        {
            // The clone is what the dialog edits and what Cancel restores, so the live style is
            // untouched until OK.
            CaptionStyle original = captionStyle.Clone();
            configuring = true;
            try
            {
                using (CaptionSettingsForm form = new CaptionSettingsForm(original, selectedScreen.Bounds.Size))
                {
                    form.PreviewChanged += delegate(CaptionStyle value) { overlay.ConfigureStyle(value); };
                    if (form.ShowDialog(this) == DialogResult.OK)
                    {
                        captionStyle = form.Style;
                        overlay.ConfigureStyle(captionStyle);
                        // A failed save keeps the new style for this session and only reports that
                        // the settings file was not written.
                        try { captionStyle.Save(); state.Text = "Altyazı görünümü bu bilgisayarda kaydedildi."; }
                        catch (Exception) { state.Text = "Görünüm bu oturumda uygulandı; ayar dosyası kaydedilemedi."; }
                    }
                    else
                    {
                        overlay.ConfigureStyle(original);
                    }
                }
            }
            finally { configuring = false; }
        }

        private void ShowHelp()
        {
            // The dialog and its child controls are disposed when the using block ends.
            using (Form dialog = new Form())
            {
            dialog.Text = "ONİJARV · PC kurulumu"; dialog.Size = new Size(S(700f), S(680f)); dialog.MinimumSize = new Size(S(600f), S(560f));
            dialog.StartPosition = FormStartPosition.CenterParent; dialog.BackColor = background; dialog.ForeColor = NeonPalette.Cream;
            dialog.Font = new Font("Segoe UI", 10.5f);
            dialog.AutoScaleMode = AutoScaleMode.None; dialog.Icon = Icon;
            Panel banner = new Panel { Dock = DockStyle.Top, Height = S(104f), BackColor = NeonPalette.Deep };
            PictureBox face = new PictureBox { Image = Art.Get("syvara-head.png"), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(S(24f), S(16f), S(80f), S(72f)), BackColor = NeonPalette.Deep };
            Label title = new Label { Text = "ONİJARV", Font = new Font("Segoe UI Black", 18.0f), ForeColor = NeonPalette.Cream, AutoSize = true, Location = new Point(S(118f), S(20f)), BackColor = NeonPalette.Deep };
            Label subtitle = new Label { Text = "Kurulumda yanındayım, patron. Adım adım gidelim.", ForeColor = NeonPalette.Mint, AutoSize = true, Location = new Point(S(120f), S(58f)), BackColor = NeonPalette.Deep };
            banner.Controls.Add(face); banner.Controls.Add(title); banner.Controls.Add(subtitle);
            Panel bodyPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(24f), S(18f), S(12f), S(18f)), BackColor = background };
            TextBox body = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = background, ForeColor = NeonPalette.Ink, BorderStyle = BorderStyle.None, Text = HELP_TEXT };
            bodyPanel.Controls.Add(body);
            // The fill panel is added before the top-docked banner, so the banner takes the top
            // strip and the body fills what is left.
            dialog.Controls.Add(bodyPanel); dialog.Controls.Add(banner);
            dialog.ShowDialog(this);
            }
        }

        // Design preview only. It deliberately keeps sharing disabled and
        // never calls the screen capture path.
        internal void SaveUiPreview()
        {
            // The server is disposed and cleared, so StartSharing refuses and no frame can be
            // requested.
            if (server != null) server.Dispose();
            server = null;
            pair.Text = "Eşleştirme bağlantısı yalnız kendi telefonuna aktarılır.";
            Image old = qr.Image;
            qr.Image = QrCode.Render("onipc://192.168.1.100:45000/v2?key=" + new string('a', 43) + "&cert=" + new string('b', 64), 5);
            if (old != null) old.Dispose();
            state.Text = "Paylaşım kapalı · Örnek arayüz; ekran yakalama başlatılmadı.";
            // Pending layout and paint messages are processed so DrawToBitmap captures the updated
            // texts and QR.
            Application.DoEvents();
            // Renders the whole window, at its current size, into ui-preview.png next to the
            // executable.
            using (Bitmap image = new Bitmap(Width, Height)) { DrawToBitmap(image, new Rectangle(Point.Empty, Size)); image.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui-preview.png")); }
        }

        // Called by the server for each frame. The flags are checked again
        // after the read so no frame is returned once sharing stops or the
        // caption settings dialog opens.
        private CapturedFrame CaptureArea()
        {
            if (!sharing || closing || configuring) return null;
            // Reads the selected region, passing the selected screen's height along with it.
            CapturedFrame frame = DesktopFrameCapture.Read(region, selectedScreen.Bounds.Height);
            if (!sharing || closing || configuring) return null;
            return frame;
        }
    }
}
