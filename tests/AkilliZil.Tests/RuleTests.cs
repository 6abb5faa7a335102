/*
 * Tests SettingsStore, ScheduleGenerator, WindowsSoundGuard and BuiltInSiren by calling them
 * directly. The scheduler test is the exception: it needs the form's timer and so goes through
 * Ui.Run. Direct tests empty the settings folder themselves where a first start matters. Registry
 * tests rebuild the AppEvents keys first, so each muting count is exact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Jalronix.AkilliZil.Tests
{
    /// <summary>The rules under the jobs: plan times, the settings file, the scheduler, the registry and the siren.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Does the same as Ui.Run's first step, for tests that do not start the form.
        /// </summary>
        private static void EmptySettingsFolder()
        {
            if (Directory.Exists(SettingsStore.AppDirectory)) Directory.Delete(SettingsStore.AppDirectory, true);
        }

        [Fact]
        public void ScheduleGenerator_RingsFiveMinutesBeforeEachLessonAndWrapsPastMidnightOnTheSameDay()
        {
            // Saturday and Sunday, starting at 23:00, with 2 lessons of 40 minutes and 15-minute
            // breaks.
            List<BellEvent> plan = ScheduleGenerator.Create(new[] { 6, 0 }, new TimeSpan(23, 0, 0), 2, 40, 15, "giris.mp3", "cikis.mp3");
            Assert.Equal(new[] { 6, 6, 6, 6, 0, 0, 0, 0 }, plan.Select(e => e.Day));
            // 23:00 + 40 + 5 = 23:45 for the exit, then + 15 = 00:00 for the next entry. The times
            // pass midnight but stay on Saturday.
            Assert.Equal(new[] { "23:00", "23:45", "00:00", "00:45" }, plan.Take(4).Select(e => e.Time));
            Assert.Equal(plan.Take(4).Select(e => e.Time), plan.Skip(4).Select(e => e.Time));
            Assert.Equal(new[] { "Ders Giriş", "Ders Çıkış", "Ders Giriş", "Ders Çıkış" }, plan.Take(4).Select(e => e.Type));
            Assert.Equal(new[] { "giris.mp3", "cikis.mp3", "giris.mp3", "cikis.mp3" }, plan.Take(4).Select(e => e.MediaPath));
            // Each generated bell gets its own Id, even when days share times.
            Assert.Equal(8, plan.Select(e => e.Id).Distinct().Count());
            // No days gives an empty plan, whatever the times are.
            Assert.Empty(ScheduleGenerator.Create(new int[0], new TimeSpan(8, 30, 0), 7, 40, 10, "a", "b"));
        }

        [Fact]
        public void SettingsStore_SaveKeepsThePreviousFileAsBackupAndACorruptFileWithoutAReadableOneGivesDefaults()
        {
            EmptySettingsFolder();
            // Load on an empty folder writes the settings file as well as returning defaults.
            AppSettings first = SettingsStore.Load();
            Assert.True(File.Exists(SettingsStore.SettingsPath));
            first.MasterVolume = 10;
            SettingsStore.Save(first);
            // Each save moves the previous file to the backup, so the backup holds 10 while the
            // main file holds 20.
            SettingsStore.Save(new AppSettings { MasterVolume = 20 });
            Assert.Equal(10, SettingsStore.Import(SettingsStore.BackupPath).MasterVolume);
            Assert.Equal(20, SettingsStore.Load().MasterVolume);

            // A partial file still loads: 150 is clamped to 100, and a missing Events list becomes
            // an empty one.
            File.WriteAllText(SettingsStore.SettingsPath, "{\"MasterVolume\":150}");
            AppSettings partial = SettingsStore.Load();
            Assert.Equal(100, partial.MasterVolume);
            Assert.NotNull(partial.Events);

            File.WriteAllText(SettingsStore.BackupPath, "{\"MasterVolume\":150}");
            // An unreadable main file falls back on the backup, and the backup is clamped the same
            // way.
            File.WriteAllText(SettingsStore.SettingsPath, "bozuk");
            AppSettings fromBackup = SettingsStore.Load();
            Assert.Equal(100, fromBackup.MasterVolume);
            Assert.NotNull(fromBackup.Events);

            File.WriteAllText(SettingsStore.BackupPath, "bozuk");
            // With neither file readable, and then with no backup at all, Load returns the
            // defaults.
            Assert.Equal(95, SettingsStore.Load().MasterVolume);
            File.Delete(SettingsStore.BackupPath);
            Assert.Equal(95, SettingsStore.Load().MasterVolume);
        }

        [Fact]
        public void SettingsStore_ExportAndImportKeepEverySetting()
        {
            string path = Ui.TempFile("yedek.akillizil");
            // Each field is set away from its default, so any field the round trip loses shows up.
            BellEvent bell = new BellEvent { Day = 4, Time = "12:40", Type = "Anons", Name = "Öğle", MediaPath = "öğle.mp3", DurationSeconds = 60, Enabled = false };
            SettingsStore.Export(new AppSettings { MasterVolume = 33, AnthemPath = "marş.mp3", SirenPath = "siren.wav", SchedulerEnabled = false,
                StartWithWindows = true, MinimizeToTray = false, ConfirmEmergencyActions = false, Events = { bell } }, path);
            AppSettings back = SettingsStore.Import(path);
            Assert.Equal(new object[] { 33, "marş.mp3", "siren.wav", false, true, false, false },
                new object[] { back.MasterVolume, back.AnthemPath, back.SirenPath, back.SchedulerEnabled, back.StartWithWindows, back.MinimizeToTray, back.ConfirmEmergencyActions });
            BellEvent read = back.Events.Single();
            // The Id is carried over too, not created again on import.
            Assert.Equal(new object[] { bell.Id, 4, "12:40", "Anons", "Öğle", "öğle.mp3", 60, false },
                new object[] { read.Id, read.Day, read.Time, read.Type, read.Name, read.MediaPath, read.DurationSeconds, read.Enabled });
        }

        [Fact]
        public void Scheduler_SkipsDisabledOtherDayAndSuspendedBellsAndRingsOnceAMinute()
        {
            while (DateTime.Now.Second > 45) System.Threading.Thread.Sleep(200);
            DateTime now = DateTime.Now;
            int today = (int)now.DayOfWeek;
            // The 5000 ms file keeps playing while it is checked.
            string media = Ui.Wav("zil.wav", 5000);
            // Bells due together play one after the other through one alias, so the status names
            // the last one that played.
            AppSettings settings = new AppSettings { SchedulerEnabled = false, Events = {
                new BellEvent { Day = today, Time = now.ToString("HH:mm"), Name = "Zil", MediaPath = media },
                new BellEvent { Day = today, Time = now.ToString("HH:mm"), Name = "Pasif", MediaPath = media, Enabled = false },
                new BellEvent { Day = (today + 1) % 7, Time = now.ToString("HH:mm"), Name = "Yarın", MediaPath = media } } };
            Ui.Run(() => SettingsStore.Save(settings), form =>
            {
                Ui.Pump(700);
                // The scheduler starts switched off, so the due bell stays silent until resumed.
                Assert.Equal("closed", Device.Mode());
                // Of the three bells, only the enabled one due today is counted.
                Assert.Equal("1 etkinlik", Ui.Field<System.Windows.Forms.Label>(form, "eventCountLabel").Text);
                Ui.Click(form, "Tekrar Aktif Et");
                Ui.Pump(700);
                Assert.Equal("▶ Zil", Ui.Status(form));
                Assert.Equal("playing", Device.Mode());
                Ui.Page(form, "Marş ve Siren");
                // Durdur in the anthem panel also stops the scheduled bell.
                Ui.Click(Ui.Field<System.Windows.Forms.TextBox>(form, "anthemBox").Parent, "Durdur");
                // The minute is still current here, so the closed mode shows the bell rang only
                // once in it.
                Ui.Pump(700);
                Assert.Equal("closed", Device.Mode());
            });
        }

        [Fact]
        public void WindowsSoundGuard_MutingTwiceKeepsTheFirstOriginalAndRestoreRemovesIt()
        {
            const string asterisk = @"AppEvents\Schemes\Apps\.Default\SystemAsterisk\.Current";
            const string navigating = @"AppEvents\Schemes\Apps\Explorer\Navigating\.Current";
            // Ui.Key leaves only this one sound under .Default; the Explorer key is created next
            // to it.
            using (RegistryKey key = Ui.Key(asterisk)) key.SetValue(string.Empty, "ding.wav");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(navigating)) key.SetValue(string.Empty, "nav.wav");
            Assert.Equal(1, WindowsSoundGuard.MuteNotificationSounds());
            // Muting again still counts 1 but keeps the first original rather than saving the
            // empty value.
            Assert.Equal(1, WindowsSoundGuard.MuteNotificationSounds());
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(asterisk))
            {
                Assert.Equal(string.Empty, key.GetValue(string.Empty));
                Assert.Equal("ding.wav", key.GetValue("JalronixOriginalSound"));
            }
            Assert.Equal(1, WindowsSoundGuard.RestoreNotificationSounds());
            // The first restore removes the saved original, so the second finds nothing to
            // restore.
            Assert.Equal(0, WindowsSoundGuard.RestoreNotificationSounds());
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(asterisk))
            {
                Assert.Equal("ding.wav", key.GetValue(string.Empty));
                Assert.Null(key.GetValue("JalronixOriginalSound"));
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(navigating))
                Assert.Equal(new object[] { "nav.wav", null }, new[] { key.GetValue(string.Empty), key.GetValue("JalronixOriginalSound") });
        }

        [Fact]
        public void BuiltInSiren_WritesAWavHeaderThatFitsItsDataAndASweepWithinItsPitch()
        {
            EmptySettingsFolder();
            // Load on an empty folder creates the built-in siren, as a first start does.
            SettingsStore.Load();
            byte[] wav = File.ReadAllBytes(BuiltInSiren.EnsureCreated());
            Func<int, int> int32 = offset => BitConverter.ToInt32(wav, offset);
            Func<int, short> int16 = offset => BitConverter.ToInt16(wav, offset);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(wav.Length - 8, int32(4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
            // This is a 16-byte fmt chunk at 22050 Hz, with a byte rate of 22050 × 2 = 44100.
            Assert.Equal(new[] { 16, 22050, 44100 }, new[] { int32(16), int32(24), int32(28) });
            // PCM format 1, one channel, 2-byte blocks, 16 bits per sample.
            Assert.Equal(new short[] { 1, 1, 2, 16 }, new[] { int16(20), int16(22), int16(32), int16(34) });
            Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
            // 22050 samples × 5 seconds × 2 bytes = 220500 data bytes after the 44-byte header.
            Assert.Equal(22050 * 5 * 2, int32(40));
            Assert.Equal(wav.Length - 44, int32(40));
            // Sign changes in each 50 ms give the pitch, which stays within its 400-1160 Hz sweep.
            for (int start = 44; start + 2205 <= wav.Length; start += 2204)
            {
                // 1101 sample pairs, about 50 ms at 22050 Hz. Each cycle has two sign changes, so
                // Hz = changes / 2 / 0.05 = changes × 10; for example, 44 changes means 440 Hz.
                int changes = Enumerable.Range(1, 1101).Count(n => int16(start + 2 * n) < 0 != int16(start + 2 * n - 2) < 0);
                Assert.InRange(changes * 10, 380, 1180);
            }
        }
    }
}
