/*
 * Holds the launcher's fixed colour palette and its font set. Theme.Init must run before the Font
 * fields are read. It stores the scale and loads embedded font files into a private collection. It
 * then picks families by substrings of their names and builds each Font in pixels times Scale,
 * falling back to a system family when an embedded one is missing or fails. S and SF apply the
 * same Scale to layout numbers.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PelnoVio.Launcher
{
    /// <summary>Палитра лаунчера: тёмный синий + циан.</summary>
    public static class Pal
    {
        public static readonly Color Bg = Color.FromArgb(0x05, 0x05, 0x10);
        public static readonly Color BgDeep = Color.FromArgb(0x03, 0x04, 0x0B);
        public static readonly Color Card = Color.FromArgb(0x09, 0x0C, 0x16);
        public static readonly Color CardHi = Color.FromArgb(0x0D, 0x12, 0x20);
        public static readonly Color Cyan = Color.FromArgb(0x00, 0xE5, 0xFF);
        public static readonly Color CyanBright = Color.FromArgb(0x78, 0xF4, 0xFF);
        public static readonly Color Text = Color.FromArgb(0xEC, 0xF7, 0xFF);
        public static readonly Color TextDim = Color.FromArgb(0x8C, 0xA2, 0xB8);
        public static readonly Color TextFaint = Color.FromArgb(0x5C, 0x72, 0x88);
        public static readonly Color Green = Color.FromArgb(0x38, 0xE0, 0x80);
        public static readonly Color Amber = Color.FromArgb(0xFF, 0xBA, 0x54);
        public static readonly Color Red = Color.FromArgb(0xFF, 0x6E, 0x6E);
        /// <summary>
        /// Semi-transparent cyan with alpha 0x24 (36 of 255) and 0x5A (90 of 255). A new Color is
        /// built on each access.
        /// </summary>
        public static Color BorderC { get { return Color.FromArgb(0x24, 0x00, 0xE5, 0xFF); } }
        public static Color BorderHi { get { return Color.FromArgb(0x5A, 0x00, 0xE5, 0xFF); } }
        /// <summary>
        /// a must be 0–255, or Color.FromArgb throws ArgumentException.
        /// </summary>
        public static Color CyanAlpha(int a) { return Color.FromArgb(a, 0x00, 0xE5, 0xFF); }
        public static Color WhiteAlpha(int a) { return Color.FromArgb(a, 0xEC, 0xF7, 0xFF); }
    }

    /// <summary>Шрифты из ресурсов (Onest, Unbounded, JetBrains Mono), всё в пикселях.</summary>
    public static class Theme
    {
        /// <summary>
        /// Replaced on each Init call. Pick reads its Families after all loads.
        /// </summary>
        static PrivateFontCollection _pfc;
        /// <summary>
        /// Changing Scale after Init affects S and SF but does not rebuild the fonts.
        /// </summary>
        public static float Scale = 1f;

        /// <summary>
        /// These stay null until Init runs.
        /// </summary>
        public static Font Title, Head, Big, Body, BodyB, Mono, MonoSm, MonoLg;

        /// <summary>Масштабированное целое.</summary>
        public static int S(float v) { return (int)Math.Round(v * Scale); }
        public static float SF(float v) { return v * Scale; }

        public static void Init(float scale) { Init(scale, true); }
        public static void Init(float scale, bool log)
        {
            Theme.Scale = scale;
            _pfc = new PrivateFontCollection();
            Load("fonts.Onest-Regular.ttf");
            Load("fonts.Onest-SemiBold.ttf");
            Load("fonts.Unbounded-SemiBold.ttf");
            Load("fonts.JetBrainsMono-Regular.ttf");
            string names = "";
            foreach (FontFamily ff in _pfc.Families) names += (names.Length > 0 ? ", " : "") + ff.Name;
            if (log) Log.Info("шрифты: " + (names.Length > 0 ? names : "системные"));

            // onestSB is null when no semibold face was loaded. BodyB then uses the regular family
            // with FontStyle.Bold instead.
            FontFamily onest = Pick("Onest", null), onestSB = Pick("Onest", "SemiBold");
            FontFamily unb = Pick("Unbounded", "SemiBold") ?? Pick("Unbounded", null);
            FontFamily mono = Pick("JetBrains Mono", null);

            // The first size is for the embedded family and the second triple is the system
            // fallback. Both sizes are pixels before scaling.
            Title = Make(unb, 24, FontStyle.Bold, "Segoe UI", 17, FontStyle.Bold);
            Head = Make(unb, 34, FontStyle.Bold, "Segoe UI", 22, FontStyle.Bold);
            Big = Make(unb, 30, FontStyle.Bold, "Segoe UI", 20, FontStyle.Bold);
            Body = Make(onest, 14, FontStyle.Regular, "Segoe UI", 12, FontStyle.Regular);
            BodyB = Make(onestSB ?? onest, 15, onestSB != null ? FontStyle.Regular : FontStyle.Bold, "Segoe UI", 12, FontStyle.Bold);
            Mono = Make(mono, 11, FontStyle.Regular, "Consolas", 10, FontStyle.Regular);
            MonoSm = Make(mono, 10, FontStyle.Regular, "Consolas", 9, FontStyle.Regular);
            MonoLg = Make(mono, 13, FontStyle.Regular, "Consolas", 12, FontStyle.Regular);
        }

        /// <summary>
        /// Failures are only logged. A missing font just leads Make to use its system fallback.
        /// </summary>
        static void Load(string resource)
        {
            try
            {
                Assembly a = Assembly.GetExecutingAssembly();
                using (Stream rs = a.GetManifestResourceStream(resource))
                {
                    if (rs == null) { Log.Warn("шрифт не найден в ресурсах: " + resource); return; }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        byte[] buf = new byte[32768]; int n;
                        while ((n = rs.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                        byte[] data = ms.ToArray();
                        // AddMemoryFont takes a pointer, so the bytes are copied into unmanaged
                        // memory first.
                        IntPtr ptr = Marshal.AllocCoTaskMem(data.Length);
                        Marshal.Copy(data, 0, ptr, data.Length);
                        _pfc.AddMemoryFont(ptr, data.Length); // ptr и data живут до конца процесса — free не нужен
                    }
                }
            }
            catch (Exception e) { Log.Warn("шрифт " + resource + ": " + e.Message); }
        }

        /// <summary>
        /// Matches by substring of the family name, case-insensitive. With styleContains null, it
        /// returns a plain-named face, or else the last non-bold match. Otherwise it returns the
        /// first face whose name contains the style.
        /// </summary>
        static FontFamily Pick(string familyContains, string styleContains)
        {
            FontFamily pick = null;
            foreach (FontFamily ff in _pfc.Families)
            {
                bool famMatch = ff.Name.IndexOf(familyContains, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!famMatch) continue;
                if (styleContains == null)
                {
                    // обычный: пропускаем SB/SemiBold/Bold
                    if (ff.Name.IndexOf("SB", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ff.Name.IndexOf("SemiBold", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ff.Name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    pick = ff;
                    // For example, "Onest" (5 chars) is within 5 + 2 and is returned at once.
                    // Longer names stay only as a candidate, and later matches overwrite it.
                    if (ff.Name.Length <= familyContains.Length + 2) return ff; // Onest / Unbounded / JetBrains Mono ровно
                }
                else
                {
                    bool styMatch = ff.Name.IndexOf(styleContains, StringComparison.OrdinalIgnoreCase) >= 0;
                    // "SemiBold" also accepts a name ending in "SB".
                    if (!styMatch && string.Equals(styleContains, "SemiBold", StringComparison.OrdinalIgnoreCase))
                        styMatch = ff.Name.EndsWith("SB", StringComparison.OrdinalIgnoreCase); // Onest SB
                    // When no face of the wanted style is found, null is returned.
                    if (styMatch) return ff;
                }
            }
            return pick;
        }

        static Font Make(FontFamily family, float px, FontStyle style, string sysFamily, float sysPx, FontStyle sysStyle)
        {
            if (family != null)
            {
                // The Font constructor throws when the family lacks the requested style. That case
                // and any other failure drop through to the system family.
                try { return new Font(family, SF(px), style, GraphicsUnit.Pixel); } catch { }
            }
            return new Font(sysFamily, SF(sysPx), sysStyle, GraphicsUnit.Pixel);
        }
    }
}
