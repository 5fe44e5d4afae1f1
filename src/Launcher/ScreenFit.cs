using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Подбирает режим экрана под реальный рабочий стол пользователя и приводит
    /// savedata/OptionInfo.lua к нему до запуска игры, чтобы окно игры не уходило за кромки экрана.
    /// Меняются только 8 ключей блока OptionInfoList — никаких иных строк.
    /// </summary>
    public static class ScreenFit
    {
        // Запас по углам окна относительно рабочей зоны, чтобы окно не вылезало за кромки.
        private const int FrameMargin = 80;

        /// <summary>
        /// Выбор экрана под рабочий стол: сначала с запасом по углам, если не влезает — с меньшим
        /// запасом, затем строго под рабочую зону; если и базовое разрешение не влезает — минимальный режим.
        /// </summary>
        public static ScreenChoice Choose(int overrideW, int overrideH, bool fullscreen)
        {
            var c = new ScreenChoice();
            // Defaults cover the case where no primary screen can be read; the work area is the
            // full height minus a 48 px taskbar, the same rule an override gets below.
            Rectangle full = new Rectangle(0, 0, 1920, 1080), work = new Rectangle(0, 0, 1920, 1032);
            try
            {
                var s = Screen.PrimaryScreen;
                if (s != null) { full = s.Bounds; work = s.WorkingArea; }
            }
            catch { }
            // An override replaces both rectangles; its work height keeps at least 480 px, so
            // 1920x500 gives a work area of 1920x480.
            if (overrideW > 0 && overrideH > 0) { full = new Rectangle(0, 0, overrideW, overrideH); work = new Rectangle(0, 0, overrideW, Math.Max(480, overrideH - 48)); }
            c.ScreenW = full.Width; c.ScreenH = full.Height; c.WorkW = work.Width; c.WorkH = work.Height;

            if (fullscreen)
            {
                // Fullscreen takes the whole monitor, taskbar included, and skips the search for a
                // windowed mode.
                c.Fullscreen = true; c.Width = full.Width; c.Height = full.Height;
                c.Reason = "полный экран (по настройке)";
                return c;
            }

            // Перебираем запасы от большего к меньшему; первый режим не меньше 1024x768 берём сразу.
            int[] margins = { FrameMargin, 40, 0 };
            // Holds the largest mode found so far that is smaller than 1024x768, used when no
            // margin gives a full-size mode.
            int[] best = null;
            foreach (int m0 in margins)
            {
                int[] r = Pick(work, m0);
                if (r == null) continue;
                // With margin 0, a mode that only just fits becomes the fallback if nothing better
                // was recorded.
                if (best == null && m0 == 0) best = r; // запасной выбор: максимум строго под рабочую зону
                // The first mode of at least 1024x768 wins at once, so a larger margin takes
                // priority over a larger window.
                if (r[0] >= 1024 && r[1] >= 768)
                {
                    c.Width = r[0]; c.Height = r[1];
                    c.Reason = "окно по центру, запас " + m0 + " px";
                    return c;
                }
                // Compared by pixel area, so 1024x576 (589824) beats 800x600 (480000).
                if (best == null || r[0] * r[1] > best[0] * best[1]) best = r;
            }
            // Reached only when every fitting mode is under 1024x768, for example on a 1024x600
            // work area.
            if (best != null) { c.Width = best[0]; c.Height = best[1]; c.Reason = "окно (экран небольшой)"; return c; }
            // не влезает даже базовый режим без запаса
            c.Width = work.Width < 800 ? 640 : 800; c.Height = work.Width < 800 ? 480 : 600;
            // Reached only when no mode from the table fits, not even 640x480 with no margin.
            c.Reason = "экран совсем маленький — минимальный режим";
            return c;
        }

        /// <summary>
        /// Order matters: Pick returns the first match of at least 1024x768, else the first smaller
        /// one. The 16:9 modes come before the 16:10 and 4:3 ones, so on a tall work area 1920x1080
        /// is chosen ahead of 1920x1200.
        /// </summary>
        private static readonly int[][] Resolutions = new[] {
            new[]{2560,1440}, new []{1920,1080}, new[]{1600,900}, new[]{1366,768},
            new[]{1280,720}, new[]{1024,576}, new[]{1920,1200}, new[]{1680,1050},
            new[]{1440,900}, new[]{1280,800}, new[]{1152,864}, new[]{1024,768}, new[]{800,600}, new[]{640,480} };

        /// <summary>
        /// Первый режим из набора, который влезает в рабочую зону с запасом.
        /// </summary>
        private static int[] Pick(Rectangle work, int margin)
        {
            // Entries wider than 1920, such as 2560x1440, are always skipped, so the result is
            // never wider than 1920.
            int maxW = 1920; // шире не берём
            int[] small = null;
            foreach (int[] m in Resolutions)
            {
                int w = m[0], h = m[1];
                if (w > maxW) continue;
                // The margin is added to each dimension in full. With margin 80 on a 1920x1032
                // work area, 1920 does not fit, and 1600x900 is chosen because 1680 and 900 still
                // fit.
                if (w + margin <= work.Width && h + margin <= work.Height)
                {
                    if (w >= 1024 && h >= 768) return new[] { w, h };
                    if (small == null) small = new[] { w, h };
                }
            }
            // Null means that even 640x480 plus the margin does not fit.
            return small;
        }

        /// <summary>
        /// Пишет в savedata/OptionInfo.lua режим под рабочий стол.
        /// Трогает только 8 ключей блока OptionInfoList; остальное не трогаем.
        /// Возвращает true, если файл реально изменился.
        /// </summary>
        public static bool Apply(string installDir, ScreenChoice c, bool force, Action<string> log, out string note)
        {
            note = "";
            try
            {
                string saveDir = Path.Combine(installDir, "savedata");
                // CreateDirectory also builds any missing parent folders.
                if (!Directory.Exists(saveDir)) Directory.CreateDirectory(saveDir);
                string lua = Path.Combine(saveDir, "OptionInfo.lua");
                string backup = lua + ".bak-launcher";
                if (!File.Exists(lua))
                {
                    string tpl = ReadTemplate();
                    if (tpl == null) { log("настройки экрана: шаблон OptionInfo.lua не найден в лаунчере"); return false; }
                    // Latin-1 maps each byte to exactly one char and back, so bytes outside ASCII
                    // in the file survive the round trip unchanged.
                    File.WriteAllBytes(lua, Latin1.GetBytes(tpl));
                    log("настройки экрана: создали OptionInfo.lua из шаблона");
                }
                // The backup is made only once, before the first edit. Later runs leave it alone,
                // so it keeps the earliest state the launcher saw, which Fallback restores from.
                if (!File.Exists(backup)) { File.Copy(lua, backup, false); log("настройки экрана: бэкап " + Path.GetFileName(backup)); }

                byte[] before = File.ReadAllBytes(lua);
                string txt = Latin1.GetString(before);
                // New lines are added with the file's own line ending, so the endings are not
                // mixed.
                bool crlf = txt.IndexOf("\r\n", StringComparison.Ordinal) >= 0;

                // Позиция окна — по центру рабочей зоны.
                Rectangle workR = new Rectangle(0, 0, c.WorkW > 0 ? c.WorkW : c.ScreenW, c.WorkH > 0 ? c.WorkH : c.ScreenH);
                // Clamped at 0, so a window larger than the work area starts at the corner rather
                // than at a negative position. For example, 1600x900 on 1920x1032 gives (160,66).
                int posX = Math.Max(0, (workR.Width - c.Width) / 2), posY = Math.Max(0, (workR.Height - c.Height) / 2);

                string nl = crlf ? "\r\n" : "\n";
                var kv = new Dictionary<string, string>();
                kv["ISFULLSCREENMODE"] = c.Fullscreen ? "1" : "0";
                kv["WIDTH"] = c.Width.ToString(CultureInfo.InvariantCulture);
                kv["HEIGHT"] = c.Height.ToString(CultureInfo.InvariantCulture);
                kv["OLD_WIDTH"] = c.Width.ToString(CultureInfo.InvariantCulture);
                kv["OLD_HEIGHT"] = c.Height.ToString(CultureInfo.InvariantCulture);
                kv["BITPERPIXEL"] = "32";
                kv["Window_XPos"] = posX.ToString(CultureInfo.InvariantCulture);
                kv["Window_YPos"] = posY.ToString(CultureInfo.InvariantCulture);
                foreach (var p in kv)
                {
                    // The value runs to the end of the line, so anything after it on the same
                    // line, such as a trailing comment, is replaced too. Every matching line is
                    // rewritten.
                    var rx = new Regex("OptionInfoList\\[\"" + Regex.Escape(p.Key) + "\"\\]\\s*=\\s*[^\\r\\n]*");
                    string line = "OptionInfoList[\"" + p.Key + "\"] = " + p.Value;
                    // A key that is missing is appended at the end of the file, so the game still
                    // reads it.
                    if (rx.IsMatch(txt))
                        txt = rx.Replace(txt, line);
                    else
                        txt = txt + nl + line + nl;
                }

                byte[] after = Latin1.GetBytes(txt);
                // Comparing bytes avoids rewriting the file, and changing its timestamp, when
                // nothing differs.
                bool same = after.Length == before.Length;
                if (same) for (int i = 0; i < before.Length; i++) if (before[i] != after[i]) { same = false; break; }
                if (same)
                {
                    note = "экран " + c.Text + " — настройки уже стояли";
                    log("настройки экрана: без изменений (" + c.Text + ")");
                    return false;
                }
                File.WriteAllBytes(lua, after);
                note = "экран " + c.Text + " — настройки подставлены автоматически";
                log("настройки под экран: " + c.Width + "x" + c.Height + ", " + (c.Fullscreen ? "полный экран" : "окно")
                    + ", 32 бит, окно " + posX + "x" + posY + " (" + c.Reason + ")");
                return true;
            }
            catch (Exception e)
            {
                log("настройки экрана: ошибка " + e.Message);
                note = "не удалось применить настройки экрана";
                // Any error is logged and reported as no change, so the launch can go on.
                return false;
            }
        }

        /// <summary>
        /// Аварийный фолбэк: ставим 1024x768, 16 бит, окно. Берём текст из бэкапа, если он есть,
        /// иначе чиним текущий файл по месту.
        /// </summary>
        public static void Fallback(string installDir, Action<string> log, out string note)
        {
            note = "";
            try
            {
                string lua = Path.Combine(installDir, "savedata", "OptionInfo.lua");
                string backup = lua + ".bak-launcher";
                // Read before anything is written; it is used as the source when there is no
                // backup.
                byte[] before = File.Exists(lua) ? File.ReadAllBytes(lua) : null;
                string txt;
                // The backup is preferred so that any other settings return to their earliest
                // saved state before the safe values are forced in.
                if (File.Exists(backup))
                {
                    txt = Latin1.GetString(File.ReadAllBytes(backup));
                    log("настройки экрана: откат из бэкапа");
                }
                else if (before != null)
                {
                    txt = Latin1.GetString(before);
                }
                else
                {
                    note = "нет файла настроек — нечего откатывать";
                    log("настройки экрана: нечего откатывать");
                    return;
                }
                bool crlf = txt.IndexOf("\r\n", StringComparison.Ordinal) >= 0;
                string nl = crlf ? "\r\n" : "\n";
                var kv = new Dictionary<string, string>();
                kv["ISFULLSCREENMODE"] = "0";
                kv["WIDTH"] = "1024";
                kv["HEIGHT"] = "768";
                kv["OLD_WIDTH"] = "1024";
                kv["OLD_HEIGHT"] = "768";
                // A mode with 16-bit colour and the window in the top-left corner at 1024x768.
                kv["BITPERPIXEL"] = "16";
                kv["Window_XPos"] = "0";
                kv["Window_YPos"] = "0";
                foreach (var p in kv)
                {
                    var rx = new Regex("OptionInfoList\\[\"" + Regex.Escape(p.Key) + "\"\\]\\s*=\\s*[^\\r\\n]*");
                    string line = "OptionInfoList[\"" + p.Key + "\"] = " + p.Value;
                    if (rx.IsMatch(txt)) txt = rx.Replace(txt, line); else txt = txt + nl + line + nl;
                }
                // старый файл сохраняем рядом с меткой
                if (File.Exists(lua)) File.Copy(lua, lua + ".failed-launcher", true);
                // The current file is copied aside first, overwriting any older copy, so the
                // failing settings can still be inspected.
                File.WriteAllBytes(lua, Latin1.GetBytes(txt));
                note = "настройки экрана: аварийный режим 1024×768 / 16 бит";
                log("настройки экрана: аварийный фолбэк 1024x768, 16 бит (старый файл " + Path.GetFileName(lua) + ".failed-launcher)");
            }
            catch (Exception e)
            {
                log("настройки экрана: фолбэк не удался: " + e.Message);
                note = "фолбэк настроек экрана не удался";
            }
        }

        private static Encoding Latin1
        {
            // Code page 28591 is ISO-8859-1.
            get { return Encoding.GetEncoding(28591); }
        }

        /// <summary>Шаблон OptionInfo.lua из ресурсов лаунчера; null, если его нет.</summary>
        private static string ReadTemplate()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream rs = asm.GetManifestResourceStream("resources.OptionInfo.template.lua"))
                {
                    if (rs == null) return null;
                    // Read as Latin-1 so that GetBytes in Apply gives back the template's exact
                    // bytes.
                    using (var sr = new StreamReader(rs, Latin1))
                        return sr.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }
    }

}
