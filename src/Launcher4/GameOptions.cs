using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelnoVio.Launcher4
{
    /// <summary>
    /// Настройки экрана клиента в savedata\OptionInfo.lua из Config: разрешение (Resolution),
    /// окно или полный экран (Windowed), подгонка под экран (RenderScale = "auto").
    /// Меняются только свои ключи блока OptionInfoList, остальные строки файла не трогаются.
    /// </summary>
    public static class GameOptions
    {
        /// <summary>
        /// Order matters: the first mode that fits the work area is taken, 16:9 before 16:10 and 4:3.
        /// </summary>
        static readonly int[][] Modes = new[] {
            new[]{1920,1080}, new[]{1600,900}, new[]{1366,768}, new[]{1280,720},
            new[]{1680,1050}, new[]{1440,900}, new[]{1280,800}, new[]{1024,768}, new[]{800,600} };

        public static string FilePath(Config cfg) { return Path.Combine(cfg.InstallDir, "savedata", "OptionInfo.lua"); }

        /// <summary>
        /// Всё сразу (после сброса savedata): разрешение, режим экрана, положение окна.
        /// Returns the geometry note, or null.
        /// </summary>
        public static string ApplyGraphics(Config cfg)
        {
            int w, h;
            string fit = TargetSize(cfg, out w, out h);
            if (fit != null) Log.Info("OptionInfo: " + fit);
            var kv = new Dictionary<string, string>();
            kv["WIDTH"] = Num(w);
            kv["HEIGHT"] = Num(h);
            kv["BITPERPIXEL"] = "32";
            Write(cfg, kv);
            return ApplyWindowGeometry(cfg);
        }

        /// <summary>
        /// Перед запуском: только подгонка разрешения под экран, и только при RenderScale = "auto".
        /// Any other value keeps the resolution the player set. Returns a note when WIDTH/HEIGHT changed.
        /// </summary>
        public static string ApplyAutoScaleOnly(Config cfg)
        {
            if (!string.Equals(cfg.RenderScale, "auto", StringComparison.OrdinalIgnoreCase)) return null;
            int w, h;
            string fit = TargetSize(cfg, out w, out h);
            var kv = new Dictionary<string, string>();
            kv["WIDTH"] = Num(w);
            kv["HEIGHT"] = Num(h);
            if (!Write(cfg, kv)) return null;
            return w + "x" + h + (fit != null ? " (" + fit + ")" : "");
        }

        /// <summary>
        /// Режим экрана из Windowed и положение окна по центру рабочей области.
        /// Returns a warning when the window is larger than the work area, otherwise null.
        /// </summary>
        public static string ApplyWindowGeometry(Config cfg)
        {
            Rectangle work = WorkArea();
            int w, h;
            // The size is the one already in the file, so a resolution the player chose in the
            // game stays centred as it is.
            if (!ReadSize(cfg, out w, out h)) ParseResolution(cfg.Resolution, out w, out h);
            var kv = new Dictionary<string, string>();
            kv["ISFULLSCREENMODE"] = cfg.Windowed ? "0" : "1";
            kv["Window_XPos"] = Num(Math.Max(0, (work.Width - w) / 2));
            kv["Window_YPos"] = Num(Math.Max(0, (work.Height - h) / 2));
            Write(cfg, kv);
            if (cfg.Windowed && (w > work.Width || h > work.Height))
                return "окно игры " + w + "x" + h + " больше рабочей области " + work.Width + "x" + work.Height
                    + " — выберите разрешение меньше или --render-scale auto";
            return null;
        }

        /// <summary>
        /// Config.Resolution, or with RenderScale "auto" in a window the first mode that fits the work
        /// area. Returns a note when the size was reduced, otherwise null.
        /// </summary>
        static string TargetSize(Config cfg, out int w, out int h)
        {
            ParseResolution(cfg.Resolution, out w, out h);
            if (!cfg.Windowed || !string.Equals(cfg.RenderScale, "auto", StringComparison.OrdinalIgnoreCase)) return null;
            Rectangle work = WorkArea();
            if (w <= work.Width && h <= work.Height) return null;
            int[] pick = null;
            foreach (int[] m in Modes)
                if (m[0] <= work.Width && m[1] <= work.Height) { pick = m; break; }
            if (pick == null) pick = Modes[Modes.Length - 1];
            string note = cfg.Resolution + " не помещается в " + work.Width + "x" + work.Height + " — " + pick[0] + "x" + pick[1];
            w = pick[0]; h = pick[1];
            return note;
        }

        /// <summary>"1920x1080" → 1920, 1080; anything unreadable gives 1920x1080.</summary>
        static void ParseResolution(string s, out int w, out int h)
        {
            w = 1920; h = 1080;
            string[] parts = (s ?? "").ToLowerInvariant().Split('x', '×');
            int a, b;
            if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out a) && int.TryParse(parts[1].Trim(), out b) && a > 0 && b > 0)
            { w = a; h = b; }
        }

        /// <summary>Primary screen's work area; 1920x1032 when no screen can be read.</summary>
        static Rectangle WorkArea()
        {
            try
            {
                Screen s = Screen.PrimaryScreen;
                if (s != null) return s.WorkingArea;
            }
            catch { }
            return new Rectangle(0, 0, 1920, 1032);
        }

        static bool ReadSize(Config cfg, out int w, out int h)
        {
            w = h = 0;
            string path = FilePath(cfg);
            if (!File.Exists(path)) return false;
            string txt = Latin1.GetString(File.ReadAllBytes(path));
            Match mw = Regex.Match(txt, "OptionInfoList\\[\"WIDTH\"\\]\\s*=\\s*(\\d+)");
            Match mh = Regex.Match(txt, "OptionInfoList\\[\"HEIGHT\"\\]\\s*=\\s*(\\d+)");
            return mw.Success && mh.Success && int.TryParse(mw.Groups[1].Value, out w) && int.TryParse(mh.Groups[1].Value, out h);
        }

        /// <summary>
        /// Replaces each key's line, appends a missing key at the end, creates the file when there is
        /// none. Returns true when the file changed; an unchanged file is not rewritten.
        /// </summary>
        static bool Write(Config cfg, Dictionary<string, string> kv)
        {
            string path = FilePath(cfg);
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            byte[] before = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // Latin-1 maps each byte to one char and back, so other bytes in the file survive as they are.
            string txt = before != null ? Latin1.GetString(before) : "OptionInfoList = {}\r\n";
            string nl = txt.IndexOf("\r\n", StringComparison.Ordinal) >= 0 || before == null ? "\r\n" : "\n";
            foreach (var p in kv)
            {
                var rx = new Regex("OptionInfoList\\[\"" + Regex.Escape(p.Key) + "\"\\]\\s*=\\s*[^\\r\\n]*");
                string line = "OptionInfoList[\"" + p.Key + "\"] = " + p.Value;
                if (rx.IsMatch(txt)) txt = rx.Replace(txt, line);
                else txt = txt + (txt.EndsWith(nl) ? "" : nl) + line + nl;
            }
            byte[] after = Latin1.GetBytes(txt);
            if (before != null && before.Length == after.Length)
            {
                bool same = true;
                for (int i = 0; i < before.Length; i++) if (before[i] != after[i]) { same = false; break; }
                if (same) return false;
            }
            File.WriteAllBytes(path, after);
            Log.Info("OptionInfo.lua: " + string.Join(", ", Pairs(kv)));
            return true;
        }

        static IEnumerable<string> Pairs(Dictionary<string, string> kv)
        {
            foreach (var p in kv) yield return p.Key + "=" + p.Value;
        }

        static string Num(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        static Encoding Latin1 { get { return Encoding.GetEncoding(28591); } }
    }
}
