using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalronix.AkilliZil.Tests
{
    /// <summary>
    /// Drives MainForm as a user does: on an STA thread of its own, with the settings folder
    /// emptied first, by its buttons, and leaves it through the tray menu's Çıkış.
    /// </summary>
    internal static class Ui
    {
        /// <summary>prepare runs after the settings folder is emptied, before MainForm starts.</summary>
        public static void Run(Action prepare, Action<MainForm> body)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    if (Directory.Exists(SettingsStore.AppDirectory)) Directory.Delete(SettingsStore.AppDirectory, true);
                    if (prepare != null) prepare();
                    MainForm form = new MainForm();
                    form.Show();
                    Pump(100);
                    try { body(form); }
                    finally { if (!form.IsDisposed) TrayItem(form, "Çıkış").PerformClick(); }
                }
                catch (Exception ex) { error = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Run(Action<MainForm> body) { Run(null, body); }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        public static void Click(Control root, string text)
        {
            Button button = All(root).OfType<Button>().FirstOrDefault(b => b.Text == text);
            Assert.True(button != null, "no button " + text);
            button.PerformClick();
            Pump(50);
        }

        /// <summary>Opens a page through its button in the left bar.</summary>
        public static void Page(MainForm form, string name) { Click(form, name); }

        public static ToolStripItem TrayItem(MainForm form, string text)
        {
            return Field<NotifyIcon>(form, "trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static string Status(MainForm form) { return Field<Label>(form, "statusLabel").Text; }

        public static void Pump(int milliseconds)
        {
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < until);
        }

        public static string TempFile(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "akillizil-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        /// <summary>A silent 8 kHz mono 16-bit WAV of the given length.</summary>
        public static string Wav(string name, int milliseconds)
        {
            string path = TempFile(name);
            int data = 8000 * 2 * milliseconds / 1000;
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + data);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
                writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(data); writer.Write(new byte[data]);
            }
            return path;
        }

        public static RegistryKey Key(string path)
        {
            Registry.CurrentUser.DeleteSubKeyTree(path.Split('\\')[0], false);
            return Registry.CurrentUser.CreateSubKey(path);
        }
    }

    /// <summary>
    /// Answers the modal forms (message boxes, file and edit dialogs) that MainForm opens, from a
    /// WinForms timer, in the order they come, and records each as "caption: text". A dialog with
    /// no answer left is closed.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        private readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        public readonly List<string> Seen = new List<string>();
        private bool answering;

        public Dialogs()
        {
            timer.Tick += OnTick;
            timer.Start();
        }

        public Dialogs Then(string button, Action<Form> fill = null)
        {
            answers.Enqueue(form => { if (fill != null) fill(form); Ui.Click(form, button); });
            return this;
        }

        /// <summary>Types a path into a file dialog and presses its Open or Save button.</summary>
        public Dialogs File(string path, string button)
        {
            return Then(button, form => Ui.All(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path);
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (answering) return;
            // A dialog that has its result already is closing and is not answered twice.
            Form dialog = Application.OpenForms.Cast<Form>().ToList().LastOrDefault(f => f.Modal && f.Visible && f.DialogResult == DialogResult.None);
            if (dialog == null) return;
            FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            Seen.Add(dialog.Text + ": " + (text == null ? string.Empty : text.GetValue(dialog)));
            Action<Form> answer = answers.Count > 0 ? answers.Dequeue() : f => f.Close();
            // Mono does not tick a timer again inside its own Tick, so the answer runs after it
            // returns: a message box that the answer opens is then answered too.
            answering = true;
            dialog.BeginInvoke(new MethodInvoker(() => { answering = false; answer(dialog); }));
        }

        public void Dispose() { timer.Dispose(); }
    }

    /// <summary>Asks the audio device, as AudioEngine does, what its one alias is doing.</summary>
    internal static class Device
    {
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder result, int resultLength, IntPtr callback);

        public static string Mode()
        {
            StringBuilder value = new StringBuilder(128);
            return mciSendString("status JalronixAkilliZilMedia mode", value, value.Capacity, IntPtr.Zero) == 0 ? value.ToString() : "closed";
        }
    }
}
