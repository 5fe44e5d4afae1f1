/*
 * Keeps the client's root executable in line with the font setting by copying one of three
 * variants from files\ over TargetRel. Preferred maps FontSize to a variant, and Ensure copies it
 * with fallbacks, skipping the copy when the target already has identical content. ForceNormal is
 * a separate recovery path that prefers the normal variant whatever the setting.
 */
using System;
using System.IO;

namespace PelnoVio.Launcher4 {
    // Варианты клиентского exe; выбранный копируется в корень клиента как Ragexe.exe.
    //   files\Ragexe-normal.exe    — обычный шрифт
    //   files\Ragexe-largefont.exe — крупный шрифт (FontSize=large)
    //   files\Ragexe-nofonts.exe   — режим совместимости (FontSize=compat)
    public static class ClientExe {
        public const string NormalRel = "files\\Ragexe-normal.exe";
        public const string LargeRel = "files\\Ragexe-largefont.exe";
        public const string NoFontsRel = "files\\Ragexe-nofonts.exe";
        public const string TargetRel = "Ragexe.exe";

        /// <summary>
        /// Case-insensitive, so "Large" or "LARGE" also match; any other value, including null,
        /// gives false.
        /// </summary>
        public static bool IsLarge(Config cfg) {
            return string.Equals(cfg.FontSize, "large", StringComparison.OrdinalIgnoreCase);
        }

        // режим совместимости — отдельный файл-вариант без TTF-шрифтов
        public static bool IsCompat(Config cfg) {
            return string.Equals(cfg.FontSize, "compat", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compat is checked first, and every value that is neither compat nor large falls back to
        /// the normal variant.
        /// </summary>
        static string Preferred(Config cfg) {
            return IsCompat(cfg) ? NoFontsRel : (IsLarge(cfg) ? LargeRel : NormalRel);
        }

        /// <summary>
        /// Text used only in the log message after a copy.
        /// </summary>
        static string Label(string rel) {
            if (rel == LargeRel) return "крупный шрифт (font=large(+2))";
            if (rel == NoFontsRel) return "режим совместимости (стоковые шрифты)";
            return "обычный";
        }

        // null — ок. Цепочка выбора: нужный вариант → остальные; если вариантов нет,
        // текущий Ragexe.exe остаётся на месте.
        public static string Ensure(Config cfg) {
            try {
                string dir = cfg.InstallDir;
                // A missing install directory is not treated as an error and returns null.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
                string pick = Preferred(cfg);
                string src = Path.Combine(dir, pick);
                if (!File.Exists(src)) {
                    // нужного варианта нет — страховка: любой другой
                    foreach (string alt in new string[] { NormalRel, NoFontsRel, LargeRel }) {
                        string a = Path.Combine(dir, alt);
                        if (File.Exists(a)) {
                            Log.Warn("Ragexe.exe: нет " + pick + " — использую " + alt);
                            pick = alt;
                            src = a;
                            break;
                        }
                    }
                }
                string target = Path.Combine(dir, TargetRel);
                // With no variant at all, an existing target is kept and counted as success. Only
                // when the target is missing too does it return an error naming the preferred
                // variant.
                if (!File.Exists(src)) {
                    if (File.Exists(target)) {
                        Log.Warn("Ragexe.exe: в files\\ нет вариантов клиента — оставляю текущий exe; обновите клиент в лаунчере");
                        return null;
                    }
                    return "нет " + Preferred(cfg);
                }
                // Lengths are compared before hashing, so a size difference leads straight to the
                // copy without reading both files. A hashing error also falls through to the copy.
                if (File.Exists(target) && new FileInfo(target).Length == new FileInfo(src).Length) {
                    try {
                        if (string.Equals(Http.HashFile(target), Http.HashFile(src), StringComparison.OrdinalIgnoreCase)) return null;
                    } catch { }
                }
                // Overwrites the target; any exception from here on is logged and returned as its
                // message.
                File.Copy(src, target, true);
                Log.Info("Ragexe.exe: применён " + Label(pick) + " (" + pick + ")");
                return null;
            } catch (Exception ex) {
                Log.Warn("Ragexe.exe: " + ex.Message);
                return ex.Message;
            }
        }

        // После exit code 740: копируем в корень обычный вариант (если его нет — любой
        // другой из files\). Возвращает имя скопированного файла или null.
        public static string ForceNormal(Config cfg) {
            try {
                string dir = cfg.InstallDir;
                if (string.IsNullOrEmpty(dir)) return null;
                // Unlike Ensure, it ignores FontSize, does not check that the directory exists and
                // always overwrites without comparing content.
                string src = Path.Combine(dir, NormalRel);
                if (!File.Exists(src)) {
                    foreach (string alt in new string[] { NoFontsRel, LargeRel }) {
                        string a = Path.Combine(dir, alt);
                        if (File.Exists(a)) { src = a; break; }
                    }
                }
                if (!File.Exists(src)) return null;
                string target = Path.Combine(dir, TargetRel);
                File.Copy(src, target, true);
                return Path.GetFileName(src);
            } catch (Exception ex) {
                Log.Warn("Ragexe.exe: замена после 740 не удалась: " + ex.Message);
                return null;
            }
        }
    }
}
