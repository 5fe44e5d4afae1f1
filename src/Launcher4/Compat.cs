/*
 * Prepares the game folder and the current user's registry before the client starts. ApplyFont
 * copies the selected Ragexe variant over Ragexe.exe, and skips the copy when the SHA-256 hashes
 * already match. ApplyDpi writes a compatibility-layer value under HKCU, named by the full exe
 * path, and saves any earlier non-DPI value into the config. Both Apply methods return null when
 * there is nothing to report and a player-facing message on failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace PelnoVio.Launcher4
{
    public static class Compat
    {
        /// <summary>
        /// Must name the same file that GameLaunch starts, because the font copy and the registry
        /// value name both target this path.
        /// </summary>
        public const string ExeName = "Ragexe.exe";
        private const string LayersKey =
            @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

        /// <summary>
        /// Подставить exe с выбранным шрифтом (brand / large / normal) в папке игры копированием.
        /// </summary>
        public static string ApplyFont(Config cfg)
        {
            string active = Path.Combine(cfg.InstallDir, ExeName);
            // Any FontSize other than brand or large selects Ragexe-normal.exe, and that includes
            // compat.
            string src = Path.Combine(cfg.InstallDir,
                cfg.FontSize == "brand" ? "Ragexe-brand.exe"
                : cfg.FontSize == "large" ? "Ragexe-large.exe"
                : "Ragexe-normal.exe");
            if (!File.Exists(src))
            {
                // If the variant is missing, an existing Ragexe.exe is kept silently; a message
                // comes back only when neither file exists.
                if (File.Exists(active)) return null;
                return "нет Ragexe-normal/large.exe — оставляю Ragexe.exe как есть";
            }
            try
            {
                if (File.Exists(active)
                    && string.Equals(Sha(active), Sha(src), StringComparison.OrdinalIgnoreCase))
                    return null;
                // Copying to a temporary name first means a failed copy leaves the current
                // Ragexe.exe intact; the old file is deleted only once the full copy exists.
                string tmp = active + ".launcher-tmp";
                File.Copy(src, tmp, true);
                // Clears read-only so the Delete below can succeed; a failure here, such as a
                // missing file, is ignored.
                try { File.SetAttributes(active, FileAttributes.Normal); } catch { }
                if (File.Exists(active)) File.Delete(active);
                File.Move(tmp, active);
                Log.Info("шрифт: " + Path.GetFileName(src) + " → Ragexe.exe");
                return null;
            }
            catch (Exception e)
            {
                Log.Warn("шрифт не скопирован: " + e.Message);
                return "не удалось подставить " + Path.GetFileName(src) + ": " + e.Message;
            }
        }

        /// <summary>
        /// DPI-флаг пишется в Layers только когда он включён в настройках;
        /// прежнее значение ключа сохраняется в DpiBackup.
        /// </summary>
        public static string ApplyDpi(Config cfg)
        {
            string exe = Path.Combine(cfg.InstallDir, ExeName);
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(LayersKey))
                {
                    if (key == null) return null;
                    object cur = key.GetValue(exe);
                    if (cfg.DpiLarge)
                    {
                        var old = cur as string;
                        // Only a non-empty value without DPI is backed up, so a later run that
                        // finds the flag already written keeps the saved original; the whole
                        // config is saved at that point.
                        if (!string.IsNullOrEmpty(old) && !old.Contains("DPI"))
                        {
                            cfg.DpiBackup = old;
                            cfg.Save();
                        }
                        // Replaces the whole value, so any other layers it held survive only in
                        // DpiBackup.
                        key.SetValue(exe, "~ DPIUNAWARE", RegistryValueKind.String);
                        Log.Info("DPI: ~ DPIUNAWARE для " + exe);
                    }
                    else Log.Info("DPI: флаг не меняем (выключен в настройках)");
                }
                return null;
            }
            catch (Exception e)
            {
                Log.Warn("DPI-флаг не записан: " + e.Message);
                return "не удалось записать DPI-флаг: " + e.Message;
            }
        }

        public static bool ReadDpi(Config cfg)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(LayersKey))
                {
                    if (key == null) return false;
                    object cur = key.GetValue(Path.Combine(cfg.InstallDir, ExeName));
                    // Any value that contains the substring DPI counts, not only the exact string
                    // ApplyDpi writes; a missing key, a missing value or a registry error yields
                    // false.
                    return cur is string && ((string)cur).Contains("DPI");
                }
            }
            catch { return false; }
        }

        private static string Sha(string path)
        {
            // Lower-case hex of the file's SHA-256; ApplyFont compares the hashes
            // case-insensitively anyway.
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }
}
