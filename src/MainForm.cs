/*
 * Hosts the whole user interface and runs the bell scheduler. The constructor loads settings,
 * builds the tray icon and five pages, copies the settings into the controls and fills the
 * schedule grid. It then starts a half-second clock timer that rings due bells, notices when
 * playback has ended and refreshes the dashboard. Edits change the one shared settings object and
 * are saved to disk at once through Save, and a second timer carries the single pending delayed
 * anthem. When the user closes the window with the tray option on, it is only hidden; any other
 * close stops the timers, releases audio and saves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Jalronix.AkilliZil
{
    public sealed class MainForm : Form
    {
        private readonly Color Navy  = Color.FromArgb(15, 23, 42);
        private readonly Color Blue  = Color.FromArgb(37, 99, 235);
        private readonly Color Green = Color.FromArgb(5, 150, 105);
        private readonly Color Red   = Color.FromArgb(220, 38, 38);
        private readonly Color Canvas = Color.FromArgb(244, 247, 251);

        /// <summary>
        /// The single live copy of the settings. Every page reads and changes it, and
        /// ImportSettings replaces it with a new instance.
        /// </summary>
        private AppSettings settings;
        private readonly AudioEngine audio = new AudioEngine();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so its handler can touch controls and
        /// settings without locking.
        /// </summary>
        private readonly Timer clock = new Timer();
        /// <summary>
        /// Carries the delayed anthem. Its handler stops it, so it fires once per scheduling.
        /// </summary>
        private readonly Timer delayedAction = new Timer();
        /// <summary>
        /// Each key is a minute stamp (yyyyMMddHHmm) followed by an event Id, and records a bell
        /// that has already rung in that minute.
        /// </summary>
        private readonly HashSet<string> fired = new HashSet<string>();
        private Label statusLabel, clockLabel, nextBellLabel, eventCountLabel;
        /// <summary>
        /// The running vertical position for navigation buttons. Each AddNavButton call advances it
        /// by 55.
        /// </summary>
        private int navTop = 22;
        private TabControl pages;
        private DataGridView grid;
        private ComboBox dayCombo, typeCombo, durationCombo;
        private DateTimePicker timePicker;
        private TextBox nameBox, mediaBox, anthemBox, sirenBox;
        private NumericUpDown anthemDelay;
        private TrackBar volumeBar;
        private CheckBox enabledCheck, startWithWindowsCheck, trayCheck, confirmEmergencyCheck;
        private NotifyIcon trayIcon;
        private Button schedulerButton;
        /// <summary>
        /// The anthem path captured when a delayed play is scheduled.
        /// </summary>
        private string delayedPath;

        public MainForm()
        {
            // The order matters. BuildWindow creates the tray icon that ShowToast uses, and the
            // pages must exist before LoadSettingsIntoUi fills them. Assigning control values
            // there can raise the change handlers, which save settings and update the volume card.
            settings = SettingsStore.Load();
            BuildWindow();
            BuildInterface();
            LoadSettingsIntoUi();
            RefreshGrid();

            // At 500 ms a minute gets about 120 ticks, and the fired set keeps a bell from ringing
            // more than once within it.
            clock.Interval = 500;
            clock.Tick += OnClockTick;
            clock.Start();
            delayedAction.Tick += OnDelayedAction;
            FormClosing += OnFormClosing;
            // Minimizing with the tray option on hides the window. The tray icon's double click
            // and its open item bring the window back.
            Resize += delegate
            {
                if (WindowState == FormWindowState.Minimized && settings.MinimizeToTray) Hide();
            };
            AppLog.Write("Uygulama başlatıldı.");
        }

        private void BuildWindow()
        {
            Text = "JALRONIX Akıllı Zil";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1080, 690);
            Size = new Size(1240, 780);
            BackColor = Canvas;
            Font = new Font("Segoe UI", 10);
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            trayIcon = new NotifyIcon();
            trayIcon.Icon = SystemIcons.Application;
            trayIcon.Text = "JALRONIX Akıllı Zil";
            trayIcon.Visible = true;
            trayIcon.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Programı Aç", null, delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
            menu.Items.Add("Tüm Sesleri Durdur", null, delegate { SuspendAll(); });
            menu.Items.Add("Zil Sistemini Aktif Et", null, delegate { ResumeAll(); });
            menu.Items.Add(new ToolStripSeparator());
            // Application.Exit closes with ApplicationExitCall, which OnFormClosing does not turn
            // into a hide.
            menu.Items.Add("Çıkış", null, delegate { Application.Exit(); });
            trayIcon.ContextMenuStrip = menu;
        }

        private void BuildInterface()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = Color.White, Padding = new Padding(24, 12, 24, 10) };
            Controls.Add(header);
            var title = new Label { Text = "JALRONIX  AKILLI ZİL", AutoSize = true, Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Navy, Location = new Point(24, 13) };
            header.Controls.Add(title);
            statusLabel = new Label { Text = "● Sistem hazırlanıyor", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Green, Location = new Point(28, 50) };
            header.Controls.Add(statusLabel);
            clockLabel = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Right, Width = 270, Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Navy };
            header.Controls.Add(clockLabel);

            var body = new Panel { Dock = DockStyle.Fill, BackColor = Canvas };
            Controls.Add(body);
            // Docking is laid out from the back of the z-order to the front. SendToBack makes a
            // panel claim its edge first, and BringToFront makes a Fill panel take whatever space
            // remains. The paired calls here and on every page decide where each docked panel ends
            // up.
            body.BringToFront(); header.SendToBack();

            var nav = new Panel { Dock = DockStyle.Left, Width = 214, BackColor = Navy, Padding = new Padding(14, 22, 14, 18) };
            body.Controls.Add(nav);
            AddNavButton(nav, "Genel Bakış", 0);
            AddNavButton(nav, "Haftalık Program", 1);
            AddNavButton(nav, "Marş ve Siren", 2);
            AddNavButton(nav, "Güvenlik", 3);
            AddNavButton(nav, "Ayarlar ve Yedek", 4);
            // Placed just below the last navigation button. After five buttons navTop is 297, so
            // this button sits at 305.
            var archive = new RoundedButton { Text = "ZİL ARŞİVİ", Left = 14, Top = navTop + 8, Width = 186, Height = 46, BackColor = Color.FromArgb(234, 88, 12) };
            archive.Click += delegate { OpenUrl(BellArchiveUrl); };
            nav.Controls.Add(archive);
            nav.Controls.Add(new Label { Text = "v1.0.4\nOkullar ve dershaneler için", ForeColor = Color.FromArgb(148, 163, 184), Dock = DockStyle.Bottom, Height = 55, TextAlign = ContentAlignment.BottomCenter, Font = new Font("Segoe UI", 8.5f) });

            // A one-pixel item height with fixed sizing and flat buttons hides the tab strip.
            // Pages change only when the navigation buttons set SelectedIndex.
            pages = new TabControl { Dock = DockStyle.Fill, Appearance = TabAppearance.FlatButtons, ItemSize = new Size(0, 1), SizeMode = TabSizeMode.Fixed, Padding = new Point(0, 0) };
            body.Controls.Add(pages);
            pages.BringToFront();
            pages.TabPages.Add(BuildDashboard());
            pages.TabPages.Add(BuildSchedulePage());
            pages.TabPages.Add(BuildSpecialPage());
            pages.TabPages.Add(BuildSecurityPage());
            pages.TabPages.Add(BuildSettingsPage());

            var brand = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Color.White };
            LinkLabel brandLabel = new LinkLabel
            {
                Text = "Yazılım: www.studio-one.example - www.vendor-two.example — Ücretsiz olarak sunulmaktadır.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                LinkColor = Blue,
                ActiveLinkColor = Green,
                ForeColor = Color.FromArgb(71, 85, 105)
            };
            // Link ranges are located by searching the label text, so the text and these search
            // strings must stay in step. Clear first removes the default link that covers the
            // whole text. Each link's LinkData carries the address that is passed to OpenUrl.
            int firstLinkIndex = brandLabel.Text.IndexOf("www.studio-one.example", StringComparison.Ordinal);
            int secondLinkIndex = brandLabel.Text.IndexOf("www.vendor-two.example", StringComparison.Ordinal);
            brandLabel.Links.Clear();
            brandLabel.Links.Add(firstLinkIndex, "www.studio-one.example".Length, "https://www.studio-one.example");
            brandLabel.Links.Add(secondLinkIndex, "www.vendor-two.example".Length, "https://www.vendor-two.example");
            brandLabel.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e)
            {
                OpenUrl(Convert.ToString(e.Link.LinkData));
            };
            brand.Controls.Add(brandLabel);
            body.Controls.Add(brand);
            brand.SendToBack();
        }

        /// <summary>
        /// The click delegate captures pageIndex, so each button selects the page added at that
        /// position in BuildInterface. The order of TabPages.Add there must match these indices.
        /// </summary>
        private void AddNavButton(Panel panel, string text, int pageIndex)
        {
            RoundedButton button = new RoundedButton { Text = text, Left = 14, Top = navTop, Width = 186, Height = 48, BackColor = Navy, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0) };
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 41, 59);
            button.Click += delegate { pages.SelectedIndex = pageIndex; };
            panel.Controls.Add(button);
            navTop += 55;
        }

        private TabPage NewPage(string title)
        {
            return new TabPage(title) { BackColor = Canvas, Padding = new Padding(24) };
        }

        private TabPage BuildDashboard()
        {
            TabPage page = NewPage("Genel Bakış");
            Panel heading = Heading("Bugünün Zil Merkezi", "Sıradaki zil, sistem durumu ve hızlı işlemler tek ekranda.");
            page.Controls.Add(heading);

            TableLayoutPanel cards = new TableLayoutPanel { Dock = DockStyle.Top, Height = 150, ColumnCount = 3, Padding = new Padding(0, 10, 0, 10) };
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            // Card returns the value label, and these two labels are kept in fields so that
            // UpdateDashboard can rewrite them.
            nextBellLabel = Card(cards, 0, "SIRADAKİ ZİL", "Program bekleniyor", Blue);
            eventCountLabel = Card(cards, 1, "BUGÜN", "0 etkinlik", Green);
            Label volumeCard = Card(cards, 2, "SES SEVİYESİ", "%" + settings.MasterVolume, Color.FromArgb(124, 58, 237));
            // Named so that the volume slider's handler can find this label through Controls.Find.
            volumeCard.Name = "volumeCard";
            page.Controls.Add(cards);
            cards.BringToFront();

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 78, Padding = new Padding(0, 14, 0, 8), WrapContents = false };
            actions.Controls.Add(ActionButton("İstiklâl Marşı Çal", Blue, delegate { PlayAnthem(false); }, 210));
            actions.Controls.Add(ActionButton("Sireni Çal", Red, delegate { PlaySiren(); }, 170));
            actions.Controls.Add(ActionButton("Tüm Sesleri Durdur", Color.FromArgb(71, 85, 105), delegate { SuspendAll(); }, 215));
            actions.Controls.Add(ActionButton("Tekrar Aktif Et", Green, delegate { ResumeAll(); }, 190));
            page.Controls.Add(actions);
            actions.BringToFront();

            Panel note = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(24) };
            Label text = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(51, 65, 85),
                Font = new Font("Segoe UI", 10.5f),
                Text = "Akıllı koruma açık\n\n• Aynı saate girilen mükerrer ziller program ekranında turuncu renkle gösterilir.\n• Program bildirim alanında çalışmayı sürdürür.\n• Ayarlar her değişiklikte güvenli biçimde kaydedilir.\n• Bilgisayar yeniden başlasa bile son program otomatik yüklenir.\n• Çalınan ve hata veren işlemler günlük dosyasına kaydedilir."
            };
            note.Controls.Add(text);
            page.Controls.Add(note);
            note.BringToFront();
            return page;
        }

        private Panel Heading(string title, string subtitle)
        {
            Panel panel = new Panel { Dock = DockStyle.Top, Height = 82 };
            panel.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = Navy, Location = new Point(0, 0) });
            panel.Controls.Add(new Label { Text = subtitle, AutoSize = true, Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(2, 45) });
            return panel;
        }

        /// <summary>
        /// Builds a white card in the given column with a 5-pixel accent strip. Margins of 8 only
        /// on the sides facing a neighbour give 16-pixel gaps between the three cards. The value
        /// label is brought to front so that it fills the space left by the strip and the caption.
        /// </summary>
        private Label Card(TableLayoutPanel table, int col, string caption, string value, Color accent)
        {
            Panel card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(col == 0 ? 0 : 8, 0, col == 2 ? 0 : 8, 0), Padding = new Padding(20) };
            card.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 5, BackColor = accent });
            card.Controls.Add(new Label { Text = caption, Dock = DockStyle.Top, Height = 27, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(100, 116, 139), Padding = new Padding(12, 0, 0, 0) });
            Label valueLabel = new Label { Text = value, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Navy, Padding = new Padding(12, 4, 0, 0) };
            card.Controls.Add(valueLabel);
            valueLabel.BringToFront();
            table.Controls.Add(card, col, 0);
            return valueLabel;
        }

        private TabPage BuildSchedulePage()
        {
            TabPage page = NewPage("Haftalık Program");
            page.Controls.Add(Heading("Haftalık Ders ve Zil Programı", "Programı tek tek veya otomatik oluşturun; bir kaydı değiştirmek için satıra çift tıklayın."));

            TableLayoutPanel rowEditor = new TableLayoutPanel { Dock = DockStyle.Top, Height = 172, BackColor = Color.White, Padding = new Padding(14), ColumnCount = 5, RowCount = 2 };
            rowEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14));
            rowEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12));
            rowEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18));
            rowEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            rowEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            rowEditor.RowStyles.Add(new RowStyle(SizeType.Absolute, 67));
            rowEditor.RowStyles.Add(new RowStyle(SizeType.Absolute, 75));

            // Lists Monday to Saturday and then Sunday. SelectedDay maps the chosen name back to
            // its DayOfWeek index in DayNames.
            dayCombo = Combo(DayNames.Skip(1).Concat(new[] { DayNames[0] }).ToArray());
            timePicker = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10) };
            typeCombo = Combo(new[] { "Ders Giriş", "Ders Çıkış", "Teneffüs", "Öğretmen", "Anons", "Etkinlik" });
            nameBox = new TextBox { Dock = DockStyle.Fill, Text = "Ders Başlangıcı", Font = new Font("Segoe UI", 10) };
            // SelectedDuration maps these indices to 0, 60 and 90 seconds.
            durationCombo = Combo(new[] { "Tamamını çal", "1 dakika", "1,5 dakika" });

            AddLabeled(rowEditor, "Gün", dayCombo, 0);
            AddLabeled(rowEditor, "Saat", timePicker, 1);
            AddLabeled(rowEditor, "Tür", typeCombo, 2);
            AddLabeled(rowEditor, "Ad / açıklama", nameBox, 3);
            AddLabeled(rowEditor, "Çalma süresi", durationCombo, 4);

            // The file row fills the editor's second row across all five columns: a caption on
            // top, then the path box and two buttons.
            TableLayoutPanel fileRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Margin = new Padding(4, 2, 4, 0) };
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            fileRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            fileRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
            var fileLabel = new Label {
                Text = "Zil müziği — MP3 / MP4 / WAV",
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(71,85,105),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            fileRow.Controls.Add(fileLabel,0,0);
            fileRow.SetColumnSpan(fileLabel,3);

            mediaBox = new TextBox {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Font = new Font("Segoe UI", 9.5f),
                BackColor = Color.White,
                Margin = new Padding(0,7,10,5)
            };
            fileRow.Controls.Add(mediaBox,0,1);

            // Choosing a file only fills mediaBox. The path is stored in events when a bell is
            // added.
            RoundedButton chooseMedia = ActionButton("MP3 / MP4 / WAV SEÇ", Color.FromArgb(71,85,105), delegate { ChooseMedia(mediaBox); }, 180);
            chooseMedia.Dock = DockStyle.Fill; chooseMedia.Height = 38; chooseMedia.Margin = new Padding(0,2,10,2);
            fileRow.Controls.Add(chooseMedia,1,1);
            RoundedButton testMedia = ActionButton("TESTİ BAŞLAT", Blue, delegate { TestSelectedMedia(); }, 160);
            testMedia.Dock = DockStyle.Fill; testMedia.Height = 38; testMedia.Margin = new Padding(0,2,0,2);
            fileRow.Controls.Add(testMedia,2,1);

            rowEditor.Controls.Add(fileRow, 0, 1);
            rowEditor.SetColumnSpan(fileRow, 5);
            page.Controls.Add(rowEditor);
            rowEditor.BringToFront();

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(0, 10, 0, 8), WrapContents = true };
            enabledCheck = new CheckBox { Text = "Kayıt aktif", Checked = true, AutoSize = true, Padding = new Padding(2, 12, 12, 0), ForeColor = Navy };
            buttons.Controls.Add(enabledCheck);
            // Day numbers follow DayOfWeek: 1 to 5 are Monday to Friday, and 6 and 0 are Saturday
            // and Sunday.
            buttons.Controls.Add(ActionButton("Seçili Güne Ekle", Blue, delegate { AddForDays(new[] { SelectedDay() }); }, 165));
            buttons.Controls.Add(ActionButton("Tüm Hafta İçine Uygula", Green, delegate { AddForDays(new[] { 1,2,3,4,5 }); }, 215));
            buttons.Controls.Add(ActionButton("Hafta Sonuna Uygula", Color.FromArgb(124,58,237), delegate { AddForDays(new[] { 6,0 }); }, 195));
            buttons.Controls.Add(ActionButton("İşaretlileri Sil", Red, delegate { DeleteChecked(); }, 165));
            buttons.Controls.Add(ActionButton("Tümünü Sil", Color.FromArgb(153, 27, 27), delegate { DeleteAll(); }, 140));
            buttons.Controls.Add(ActionButton("DERS SAATLERİNİ OTOMATİK AYARLA", Color.FromArgb(234,88,12), delegate { GenerateAutomaticSchedule(); }, 310));
            page.Controls.Add(buttons);
            buttons.BringToFront();

            grid = new DataGridView { Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = false, MultiSelect = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, EnableHeadersVisualStyles = false, EditMode = DataGridViewEditMode.EditOnEnter };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Navy;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            grid.ColumnHeadersHeight = 38;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
            grid.DefaultCellStyle.SelectionForeColor = Navy;
            grid.RowTemplate.Height = 34;
            // This checkbox column is the only editable one; the loop below makes every other
            // column read-only.
            DataGridViewCheckBoxColumn marked = new DataGridViewCheckBoxColumn { Name = "Marked", HeaderText = "Seç", Width = 52, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, ReadOnly = false };
            grid.Columns.Add(marked);
            grid.Columns.Add("Active", "Durum");
            grid.Columns.Add("Day", "Gün");
            grid.Columns.Add("Time", "Saat");
            grid.Columns.Add("Type", "Tür");
            grid.Columns.Add("Name", "Açıklama");
            grid.Columns.Add("Duration", "Süre");
            grid.Columns.Add("File", "Dosya");
            grid.Columns.Add("Id", "Id");
            for (int i = 1; i < grid.Columns.Count; i++) grid.Columns[i].ReadOnly = true;
            // The hidden column 8 holds the event Id, which links a row to its BellEvent for
            // deleting and editing.
            grid.Columns[8].Visible = false;
            grid.CellContentClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                // A checkbox click stays an uncommitted edit until the cell is left. Committing it
                // here makes the new value visible to DeleteChecked immediately.
                if (e.RowIndex >= 0 && e.ColumnIndex == 0) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.CellDoubleClick += OnGridDoubleClick;
            page.Controls.Add(grid);
            grid.BringToFront();
            return page;
        }

        /// <summary>
        /// Places a caption docked at the top and the control docked at the bottom of a padded cell
        /// in the editor's first row.
        /// </summary>
        private void AddLabeled(TableLayoutPanel table, string label, Control control, int column)
        {
            Panel cell = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };
            cell.Controls.Add(control);
            control.Dock = DockStyle.Bottom; control.Height = 28;
            cell.Controls.Add(new Label { Text = label, Dock = DockStyle.Top, Height = 23, ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) });
            table.Controls.Add(cell, column, 0);
        }

        /// <summary>
        /// A read-only drop-down with the first item preselected, so SelectedItem is not null
        /// whenever items exist.
        /// </summary>
        private ComboBox Combo(string[] items)
        {
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10) };
            combo.Items.AddRange(items);
            if (items.Length > 0) combo.SelectedIndex = 0;
            return combo;
        }

        private TabPage BuildSpecialPage()
        {
            TabPage page = NewPage("Marş ve Siren");
            page.Controls.Add(Heading("Tören ve Acil Durum Merkezi", "İstiklâl Marşı’nı gecikmeli başlatın; sireni tek ekrandan yönetin."));

            // This local Panel named anthemBox hides the TextBox field of the same name. In this
            // method this.anthemBox is the text box and plain anthemBox is the panel.
            Panel anthemBox = Section("İSTİKLÂL MARŞI", "Seçtiğiniz ses dosyasını hemen ya da belirlediğiniz gecikmeyle başlatın.", 205);
            this.anthemBox = new TextBox { Left = 24, Top = 84, Width = 540, ReadOnly = true, BackColor = Color.White };
            anthemBox.Controls.Add(this.anthemBox);
            // The chosen path is stored in settings and saved at once. A cancelled dialog leaves
            // the text, and so the stored path, unchanged.
            anthemBox.Controls.Add(Position(ActionButton("Dosya Seç", Color.FromArgb(71,85,105), delegate { ChooseMedia(this.anthemBox); settings.AnthemPath = this.anthemBox.Text; Save(); }, 120), 580, 76));
            // The delay in whole minutes, from 0 to 30. Only the start button on this page passes
            // allowDelay, so only it uses this value.
            anthemDelay = new NumericUpDown { Left = 24, Top = 136, Width = 80, Minimum = 0, Maximum = 30, Value = 0 };
            anthemBox.Controls.Add(anthemDelay);
            anthemBox.Controls.Add(new Label { Text = "dakika sonra", Left = 112, Top = 139, Width = 105, ForeColor = Color.FromArgb(71,85,105) });
            anthemBox.Controls.Add(Position(ActionButton("Marşı Başlat", Blue, delegate { PlayAnthem(true); }, 160), 230, 126));
            // Stops playback and any pending delayed anthem, but leaves the scheduler running.
            anthemBox.Controls.Add(Position(ActionButton("Durdur", Red, delegate { StopAudio("Marş durduruldu"); }, 120), 402, 126));
            page.Controls.Add(anthemBox);
            anthemBox.BringToFront();

            Panel sirenPanel = Section("SİREN", "Dahili sireni kullanın veya kuruma ait MP3 / MP4 / WAV dosyasını seçin.", 180);
            sirenBox = new TextBox { Left = 24, Top = 82, Width = 540, ReadOnly = true, BackColor = Color.White };
            sirenPanel.Controls.Add(sirenBox);
            sirenPanel.Controls.Add(Position(ActionButton("Dosya Seç", Color.FromArgb(71,85,105), delegate { ChooseMedia(sirenBox); settings.SirenPath = sirenBox.Text; Save(); }, 120), 580, 74));
            sirenPanel.Controls.Add(Position(ActionButton("Sireni Çal", Red, delegate { PlaySiren(); }, 160), 24, 125));
            sirenPanel.Controls.Add(Position(ActionButton("Durdur", Color.FromArgb(71,85,105), delegate { StopAudio("Siren durduruldu"); }, 120), 196, 125));
            page.Controls.Add(sirenPanel);
            sirenPanel.BringToFront();
            return page;
        }

        private Panel Section(string title, string subtitle, int height)
        {
            Panel panel = new Panel { Dock = DockStyle.Top, Height = height, BackColor = Color.White, Padding = new Padding(24), Margin = new Padding(0, 0, 0, 14) };
            panel.Controls.Add(new Label { Text = title, AutoSize = true, Left = 24, Top = 18, Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = Navy });
            panel.Controls.Add(new Label { Text = subtitle, AutoSize = true, Left = 24, Top = 51, Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(100,116,139) });
            return panel;
        }

        private Control Position(Control control, int left, int top)
        {
            control.Left = left; control.Top = top;
            return control;
        }

        private TabPage BuildSecurityPage()
        {
            TabPage page = NewPage("Güvenlik");
            page.Controls.Add(Heading("Ses Güvenliği ve Kesintisiz Yayın", "Windows uyarılarının okul hoparlörlerine karışmasını önleyin; sistemi kontrollü yönetin."));
            Panel security = Section("WINDOWS BİLDİRİM SESLERİ", "Windows olay ve bildirim seslerini sessize alır. Zil ve medya sesleri etkilenmez; işlem geri alınabilir.", 175);
            security.Controls.Add(Position(ActionButton("Bildirim Seslerini Sessize Al", Blue, delegate { MuteWindowsSounds(); }, 270), 24, 105));
            security.Controls.Add(Position(ActionButton("Bildirim Seslerini Geri Aç", Color.FromArgb(71,85,105), delegate { RestoreWindowsSounds(); }, 250), 310, 105));
            page.Controls.Add(security); security.BringToFront();

            Panel master = Section("ANA GÜVENLİK KONTROLÜ", "Tüm otomatik zilleri ve o anda çalan sesi durdurur. Tekrar Aktif Et ile plan kaldığı yerden devam eder.", 180);
            master.Controls.Add(Position(ActionButton("BÜTÜN SESLERİ DURDUR", Red, delegate { SuspendAll(); }, 270), 24, 104));
            schedulerButton = ActionButton("TEKRAR AKTİF ET", Green, delegate { ResumeAll(); }, 230);
            master.Controls.Add(Position(schedulerButton, 310, 104));
            page.Controls.Add(master); master.BringToFront();
            return page;
        }

        private TabPage BuildSettingsPage()
        {
            TabPage page = NewPage("Ayarlar");
            page.Controls.Add(Heading("Ayarlar, Yedekleme ve Tanılama", "Ses düzeyini, Windows başlangıcını ve program yedeklerini yönetin."));
            Panel general = Section("GENEL AYARLAR", string.Empty, 255);
            general.Controls.Add(new Label { Text = "Zil ses düzeyi", Left = 24, Top = 62, Width = 130, ForeColor = Navy });
            volumeBar = new TrackBar { Left = 155, Top = 50, Width = 330, Minimum = 0, Maximum = 100, TickFrequency = 10 };
            // Every slider move saves immediately and rewrites the dashboard card, which
            // Controls.Find locates by name through a recursive search from the form.
            volumeBar.ValueChanged += delegate { settings.MasterVolume = volumeBar.Value; Save(); Controls.Find("volumeCard", true)[0].Text = "%" + volumeBar.Value; };
            general.Controls.Add(volumeBar);
            startWithWindowsCheck = new CheckBox { Text = "Windows açıldığında otomatik başlat", Left = 24, Top = 113, Width = 310, AutoSize = false };
            // A change to this box rewrites the Run registry entry before the settings are saved.
            startWithWindowsCheck.CheckedChanged += delegate { settings.StartWithWindows = startWithWindowsCheck.Checked; ConfigureStartup(); Save(); };
            general.Controls.Add(startWithWindowsCheck);
            trayCheck = new CheckBox { Text = "Kapatıldığında bildirim alanında çalışmaya devam et", Left = 24, Top = 148, Width = 390, AutoSize = false };
            trayCheck.CheckedChanged += delegate { settings.MinimizeToTray = trayCheck.Checked; Save(); };
            general.Controls.Add(trayCheck);
            confirmEmergencyCheck = new CheckBox { Text = "Marş ve siren işlemlerinde yanlış dokunmaya karşı onay iste", Left = 24, Top = 183, Width = 470, AutoSize = false };
            confirmEmergencyCheck.CheckedChanged += delegate { settings.ConfirmEmergencyActions = confirmEmergencyCheck.Checked; Save(); };
            general.Controls.Add(confirmEmergencyCheck);
            page.Controls.Add(general); general.BringToFront();

            Panel tools = Section("YEDEKLEME VE DESTEK", "Programı başka bilgisayara taşımak veya arıza öncesi güvenli kopya almak için.", 190);
            tools.Controls.Add(Position(ActionButton("Programı Dışa Aktar", Blue, delegate { ExportSettings(); }, 200), 24, 94));
            tools.Controls.Add(Position(ActionButton("Yedeği Geri Yükle", Green, delegate { ImportSettings(); }, 190), 238, 94));
            tools.Controls.Add(Position(ActionButton("Hata Günlüğünü Aç", Color.FromArgb(71,85,105), delegate { OpenLog(); }, 190), 442, 94));
            tools.Controls.Add(Position(ActionButton("Ses Dosyalarını Kontrol Et", Color.FromArgb(124,58,237), delegate { HealthCheck(); }, 235), 646, 94));
            page.Controls.Add(tools); tools.BringToFront();
            return page;
        }

        private RoundedButton ActionButton(string text, Color color, EventHandler click, int width)
        {
            RoundedButton button = new RoundedButton { Text = text, Width = width, BackColor = color, Margin = new Padding(0, 0, 10, 0) };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Also runs after an import. An empty siren path is replaced with the built-in siren,
        /// which is created the first time it is needed. Assigning the slider and checkboxes raises
        /// their change handlers whenever a value differs, and those handlers save the settings and
        /// may rewrite the startup entry.
        /// </summary>
        private void LoadSettingsIntoUi()
        {
            anthemBox.Text = settings.AnthemPath;
            if (string.IsNullOrWhiteSpace(settings.SirenPath)) settings.SirenPath = BuiltInSiren.EnsureCreated();
            sirenBox.Text = settings.SirenPath;
            // TrackBar rejects values outside its 0–100 range, so the stored volume is clamped
            // first.
            volumeBar.Value = Math.Max(0, Math.Min(100, settings.MasterVolume));
            startWithWindowsCheck.Checked = settings.StartWithWindows;
            trayCheck.Checked = settings.MinimizeToTray;
            confirmEmergencyCheck.Checked = settings.ConfirmEmergencyActions;
            SetStatus();
        }

        /// <summary>
        /// Returns the DayNames index of the selected name, which equals its DayOfWeek value.
        /// Monday (1) is returned when no name matches.
        /// </summary>
        private int SelectedDay()
        {
            string selected = Convert.ToString(dayCombo.SelectedItem);
            for (int i = 0; i < DayNames.Length; i++) if (DayNames[i] == selected) return i;
            return 1;
        }

        /// <summary>
        /// Index 0 ("play all") and any unexpected index give 0 seconds, which means the whole
        /// file.
        /// </summary>
        private int SelectedDuration()
        {
            if (durationCombo.SelectedIndex == 1) return 60;
            if (durationCombo.SelectedIndex == 2) return 90;
            return 0;
        }

        /// <summary>
        /// Adds one event per given day from the editor fields, each with its own new Id. The media
        /// file must exist at the time of adding. The time is stored in the same HH:mm form that
        /// the clock tick compares against.
        /// </summary>
        private void AddForDays(IEnumerable<int> days)
        {
            if (string.IsNullOrWhiteSpace(mediaBox.Text) || !File.Exists(mediaBox.Text))
            {
                MessageBox.Show("Önce geçerli bir MP3, MP4 veya WAV dosyası seçin.", "Eksik dosya", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string time = timePicker.Value.ToString("HH:mm");
            foreach (int day in days)
            {
                settings.Events.Add(new BellEvent
                {
                    Day = day, Time = time, Type = Convert.ToString(typeCombo.SelectedItem),
                    Name = string.IsNullOrWhiteSpace(nameBox.Text) ? "Zil" : nameBox.Text.Trim(),
                    MediaPath = mediaBox.Text, DurationSeconds = SelectedDuration(), Enabled = enabledCheck.Checked
                });
            }
            Save(); RefreshGrid();
            ShowToast("Program güncellendi", "Zil kaydı seçilen günlere eklendi.");
        }

        /// <summary>
        /// Rebuilds every row from settings. The null check covers calls made before the schedule
        /// page exists.
        /// </summary>
        private void RefreshGrid()
        {
            if (grid == null) return;
            grid.Rows.Clear();
            // A key such as "1|08:30" that two or more events share, whether enabled or not, turns
            // every one of those rows orange.
            var duplicateKeys = new HashSet<string>(settings.Events
                .GroupBy(x => Convert.ToString(x.Day) + "|" + x.Time)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key));
            // Sunday (0) sorts as 7, so the week runs Monday to Sunday. Times sort correctly as
            // text because they are zero-padded.
            foreach (var item in settings.Events.OrderBy(x => x.Day == 0 ? 7 : x.Day).ThenBy(x => x.Time))
            {
                int rowIndex = grid.Rows.Add(new object[] {
                    false, item.Enabled ? "● Aktif" : "○ Pasif", DayNames[item.Day], item.Time, item.Type, item.Name,
                    item.DurationSeconds == 0 ? "Tamamı" : item.DurationSeconds + " sn", Path.GetFileName(item.MediaPath), item.Id
                });
                if (duplicateKeys.Contains(Convert.ToString(item.Day) + "|" + item.Time))
                {
                    grid.Rows[rowIndex].DefaultCellStyle.BackColor = Color.FromArgb(255, 237, 213);
                }
                // Rows whose media file cannot be found are shown in red text.
                if (!File.Exists(item.MediaPath)) grid.Rows[rowIndex].DefaultCellStyle.ForeColor = Red;
            }
            UpdateDashboard();
        }

        /// <summary>
        /// EndEdit runs first so that a checkbox still being edited is counted. Checked rows are
        /// matched to events through the hidden Id column.
        /// </summary>
        private void DeleteChecked()
        {
            grid.EndEdit();
            var ids = grid.Rows.Cast<DataGridViewRow>()
                .Where(r => Convert.ToBoolean(r.Cells[0].Value ?? false))
                .Select(r => Convert.ToString(r.Cells[8].Value))
                .ToList();
            if (ids.Count == 0)
            {
                MessageBox.Show("Silmek istediğiniz kayıtların solundaki kutuları işaretleyin.", "Kayıt seçilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(ids.Count + " işaretli zil kaydı kalıcı olarak silinsin mi?", "İşaretlileri sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            settings.Events.RemoveAll(e => ids.Contains(e.Id));
            Save(); RefreshGrid();
        }

        private void DeleteAll()
        {
            if (settings.Events.Count == 0)
            {
                MessageBox.Show("Silinecek zil kaydı bulunmuyor.", "Program boş", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show("Programdaki " + settings.Events.Count + " zil kaydının TÜMÜ silinsin mi?\n\nBu işlem haftanın bütün günlerini temizler.", "Tüm zil programını sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            settings.Events.Clear();
            Save(); RefreshGrid();
            ShowToast("Zil programı temizlendi", "Tüm ders ve zil saatleri silindi.");
        }

        /// <summary>
        /// Double clicks on a header or on the checkbox column are ignored. The event is looked up
        /// by Id, not by row index, because the grid is sorted differently from the list. After OK
        /// the settings are saved as they stand and the grid is rebuilt.
        /// </summary>
        private void OnGridDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex == 0) return;
            string id = Convert.ToString(grid.Rows[e.RowIndex].Cells[8].Value);
            BellEvent ev = settings.Events.FirstOrDefault(item => item.Id == id);
            if (ev == null) return;
            using (BellEventEditDialog dialog = new BellEventEditDialog(ev))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Save(); RefreshGrid();
                ShowToast("Zil kaydı güncellendi", DayNames[ev.Day] + " " + ev.Time + " — " + ev.Name);
            }
        }

        /// <summary>
        /// TargetDayMode 0 uses the editor's selected day, 1 uses Monday to Friday, and any other
        /// value uses Saturday and Sunday. Generated bells are appended to the existing ones, so
        /// running it twice for the same days doubles those bells, and the doubles show in orange.
        /// </summary>
        private void GenerateAutomaticSchedule()
        {
            using (LessonPlanDialog dialog = new LessonPlanDialog(mediaBox.Text))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                int[] days = dialog.TargetDayMode == 0 ? new[] { SelectedDay() } : dialog.TargetDayMode == 1 ? new[] { 1,2,3,4,5 } : new[] { 6,0 };
                List<BellEvent> generated = ScheduleGenerator.Create(days, dialog.StartTime.TimeOfDay, dialog.LessonCount,
                    dialog.LessonMinutes, dialog.BreakMinutes, dialog.EntrySound, dialog.ExitSound);
                settings.Events.AddRange(generated);
                int generatedCount = generated.Count;
                Save(); RefreshGrid();
                MessageBox.Show(generatedCount + " giriş–çıkış zili otomatik oluşturuldu.\n\nHer kaydı satıra çift tıklayarak ayrı ayrı değiştirebilirsiniz.", "Ders planı hazır", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Only fills the given text box; each caller decides whether to store the path.
        /// </summary>
        private void ChooseMedia(TextBox target)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Desteklenen medya|*.mp3;*.mp4;*.wav|MP3|*.mp3|MP4|*.mp4|WAV|*.wav", Title = "Ses veya medya dosyası seçin" })
                if (dialog.ShowDialog() == DialogResult.OK) target.Text = dialog.FileName;
        }

        private void TestSelectedMedia()
        {
            TryPlay(mediaBox.Text, SelectedDuration(), "Test çalınıyor");
        }

        /// <summary>
        /// The one place where playback errors are caught. The error is logged with the full
        /// exception and shown to the user, and the status line is left unchanged.
        /// </summary>
        private void TryPlay(string path, int duration, string status)
        {
            try
            {
                audio.Play(path, settings.MasterVolume, duration);
                statusLabel.Text = "▶ " + status; statusLabel.ForeColor = Blue;
            }
            catch (Exception ex)
            {
                AppLog.Write("Çalma hatası: " + ex);
                MessageBox.Show(ex.Message + "\n\nÖneri: Dosyayı önce Windows Media Player ile açmayı deneyin.", "Ses çalınamadı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Without a chosen file, the user is shown a message and taken to page 2, the anthem and
        /// siren page. The dashboard passes allowDelay as false, so its button plays at once.
        /// </summary>
        private void PlayAnthem(bool allowDelay)
        {
            if (string.IsNullOrWhiteSpace(settings.AnthemPath))
            {
                MessageBox.Show("Önce İstiklâl Marşı dosyasını seçin.", "Dosya gerekli", MessageBoxButtons.OK, MessageBoxIcon.Information);
                pages.SelectedIndex = 2; return;
            }
            if (settings.ConfirmEmergencyActions && MessageBox.Show("İstiklâl Marşı yayını başlatılsın mı?", "Yayın onayı", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int delay = allowDelay && anthemDelay != null ? (int)anthemDelay.Value : 0;
            if (delay > 0)
            {
                // The path is captured now, so changing the file before the timer fires does not
                // change what plays.
                delayedPath = settings.AnthemPath;
                // Minutes are converted to milliseconds, so 5 becomes 300000 and the maximum of 30
                // becomes 1800000.
                delayedAction.Interval = delay * 60000;
                delayedAction.Start();
                statusLabel.Text = "◷ Marş " + delay + " dakika sonra başlayacak";
                statusLabel.ForeColor = Blue;
            }
            else TryPlay(settings.AnthemPath, 0, "İstiklâl Marşı çalıyor");
        }

        private void PlaySiren()
        {
            if (settings.ConfirmEmergencyActions && MessageBox.Show("Siren yayını başlatılsın mı?", "Acil yayın onayı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            TryPlay(settings.SirenPath, 0, "Siren çalıyor");
        }

        /// <summary>
        /// Stopping the timer first means it fires only once.
        /// </summary>
        private void OnDelayedAction(object sender, EventArgs e)
        {
            delayedAction.Stop();
            TryPlay(delayedPath, 0, "İstiklâl Marşı çalıyor");
        }

        /// <summary>
        /// Leaves SchedulerEnabled unchanged, so the next due bell still rings.
        /// </summary>
        private void StopAudio(string message)
        {
            delayedAction.Stop();
            audio.Stop();
            SetStatus();
            ShowToast("Yayın durduruldu", message);
        }

        /// <summary>
        /// SchedulerEnabled is saved as false, so automatic bells stay off, even across a restart,
        /// until ResumeAll runs.
        /// </summary>
        private void SuspendAll()
        {
            settings.SchedulerEnabled = false;
            delayedAction.Stop();
            audio.Stop();
            Save(); SetStatus();
            ShowToast("Zil sistemi durduruldu", "Otomatik ziller ve mevcut yayın durduruldu.");
        }

        /// <summary>
        /// Only the flag changes. A bell whose minute passed while the scheduler was suspended is
        /// not rung later, because the tick matches the current minute only.
        /// </summary>
        private void ResumeAll()
        {
            settings.SchedulerEnabled = true;
            Save(); SetStatus();
            ShowToast("Zil sistemi aktif", "Haftalık program yeniden çalışıyor.");
        }

        private void SetStatus()
        {
            if (settings.SchedulerEnabled) { statusLabel.Text = "● Zil sistemi aktif"; statusLabel.ForeColor = Green; }
            else { statusLabel.Text = "● TÜM SESLER DURDURULDU"; statusLabel.ForeColor = Red; }
        }

        private void OnClockTick(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            clockLabel.Text = now.ToString("dddd, dd MMMM  HH:mm:ss");

            // Play and Stop are the only places that set IsPlaying, so the MCI mode is polled
            // here. When playback has ended or failed, Stop closes the device and the status line
            // returns to the scheduler state.
            if (audio.IsPlaying && audio.Status() != "playing") { audio.Stop(); SetStatus(); }
            // Once a minute, keys stamped with an earlier minute are dropped, so the set holds
            // only the current minute's bells.
            if (now.Second == 0) fired.RemoveWhere(id => !id.StartsWith(now.ToString("yyyyMMddHHmm")));

            // While suspended, the clock and dashboard still update but no bells are matched.
            if (!settings.SchedulerEnabled)
            {
                UpdateDashboard();
                return;
            }

            string dedupe = now.ToString("yyyyMMddHHmm");
            // A bell is due when it is enabled, has the same DayOfWeek number and has exactly this
            // HH:mm text.
            List<BellEvent> due = settings.Events.Where(candidate =>
                candidate.Enabled &&
                candidate.Day == (int)now.DayOfWeek &&
                candidate.Time == now.ToString("HH:mm")).ToList();

            foreach (BellEvent ev in due)
            {
                // The key stays the same throughout a minute, so each event plays once in it. In
                // the next minute the stamp changes and the event could ring again.
                string key = dedupe + ev.Id;
                if (fired.Contains(key)) continue;
                fired.Add(key);
                // When several events are due together, each calls Play, which stops the previous
                // one, so the last one in list order is what is heard.
                TryPlay(ev.MediaPath, ev.DurationSeconds, ev.Name);
            }
            UpdateDashboard();
        }

        /// <summary>
        /// Counts today's enabled events and shows the first whose time is not before now,
        /// comparing HH:mm text ordinally. A bell in the current minute is still shown as next
        /// until that minute ends.
        /// </summary>
        private void UpdateDashboard()
        {
            if (nextBellLabel == null) return;
            DateTime now = DateTime.Now;
            var today = settings.Events.Where(e => e.Enabled && e.Day == (int)now.DayOfWeek).OrderBy(e => e.Time).ToList();
            eventCountLabel.Text = today.Count + " etkinlik";
            BellEvent next = today.FirstOrDefault(e => string.Compare(e.Time, now.ToString("HH:mm"), StringComparison.Ordinal) >= 0);
            nextBellLabel.Text = next == null ? "Bugün tamamlandı" : next.Time + "  " + next.Name;
        }

        /// <summary>
        /// Registry errors from muting or restoring are logged and shown to the user instead of
        /// leaving the click handler.
        /// </summary>
        private void MuteWindowsSounds()
        {
            try
            {
                int count = WindowsSoundGuard.MuteNotificationSounds();
                MessageBox.Show(count + " Windows olay sesi sessize alındı.\nZil ve medya sesleri çalışmaya devam eder.", "İşlem tamamlandı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppLog.Write(ex.ToString());
                MessageBox.Show("Bildirim sesleri değiştirilemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void RestoreWindowsSounds()
        {
            try
            {
                int count = WindowsSoundGuard.RestoreNotificationSounds();
                MessageBox.Show(count + " Windows olay sesi geri yüklendi.", "İşlem tamamlandı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppLog.Write(ex.ToString());
                MessageBox.Show("Bildirim sesleri geri yüklenemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes or removes this app's value under the current user's Run key. The executable path
        /// is quoted so that spaces in it survive, and deleting a value that is absent is not an
        /// error. Failures are only logged.
        /// </summary>
        private void ConfigureStartup()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (settings.StartWithWindows)
                        key.SetValue("JalronixAkilliZil", "\"" + Application.ExecutablePath + "\"");
                    else
                        key.DeleteValue("JalronixAkilliZil", false);
                }
            }
            catch (Exception ex) { AppLog.Write("Başlangıç ayarı değiştirilemedi: " + ex); }
        }

        /// <summary>
        /// The suggested file name carries today's date in yyyyMMdd form.
        /// </summary>
        private void ExportSettings()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Akıllı Zil Yedeği|*.akillizil", FileName = "AkilliZil-Yedek-" + DateTime.Now.ToString("yyyyMMdd") + ".akillizil" })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                SettingsStore.Export(settings, dialog.FileName);
                MessageBox.Show("Program yedeği oluşturuldu.", "Yedekleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Replaces the whole settings object and saves it through the store, so the previous file
        /// becomes the backup. It then refreshes the controls and the grid.
        /// </summary>
        private void ImportSettings()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Akıllı Zil Yedeği|*.akillizil" })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                settings = SettingsStore.Import(dialog.FileName);
                SettingsStore.Save(settings);
                LoadSettingsIntoUi(); RefreshGrid();
                MessageBox.Show("Program yedeği geri yüklendi.", "Geri yükleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Lists each event whose file is missing. The anthem file is checked only when one is set,
        /// while the siren file is always checked.
        /// </summary>
        private void HealthCheck()
        {
            var missing = settings.Events.Where(e => !File.Exists(e.MediaPath)).Select(e => DayNames[e.Day] + " " + e.Time + " — " + e.Name).ToList();
            if (!string.IsNullOrWhiteSpace(settings.AnthemPath) && !File.Exists(settings.AnthemPath)) missing.Add("İstiklâl Marşı dosyası");
            if (!File.Exists(settings.SirenPath)) missing.Add("Siren dosyası");
            MessageBox.Show(missing.Count == 0 ? "Tüm ses dosyaları erişilebilir. Sistem yayına hazır." : "Erişilemeyen dosyalar:\n\n" + string.Join("\n", missing), "Ses dosyası kontrolü", MessageBoxButtons.OK, missing.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Writes a line first when the log does not exist, so the shell has a file to open with
        /// its associated program.
        /// </summary>
        private void OpenLog()
        {
            try
            {
                if (!File.Exists(SettingsStore.LogPath)) AppLog.Write("Günlük oluşturuldu.");
                System.Diagnostics.Process.Start(SettingsStore.LogPath);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Günlük açılamadı", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Shell execution hands the address to the default browser. A failure is logged and shown
        /// to the user.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Write("Bağlantı açılamadı: " + ex);
                MessageBox.Show("Bağlantı açılamadı:\n" + url, "Zil Arşivi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Wraps the store's save so that disk errors are logged and reported instead of escaping
        /// from event handlers.
        /// </summary>
        private void Save()
        {
            try { SettingsStore.Save(settings); }
            catch (Exception ex) { AppLog.Write("Kaydetme hatası: " + ex); MessageBox.Show("Ayarlar kaydedilemedi: " + ex.Message, "Kayıt hatası", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Reuses the one tray icon, so each call replaces the previous balloon's title and text.
        /// </summary>
        private void ShowToast(string title, string text)
        {
            trayIcon.BalloonTipTitle = title; trayIcon.BalloonTipText = text; trayIcon.ShowBalloonTip(2500);
        }

        /// <summary>
        /// When the tray option is on, a close by the user becomes a hide. Any other reason, such
        /// as Application.Exit from the tray menu, stops both timers, closes the media device,
        /// removes the tray icon and saves.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (settings.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; Hide();
                ShowToast("Akıllı Zil çalışıyor", "Program bildirim alanında çalışmaya devam ediyor.");
                return;
            }
            clock.Stop(); delayedAction.Stop();
            audio.Dispose();
            trayIcon.Visible = false; trayIcon.Dispose();
            Save();
        }

        /// <summary>
        /// Indexed by DayOfWeek value with Sunday at 0, so BellEvent.Day values index into it
        /// directly.
        /// </summary>
        private static readonly string[] DayNames = { "Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi" };
        private const string BellArchiveUrl = "https://www.vendor-two.example/zil";
    }
}
