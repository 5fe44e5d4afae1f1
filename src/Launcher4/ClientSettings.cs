/*
 * Manages the client's savedata folder. It reads the release version from the cached manifest and
 * keeps a version marker file inside savedata. Reset moves savedata to a timestamped backup before
 * recreating it. It then reapplies the graphics options and writes the marker last, so the marker
 * ends up in the freshly created folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelnoVio.Launcher4 {
    // Пользовательские UI-настройки клиента хранятся рядом с клиентом:
    //   <client>\savedata\
    // Бэкап не удаляется никогда; если перенос не удался, savedata остаётся как есть.
    public static class ClientSettings {
        public const string MarkerName = ".dsh-client-version";
        public const string SavedataName = "savedata";

        // Версия релиза из кэша манифеста; null, если кэша нет.
        public static string CurrentReleaseVersion(Config cfg) {
            // Any read or parse error yields null, as does a manifest without a version key.
            try {
                string path = cfg.ReleaseCachePath;
                if (!File.Exists(path)) return null;
                Dictionary<string, object> root = J.Obj(J.Parse(File.ReadAllText(path)));
                return J.Str(root, "version", null);
            } catch {
                return null;
            }
        }

        public static string MarkerPath(Config cfg) {
            return Path.Combine(Path.Combine(cfg.InstallDir, SavedataName), MarkerName);
        }

        public static string ReadMarker(Config cfg) {
            try {
                string p = MarkerPath(cfg);
                // The content is trimmed; a missing or unreadable marker gives null.
                return File.Exists(p) ? File.ReadAllText(p).Trim() : null;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// A null version is stored as "manual", in UTF-8 without a byte-order mark. Failures are
        /// only logged, so callers cannot tell whether the marker was written.
        /// </summary>
        static void WriteMarker(Config cfg, string version) {
            try {
                string p = MarkerPath(cfg);
                string dir = Path.GetDirectoryName(p);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(p, version ?? "manual", new UTF8Encoding(false));
            } catch (Exception ex) {
                Log.Warn("маркер savedata: " + ex.Message);
            }
        }

        public static string EnsureMigration(Config cfg, string releaseVersion) {
            return null;
        }

        // Чистый savedata + backup старого. Бэкап не удаляется никогда.
        public static bool Reset(Config cfg, string version, out string backupDir) {
            backupDir = null;
            try {
                string sd = Path.Combine(cfg.InstallDir, SavedataName);
                if (Directory.Exists(sd)) {
                    // The backup name uses local time to the second. On a collision a numeric
                    // suffix starting at -2 is added, so a second backup in the same second gets
                    // -2 and the next -3.
                    string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    backupDir = Path.Combine(cfg.InstallDir, "savedata-backup-" + ts);
                    int n = 1;
                    while (Directory.Exists(backupDir)) {
                        backupDir = Path.Combine(cfg.InstallDir, "savedata-backup-" + ts + "-" + (++n));
                    }
                    try {
                        Directory.Move(sd, backupDir);
                    } catch (Exception ex) {
                        // бэкап не удался — savedata оставляем как есть, сброс провален
                        Log.Warn("savedata не переименована: " + ex.Message);
                        return false;
                    }
                }
                // Also reached when no savedata existed; then backupDir stays null and an empty
                // folder is created.
                Directory.CreateDirectory(sd);
                // A failure to apply the graphics options is logged but does not fail the reset.
                try { GameOptions.ApplyGraphics(cfg); }
                catch (Exception ex) { Log.Warn("OptionInfo после сброса: " + ex.Message); }
                WriteMarker(cfg, version ?? "manual");
                Log.Info("savedata сброшена" + (backupDir != null ? " → " + Path.GetFileName(backupDir) : "") + ", маркер " + (version ?? "manual"));
                // Returns true even if writing the marker failed, since WriteMarker only logs.
                return true;
            } catch (Exception ex) {
                Log.Warn("сброс savedata: " + ex.Message);
                return false;
            }
        }
    }
}
