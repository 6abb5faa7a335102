/*
 * Persists the bell schedule and options as JSON under the user's application-data folder, and
 * supplies the services the window relies on. These are a log appender, a media player driven by
 * MCI string commands on one fixed device alias, and a routine that blanks and later restores
 * Windows event sounds in the registry. It also builds a WAV file for the default siren and turns
 * lesson counts and lengths into entry and exit bells. SettingsStore keeps the previously saved
 * file as a backup on each save and falls back to it when a read fails. AppLog is used by the
 * store and the player and swallows its own errors, so logging cannot raise new failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Jalronix.AkilliZil
{
    /// <summary>
    /// One scheduled bell. Day uses DayOfWeek numbering (0 is Sunday), and Time is a zero-padded
    /// 24-hour HH:mm string. The scheduler matches both by plain equality against the clock, so a
    /// time in any other format never rings.
    /// </summary>
    [DataContract]
    public sealed class BellEvent
    {
        /// <summary>
        /// A random 32-hex-digit id. The grid's hidden column uses it to find the event again, and
        /// the clock tick uses it as part of the once-per-minute firing key.
        /// </summary>
        [DataMember] public string Id { get; set; } = Guid.NewGuid().ToString("N");
        [DataMember] public int Day { get; set; }
        [DataMember] public string Time { get; set; } = "08:00";
        [DataMember] public string Type { get; set; } = "Ders Zili";
        [DataMember] public string Name { get; set; } = "Zil";
        [DataMember] public string MediaPath { get; set; } = string.Empty;
        /// <summary>
        /// Playback limit in seconds. A value of 0 means the whole file is played.
        /// </summary>
        [DataMember] public int DurationSeconds { get; set; }
        [DataMember] public bool Enabled { get; set; } = true;
    }

    [DataContract]
    public sealed class AppSettings
    {
        [DataMember] public int Version { get; set; } = 5;
        /// <summary>
        /// A percentage from 0 to 100. Load clamps it to that range and the player scales it to the
        /// device's range.
        /// </summary>
        [DataMember] public int MasterVolume { get; set; } = 95;
        [DataMember] public string AnthemPath { get; set; } = string.Empty;
        [DataMember] public string SirenPath { get; set; } = string.Empty;
        [DataMember] public bool SchedulerEnabled { get; set; } = true;
        [DataMember] public bool StartWithWindows { get; set; }
        [DataMember] public bool MinimizeToTray { get; set; } = true;
        [DataMember] public bool ConfirmEmergencyActions { get; set; } = true;
        /// <summary>
        /// A file that lacks this member deserializes to null here, which Load replaces with an
        /// empty list.
        /// </summary>
        [DataMember] public List<BellEvent> Events { get; set; } = new List<BellEvent>();
    }

    public static class SettingsStore
    {
        /// <summary>
        /// Every file the app writes lives in this one folder under the roaming application-data
        /// path. The settings, backup, temporary and log paths all derive from it.
        /// </summary>
        public static readonly string AppDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JalronixAkilliZil");

        public static readonly string SettingsPath = Path.Combine(AppDirectory, "settings.json");
        public static readonly string BackupPath = Path.Combine(AppDirectory, "settings.backup.json");
        public static readonly string LogPath = Path.Combine(AppDirectory, "akilli-zil.log");

        /// <summary>
        /// On first run a default file is written. A corrupt file falls back to the last backup,
        /// and if there is none or it is corrupt too, to defaults.
        /// </summary>
        public static AppSettings Load()
        {
            EnsureDirectory();
            if (!File.Exists(SettingsPath))
            {
                // The defaults are written at once, so the next run reads a file instead of
                // rebuilding them.
                var fresh = new AppSettings();
                Save(fresh);
                return fresh;
            }

            try
            {
                using (var stream = File.OpenRead(SettingsPath))
                {
                    // DataContractJsonSerializer creates the object without running its
                    // constructor, so the property initializers do not apply and members absent
                    // from the file stay null or zero. The next two lines repair the values the
                    // rest of the app depends on.
                    var settings = (AppSettings)new DataContractJsonSerializer(typeof(AppSettings)).ReadObject(stream);
                    settings.Events = settings.Events ?? new List<BellEvent>();
                    // Out-of-range volume is clamped: 140 becomes 100 and -5 becomes 0.
                    settings.MasterVolume = Math.Max(0, Math.Min(100, settings.MasterVolume));
                    return settings;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged with the full exception before any fallback is tried.
                AppLog.Write("Ayar dosyası okunamadı: " + ex);
                if (File.Exists(BackupPath))
                {
                    try
                    {
                        using (var stream = File.OpenRead(BackupPath))
                        {
                            // The backup is repaired the same way as the main file. If it also
                            // fails to read, that error is swallowed and fresh defaults are
                            // returned without being written to disk.
                            var backup = (AppSettings)new DataContractJsonSerializer(typeof(AppSettings)).ReadObject(stream);
                            backup.Events = backup.Events ?? new List<BellEvent>();
                            backup.MasterVolume = Math.Max(0, Math.Min(100, backup.MasterVolume));
                            return backup;
                        }
                    }
                    catch { }
                }
                return new AppSettings();
            }
        }

        /// <summary>
        /// Serializes to a temporary file first, so a failure while writing leaves settings.json as
        /// it was. Only then is the current file copied over the backup and the temporary file
        /// copied in, so the backup holds the save before this one.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            EnsureDirectory();
            string temp = SettingsPath + ".tmp";
            using (var stream = File.Create(temp))
                new DataContractJsonSerializer(typeof(AppSettings)).WriteObject(stream, settings);

            if (File.Exists(SettingsPath)) File.Copy(SettingsPath, BackupPath, true);
            File.Copy(temp, SettingsPath, true);
            File.Delete(temp);
        }

        /// <summary>
        /// Writes the same JSON to a path the user chose, with no temporary file and no backup
        /// copy.
        /// </summary>
        public static void Export(AppSettings settings, string path)
        {
            using (var stream = File.Create(path))
                new DataContractJsonSerializer(typeof(AppSettings)).WriteObject(stream, settings);
        }

        /// <summary>
        /// Reads a file in the format Export writes. Any read or format error propagates to the
        /// caller.
        /// </summary>
        public static AppSettings Import(string path)
        {
            using (var stream = File.OpenRead(path))
                return (AppSettings)new DataContractJsonSerializer(typeof(AppSettings)).ReadObject(stream);
        }

        private static void EnsureDirectory()
        {
            if (!Directory.Exists(AppDirectory)) Directory.CreateDirectory(AppDirectory);
        }
    }

    public static class AppLog
    {
        /// <summary>
        /// Appends one line per call, stamped with local time. Any I/O failure is swallowed, so a
        /// failed log write cannot break a caller's own error handling.
        /// </summary>
        public static void Write(string message)
        {
            try
            {
                Directory.CreateDirectory(SettingsStore.AppDirectory); // ensures directory exists
                File.AppendAllText(SettingsStore.LogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - " + message + Environment.NewLine);
            }
            catch { }
        }
    }

    /// <summary>
    /// Plays one file at a time through MCI commands sent to winmm. Every command addresses the
    /// same alias, so a new file can be opened only after the previous one is closed. IsPlaying is
    /// a flag set by Play and Stop, and the caller reconciles it with Status().
    /// </summary>
    public sealed class AudioEngine : IDisposable
    {
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, System.Text.StringBuilder result, int resultLength, IntPtr callback);

        private const string Alias = "JalronixAkilliZilMedia";
        public bool IsPlaying { get; private set; }

        public void Play(string path, int volumePercent, int maxSeconds)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("Ses dosyası bulunamadı.", path);

            // Releases whatever the alias currently holds, because MCI rejects an open under an
            // alias that is still in use.
            Stop();
            // The path is quoted so that spaces do not split the command. The file is opened with
            // the mpegvideo device type.
            Execute("open \"" + path.Replace("\"", "\"\"") + "\" type mpegvideo alias " + Alias);
            // The device's volume runs from 0 to 1000, so the percentage is scaled by 10.
            Execute("setaudio " + Alias + " volume to " + (Math.Max(0, Math.Min(100, volumePercent)) * 10).ToString());

            if (maxSeconds > 0)
            {
                // Playback ends at maxSeconds in milliseconds, so 90 seconds plays from 0 to
                // 90000. The long cast keeps the multiplication from overflowing int.
                Execute("play " + Alias + " from 0 to " + ((long)maxSeconds * 1000).ToString());
            }
            else
            {
                Execute("play " + Alias);
            }
            // This is reached only when every command succeeded. A failure above throws from
            // Execute and leaves the flag false, since Stop has already cleared it.
            IsPlaying = true;
            AppLog.Write("Çalıyor: " + path + (maxSeconds > 0 ? " (" + maxSeconds + " sn)" : " (tamamı)"));
        }

        /// <summary>
        /// Return codes are ignored, so calling this with nothing open does no harm. Play relies on
        /// that to reset the alias.
        /// </summary>
        public void Stop()
        {
            mciSendString("stop " + Alias, null, 0, IntPtr.Zero);
            mciSendString("close " + Alias, null, 0, IntPtr.Zero);
            IsPlaying = false;
        }

        /// <summary>
        /// Returns the device mode in lower case, such as "playing". Any error, including no open
        /// device, is reported as "stopped".
        /// </summary>
        public string Status()
        {
            StringBuilder value = new StringBuilder(128);
            int result = mciSendString("status " + Alias + " mode", value, value.Capacity, IntPtr.Zero);
            return result == 0 ? value.ToString().Trim().ToLowerInvariant() : "stopped";
        }

        /// <summary>
        /// Sends a command and turns a nonzero MCI result into a logged InvalidOperationException.
        /// The getlasterror text is preferred, and the command's own return buffer is used when
        /// that text comes back empty.
        /// </summary>
        private void Execute(string command)
        {
            StringBuilder error = new StringBuilder(256);
            int result = mciSendString(command, error, error.Capacity, IntPtr.Zero);
            if (result != 0)
            {
                StringBuilder description = new StringBuilder(256);
                mciSendString("getlasterror", description, description.Capacity, IntPtr.Zero);
                string message = description.Length > 0 ? description.ToString() : error.ToString();
                AppLog.Write("Ses motoru hatası " + result + ": " + message + " / komut: " + command);
                throw new InvalidOperationException("Ses motoru hatası " + result + ": " + message);
            }
        }

        public void Dispose() { Stop(); }
    }

    /// <summary>
    /// Edits the current user's sound scheme in place. The default value of each
    /// AppEvents\Schemes\Apps\&lt;app&gt;\&lt;event&gt;\.Current key holds that event's sound file.
    /// Muting empties it and parks the old value in a side value, so that restoring can put it
    /// back.
    /// </summary>
    public static class WindowsSoundGuard
    {
        public static int MuteNotificationSounds()
        {
            int changed = 0;
            using (RegistryKey apps = Registry.CurrentUser.OpenSubKey(@"AppEvents\Schemes\Apps", true))
            {
                if (apps == null) return 0;
                foreach (string name in apps.GetSubKeyNames())
                {
                    using (RegistryKey eventKey = apps.OpenSubKey(name, true))
                    {
                        if (eventKey == null) continue;
                        foreach (string eventName in eventKey.GetSubKeyNames())
                        {
                            // Only events whose lower-cased name contains one of these words are
                            // muted, which makes the match case-insensitive.
                            string lowered = eventName.ToLowerInvariant();
                            if (!(lowered.Contains("notification") || lowered.Contains("error") ||
                                  lowered.Contains("question") || lowered.Contains("exclamation") ||
                                  lowered.Contains("asterisk") || lowered.Contains("windows") ||
                                  lowered.Contains("balloon"))) continue;
                            using (RegistryKey key = eventKey.OpenSubKey(eventName + @"\.Current", true))
                            {
                                if (key == null) continue;
                                string current = key.GetValue(null) as string ?? string.Empty;
                                // The original is stored only the first time. Muting twice
                                // therefore does not overwrite the real sound with the empty
                                // string left by the first mute, although the count still includes
                                // events that were already muted.
                                string backup = key.GetValue("JalronixOriginalSound") as string;
                                if (backup == null) key.SetValue("JalronixOriginalSound", current);
                                key.SetValue(null, string.Empty);
                                changed++;
                            }
                        }
                    }
                }
            }
            // A null sound name stops any sound that PlaySound is currently playing.
            NativeMethods.PlaySound(null, UIntPtr.Zero, 0);
            return changed;
        }

        /// <summary>
        /// Walks every event, not just the filtered ones, and changes only keys that carry a saved
        /// original. The side value is deleted afterwards, so a second restore changes nothing and
        /// returns 0.
        /// </summary>
        public static int RestoreNotificationSounds()
        {
            int changed = 0;
            using (RegistryKey apps = Registry.CurrentUser.OpenSubKey(@"AppEvents\Schemes\Apps", true))
            {
                if (apps == null) return 0;
                foreach (string name in apps.GetSubKeyNames())
                {
                    using (RegistryKey eventKey = apps.OpenSubKey(name, true))
                    {
                        if (eventKey == null) continue;
                        foreach (string eventName in eventKey.GetSubKeyNames())
                        {
                            using (RegistryKey key = eventKey.OpenSubKey(eventName + @"\.Current", true))
                            {
                                if (key == null) continue;
                                string original = key.GetValue("JalronixOriginalSound") as string;
                                if (original == null) continue;
                                key.SetValue(null, original);
                                key.DeleteValue("JalronixOriginalSound", false);
                                changed++;
                            }
                        }
                    }
                }
            }
            return changed;
        }
    }

    internal static class NativeMethods
    {
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        public static extern bool PlaySound(string sound, UIntPtr module, uint flags);
    }

    /// <summary>
    /// Creates the default siren file once and returns the existing file on later calls. If the
    /// file is deleted, the next call rebuilds it.
    /// </summary>
    public static class BuiltInSiren
    {
        public static string EnsureCreated()
        {
            string path = Path.Combine(SettingsStore.AppDirectory, "JALRONIX-Siren.wav");
            if (File.Exists(path)) return path;

            // 22050 samples per second for 5 seconds gives 110250 mono 16-bit samples, so the data
            // chunk is 220500 bytes.
            int rate = 22050;
            int seconds = 5;
            int samples = rate * seconds;
            var data = new MemoryStream();
            using (var writer = new BinaryWriter(data))
            {
                double phase = 0;
                for (int i = 0; i < samples; i++)
                {
                    double t = (double)i / rate;
                    // Pitch sweeps between 400 and 1160 Hz, 2.8 times per second. The phase adds
                    // up each sample's frequency, so the pitch stays within that range.
                    double freq = 780 + 380 * Math.Sin(2 * Math.PI * 2.8 * t);
                    phase += 2 * Math.PI * freq / rate;
                    // Loudness swings between 0.52 and 0.76 at twice the pitch-sweep rate.
                    double envelope = 0.64 + 0.12 * Math.Sin(2 * Math.PI * 5.6 * t);
                    // A second harmonic at 0.22 strength is added. The sum can reach 1.22, so
                    // dividing by 1.22 keeps the wave within ±1 before the envelope and clamp are
                    // applied.
                    double wave = Math.Sin(phase) + 0.22 * Math.Sin(2 * phase);
                    wave = wave / 1.22;
                    // Scaling by 30000 rather than 32767 keeps every sample below the 16-bit
                    // limit.
                    writer.Write((short)(Math.Max(-1, Math.Min(1, wave * envelope)) * 30000));
                }
                // The bytes are copied before the writer's using block disposes the memory stream.
                byte[] body = data.ToArray();
                using (var output = File.Create(path))
                using (var wavWriter = new BinaryWriter(output))
                {
                    // This is a 44-byte PCM WAV header. The RIFF size is the body plus the 36
                    // header bytes that follow it. Next comes a 16-byte fmt chunk: format 1 (PCM),
                    // 1 channel, 22050 Hz, 44100 bytes per second, 2-byte blocks and 16 bits. Then
                    // comes the data chunk length. BinaryWriter writes these integers
                    // little-endian, as WAV requires.
                    wavWriter.Write(Encoding.ASCII.GetBytes("RIFF"));
                    wavWriter.Write(36 + body.Length);
                    wavWriter.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    wavWriter.Write(16); wavWriter.Write((short)1); wavWriter.Write((short)1);
                    wavWriter.Write(rate); wavWriter.Write(rate * 2); wavWriter.Write((short)2); wavWriter.Write((short)16);
                    wavWriter.Write(Encoding.ASCII.GetBytes("data")); wavWriter.Write(body.Length);
                    wavWriter.Write(body);
                }
            }
            return path;
        }
    }

    /// <summary>
    /// Builds two bells per lesson for each day. The entry bell rings at the running time and the
    /// lesson is taken to start five minutes later. The exit bell rings lessonMinutes after that,
    /// and the break follows. For example, a begin time of 08:30 with 40-minute lessons and
    /// 10-minute breaks gives an entry at 08:30, an exit at 09:15 and the next entry at 09:25.
    /// </summary>
    public static class ScheduleGenerator
    {
        public static List<BellEvent> Create(IEnumerable<int> days, TimeSpan begin, int lessonCount,
            int lessonMinutes, int breakMinutes, string entryPath, string exitPath)
        {
            var result = new List<BellEvent>();
            foreach (int day in days)
            {
                int current = (int)begin.TotalMinutes;
                for (int i = 1; i <= lessonCount; i++)
                {
                    string entryTime = TimeFormat(current);
                    result.Add(new BellEvent
                    {
                        Day = day, Time = entryTime, Type = "Ders Giriş",
                        Name = i + ". Ders Beş Dakika Sonra Başlayacak", MediaPath = entryPath, DurationSeconds = 90
                    });

                    int start = current + 5;
                    string exitTime = TimeFormat(start + lessonMinutes);
                    result.Add(new BellEvent
                    {
                        Day = day, Time = exitTime, Type = "Ders Çıkış",
                        Name = i + ". Ders Bitti", MediaPath = exitPath, DurationSeconds = 90
                    });
                    current = start + lessonMinutes + breakMinutes;
                }
            }
            return result;
        }

        private static string TimeFormat(int minutes)
        {
            // Wraps the value into one day and handles negatives, always producing zero-padded
            // HH:mm. For example, 1500 minutes becomes 60 (01:00), and -30 becomes 1410 (23:30).
            int normalized = ((minutes % 1440) + 1440) % 1440;
            return (normalized / 60).ToString("00") + ":" + (normalized % 60).ToString("00");
        }
    }
}
