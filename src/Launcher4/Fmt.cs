/*
 * Turns byte counts, speeds, durations, dates, counts and hashes into short display strings in the
 * ru-RU culture, so decimals use a comma. Every method is static and independent, with no shared
 * state besides the culture.
 */
using System;
using System.Globalization;
using System.Text;

namespace PelnoVio.Launcher4
{
    /// <summary>
    /// Форматирование для RU: размеры, скорость, ETA в минутах/часах, короткий вид SHA.
    /// </summary>
    public static class Fmt
    {
        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        public static string Size(long bytes)
        {
            if (bytes < 0) return "—";
            double b = bytes;
            // Units step by 1024, and precision grows with the unit: 512 gives "512 Б", 5242880
            // gives "5,0 МБ", and a negative size shows a dash.
            if (b < 1024) return b.ToString("0", Ru) + " Б";
            if (b < 1024 * 1024) { double k = b / 1024; return k.ToString("0", Ru) + " КБ"; }
            if (b < 1024 * 1024 * 1024) { double m = b / (1024.0 * 1024); return m.ToString("0.0", Ru) + " МБ"; }
            double g = b / (1024.0 * 1024 * 1024); return g.ToString("0.00", Ru) + " ГБ";
        }

        public static string SizeGb(long bytes)
        {
            double gb = bytes / (1024.0 * 1024 * 1024);
            return gb.ToString("0.0", Ru);
        }

        public static string Speed(double bps)
        {
            // A speed of one byte per second or less, including zero, shows a dash.
            if (bps <= 1) return "—";
            if (bps < 1024) return bps.ToString("0", Ru) + " Б/с";
            if (bps < 1024.0 * 1024) { double k = bps / 1024; return k.ToString("0.0", Ru) + " КБ/с"; }
            return (bps / (1024.0 * 1024)).ToString("0.0", Ru) + " МБ/с";
        }

        public static string Eta(TimeSpan t)
        {
            if (t <= TimeSpan.Zero) return "—";
            if (t.TotalSeconds < 5) return "меньше 5 с";
            // Hours pair with the Minutes component, not total minutes: 3725 s becomes "~1 ч 2
            // мин", and 95 s becomes "~1 мин 35 с".
            if (t.TotalHours >= 1) return string.Format(Ru, "~{0} ч {1} мин", (int)t.TotalHours, t.Minutes);
            if (t.TotalMinutes >= 1) return string.Format(Ru, "~{0} мин {1} с", (int)t.TotalMinutes, t.Seconds);
            return string.Format(Ru, "~{0} с", (int)t.TotalSeconds);
        }

        public static string Num(long v) { return v.ToString("N0", Ru); }

        public static string Hex(byte[] data)
        {
            if (data == null) return "";
            var sb = new StringBuilder(data.Length * 2);
            for (int i = 0; i < data.Length; i++) sb.Append(data[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static string ShortHash(string sha, int head, int tail)
        {
            if (string.IsNullOrEmpty(sha)) return "—";
            // Shortening saves nothing when the string is no longer than head + tail + 1, so it is
            // returned whole.
            if (sha.Length <= head + tail + 1) return sha;
            return sha.Substring(0, head) + "…" + sha.Substring(sha.Length - tail);
        }

        public static string Clock(DateTime local)
        {
            return local.ToString("HH:mm:ss", Ru);
        }

        public static string Date(DateTime local)
        {
            return local.ToString("dd.MM.yyyy HH:mm", Ru);
        }

        public static string Plural(long n, string one, string few, string many)
        {
            // Russian plural rule on the last two digits: 1, 21 and 101 take one; 2–4 and 22–24
            // take few; 11–19, including 111 and 112, and everything else take many.
            long m = Math.Abs(n) % 100;
            long t = m % 10;
            if (m > 10 && m < 20) return many;
            if (t == 1) return one;
            if (t >= 2 && t <= 4) return few;
            return many;
        }
    }
}
