/*
 * A modal dialog that edits a caption style on a private working copy, with a live preview and an
 * event that reports every change. The constructor normalizes the incoming style into a fixed
 * snapshot and a working copy, then builds the controls. Each control handler writes into the
 * working copy, usually after switching the priority to PC through UsePcStyle, and then calls
 * Changed. Changed normalizes the copy, redraws the preview and raises PreviewChanged with a
 * clone. SyncControls pushes the copy back into the controls while the syncing flag makes every
 * handler return early. Closing without Save restores the snapshot and reports it again, so
 * listeners can undo what they previewed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Syvara.PcRemote
{
    internal sealed class CaptionSettingsForm : Form
    {
        /// <summary>
        /// Normalized snapshot of the style the dialog opened with; nothing reassigns it after
        /// construction, and OnFormClosing uses it to revert.
        /// </summary>
        private readonly CaptionStyle initial;
        /// <summary>
        /// Working style that the handlers mutate. Reset replaces it with defaults and a cancelled
        /// close replaces it with a clone of initial.
        /// </summary>
        private CaptionStyle current;
        /// <summary>
        /// True while the code sets control values itself; every value handler checks it first, so
        /// those assignments never write back into current or raise Changed.
        /// </summary>
        private bool syncing;
        private readonly Color backdrop = NeonPalette.Night;
        private readonly Color card = NeonPalette.Panel;
        private readonly Color mint = NeonPalette.Mint;
        private readonly Color pink = NeonPalette.Pink;
        private readonly ComboBox priority = new ComboBox();
        private readonly ComboBox fonts = new ComboBox();
        private readonly ComboBox alignment = new ComboBox();
        private readonly NumericUpDown fontSize = new NumericUpDown();
        private readonly NumericUpDown width = new NumericUpDown();
        private readonly NumericUpDown x = new NumericUpDown();
        private readonly NumericUpDown y = new NumericUpDown();
        private readonly NumericUpDown opacity = new NumericUpDown();
        private readonly CheckBox enabled = new CheckBox();
        private readonly CheckBox bold = new CheckBox();
        private readonly CheckBox outline = new CheckBox();
        private readonly Button color = new Button();
        private readonly CaptionPreview preview;
        private readonly Label priorityNote = new Label();

        /// <summary>
        /// Raised with a fresh clone on each Changed call, and once with the initial style when the
        /// dialog closes without Save; subscribers get copies, so they cannot alter current.
        /// </summary>
        public event Action<CaptionStyle> PreviewChanged;

        public CaptionStyle Style
        {
            // Returns a clone, so callers cannot change the working copy; after Save it holds the
            // normalized result.
            get { return current.Clone(); }
        }

        /// <summary>
        /// Uses 1920x1080 when there is no primary screen; the size is passed on to CaptionPreview.
        /// </summary>
        public CaptionSettingsForm(CaptionStyle style)
            : this(style, Screen.PrimaryScreen == null ? new Size(1920, 1080) : Screen.PrimaryScreen.Bounds.Size)
        {
        }

        public CaptionSettingsForm(CaptionStyle style, Size displaySize)
        {
            // A null style falls back to Defaults. Cloning keeps the caller's object untouched by
            // anything done in the dialog.
            initial = (style ?? CaptionStyle.Defaults()).Clone();
            initial.Normalize();
            // A separate clone, so initial stays the unedited snapshot for the revert on close.
            current = initial.Clone();

            Text = "SYVOVAN · Altyazı görünümü";
            BackColor = backdrop;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10f);
            Size = new Size(1040, 740);
            MinimumSize = new Size(840, 620);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;

            var header = new Panel { Dock = DockStyle.Top, Height = 104, Padding = new Padding(24, 16, 24, 8) };
            header.Controls.Add(new Label { Text = "Okuma alanını değiştirmez. Burada Türkçe altyazının ekranda nasıl görüneceğini ayarlarsın.", Dock = DockStyle.Bottom, Height = 34, ForeColor = NeonPalette.Muted });
            header.Controls.Add(new Label { Text = "Altyazıyı kendine göre ayarla", Dock = DockStyle.Top, Height = 42, Font = new Font("Segoe UI", 21f, FontStyle.Bold), ForeColor = mint });

            // With RightToLeft flow, the first button added (save) sits at the right edge, and
            // cancel and reset follow to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 66, Padding = new Padding(20, 10, 20, 10), FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var save = Button("Kaydet", mint, NeonPalette.MintInk, 118);
            var cancel = Button("Vazgeç", card, Color.White, 110);
            var reset = Button("Varsayılana dön", card, pink, 164);
            buttons.Controls.Add(save); buttons.Controls.Add(cancel); buttons.Controls.Add(reset);
            // Save sets DialogResult to OK before Close, so OnFormClosing keeps current instead of
            // reverting it.
            save.Click += delegate
            {
                current.Normalize();
                DialogResult = DialogResult.OK;
                Close();
            };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            // Reset only replaces current; initial is unchanged, so cancelling after a reset still
            // restores the original. SyncControls runs first so the controls show the defaults
            // without their handlers firing, then Changed publishes them.
            reset.Click += delegate { current = CaptionStyle.Defaults(); SyncControls(); Changed(); };
            AcceptButton = save;
            CancelButton = cancel;

            var workspace = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 0, 24, 8), ColumnCount = 2, RowCount = 1 };
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57f));
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43f));

            var previewArea = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 18, 0) };
            preview = new CaptionPreview(displaySize) { Dock = DockStyle.Fill };
            // A drag in the preview reports a position in percent. It is stored as a PC-side edit
            // and normalized, and SyncControls then updates the x and y boxes to match.
            preview.Moved += delegate(double px, double py)
            {
                UsePcStyle(); current.XPercent = px; current.YPercent = py; current.Normalize();
                SyncControls(); Changed();
            };
            var guidance = new Label { Dock = DockStyle.Bottom, Height = 138, ForeColor = NeonPalette.Muted, Padding = new Padding(0, 14, 0, 0), Text = "ÖNİZLEME · ALTYAZI ÇIKIŞ ALANI\r\nYazı kutusunu tutup sürükle. Seçili ekranın oranı korunur.\r\n\r\nOyundan okunacak bölgeyi ana ekrandaki “Okuma alanı” ile ayrı seçersin." };
            previewArea.Controls.Add(preview);
            previewArea.Controls.Add(guidance);

            var controls = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12, 0, 12, 0), BackColor = card };
            workspace.Controls.Add(previewArea, 0, 0);
            workspace.Controls.Add(controls, 1, 0);

            // WinForms docks children in reverse order of addition, so header (Top) and buttons
            // (Bottom) take their edges first and the workspace fills what is left.
            Controls.Add(workspace); Controls.Add(header); Controls.Add(buttons);
            ConfigureDropdown(priority);
            // Index 0 means follow the phone and index 1 means PreferPcStyle; SyncControls and the
            // handler on the priority box both rely on this order.
            priority.Items.AddRange(new object[] { "Telefon ayarlarını izle", "Bu PC’deki görünümü kullan" });
            AddField(controls, "Görünüm önceliği", priority, 66);
            priorityNote.ForeColor = NeonPalette.Muted; priorityNote.Height = 92; priorityNote.Margin = new Padding(0, 2, 0, 8);
            controls.Controls.Add(priorityNote);

            enabled.Text = "Altyazıyı bu ekranda göster"; enabled.AutoSize = true; enabled.Margin = new Padding(0,2,0,12);
            controls.Controls.Add(enabled);
            ConfigureDropdown(fonts);
            string[] wanted = { "Segoe UI", "Arial", "Calibri", "Tahoma", "Verdana", "Trebuchet MS", "Consolas" };
            // The FontFamily constructor throws ArgumentException for a family that is not
            // installed; that family is skipped, so the list holds only installed ones, under the
            // name the system reports.
            foreach (string family in wanted)
                try { using (FontFamily installed = new FontFamily(family)) { fonts.Items.Add(installed.Name); } } catch (ArgumentException) { }
            // Adds the style's own family when it is not in the list, so SyncControls can select
            // it.
            if (!fonts.Items.Contains(current.FontFamily)) fonts.Items.Add(current.FontFamily);
            AddField(controls, "Yazı tipi", fonts, 66);
            // Assigning Value outside Minimum..Maximum throws, so SyncControls depends on current
            // staying inside these ranges.
            ConfigureNumber(fontSize, 16, 96, 2);
            ConfigureNumber(width, 30, 95, 1);
            ConfigureNumber(x, 1, 99, 1);
            ConfigureNumber(y, 5, 90, 1);
            // Opacity is shown in percent while the style holds a fraction: the handler divides by
            // 100 and SyncControls multiplies back, so 40 in the box is 0.4 in the style.
            ConfigureNumber(opacity, 0, 95, 5);
            AddPair(controls, "Yazı boyutu · px", fontSize, "Kutu genişliği · %", width);
            AddPair(controls, "Yatay merkez · %", x, "Dikey merkez · %", y);
            AddField(controls, "Arka plan koyuluğu · %", opacity, 66);
            ConfigureDropdown(alignment);
            // Index 0 is MiddleLeft, 2 is MiddleRight, and anything else maps to MiddleCenter in
            // the alignment handler.
            alignment.Items.AddRange(new object[] { "Sola hizala", "Ortala", "Sağa hizala" });
            AddField(controls, "Yazı hizası", alignment, 66);

            FlowLayoutPanel styleRow = new FlowLayoutPanel { Height = 40, Margin = new Padding(0, 0, 0, 4) };
            bold.Text = "Kalın"; bold.AutoSize = true;
            outline.Text = "Okunur kenarlık"; outline.AutoSize = true; outline.Margin = new Padding(20,3,0,0);
            styleRow.Controls.Add(bold); styleRow.Controls.Add(outline);
            controls.Controls.Add(styleRow);

            controls.Controls.Add(new Label { Text = "Yazı rengi", Height = 25, ForeColor = NeonPalette.Muted, Margin = new Padding(0, 0, 0, 0) });
            FlowLayoutPanel colors = new FlowLayoutPanel { Height = 42, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            Color[] swatches = { Color.White, mint, pink, Color.FromArgb(255, 225, 143) };
            foreach (Color swatch in swatches)
            {
                // Each swatch button's handler captures its own copy of the color.
                Color selected = swatch;
                // A swatch button has no text, so its accessible name carries the color as an HTML
                // hex string.
                Button b = Button("", swatch, Color.Black, 34); b.Height = 32; b.AccessibleName = "Yazı rengi " + ColorTranslator.ToHtml(swatch);
                b.Click += delegate { UsePcStyle(); current.TextColor = selected; Changed(); };
                colors.Controls.Add(b);
            }
            color.Text = "Diğer renk"; color.AccessibleName = "Özel yazı rengi seç"; color.Width = 116; color.Height = 32; color.FlatStyle = FlatStyle.Flat;
            color.BackColor = backdrop; color.ForeColor = Color.White;
            color.Click += delegate
            {
                // The dialog opens on the current text color; the style changes only when the user
                // confirms with OK.
                using (ColorDialog dialog = new ColorDialog { Color = current.TextColor, FullOpen = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK) { UsePcStyle(); current.TextColor = dialog.Color; Changed(); }
            };
            colors.Controls.Add(color);
            controls.Controls.Add(colors);
            controls.SizeChanged += delegate
            {
                // Fits each row to the panel width minus padding, scrollbar and 4px, never below
                // 230. For example, a client width of 400 with 24 horizontal padding and a 17px
                // scrollbar gives 355. Checkboxes keep their AutoSize width.
                int itemWidth = Math.Max(230, controls.ClientSize.Width - controls.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
                foreach (Control item in controls.Controls) if (!(item is CheckBox)) item.Width = itemWidth;
            };

            // Priority sets PreferPcStyle directly in either direction and does not go through
            // UsePcStyle; afterwards the note text is refreshed.
            priority.SelectedIndexChanged += delegate { if (!syncing) { current.PreferPcStyle = priority.SelectedIndex == 1; Changed(); UpdatePriority(); } };
            // SelectedItem can be null when nothing is selected, so that case is ignored.
            fonts.SelectedIndexChanged += delegate { if (syncing || fonts.SelectedItem == null) return; UsePcStyle(); current.FontFamily = fonts.SelectedItem.ToString(); Changed(); };
            fontSize.ValueChanged += delegate { if (syncing) return; UsePcStyle(); current.FontSize = (int)fontSize.Value; Changed(); };
            // Width and x call SyncControls after Normalize, so the boxes show whatever value
            // Normalize left in the style.
            width.ValueChanged += delegate { if (syncing) return; UsePcStyle(); current.WidthPercent = (double)width.Value; current.Normalize(); SyncControls(); Changed(); };
            x.ValueChanged += delegate { if (syncing) return; UsePcStyle(); current.XPercent = (double)x.Value; current.Normalize(); SyncControls(); Changed(); };
            y.ValueChanged += delegate { if (syncing) return; UsePcStyle(); current.YPercent = (double)y.Value; Changed(); };
            opacity.ValueChanged += delegate { if (syncing) return; UsePcStyle(); current.BackgroundOpacity = (double)opacity.Value / 100.0; Changed(); };
            // Showing or hiding the caption does not call UsePcStyle, so it never changes the
            // priority setting.
            enabled.CheckedChanged += delegate { if (syncing) return; current.Enabled = enabled.Checked; Changed(); };
            bold.CheckedChanged += delegate { if (syncing) return; UsePcStyle(); current.Bold = bold.Checked; Changed(); };
            outline.CheckedChanged += delegate { if (syncing) return; UsePcStyle(); current.Outline = outline.Checked; Changed(); };
            alignment.SelectedIndexChanged += delegate { if (syncing) return; UsePcStyle(); current.Alignment = alignment.SelectedIndex == 0 ? ContentAlignment.MiddleLeft : alignment.SelectedIndex == 2 ? ContentAlignment.MiddleRight : ContentAlignment.MiddleCenter; Changed(); };
            SyncControls();
        }

        /// <summary>
        /// Shared factory for the flat buttons: fixed 38px height, a 6px left margin, and a hand
        /// cursor.
        /// </summary>
        private Button Button(string text, Color fill, Color ink, int width)
        {
            return new Button { Text = text, BackColor = fill, ForeColor = ink, Width = width, Height = 38, FlatStyle = FlatStyle.Flat, Margin = new Padding(6,0,0,0), Cursor = Cursors.Hand };
        }

        /// <summary>
        /// DropDownList blocks typed text, so only listed items can be chosen. Owner drawing paints
        /// the items in the form's dark palette.
        /// </summary>
        private void ConfigureDropdown(ComboBox control)
        {
            control.DropDownStyle = ComboBoxStyle.DropDownList;
            control.FlatStyle = FlatStyle.Flat;
            control.DrawMode = DrawMode.OwnerDrawFixed;
            control.ItemHeight = 24;
            control.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                // Index is -1 when there is no item to draw, so nothing is painted.
                if (e.Index < 0) return;
                bool selected = (e.State & DrawItemState.Selected) != 0;
                using (SolidBrush b = new SolidBrush(selected ? NeonPalette.PanelEdge : backdrop)) e.Graphics.FillRectangle(b, e.Bounds);
                // Text is inset 5px on each side and ends in an ellipsis when it does not fit; the
                // selected row uses the mint color.
                TextRenderer.DrawText(e.Graphics, control.Items[e.Index].ToString(), control.Font, new Rectangle(e.Bounds.X + 5, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height), selected ? mint : Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
        }

        private void ConfigureNumber(NumericUpDown control, int minimum, int maximum, int increment)
        {
            control.Minimum = minimum; control.Maximum = maximum; control.Increment = increment;
            control.BackColor = backdrop; control.ForeColor = Color.White; control.BorderStyle = BorderStyle.FixedSingle; control.Width = 100;
        }

        /// <summary>
        /// A NumericUpDown is made of child controls, so each child gets the same accessible name
        /// and the title is announced whichever part has focus.
        /// </summary>
        private void NameInput(Control control, string title)
        {
            control.AccessibleName = title;
            if (control is NumericUpDown)
                foreach (Control child in control.Controls) child.AccessibleName = title;
        }

        /// <summary>
        /// Wraps a titled input in a panel. The label is added after the control, so with reverse
        /// docking it takes the top and the input docks just below it.
        /// </summary>
        private void AddField(FlowLayoutPanel parent, string title, Control control, int height)
        {
            NameInput(control, title);
            Panel panel = new Panel { Height = height, Margin = new Padding(0,6,0,0) };
            Label label = new Label { Text = title, Dock = DockStyle.Top, Height = 25, ForeColor = NeonPalette.Muted };
            control.Dock = DockStyle.Top; control.BackColor = backdrop; control.ForeColor = Color.White;
            panel.Controls.Add(control); panel.Controls.Add(label); parent.Controls.Add(panel);
        }

        /// <summary>
        /// Places two titled inputs side by side in a 2x2 grid, with titles in row 0 (27px) and
        /// inputs in row 1 (32px), each column at half the width.
        /// </summary>
        private void AddPair(FlowLayoutPanel parent, string left, Control first, string right, Control second)
        {
            NameInput(first, left);
            NameInput(second, right);
            TableLayoutPanel pair = new TableLayoutPanel { Height = 66, ColumnCount = 2, RowCount = 2, Margin = new Padding(0,6,0,0) };
            pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            pair.RowStyles.Add(new RowStyle(SizeType.Absolute, 27)); pair.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            pair.Controls.Add(new Label { Text = left, Dock = DockStyle.Fill, ForeColor = NeonPalette.Muted }, 0, 0);
            pair.Controls.Add(new Label { Text = right, Dock = DockStyle.Fill, ForeColor = NeonPalette.Muted }, 1, 0);
            first.Dock = DockStyle.Fill; second.Dock = DockStyle.Fill;
            first.Margin = new Padding(0,0,12,0); second.Margin = new Padding(0);
            pair.Controls.Add(first, 0, 1); pair.Controls.Add(second, 1, 1);
            parent.Controls.Add(pair);
        }

        /// <summary>
        /// The note text follows PreferPcStyle; it must be refreshed after every change to that
        /// flag.
        /// </summary>
        private void UpdatePriority()
        {
            priorityNote.Text = current.PreferPcStyle ? "PC öncelikli: bu penceredeki tüm görünüm ayarları uygulanır. Telefondan gelen boyut, renk ve konum bunları değiştirmez." : "Telefon öncelikli: yazı boyutu, rengi ve dikey konum telefondan gelir. Diğer görünüm tercihleri bu PC’de kalır. Önizleme yerel tercihini gösterir.";
        }

        /// <summary>
        /// Any appearance edit made here turns on PC priority. Setting the priority box would fire
        /// its handler, so syncing is raised around that step and then restored to its earlier
        /// value rather than cleared, in case the caller was already syncing.
        /// </summary>
        private void UsePcStyle()
        {
            if (current.PreferPcStyle) return;
            current.PreferPcStyle = true;
            bool oldSync = syncing; syncing = true;
            try { priority.SelectedIndex = 1; UpdatePriority(); } finally { syncing = oldSync; }
        }

        /// <summary>
        /// Writes every field of current into its control while syncing is true, so no handler
        /// fires back; finally always clears the flag. It updates the preview but does not raise
        /// PreviewChanged, so callers follow it with Changed.
        /// </summary>
        private void SyncControls()
        {
            syncing = true;
            try
            {
                priority.SelectedIndex = current.PreferPcStyle ? 1 : 0;
                enabled.Checked = current.Enabled;
                fonts.SelectedItem = current.FontFamily;
                fontSize.Value = current.FontSize;
                width.Value = (decimal)current.WidthPercent;
                x.Value = (decimal)current.XPercent;
                y.Value = (decimal)current.YPercent;
                // Fraction back to percent, e.g. 0.4 becomes 40.
                opacity.Value = (decimal)(current.BackgroundOpacity * 100.0);
                bold.Checked = current.Bold;
                outline.Checked = current.Outline;
                // Any alignment other than MiddleLeft or MiddleRight is shown as centered.
                alignment.SelectedIndex = current.Alignment == ContentAlignment.MiddleLeft ? 0 : current.Alignment == ContentAlignment.MiddleRight ? 2 : 1;
                UpdatePriority();
                preview.SetStyle(current);
            }
            finally { syncing = false; }
        }

        /// <summary>
        /// Common path after each edit: normalize, redraw the preview, and show the text color's
        /// hex value on the custom color button. The event receives a clone, so a listener cannot
        /// change current.
        /// </summary>
        private void Changed()
        {
            current.Normalize();
            preview.SetStyle(current);
            color.Text = ColorTranslator.ToHtml(current.TextColor);
            if (PreviewChanged != null) PreviewChanged(current.Clone());
        }

        /// <summary>
        /// Any close without Save, including Escape and the title bar button, is treated as Cancel:
        /// current is restored and the initial style is sent out again so listeners can undo the
        /// live preview.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult != DialogResult.OK)
            {
                DialogResult = DialogResult.Cancel;
                current = initial.Clone();
                if (PreviewChanged != null) PreviewChanged(initial.Clone());
            }
            base.OnFormClosing(e);
        }
    }
}
