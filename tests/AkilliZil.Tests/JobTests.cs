/*
 * Each test starts MainForm through Ui.Run on its own STA thread with the settings folder emptied
 * and, optionally, seeded by a prepare action. It presses buttons by their visible text and then
 * checks two things: the form's private fields, and what SettingsStore.Load reads back from disk.
 * A Dialogs instance answers modal windows in queue order and records each one as "caption: text"
 * in Seen. Device.Mode reads the MCI alias state, which tells playing apart from closed. The tests
 * depend on Ui.Pump to let the form's timers tick. They run one at a time because they share the
 * settings folder and the current user's registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Jalronix.AkilliZil.Tests
{
    /// <summary>One test for each job of shared/JOBS.md, through MainForm.</summary>
    public class JobTests
    {
        /// <summary>
        /// Builds the prepare action for Ui.Run: it saves settings that hold only these events, and
        /// every other setting keeps its AppSettings default.
        /// </summary>
        private static Action With(params BellEvent[] events)
        {
            return () => SettingsStore.Save(new AppSettings { Events = events.ToList() });
        }

        /// <summary>
        /// Reads one grid column as text; Convert.ToString turns a null cell into an empty string,
        /// so an empty cell never throws here.
        /// </summary>
        private static string[] Column(DataGridView grid, int column)
        {
            return grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToArray();
        }

        /// <summary>
        /// With no prepare action, the form starts on an empty folder, so everything checked here
        /// is a first-start default.
        /// </summary>
        [Fact]
        public void Start_ShowsFivePagesTrayTickingClockAndWritesDefaults()
        {
            Ui.Run(form =>
            {
                foreach (string page in new[] { "Genel Bakış", "Haftalık Program", "Marş ve Siren", "Güvenlik", "Ayarlar ve Yedek" })
                    Assert.Contains(Ui.All(form).OfType<Button>(), b => b.Text == page);
                Assert.Equal(5, Ui.Field<TabControl>(form, "pages").TabCount);
                Assert.True(Ui.Field<NotifyIcon>(form, "trayIcon").Visible);
                Assert.Equal("● Zil sistemi aktif", Ui.Status(form));
                Label clock = Ui.Field<Label>(form, "clockLabel");
                // Reading the clock after 600 ms and again after a further 1100 ms guarantees a
                // second boundary falls between the two reads, so a ticking clock must show
                // different text.
                Ui.Pump(600);
                string first = clock.Text;
                Ui.Pump(1100);
                Assert.NotEqual(first, clock.Text);
                Assert.True(File.Exists(SettingsStore.SettingsPath));
                // 95 is the master volume that a first start writes; RuleTests expects the same
                // value whenever no readable file exists.
                Assert.Equal(95, SettingsStore.Load().MasterVolume);
            });
        }

        [Fact]
        public void AddBell_AddsOneEventPerDayAndShowsTheGridMondayFirst()
        {
            // Each silent 200 ms WAV lands in its own temp folder, outside the settings folder
            // that Ui.Run empties.
            string first = Ui.Wav("ilk.wav", 200), second = Ui.Wav("ikinci.wav", 200);
            Ui.Run(form =>
            {
                Ui.Page(form, "Haftalık Program");
                using (Dialogs dialogs = new Dialogs())
                {
                    Ui.Click(form, "Seçili Güne Ekle");
                    Assert.StartsWith("Eksik dosya", dialogs.Seen.Single());
                }
                Assert.Empty(SettingsStore.Load().Events);

                Ui.Field<TextBox>(form, "mediaBox").Text = first;
                Ui.Field<DateTimePicker>(form, "timePicker").Value = DateTime.Today.AddHours(9).AddMinutes(5);
                Ui.Field<ComboBox>(form, "typeCombo").SelectedIndex = 2;
                // The padded name checks that the saved name is trimmed to "Sabah".
                Ui.Field<TextBox>(form, "nameBox").Text = " Sabah ";
                Ui.Field<ComboBox>(form, "durationCombo").SelectedIndex = 2;
                Ui.Field<CheckBox>(form, "enabledCheck").Checked = false;
                Ui.Click(form, "Hafta Sonuna Uygula");
                List<BellEvent> saved = SettingsStore.Load().Events;
                // Day uses DayOfWeek numbering with Sunday as 0, so the weekend button saves
                // Saturday (6) before Sunday (0).
                Assert.Equal(new[] { 6, 0 }, saved.Select(e => e.Day));
                Assert.All(saved, e =>
                {
                    Assert.Equal("09:05", e.Time); Assert.Equal("Teneffüs", e.Type); Assert.Equal("Sabah", e.Name);
                    Assert.Equal(90, e.DurationSeconds); Assert.Equal(first, e.MediaPath); Assert.False(e.Enabled);
                });

                // Deleting the first file gives the two weekend rows a missing media path; the
                // later rows use the second file.
                File.Delete(first);
                Ui.Field<TextBox>(form, "mediaBox").Text = second;
                Ui.Click(form, "Tüm Hafta İçine Uygula");
                Ui.Click(form, "Seçili Güne Ekle");
                // 2 weekend rows + 5 weekday rows + 1 for the selected day make 8; the selected
                // day is Monday, as the grid's two Pazartesi rows show.
                Assert.Equal(8, SettingsStore.Load().Events.Count);

                DataGridView grid = Ui.Field<DataGridView>(form, "grid");
                // The grid sorts Monday first and Sunday last, not by DayOfWeek number.
                Assert.Equal(new[] { "Pazartesi", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" }, Column(grid, 2));
                // Only the two Monday rows get the light orange background.
                Assert.Equal(new[] { true, true, false, false, false, false, false, false },
                    grid.Rows.Cast<DataGridViewRow>().Select(r => r.DefaultCellStyle.BackColor == System.Drawing.Color.FromArgb(255, 237, 213)));
                Assert.Equal(new[] { false, false, false, false, false, false, true, true },
                    grid.Rows.Cast<DataGridViewRow>().Select(r => r.DefaultCellStyle.ForeColor == System.Drawing.Color.FromArgb(220, 38, 38)));
            });
        }

        [Fact]
        public void DeleteBells_RemovesCheckedRowsByIdOrAllAfterYes()
        {
            // Friday keeps the default time; deletion is checked by Id, so times do not matter
            // here.
            BellEvent sunday = new BellEvent { Day = 0, Time = "08:00" }, monday = new BellEvent { Day = 1, Time = "09:00" }, friday = new BellEvent { Day = 5 };
            Ui.Run(With(sunday, monday, friday), form =>
            {
                Ui.Page(form, "Haftalık Program");
                DataGridView grid = Ui.Field<DataGridView>(form, "grid");
                // The queue answers the calls in order: OK to "nothing checked", Yes to deleting
                // checked rows, No to the first delete-all, Yes to the second, and OK to "program
                // empty".
                using (Dialogs dialogs = new Dialogs().Then("OK").Then("Yes").Then("No").Then("Yes").Then("OK"))
                {
                    Ui.Click(form, "İşaretlileri Sil");
                    // With Monday first, the grid rows are monday, friday and sunday, so checking
                    // rows 0 and 2 leaves only friday.
                    grid.Rows[0].Cells[0].Value = true;
                    grid.Rows[2].Cells[0].Value = true;
                    Ui.Click(form, "İşaretlileri Sil");
                    Assert.Equal(new[] { friday.Id }, SettingsStore.Load().Events.Select(e => e.Id));
                    Ui.Click(form, "Tümünü Sil");
                    // Answering No to delete-all keeps the one remaining event.
                    Assert.Single(SettingsStore.Load().Events);
                    Ui.Click(form, "Tümünü Sil");
                    Assert.Empty(SettingsStore.Load().Events);
                    Assert.Equal(0, grid.Rows.Count);
                    Ui.Click(form, "Tümünü Sil");
                    // Cutting each Seen entry at its first ':' leaves the caption of each message
                    // box.
                    Assert.Equal(new[] { "Kayıt seçilmedi", "İşaretlileri sil", "Tüm zil programını sil", "Tüm zil programını sil", "Program boş" },
                        dialogs.Seen.Select(s => s.Substring(0, s.IndexOf(':'))));
                }
            });
        }

        [Fact]
        public void EditBell_DoubleClickOpensTheDialogAndOnlyOkSaves()
        {
            string media = Ui.Wav("zil.wav", 200), other = Ui.Wav("yeni.wav", 200);
            BellEvent bell = new BellEvent { Day = 2, Time = "10:00", Name = "Eski", MediaPath = media };
            Ui.Run(With(bell), form =>
            {
                Ui.Page(form, "Haftalık Program");
                DataGridView grid = Ui.Field<DataGridView>(form, "grid");
                // In the edit dialog, the first editable TextBox gets the name and the first
                // read-only TextBox gets the path.
                Action<Form, string, string> fill = (dialog, name, path) =>
                {
                    TextBox[] boxes = Ui.All(dialog).OfType<TextBox>().ToArray();
                    boxes.First(b => !b.ReadOnly).Text = name;
                    boxes.First(b => b.ReadOnly).Text = path;
                };
                // OnCellDoubleClick is protected, so it is raised through reflection on column 3
                // of row 0, the only row.
                Action doubleClick = () => typeof(DataGridView).GetMethod("OnCellDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(grid, new object[] { new DataGridViewCellEventArgs(3, 0) });
                // The first edit is cancelled. The second tries to save a missing file, which gets
                // an OK and is then cancelled. The third saves "Yeni" with the other file.
                using (Dialogs dialogs = new Dialogs()
                    .Then("Vazgeç", d => fill(d, "Vazgeçilen", other))
                    .Then("KAYDET", d => fill(d, "Eksik", media + ".yok")).Then("OK").Then("Vazgeç")
                    .Then("KAYDET", d => fill(d, "Yeni", other)))
                {
                    doubleClick();
                    doubleClick();
                    Assert.Equal("Eski", SettingsStore.Load().Events.Single().Name);
                    // Seen[0] and Seen[1] are the first two edit dialogs, so index 2 is the
                    // message raised by the missing file.
                    Assert.StartsWith("Dosya gerekli", dialogs.Seen[2]);
                    doubleClick();
                }
                BellEvent saved = SettingsStore.Load().Events.Single();
                Assert.Equal("Yeni", saved.Name);
                Assert.Equal(other, saved.MediaPath);
                // Column 5 holds the name, and the grid shows the edit without a restart.
                Assert.Equal("Yeni", Column(grid, 5).Single());
            });
        }

        [Fact]
        public void LessonPlan_AppendsEntryAndExitBellsForTheChosenDays()
        {
            string media = Ui.Wav("zil.wav", 200);
            // The existing Wednesday event stays, and the plan is appended after it.
            Ui.Run(With(new BellEvent { Day = 3 }), form =>
            {
                Ui.Page(form, "Haftalık Program");
                Ui.Field<TextBox>(form, "mediaBox").Text = media;
                using (Dialogs dialogs = new Dialogs()
                    .Then("PLANI OLUŞTUR", d => Ui.All(d).OfType<NumericUpDown>().First(n => n.Value == 7).Value = 2).Then("OK"))
                {
                    Ui.Click(form, "DERS SAATLERİNİ OTOMATİK AYARLA");
                    Assert.StartsWith("Ders planı hazır: 20 giriş–çıkış zili", dialogs.Seen[1]);
                }
                List<BellEvent> saved = SettingsStore.Load().Events;
                // 1 existing event + 20 plan bells = 21.
                Assert.Equal(21, saved.Count);
                // Each exit comes 45 minutes after its entry (08:30 to 09:15), and the next entry
                // comes 10 minutes after that exit (09:15 to 09:25).
                Assert.Equal(new[] { "08:30", "09:15", "09:25", "10:10" }, saved.Where(e => e.Day == 1).Select(e => e.Time));
                // Skipping the seeded event leaves only plan bells, and these fall on Monday to
                // Friday.
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, saved.Skip(1).Select(e => e.Day).Distinct());
                Assert.All(saved.Skip(1), e => Assert.Equal(media, e.MediaPath));
                Assert.Equal(21, Ui.Field<DataGridView>(form, "grid").Rows.Count);
            });
        }

        [Fact]
        public void TestFile_PlaysTheChosenFileOrReportsItCannot()
        {
            // The file runs for 3000 ms, so it is still playing when the mode is read.
            string media = Ui.Wav("test.wav", 3000);
            Ui.Run(form =>
            {
                Ui.Page(form, "Haftalık Program");
                Ui.Field<TextBox>(form, "mediaBox").Text = media;
                // Duration index 1 is 60 seconds, which the log line at 186 shows as "(60 sn)".
                Ui.Field<ComboBox>(form, "durationCombo").SelectedIndex = 1;
                Ui.Click(form, "TESTİ BAŞLAT");
                Assert.Equal("playing", Device.Mode());
                Assert.Equal("▶ Test çalınıyor", Ui.Status(form));
                Assert.Contains("Çalıyor: " + media + " (60 sn)", File.ReadAllText(SettingsStore.LogPath));

                // A path with no file behind it makes playback fail, which is reported in one
                // message box.
                Ui.Field<TextBox>(form, "mediaBox").Text = media + ".yok";
                using (Dialogs dialogs = new Dialogs())
                {
                    Ui.Click(form, "TESTİ BAŞLAT");
                    Assert.StartsWith("Ses çalınamadı", dialogs.Seen.Single());
                }
            });
        }

        [Fact]
        public void ScheduledBell_PlaysOnceAtItsMinuteAndTheStatusComesBack()
        {
            while (DateTime.Now.Second > 45) System.Threading.Thread.Sleep(200);
            // The wait above leaves at least 14 seconds of the current minute, more than the pumps
            // below use, so the bell's minute is still current.
            DateTime now = DateTime.Now;
            BellEvent bell = new BellEvent { Day = (int)now.DayOfWeek, Time = now.ToString("HH:mm"), Name = "Giriş", MediaPath = Ui.Wav("giris.wav", 1200) };
            // A second bell later on the same day makes the count 2 and must not take the place of
            // the due bell as the next bell.
            BellEvent later = new BellEvent { Day = bell.Day, Time = "23:59", Name = "Son" };
            Ui.Run(With(later, bell), form =>
            {
                Ui.Pump(600);
                Assert.Equal("playing", Device.Mode());
                Assert.Equal("▶ Giriş", Ui.Status(form));
                // While the due bell plays, the next-bell label still shows it, using two spaces
                // between the time and the name.
                Assert.Equal(bell.Time + "  Giriş", Ui.Field<Label>(form, "nextBellLabel").Text);
                Assert.Equal("2 etkinlik", Ui.Field<Label>(form, "eventCountLabel").Text);
                // 1800 ms outlasts the 1200 ms file, so the alias closes and the status returns to
                // active.
                Ui.Pump(1800);
                Assert.Equal("closed", Device.Mode());
                Assert.Equal("● Zil sistemi aktif", Ui.Status(form));
            });
        }

        [Fact]
        public void Anthem_AsksForAFilePlaysNowOrLaterAndDurdurCancels()
        {
            string anthem = Ui.Wav("marş.wav", 3000);
            Ui.Run(form =>
            {
                // The queue answers, in order: OK to "Dosya gerekli", the anthem path in the Open
                // dialog, Yes to the first start, and Yes to the delayed start.
                using (Dialogs dialogs = new Dialogs().Then("OK").File(anthem, "Open").Then("Yes").Then("Yes"))
                {
                    Ui.Click(form, "İstiklâl Marşı Çal");
                    Assert.StartsWith("Dosya gerekli", dialogs.Seen[0]);
                    // After the missing-file message, the form switches to page index 2, "Marş ve
                    // Siren".
                    Assert.Equal(2, Ui.Field<TabControl>(form, "pages").SelectedIndex);
                    TextBox box = Ui.Field<TextBox>(form, "anthemBox");
                    // The search runs under the anthem box's parent because the siren panel has
                    // buttons with the same "Dosya Seç" and "Durdur" text.
                    Ui.Click(box.Parent, "Dosya Seç");
                    Assert.Equal(anthem, SettingsStore.Load().AnthemPath);

                    Ui.Click(form, "Marşı Başlat");
                    Assert.Equal("playing", Device.Mode());
                    Assert.Equal("▶ İstiklâl Marşı çalıyor", Ui.Status(form));

                    Ui.Field<NumericUpDown>(form, "anthemDelay").Value = 2;
                    // Durdur stops the running anthem before the delayed start is tried.
                    Ui.Click(box.Parent, "Durdur");
                    Ui.Click(form, "Marşı Başlat");
                    Timer delayed = Ui.Field<Timer>(form, "delayedAction");
                    Assert.Equal("◷ Marş 2 dakika sonra başlayacak", Ui.Status(form));
                    Assert.True(delayed.Enabled);
                    // A 2-minute delay is set as 2 × 60000 = 120000 ms on a timer, and nothing
                    // plays until it fires.
                    Assert.Equal(120000, delayed.Interval);
                    Assert.Equal("closed", Device.Mode());
                    Ui.Click(box.Parent, "Durdur");
                    // Durdur also cancels the pending delayed start, not only playback.
                    Assert.False(delayed.Enabled);
                    Assert.Equal("● Zil sistemi aktif", Ui.Status(form));
                }
            });
        }

        [Fact]
        public void Siren_IsBuiltInOnFirstStartReplacedByAChosenFileAndPlaysAfterYes()
        {
            string chosen = Ui.Wav("siren.wav", 3000);
            Ui.Run(form =>
            {
                // A first start writes the built-in siren into the app folder and saves its path.
                string builtIn = SettingsStore.Load().SirenPath;
                Assert.Equal(Path.Combine(SettingsStore.AppDirectory, "JALRONIX-Siren.wav"), builtIn);
                Assert.True(File.Exists(builtIn));
                // No to the first siren call plays nothing and Yes to the second plays it; the
                // last answer picks the replacement file.
                using (Dialogs dialogs = new Dialogs().Then("No").Then("Yes").File(chosen, "Open"))
                {
                    Ui.Click(form, "Sireni Çal");
                    Assert.Equal("closed", Device.Mode());
                    Ui.Click(form, "Sireni Çal");
                    Assert.Equal("playing", Device.Mode());
                    Assert.Equal("▶ Siren çalıyor", Ui.Status(form));
                    Ui.Page(form, "Marş ve Siren");
                    Ui.Click(Ui.Field<TextBox>(form, "sirenBox").Parent, "Dosya Seç");
                }
                Assert.Equal(chosen, SettingsStore.Load().SirenPath);
            });
        }

        [Fact]
        public void StopAll_SuspendsAndSavesFromEveryPlaceAndResumeTurnsItBack()
        {
            // A 3000 ms file keeps the test sound playing until the stop button is pressed.
            string media = Ui.Wav("zil.wav", 3000);
            Ui.Run(form =>
            {
                Ui.Page(form, "Haftalık Program");
                Ui.Field<TextBox>(form, "mediaBox").Text = media;
                Ui.Click(form, "TESTİ BAŞLAT");
                Ui.Page(form, "Genel Bakış");
                Ui.Click(form, "Tüm Sesleri Durdur");
                // Stopping also switches the scheduler off and saves that at once.
                Assert.False(SettingsStore.Load().SchedulerEnabled);
                Assert.Equal("closed", Device.Mode());
                Assert.Equal("● TÜM SESLER DURDURULDU", Ui.Status(form));
                // The tray menu can resume and stop as well, and each change is read back from
                // disk.
                Ui.TrayItem(form, "Zil Sistemini Aktif Et").PerformClick();
                Assert.True(SettingsStore.Load().SchedulerEnabled);
                Ui.TrayItem(form, "Tüm Sesleri Durdur").PerformClick();
                Assert.False(SettingsStore.Load().SchedulerEnabled);
                Ui.Page(form, "Güvenlik");
                Ui.Click(form, "TEKRAR AKTİF ET");
                Assert.True(SettingsStore.Load().SchedulerEnabled);
                Assert.Equal("● Zil sistemi aktif", Ui.Status(form));
                Ui.Click(form, "BÜTÜN SESLERİ DURDUR");
                Assert.False(SettingsStore.Load().SchedulerEnabled);
            });
        }

        [Fact]
        public void WindowsSounds_MuteKeepsTheOriginalAndRestorePutsItBack()
        {
            // Ui.Key deletes the AppEvents tree and recreates this one key, so only one event
            // sound exists and the counts below are 1.
            using (RegistryKey asterisk = Ui.Key(@"AppEvents\Schemes\Apps\.Default\SystemAsterisk\.Current"))
                asterisk.SetValue(string.Empty, "ding.wav");
            Ui.Run(form =>
            {
                Ui.Page(form, "Güvenlik");
                using (Dialogs dialogs = new Dialogs().Then("OK").Then("OK"))
                {
                    Ui.Click(form, "Bildirim Seslerini Sessize Al");
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"AppEvents\Schemes\Apps\.Default\SystemAsterisk\.Current"))
                    {
                        // Muting empties the default value and keeps the old sound under
                        // JalronixOriginalSound.
                        Assert.Equal(string.Empty, key.GetValue(string.Empty));
                        Assert.Equal("ding.wav", key.GetValue("JalronixOriginalSound"));
                    }
                    Ui.Click(form, "Bildirim Seslerini Geri Aç");
                    // The first message's "\n" shows that the text spans two lines.
                    Assert.Equal(new[] { "İşlem tamamlandı: 1 Windows olay sesi sessize alındı.\nZil ve medya sesleri çalışmaya devam eder.",
                        "İşlem tamamlandı: 1 Windows olay sesi geri yüklendi." }, dialogs.Seen);
                }
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"AppEvents\Schemes\Apps\.Default\SystemAsterisk\.Current"))
                    Assert.Equal("ding.wav", key.GetValue(string.Empty));
            });
        }

        [Fact]
        public void GeneralSettings_AreSavedAtOnceAndStartWithWindowsWritesTheRunValue()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Ui.Key deletes the tree under the path's first segment and recreates the Run key, so
            // no earlier JalronixAkilliZil value exists.
            Ui.Key(run).Dispose();
            Ui.Run(form =>
            {
                Ui.Page(form, "Ayarlar ve Yedek");
                Ui.Field<TrackBar>(form, "volumeBar").Value = 40;
                // The volume card shows the value with a leading percent sign, "%40".
                Assert.Equal("%40", form.Controls.Find("volumeCard", true).Single().Text);
                Ui.Field<CheckBox>(form, "trayCheck").Checked = false;
                Ui.Field<CheckBox>(form, "confirmEmergencyCheck").Checked = false;
                Ui.Field<CheckBox>(form, "startWithWindowsCheck").Checked = true;
                // No save button is pressed, so each control writes its setting on change.
                AppSettings saved = SettingsStore.Load();
                Assert.Equal(40, saved.MasterVolume);
                Assert.False(saved.MinimizeToTray);
                Assert.False(saved.ConfirmEmergencyActions);
                Assert.True(saved.StartWithWindows);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
                    Assert.Equal("\"" + Application.ExecutablePath + "\"", key.GetValue("JalronixAkilliZil"));
                Ui.Field<CheckBox>(form, "startWithWindowsCheck").Checked = false;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
                    Assert.Null(key.GetValue("JalronixAkilliZil"));
            });
        }

        [Fact]
        public void Backup_ExportWritesTheSettingsAndImportReplacesAndReloads()
        {
            // Both backup files sit in temp folders, so the imported one survives Ui.Run emptying
            // the settings folder.
            string exported = Ui.TempFile("yedek.akillizil"), imported = Ui.TempFile("eski.akillizil");
            // The imported backup differs from the running settings in volume and events, so a
            // reload is visible.
            SettingsStore.Export(new AppSettings { MasterVolume = 30, Events = { new BellEvent { Name = "A" }, new BellEvent { Name = "B" } } }, imported);
            Ui.Run(With(new BellEvent { Name = "Kayıt" }), form =>
            {
                Ui.Page(form, "Ayarlar ve Yedek");
                // The queue answers, in order: the Save dialog, the "Yedekleme" message, the Open
                // dialog, and the "Geri yükleme" message.
                using (Dialogs dialogs = new Dialogs().File(exported, "Save").Then("OK").File(imported, "Open").Then("OK"))
                {
                    Ui.Click(form, "Programı Dışa Aktar");
                    Assert.Equal("Kayıt", SettingsStore.Import(exported).Events.Single().Name);
                    Ui.Click(form, "Yedeği Geri Yükle");
                    // File dialogs have no message text, so their entries end in ": " and are
                    // filtered out before captions are compared.
                    Assert.Equal(new[] { "Yedekleme", "Geri yükleme" }, dialogs.Seen.Where(s => !s.EndsWith(": ")).Select(s => s.Substring(0, s.IndexOf(':'))));
                }
                Assert.Equal(new[] { "A", "B" }, SettingsStore.Load().Events.Select(e => e.Name));
                // Restoring reloads the form's controls as well as the file.
                Assert.Equal(30, Ui.Field<TrackBar>(form, "volumeBar").Value);
                Assert.Equal(2, Ui.Field<DataGridView>(form, "grid").Rows.Count);
            });
        }

        [Fact]
        public void SoundCheck_ListsEachMissingFileOrSaysAllAreThere()
        {
            // TempFile returns paths without creating files, so all three are missing at the first
            // check.
            string media = Ui.TempFile("zil.wav"), anthem = Ui.TempFile("marş.wav"), siren = Ui.TempFile("siren.wav");
            Ui.Run(() => SettingsStore.Save(new AppSettings { AnthemPath = anthem, SirenPath = siren, Events = { new BellEvent { Day = 1, Time = "08:30", Name = "Giriş", MediaPath = media } } }), form =>
            {
                Ui.Page(form, "Ayarlar ve Yedek");
                using (Dialogs dialogs = new Dialogs())
                {
                    Ui.Click(form, "Ses Dosyalarını Kontrol Et");
                    foreach (string path in new[] { media, anthem, siren }) File.WriteAllText(path, "x");
                    Ui.Click(form, "Ses Dosyalarını Kontrol Et");
                    // A missing bell is listed as day name, time and name; the anthem and the
                    // siren follow on lines of their own.
                    Assert.Equal(new[] { "Ses dosyası kontrolü: Erişilemeyen dosyalar:\n\nPazartesi 08:30 — Giriş\nİstiklâl Marşı dosyası\nSiren dosyası",
                        "Ses dosyası kontrolü: Tüm ses dosyaları erişilebilir. Sistem yayına hazır." }, dialogs.Seen);
                }
            });
        }

        [Fact]
        public void Tray_CloseAndMinimizeHideToTheTrayAndExitClosesAndSaves()
        {
            Ui.Run(form =>
            {
                form.Close();
                Assert.False(form.IsDisposed);
                Assert.False(form.Visible);
                Ui.TrayItem(form, "Programı Aç").PerformClick();
                Assert.True(form.Visible);
                form.WindowState = FormWindowState.Minimized;
                // Hiding after minimize happens on a later message, so the pump lets it run.
                Ui.Pump(300);
                Assert.False(form.Visible);
                // Deleting the settings file shows that exiting through the tray writes it again.
                File.Delete(SettingsStore.SettingsPath);
                Ui.TrayItem(form, "Çıkış").PerformClick();
                Assert.True(form.IsDisposed);
                Assert.True(File.Exists(SettingsStore.SettingsPath));
                Assert.True(SettingsStore.Load().MinimizeToTray);
            });
        }

        [Fact]
        public void SettingsStore_ACorruptFileStartsFromTheBackupAndIsLogged()
        {
            Action prepare = () =>
            {
                // Saving twice puts the first settings into the backup, as RuleTests shows for
                // Save.
                With(new BellEvent { Name = "Yedekteki" })();
                With(new BellEvent { Name = "Son" })();
                // The broken main file forces the start to fall back on the backup and to log the
                // failure.
                File.WriteAllText(SettingsStore.SettingsPath, "{bozuk");
            };
            Ui.Run(prepare, form =>
            {
                Assert.Equal(new[] { "Yedekteki" }, Column(Ui.Field<DataGridView>(form, "grid"), 5));
                Assert.Contains("Ayar dosyası okunamadı", File.ReadAllText(SettingsStore.LogPath));
            });
        }
    }
}
