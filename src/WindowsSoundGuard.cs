/*
 * Silences and later restores the current user's default Windows event sounds by editing the
 * registry under HKCU. Mute saves each event's original sound path into a side value before
 * clearing it, and Restore puts that value back and deletes it. Both return how many events they
 * changed and log the count.
 */
using System;
using Microsoft.Win32;

namespace Jalronix.AkilliZil.MediaPlayer
{
    internal static class WindowsSoundGuard
    {
        private const string Root = @"AppEvents\Schemes\Apps\.Default";
        private const string BackupName = "AkilliZil_OriginalSound";

        /// <summary>
        /// Opens the key for writing; if the key is missing, it returns 0 without logging.
        /// </summary>
        public static int MuteNotificationSounds()
        {
            int changed = 0;
            using (RegistryKey apps = Registry.CurrentUser.OpenSubKey(Root, true))
            {
                if (apps == null) return 0;
                foreach (string eventName in apps.GetSubKeyNames())
                {
                    using (RegistryKey eventKey = apps.OpenSubKey(eventName, true))
                    using (RegistryKey current = eventKey == null ? null : eventKey.OpenSubKey(".Current", true))
                    {
                        if (current == null) continue;
                        string currentValue = Convert.ToString(current.GetValue(string.Empty, string.Empty));
                        // Events that already have no sound are skipped and are not counted.
                        if (string.IsNullOrEmpty(currentValue)) continue;
                        // The backup is written only once, so muting twice never replaces the
                        // original path with an empty one.
                        if (current.GetValue(BackupName) == null) current.SetValue(BackupName, currentValue);
                        current.SetValue(string.Empty, string.Empty);
                        changed++;
                    }
                }
            }
            AppLog.Write("Windows bildirim sesleri sessize alındı. Değişen olay: " + changed);
            return changed;
        }

        public static int RestoreNotificationSounds()
        {
            int restored = 0;
            using (RegistryKey apps = Registry.CurrentUser.OpenSubKey(Root, true))
            {
                if (apps == null) return 0;
                foreach (string eventName in apps.GetSubKeyNames())
                {
                    using (RegistryKey eventKey = apps.OpenSubKey(eventName, true))
                    using (RegistryKey current = eventKey == null ? null : eventKey.OpenSubKey(".Current", true))
                    {
                        // Only events that have a backup are touched; the backup is removed
                        // afterwards, so a second restore changes nothing.
                        if (current == null || current.GetValue(BackupName) == null) continue;
                        current.SetValue(string.Empty, Convert.ToString(current.GetValue(BackupName)));
                        current.DeleteValue(BackupName, false);
                        restored++;
                    }
                }
            }
            AppLog.Write("Windows bildirim sesleri geri açıldı. Geri yüklenen olay: " + restored);
            return restored;
        }
    }
}
