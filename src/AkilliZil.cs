/*
 * Runs a single-instance Windows Forms bell program: Main claims a named mutex, then opens
 * MainForm. Bell events and settings are data-contract classes that SettingsStore keeps as JSON in
 * the common application data folder, and AppLog writes its log to that same folder.
 * ScheduleGenerator expands a lesson plan into entry and exit events for each day, and the two
 * dialogs gather those plan values or edit a single event in place. AudioEngine drives the Windows
 * Media Player COM component through late binding and applies its optional time limit only when
 * Status is polled. BuiltInSiren synthesizes a 30-second sweeping-tone WAV file once and then
 * reuses it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Jalronix.AkilliZil
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Set by the Mutex constructor: true only when this process created the named mutex,
            // so a second launch sees false and exits after the message.
            bool createdNew;
            // The using block keeps the mutex alive for the whole Application.Run loop; releasing
            // it earlier would let another instance start while this one is still open.
            using (new System.Threading.Mutex(true, "JALRONIX_AKILLI_ZIL_SINGLE_INSTANCE", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("Akıllı Zil zaten çalışıyor. Saatin yanındaki bildirim alanını kontrol edin.",
                        "Akıllı Zil", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Catches unhandled exceptions on the UI thread only: each one is logged and
                // reported to the user instead of ending the process.
                Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e)
                {
                    AppLog.Write("Beklenmeyen arayüz hatası: " + e.Exception);
                    MessageBox.Show("Beklenmeyen bir hata oluştu. Ayrıntı hata günlüğüne kaydedildi.",
                        "Akıllı Zil", MessageBoxButtons.OK, MessageBoxIcon.Error);
                };
                Application.Run(new MainForm());
            }
        }
    }
}

namespace Jalronix.AkilliZil.MediaPlayer
{

    /// <summary>
    /// One scheduled ring, serialized by DataContractJsonSerializer; only the members marked
    /// DataMember are stored.
    /// </summary>
    [DataContract]
    public sealed class BellEvent
    {
        public BellEvent()
        {
            // A 32-character hex GUID without dashes, so each new event gets its own identifier
            // even when it is created by the generator or the constructor.
            Id = Guid.NewGuid().ToString("N");
            Time = "08:30";
            Name = "Ders Başlangıcı";
            Type = "Ders Giriş";
            MediaPath = string.Empty;
            // Zero means play the whole file; AudioEngine treats only values above zero as a
            // cutoff, and the edit dialog maps 60 and 90 to its fixed choices.
            DurationSeconds = 0;
            Enabled = true;
        }

        [DataMember] public string Id { get; set; }
        /// <summary>
        /// Left at 0 by the constructor; ScheduleGenerator and callers set the day number.
        /// </summary>
        [DataMember] public int Day { get; set; }
        [DataMember] public string Time { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Type { get; set; }
        [DataMember] public string MediaPath { get; set; }
        [DataMember] public int DurationSeconds { get; set; }
        [DataMember] public bool Enabled { get; set; }
    }

    [DataContract]
    public sealed class AppSettings
    {
        /// <summary>
        /// Defaults used on first run and whenever loading fails: an empty event list, volume 85,
        /// scheduler on, minimize-to-tray on and confirmations on.
        /// </summary>
        public AppSettings()
        {
            Events = new List<BellEvent>();
            AnthemPath = string.Empty;
            SirenPath = string.Empty;
            MasterVolume = 85;
            SchedulerEnabled = true;
            MinimizeToTray = true;
            ConfirmEmergencyActions = true;
        }

        [DataMember] public List<BellEvent> Events { get; set; }
        [DataMember] public string AnthemPath { get; set; }
        [DataMember] public string SirenPath { get; set; }
        [DataMember] public int MasterVolume { get; set; }
        [DataMember] public bool SchedulerEnabled { get; set; }
        [DataMember] public bool StartWithWindows { get; set; }
        [DataMember] public bool MinimizeToTray { get; set; }
        [DataMember] public bool ConfirmEmergencyActions { get; set; }
    }

    internal static class SettingsStore
    {
        /// <summary>
        /// Machine-wide folder shared by settings, the log and the generated siren WAV.
        /// </summary>
        public static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JALRONIX", "AkilliZil");
        public static readonly string SettingsPath = Path.Combine(DataDirectory, "ayarlar.json");
        public static readonly string LogPath = Path.Combine(DataDirectory, "akillizil.log");

        /// <summary>
        /// Never throws: a missing file, a parse error or an I/O error all yield a fresh default
        /// AppSettings, and failures are written to the log.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                Directory.CreateDirectory(DataDirectory);
                if (!File.Exists(SettingsPath))
                    return new AppSettings();
                using (FileStream stream = File.OpenRead(SettingsPath))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AppSettings));
                    // The as cast together with the ?? fallback also turns a null or differently
                    // typed result into defaults.
                    AppSettings settings = serializer.ReadObject(stream) as AppSettings;
                    return settings ?? new AppSettings();
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("Ayarlar okunamadı: " + ex);
                return new AppSettings();
            }
        }

        /// <summary>
        /// Unlike Load, this lets exceptions reach the caller. The JSON is written completely to a
        /// .tmp file first, so an interrupted write leaves the existing settings file unchanged.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            Directory.CreateDirectory(DataDirectory);
            string temp = SettingsPath + ".tmp";
            using (FileStream stream = File.Create(temp))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AppSettings));
                serializer.WriteObject(stream, settings);
            }
            if (File.Exists(SettingsPath))
                File.Replace(temp, SettingsPath, SettingsPath + ".bak", true);
            else
                File.Move(temp, SettingsPath);
        }

        /// <summary>
        /// Writes straight to the chosen path with no temp file or backup; an existing file there
        /// is overwritten by File.Create.
        /// </summary>
        public static void Export(AppSettings settings, string path)
        {
            using (FileStream stream = File.Create(path))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AppSettings));
                serializer.WriteObject(stream, settings);
            }
        }

        /// <summary>
        /// Exceptions from opening or parsing propagate, so the caller must handle a bad import
        /// file.
        /// </summary>
        public static AppSettings Import(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AppSettings));
                return (AppSettings)serializer.ReadObject(stream);
            }
        }
    }

    internal static class AppLog
    {
        /// <summary>
        /// Each line is prefixed with a local timestamp such as "2024-01-05 08:30:00 | ". Every
        /// exception is swallowed, so logging can never break the caller, including Load's error
        /// path.
        /// </summary>
        public static void Write(string text)
        {
            try
            {
                Directory.CreateDirectory(SettingsStore.DataDirectory);
                File.AppendAllText(SettingsStore.LogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + text + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch { }
        }
    }

    internal static class ScheduleGenerator
    {
        /// <summary>
        /// Produces two events per lesson for each given day, in day-then-lesson order; an empty
        /// days array or a lessonCount of 0 returns an empty list.
        /// </summary>
        public static List<BellEvent> Create(int[] days, TimeSpan firstLesson, int lessonCount, int lessonMinutes,
            int breakMinutes, string entrySound, string exitSound)
        {
            List<BellEvent> result = new List<BellEvent>();
            foreach (int day in days)
            {
                // Today's date only anchors the arithmetic, because just HH:mm is kept. Times that
                // run past midnight wrap around, so 23:50 plus 40 minutes is stored as 00:30.
                DateTime current = DateTime.Today.Add(firstLesson);
                for (int lesson = 1; lesson <= lessonCount; lesson++)
                {
                    DateTime end = current.AddMinutes(lessonMinutes);
                    result.Add(new BellEvent { Day = day, Time = current.ToString("HH:mm"), Type = "Ders Giriş",
                        Name = lesson + ". Ders Giriş", MediaPath = entrySound, DurationSeconds = 0, Enabled = true });
                    result.Add(new BellEvent { Day = day, Time = end.ToString("HH:mm"), Type = "Ders Çıkış",
                        Name = lesson + ". Ders Çıkış", MediaPath = exitSound, DurationSeconds = 0, Enabled = true });
                    // The next lesson starts after the break. With 08:30, 40-minute lessons and a
                    // 10-minute break: lesson 1 runs 08:30–09:10 and lesson 2 runs 09:20–10:00.
                    current = end.AddMinutes(breakMinutes);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Plays media through the Windows Media Player COM object, which is created lazily on first
    /// Play and reused for later calls. All member access goes through InvokeMember with
    /// reflection.
    /// </summary>
    internal sealed class AudioEngine : IDisposable
    {
        public AudioEngine()
        {
        }

        /// <summary>
        /// Stays true after Play until Stop, a failed Play, or a Status call that finds the
        /// playback has ended or the duration limit has passed.
        /// </summary>
        public bool IsPlaying { get; private set; }
        public string CurrentPath { get; private set; }

        /// <summary>
        /// COM object, its controls object and its settings object; all three are set together by
        /// EnsurePlayer and cleared together by ReleaseObjects.
        /// </summary>
        private object player, controls, playerSettings;
        private DateTime startedAt;
        private int maximumDurationSeconds;

        /// <summary>
        /// Validates the file, creates the player if needed, stops any current playback, then
        /// starts the new one. Any COM failure clears the state and is rethrown as
        /// InvalidOperationException with the underlying exception as its inner exception.
        /// </summary>
        public void Play(string path, int volume, int durationSeconds)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("Seçilen müzik dosyası bulunamadı.", path);
            EnsurePlayer();
            Stop();
            try
            {
                // autoStart is turned off, so setting URL does not begin playback; the explicit
                // play call below starts it instead.
                SetProperty(playerSettings, "autoStart", false);
                // Clamped to 0–100; for example, 130 becomes 100 and -5 becomes 0.
                SetProperty(playerSettings, "volume", Math.Max(0, Math.Min(100, volume)));
                SetProperty(player, "URL", Path.GetFullPath(path));
                InvokeMethod(controls, "play");
                CurrentPath = path;
                startedAt = DateTime.Now;
                // Stored for Status, which is the only place the limit is checked; the file keeps
                // playing past the limit until Status is called.
                maximumDurationSeconds = durationSeconds;
                IsPlaying = true;
                AppLog.Write("Windows Media Player ile çalıyor: " + path + (durationSeconds > 0 ? " (" + durationSeconds + " sn)" : " (tamamı)"));
            }
            catch (Exception ex)
            {
                IsPlaying = false;
                CurrentPath = null;
                throw new InvalidOperationException("Windows seçilen müzik dosyasını oynatamadı. Dosyanın başka bir uygulamada açılabildiğini kontrol edin.", Unwrap(ex));
            }
        }

        /// <summary>
        /// Safe to call before any player exists. Errors from the COM stop call are ignored, and
        /// the tracked state is reset either way.
        /// </summary>
        public void Stop()
        {
            if (controls != null)
            {
                try { InvokeMethod(controls, "stop"); } catch { }
            }
            IsPlaying = false;
            CurrentPath = null;
            maximumDurationSeconds = 0;
        }

        /// <summary>
        /// Returns "playing" or "stopped" and must be polled: it enforces the duration cutoff and
        /// detects natural end of playback.
        /// </summary>
        public string Status()
        {
            if (!IsPlaying) return "stopped";
            // Example: with a limit of 60, the first poll at 60 seconds or later stops playback
            // and reports "stopped".
            if (maximumDurationSeconds > 0 && (DateTime.Now - startedAt).TotalSeconds >= maximumDurationSeconds)
            {
                Stop();
                return "stopped";
            }
            try
            {
                int state = Convert.ToInt32(GetProperty(player, "playState"));
                double elapsed = (DateTime.Now - startedAt).TotalSeconds;
                // Any of the listed playState codes counts as still playing. The first 3 seconds
                // always count as playing, so the brief state before playback begins is not read
                // as finished.
                if (state == 3 || state == 6 || state == 7 || state == 9 || state == 10 || elapsed < 3)
                    return "playing";
                IsPlaying = false;
                CurrentPath = null;
                return "stopped";
            }
            catch
            {
                // If the state can't be read, playback is assumed to continue rather than being
                // cleared.
                return "playing";
            }
        }

        /// <summary>
        /// Creates the COM objects only once. It throws if the ProgID is not registered, and on
        /// partial failure it releases whatever was created so the next call starts clean.
        /// </summary>
        private void EnsurePlayer()
        {
            if (player != null) return;
            Type playerType = Type.GetTypeFromProgID("WMPlayer.OCX");
            if (playerType == null)
            {
                throw new InvalidOperationException("Windows Media Player bileşeni bulunamadı. Windows Özellikleri bölümünden Medya Özellikleri / Windows Media Player'ı etkinleştirin.");
            }
            try
            {
                player = Activator.CreateInstance(playerType);
                controls = GetProperty(player, "controls");
                playerSettings = GetProperty(player, "settings");
            }
            catch (Exception ex)
            {
                ReleaseObjects();
                throw new InvalidOperationException("Windows ses oynatıcısı başlatılamadı.", Unwrap(ex));
            }
        }

        /// <summary>
        /// Late-bound property read; an exception thrown inside the COM call arrives wrapped in
        /// TargetInvocationException, which Unwrap strips.
        /// </summary>
        private static object GetProperty(object target, string name)
        {
            return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, null);
        }

        private static void SetProperty(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, target, new[] { value });
        }

        private static object InvokeMethod(object target, string name)
        {
            return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, target, null);
        }

        /// <summary>
        /// Returns the inner exception of a TargetInvocationException so error messages show the
        /// real COM error; any other exception is returned as is.
        /// </summary>
        private static Exception Unwrap(Exception ex)
        {
            System.Reflection.TargetInvocationException target = ex as System.Reflection.TargetInvocationException;
            return target != null && target.InnerException != null ? target.InnerException : ex;
        }

        /// <summary>
        /// Releases the child objects before the player itself, then nulls all three fields so
        /// EnsurePlayer will build new ones.
        /// </summary>
        private void ReleaseObjects()
        {
            ReleaseComObject(controls);
            ReleaseComObject(playerSettings);
            ReleaseComObject(player);
            controls = null;
            playerSettings = null;
            player = null;
        }

        private static void ReleaseComObject(object value)
        {
            try
            {
                // Only real COM wrappers are released; nulls and non-COM objects are skipped, and
                // errors are ignored.
                if (value != null && System.Runtime.InteropServices.Marshal.IsComObject(value))
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(value);
            }
            catch { }
        }

        /// <summary>
        /// Stops playback, asks the player to close (ignoring errors), then releases the COM
        /// objects; the order matters because close needs a live player reference.
        /// </summary>
        public void Dispose()
        {
            Stop();
            try
            {
                if (player != null) InvokeMethod(player, "close");
            }
            catch { }
            ReleaseObjects();
        }
    }

    internal static class BuiltInSiren
    {
        /// <summary>
        /// Returns the WAV path, generating the file only when it does not exist yet, so an
        /// existing file at that path is reused unchanged.
        /// </summary>
        public static string EnsureCreated()
        {
            Directory.CreateDirectory(SettingsStore.DataDirectory);
            string path = Path.Combine(SettingsStore.DataDirectory, "dahili_siren.wav");
            if (File.Exists(path)) return path;
            // 30 seconds of mono 16-bit samples at 22050 Hz gives 661,500 samples, which is
            // 1,323,000 data bytes.
            int sampleCount = 22050 * 30;
            // Bytes per second: 22050 samples × 2 bytes for one 16-bit channel.
            int byteRate = 44100;
            using (BinaryWriter writer = new BinaryWriter(File.Create(path), Encoding.ASCII))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // RIFF chunk size is the 36 header bytes that follow, plus the data: 36 +
                // 1,323,000 = 1,323,036.
                writer.Write(36 + sampleCount * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                // PCM format tag 1, followed by a channel count of 1.
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(22050);
                writer.Write(byteRate);
                // Block align 2 (one 16-bit sample per frame), then 16 bits per sample.
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(sampleCount * 2);
                double phase = 0;
                for (int i = 0; i < sampleCount; i++)
                {
                    // Goes from 0 to 1 and back along a sine with a 2.8-second period, so the
                    // pitch rises and falls.
                    double sweep = (Math.Sin(2 * Math.PI * i / (22050 * 2.8)) + 1.0) / 2.0;
                    // Frequency sweeps between 520 and 1040 Hz.
                    double frequency = 520 + sweep * 520;
                    // Phase is accumulated step by step instead of computed from i, so the
                    // waveform stays continuous while the frequency changes.
                    phase += 2 * Math.PI * frequency / 22050.0;
                    // Linear fade over the first and last 500 samples (about 23 ms each) avoids
                    // clicks at the start and end.
                    double envelope = Math.Min(1, i / 500.0) * Math.Min(1, (sampleCount - i) / 500.0);
                    // Peak amplitude 17000 stays below the 16-bit limit of 32767, so the cast
                    // never overflows.
                    short sample = (short)(Math.Sin(phase) * 17000 * envelope);
                    writer.Write(sample);
                }
            }
            return path;
        }
    }
}

namespace Jalronix.AkilliZil
{

    /// <summary>
    /// Collects lesson-plan parameters; the caller reads the result through the read-only
    /// properties after an OK result.
    /// </summary>
    internal sealed class LessonPlanDialog : Form
    {
        private readonly DateTimePicker startTime;
        private readonly NumericUpDown lessonCount;
        private readonly NumericUpDown lessonMinutes;
        private readonly NumericUpDown breakMinutes;
        private readonly ComboBox targetDays;
        private readonly TextBox entrySound;
        private readonly TextBox exitSound;

        public LessonPlanDialog(string currentMedia)
        {
            Text = "Otomatik Ders Planı Oluştur"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(670, 480); BackColor = Color.FromArgb(244, 247, 251);
            Font = new Font("Segoe UI", 10F);
            Controls.Add(new Label { Text = "Ders Saatlerini Otomatik Ayarla", Left = 24, Top = 18, Width = 430, Height = 34, Font = new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42) });
            Controls.Add(new Label { Text = "Başlangıç, ders ve teneffüs sürelerine göre giriş–çıkış zillerini otomatik oluşturur.", Left = 26, Top = 57, Width = 610, Height = 26, ForeColor = Color.FromArgb(71, 85, 105) });

            startTime = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true };
            startTime.Value = DateTime.Today.AddHours(8).AddMinutes(30);
            // Each control is given its default, minimum and maximum values; for example, lesson
            // count defaults to 7 within 1–15.
            lessonCount = Number(7, 1, 15); lessonMinutes = Number(40, 1, 180); breakMinutes = Number(10, 0, 90);
            targetDays = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            targetDays.Items.AddRange(new object[] { "Seçili güne uygula", "Tüm hafta içine uygula", "Hafta sonuna uygula" });
            // Defaults to the second option; TargetDayMode exposes only the index (0, 1 or 2), so
            // the caller decides which days it means.
            targetDays.SelectedIndex = 1;

            AddField("İlk ders giriş saati", startTime, 24, 100, 180);
            AddField("Ders sayısı", lessonCount, 225, 100, 120);
            AddField("Ders süresi (dk.)", lessonMinutes, 365, 100, 125);
            AddField("Teneffüs (dk.)", breakMinutes, 510, 100, 125);
            AddField("Uygulanacak günler", targetDays, 24, 174, 280);
            entrySound = SoundField("Giriş zili müziği", currentMedia, 24, 250);
            exitSound = SoundField("Çıkış zili müziği", currentMedia, 24, 322);

            // Its preset DialogResult closes the dialog without any checks.
            RoundedButton cancel = new RoundedButton { Text = "Vazgeç", Left = 358, Top = 415, Width = 130, BackColor = Color.FromArgb(71, 85, 105), DialogResult = DialogResult.Cancel };
            RoundedButton ok = new RoundedButton { Text = "PLANI OLUŞTUR", Left = 500, Top = 415, Width = 145, BackColor = Color.FromArgb(5, 150, 105) };
            // OK closes the dialog only when both sound files exist; otherwise it shows a warning
            // and the dialog stays open.
            ok.Click += delegate {
                if (!File.Exists(entrySound.Text) || !File.Exists(exitSound.Text)) {
                    MessageBox.Show("Giriş ve çıkış zilleri için geçerli müzik dosyaları seçin.", "Müzik gerekli", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return;
                }
                DialogResult = DialogResult.OK; };
            Controls.Add(cancel); Controls.Add(ok); CancelButton = cancel; AcceptButton = ok;
        }

        public DateTime StartTime { get { return startTime.Value; } }
        public int LessonCount { get { return (int)lessonCount.Value; } }
        public int LessonMinutes { get { return (int)lessonMinutes.Value; } }
        public int BreakMinutes { get { return (int)breakMinutes.Value; } }
        public int TargetDayMode { get { return targetDays.SelectedIndex; } }
        public string EntrySound { get { return entrySound.Text; } }
        public string ExitSound { get { return exitSound.Text; } }

        /// <summary>
        /// Minimum and Maximum are assigned before Value in the initializer, because NumericUpDown
        /// rejects a Value outside its current range.
        /// </summary>
        private NumericUpDown Number(int value, int min, int max)
        { return new NumericUpDown { Minimum = min, Maximum = max, Value = value, TextAlign = HorizontalAlignment.Center }; }

        /// <summary>
        /// Places a bold caption with its control 27 pixels below it, at the given left position
        /// and width.
        /// </summary>
        private void AddField(string caption, Control control, int left, int top, int width)
        {
            Controls.Add(new Label { Text = caption, Left = left, Top = top, Width = width, Height = 23, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(71, 85, 105) });
            control.Left = left; control.Top = top + 27; control.Width = width; control.Height = 29; Controls.Add(control);
        }

        /// <summary>
        /// The path box is read-only, so it can change only through the file picker; it starts with
        /// the caller's current media path, or empty for null.
        /// </summary>
        private TextBox SoundField(string caption, string initial, int left, int top)
        {
            Controls.Add(new Label { Text = caption, Left = left, Top = top, Width = 250, Height = 23, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(71, 85, 105) });
            TextBox box = new TextBox { Left = left, Top = top + 27, Width = 475, Height = 29, ReadOnly = true, BackColor = Color.White, Text = initial ?? string.Empty };
            RoundedButton browse = new RoundedButton { Text = "Dosya Seç", Left = 512, Top = top + 20, Width = 130, Height = 39, BackColor = Color.FromArgb(37, 99, 235) };
            browse.Click += delegate { using (OpenFileDialog d = new OpenFileDialog { Filter = "Desteklenen medya|*.mp3;*.mp4;*.wav|MP3|*.mp3|MP4|*.mp4|WAV|*.wav" }) if (d.ShowDialog(this) == DialogResult.OK) box.Text = d.FileName; };
            Controls.Add(box); Controls.Add(browse); return box;
        }
    }

    /// <summary>
    /// Edits the given BellEvent in place: the object is changed only when KAYDET succeeds, and
    /// cancelling leaves it untouched.
    /// </summary>
    internal sealed class BellEventEditDialog : Form
    {
        private readonly DateTimePicker time;
        private readonly ComboBox type;
        private readonly ComboBox duration;
        private readonly TextBox eventName;
        private readonly TextBox media;
        private readonly CheckBox enabled;

        public BellEventEditDialog(BellEvent bellEvent)
        {
            Text = "Zil Kaydını Düzenle"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(620, 400); BackColor = Color.FromArgb(244, 247, 251);
            Font = new Font("Segoe UI", 10F);
            Controls.Add(new Label { Text = "Zil Kaydını Düzenle", Left = 24, Top = 18, Width = 350, Height = 34, Font = new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42) });
            Controls.Add(new Label { Text = "Otomatik oluşan kayıtlar dâhil her zil ayrı ayrı değiştirilebilir.", Left = 26, Top = 57, Width = 540, Height = 25, ForeColor = Color.FromArgb(71, 85, 105) });
            // An unparsable stored time falls back to 08:30 for display.
            DateTime parsed; if (!DateTime.TryParse(bellEvent.Time, out parsed)) parsed = DateTime.Today.AddHours(8).AddMinutes(30);
            time = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Value = parsed };
            type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            type.Items.AddRange(new object[] { "Ders Giriş", "Ders Çıkış", "Teneffüs", "Öğretmen", "Anons", "Etkinlik" });
            // A type that is not in the list selects the first entry instead, so saving would
            // overwrite it with "Ders Giriş".
            type.SelectedItem = bellEvent.Type; if (type.SelectedIndex < 0) type.SelectedIndex = 0;
            eventName = new TextBox { Text = bellEvent.Name };
            duration = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            duration.Items.AddRange(new object[] { "Tamamını çal", "1 dakika", "1,5 dakika" });
            // Only 60 and 90 seconds map to their own choices; any other stored value shows as
            // "play whole" and is saved as 0 on OK.
            duration.SelectedIndex = bellEvent.DurationSeconds == 60 ? 1 : (bellEvent.DurationSeconds == 90 ? 2 : 0);
            media = new TextBox { ReadOnly = true, BackColor = Color.White, Text = bellEvent.MediaPath };
            enabled = new CheckBox { Text = "Bu kayıt aktif", Checked = bellEvent.Enabled, AutoSize = true };
            AddField("Saat", time, 24, 100, 150);
            AddField("Zil türü", type, 195, 100, 180);
            AddField("Çalma süresi", duration, 396, 100, 190);
            AddField("Ad / açıklama", eventName, 24, 175, 562);
            AddField("Müzik dosyası", media, 24, 250, 420);
            RoundedButton browse = new RoundedButton { Text = "Dosya Seç", Left = 456, Top = 270, Width = 130, Height = 39, BackColor = Color.FromArgb(37, 99, 235) };
            browse.Click += delegate { using (OpenFileDialog d = new OpenFileDialog { Filter = "Desteklenen medya|*.mp3;*.mp4;*.wav|MP3|*.mp3|MP4|*.mp4|WAV|*.wav" }) if (d.ShowDialog(this) == DialogResult.OK) media.Text = d.FileName; };
            Controls.Add(browse);

            enabled.Left = 24; enabled.Top = 323; Controls.Add(enabled);
            RoundedButton cancel = new RoundedButton { Text = "Vazgeç", Left = 314, Top = 344, Width = 130, BackColor = Color.FromArgb(71, 85, 105), DialogResult = DialogResult.Cancel };
            RoundedButton ok = new RoundedButton { Text = "KAYDET", Left = 456, Top = 344, Width = 130, BackColor = Color.FromArgb(5, 150, 105) };
            // Requires an existing media file, then copies every field back; a blank name becomes
            // "Zil", and other names are trimmed.
            ok.Click += delegate {
                if (!File.Exists(media.Text)) {
                    MessageBox.Show("Geçerli bir müzik dosyası seçin.", "Dosya gerekli", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return;
                }
                bellEvent.Time = time.Value.ToString("HH:mm"); bellEvent.Type = Convert.ToString(type.SelectedItem);
                bellEvent.Name = string.IsNullOrWhiteSpace(eventName.Text) ? "Zil" : eventName.Text.Trim();
                bellEvent.DurationSeconds = duration.SelectedIndex == 1 ? 60 : (duration.SelectedIndex == 2 ? 90 : 0);
                bellEvent.MediaPath = media.Text; bellEvent.Enabled = enabled.Checked; DialogResult = DialogResult.OK; };
            Controls.Add(cancel); Controls.Add(ok); CancelButton = cancel; AcceptButton = ok;
        }

        private void AddField(string caption, Control control, int left, int top, int width)
        {
            Controls.Add(new Label { Text = caption, Left = left, Top = top, Width = width, Height = 23, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(71, 85, 105) });
            control.Left = left; control.Top = top + 27; control.Width = width; control.Height = 29; Controls.Add(control);
        }
    }

    /// <summary>
    /// Button clipped to a rounded rectangle; Radius is used as the size of each corner arc's
    /// bounding box.
    /// </summary>
    internal class RoundedButton : Button
    {
        public RoundedButton()
        {
            Radius = 16;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.FromArgb(38, 99, 235);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10, FontStyle.Bold);
            Cursor = Cursors.Hand;
            Height = 42;
        }
        public int Radius { get; set; }
        /// <summary>
        /// The clipping region is rebuilt on every resize, so a Radius change takes effect only at
        /// the next resize.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            using (GraphicsPath path = new GraphicsPath())
            {
                int radius = Radius;
                path.AddArc(0, 0, radius, radius, 180, 90);
                // Offsets subtract 1 so the right and bottom arcs stay inside the control's
                // bounds.
                path.AddArc(Width - radius - 1, 0, radius, radius, 270, 90);
                path.AddArc(Width - radius - 1, Height - radius - 1, radius, radius, 0, 90);
                path.AddArc(0, Height - radius - 1, radius, radius, 90, 90);
                path.CloseFigure();
                Region = new Region(path);
            }
        }
    }
}
