using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Графика игры: варианты запуска и их порядок, обёртка dgVoodoo (DDraw.dll, D3DImm.dll и
    /// dgVoodoo.conf в папке игры), режим совместимости для Ragnarok.exe, реестр Gravity Soft и
    /// описания всего этого для диагностики.
    /// </summary>
    public static class GfxFit
    {
        /// <summary>Режим совместимости для оконного варианта: 16-битный цвет и без DPI-растяжения окна.</summary>
        const string CompatLayer = "~ DWM8And16BitMitigation HIGHDPIAWARE";
        const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        const string GravityKey = @"Software\Gravity Soft\Ragnarok";
        const string ConfName = "dgVoodoo.conf";

        /// <summary>
        /// Порядок попыток: как есть (Direct3D 11), полный экран, безопасное окно, без обёртки.
        /// </summary>
        public static List<GfxVariant> Chain()
        {
            return new List<GfxVariant> { GfxVariant.D3D11, GfxVariant.FullscreenExclusive, GfxVariant.Windowed, GfxVariant.Native };
        }

        /// <summary>
        /// Ключ варианта для config.json, отчёта о запуске и --gfx-variant.
        /// </summary>
        public static string VariantKey(GfxVariant v)
        {
            switch (v)
            {
                case GfxVariant.Native: return "native";
                case GfxVariant.Windowed: return "windowed";
                case GfxVariant.FullscreenExclusive: return "fullscreen";
                default: return "d3d11";
            }
        }

        public static string VariantName(GfxVariant v)
        {
            switch (v)
            {
                case GfxVariant.Native: return "без обёртки (DirectDraw Windows)";
                case GfxVariant.Windowed: return "безопасное окно 1024×768, 16 бит";
                case GfxVariant.FullscreenExclusive: return "полный экран (dgVoodoo)";
                default: return "Direct3D 11 (dgVoodoo)";
            }
        }

        /// <summary>
        /// Принимает ключ (VariantKey) или имя из перечисления, без учёта регистра; пусто или
        /// неизвестное имя — false.
        /// </summary>
        public static bool ParseVariant(string text, out GfxVariant variant)
        {
            variant = GfxVariant.D3D11;
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim();
            foreach (GfxVariant v in Enum.GetValues(typeof(GfxVariant)))
            {
                if (string.Equals(t, VariantKey(v), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t, v.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    variant = v;
                    return true;
                }
            }
            return false;
        }

        // ---------------- dgVoodoo ----------------

        /// <summary>
        /// Включает или выключает обёртку, не трогая её DLL: ключ [DirectX] DisableAndPassThru в
        /// dgVoodoo.conf передаёт вызовы настоящему DirectDraw Windows. Без файла настроек
        /// включать нечего — обёртка и так работает.
        /// </summary>
        public static void EnableWrappers(string installDir, bool enable, Action<string> log)
        {
            string conf = Path.Combine(installDir, ConfName);
            if (enable && !File.Exists(conf)) return;
            var keys = new List<string[]> { new[] { "DirectX", "DisableAndPassThru", enable ? "false" : "true" } };
            if (EditConf(installDir, keys, log))
                log("графика: обёртка dgVoodoo " + (enable ? "включена" : "выключена — вызовы идут в DirectDraw Windows"));
        }

        /// <summary>
        /// Пишет в dgVoodoo.conf вывод и режим экрана для варианта; файл создаётся, если его нет.
        /// Перед первой правкой файл копируется в dgVoodoo.conf.bak-launcher.
        /// </summary>
        public static void EnsureDgVoodoo(string installDir, GfxVariant variant, Action<string> log, out string note)
        {
            string api = variant == GfxVariant.Windowed ? "bestavailable" : "d3d11_fl10_1";
            bool full = variant == GfxVariant.FullscreenExclusive;
            var keys = new List<string[]>
            {
                new[] { "General", "OutputAPI", api },
                new[] { "General", "FullScreenMode", full ? "true" : "false" }
            };
            note = "dgVoodoo: " + api + ", " + (full ? "полный экран" : "окно");
            bool changed = EditConf(installDir, keys, log);
            log("графика: " + note + (changed ? " — записано в " + ConfName : " — уже стояло"));
        }

        /// <summary>
        /// Меняет значения в dgVoodoo.conf (секция, ключ, значение); строки и комментарии вокруг
        /// остаются. Возвращает true, если файл изменился; ошибка уходит в журнал.
        /// </summary>
        static bool EditConf(string installDir, List<string[]> keys, Action<string> log)
        {
            try
            {
                string conf = Path.Combine(installDir, ConfName);
                string backup = conf + ".bak-launcher";
                string before = File.Exists(conf) ? Latin1.GetString(File.ReadAllBytes(conf)) : "";
                string nl = before.Length == 0 || before.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
                string txt = before;
                foreach (string[] k in keys) txt = IniSet(txt, k[0], k[1], k[2], nl);
                if (txt == before) return false;
                if (before.Length > 0 && !File.Exists(backup)) { File.Copy(conf, backup, false); log("графика: бэкап " + Path.GetFileName(backup)); }
                if (before.Length == 0) log("графика: " + ConfName + " не было — создаём");
                File.WriteAllBytes(conf, Latin1.GetBytes(txt));
                return true;
            }
            catch (Exception ex)
            {
                log("графика: " + ConfName + " не записан — " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Ставит «ключ = значение» в секции INI-текста: заменяет значение существующей строки,
        /// иначе добавляет строку сразу под заголовок, а нет секции — дописывает её в конец.
        /// </summary>
        static string IniSet(string txt, string section, string key, string value, string nl)
        {
            Match head = new Regex(@"^[ \t]*\[" + Regex.Escape(section) + @"\][^\r\n]*", RegexOptions.Multiline | RegexOptions.IgnoreCase).Match(txt);
            if (!head.Success)
            {
                if (txt.Length > 0 && !txt.EndsWith("\n", StringComparison.Ordinal)) txt += nl;
                return txt + (txt.Length > 0 ? nl : "") + "[" + section + "]" + nl + key + " = " + value + nl;
            }
            int start = head.Index + head.Length;
            Match next = new Regex(@"^[ \t]*\[", RegexOptions.Multiline).Match(txt, start);
            int end = next.Success ? next.Index : txt.Length;
            string body = txt.Substring(start, end - start);
            var rx = new Regex(@"^([ \t]*" + Regex.Escape(key) + @"[ \t]*=)[^\r\n]*", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (rx.IsMatch(body)) body = rx.Replace(body, "${1} " + value, 1);
            else body = nl + key + " = " + value + body;
            return txt.Substring(0, start) + body + txt.Substring(end);
        }

        // ---------------- система ----------------

        /// <summary>
        /// Режим совместимости Windows для exe (AppCompatFlags\Layers в HKCU, имя значения —
        /// полный путь). Выключение снимает только наш режим: свой, выставленный игроком, остаётся.
        /// </summary>
        public static void SetCompatLayer(string exe, bool on, Action<string> log)
        {
            try
            {
                string path = Path.GetFullPath(exe);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(LayersKey))
                {
                    string cur = k.GetValue(path) as string;
                    if (on && cur != CompatLayer)
                    {
                        k.SetValue(path, CompatLayer, RegistryValueKind.String);
                        log("режим совместимости для " + Path.GetFileName(path) + ": " + CompatLayer);
                    }
                    else if (!on && cur == CompatLayer)
                    {
                        k.DeleteValue(path, false);
                        log("режим совместимости для " + Path.GetFileName(path) + " снят");
                    }
                }
            }
            catch (Exception ex) { log("режим совместимости: " + ex.Message); }
        }

        /// <summary>
        /// Реестр клиента (HKCU\Software\Gravity Soft\Ragnarok): устройство 3D — первое
        /// (DEVICECNT = 0), чтобы сохранённый номер исчезнувшей видеокарты не давал «cannot init».
        /// </summary>
        public static void EnsureRegistry(Action<string> log, out string note)
        {
            note = "";
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(GravityKey))
                {
                    object cur = k.GetValue("DEVICECNT");
                    if (cur is int && (int)cur == 0) { note = "реестр: устройство 0 — уже стояло"; return; }
                    k.SetValue("DEVICECNT", 0, RegistryValueKind.DWord);
                    note = "реестр: устройство 0" + (cur != null ? " (было " + cur + ")" : "");
                    log("графика: " + note);
                }
            }
            catch (Exception ex) { note = "реестр не записан"; log("реестр Gravity Soft: " + ex.Message); }
        }

        // ---------------- описания для диагностики ----------------

        /// <summary>Система и видеокарты, по строке на карту.</summary>
        public static string DescribeHardware()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Windows: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? ", 64 бит" : ", 32 бит"));
            List<GpuInfo> gpus = new List<GpuInfo>();
            // WMI may be missing entirely (the assembly fails to load at the call), so the call
            // itself sits in the try, not only the query.
            try { gpus = Gpus(); } catch { }
            if (gpus.Count == 0) sb.AppendLine("Видеокарта: неизвестно");
            foreach (GpuInfo g in gpus)
            {
                sb.AppendLine("Видеокарта: " + g.Name + (g.Vendor.Length > 0 ? " · " + g.Vendor : "") +
                    " · драйвер " + (g.Driver.Length > 0 ? g.Driver : "?") +
                    " · " + (g.VramMb > 0 ? g.VramMb + " МБ" : "память ?") +
                    (g.Software ? " · программная (без 3D-ускорения)" : ""));
            }
            return sb.ToString();
        }

        /// <summary>Видеокарты из WMI Win32_VideoController; без WMI — пусто.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static List<GpuInfo> Gpus()
        {
            var list = new List<GpuInfo>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name, DriverVersion, AdapterRAM, AdapterCompatibility FROM Win32_VideoController"))
                {
                    foreach (ManagementBaseObject mo in s.Get())
                    {
                        var g = new GpuInfo();
                        g.Name = Convert.ToString(mo["Name"]) ?? "";
                        g.Driver = Convert.ToString(mo["DriverVersion"]) ?? "";
                        g.Vendor = Convert.ToString(mo["AdapterCompatibility"]) ?? "";
                        // AdapterRAM is a 32-bit byte count, so cards over 4 GB show as at most 4095 MB.
                        try { g.VramMb = Convert.ToInt64(mo["AdapterRAM"]) / 1048576; } catch { }
                        g.Software = g.Name.IndexOf("Basic Render", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     g.Name.IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0;
                        list.Add(g);
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>Ключевые файлы папки игры: размер и время изменения.</summary>
        public static string DescribeFiles(string installDir)
        {
            var sb = new StringBuilder();
            string[] names = { "Ragnarok.exe", "DDraw.dll", "D3DImm.dll", ConfName, "DATA.INI", "data.grf", "rdata.grf" };
            foreach (string n in names)
            {
                try
                {
                    var fi = new FileInfo(Path.Combine(installDir, n));
                    sb.AppendLine("  " + n + (fi.Exists ? " — " + Fmt.Size(fi.Length) + ", " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm") : " — нет"));
                }
                catch (Exception ex) { sb.AppendLine("  " + n + " — " + ex.Message); }
            }
            return sb.ToString();
        }

        /// <summary>Ключи экрана из savedata\OptionInfo.lua — те, что правит ScreenFit.</summary>
        public static string DescribeOptionInfo(string installDir)
        {
            var sb = new StringBuilder();
            try
            {
                string lua = Path.Combine(installDir, "savedata", "OptionInfo.lua");
                if (!File.Exists(lua)) { sb.AppendLine("  файла нет"); return sb.ToString(); }
                string txt = Latin1.GetString(File.ReadAllBytes(lua));
                string[] keys = { "ISFULLSCREENMODE", "WIDTH", "HEIGHT", "OLD_WIDTH", "OLD_HEIGHT", "BITPERPIXEL", "Window_XPos", "Window_YPos" };
                foreach (string k in keys)
                {
                    Match m = new Regex("OptionInfoList\\[\"" + Regex.Escape(k) + "\"\\]\\s*=\\s*([^\\r\\n]*)").Match(txt);
                    sb.AppendLine("  " + k + (m.Success ? " = " + m.Groups[1].Value.Trim() : " — нет"));
                }
            }
            catch (Exception ex) { sb.AppendLine("  не прочитан: " + ex.Message); }
            return sb.ToString();
        }

        /// <summary>Значения Gravity Soft в HKCU и HKLM.</summary>
        public static string DescribeRegistry()
        {
            var sb = new StringBuilder();
            DescribeKey(sb, Registry.CurrentUser, "HKCU");
            DescribeKey(sb, Registry.LocalMachine, "HKLM");
            return sb.ToString();
        }

        static void DescribeKey(StringBuilder sb, RegistryKey root, string name)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(GravityKey))
                {
                    if (k == null) { sb.AppendLine("  " + name + "\\" + GravityKey + ": нет"); return; }
                    string[] values = k.GetValueNames();
                    if (values.Length == 0) sb.AppendLine("  " + name + "\\" + GravityKey + ": пусто");
                    foreach (string v in values) sb.AppendLine("  " + name + " " + v + " = " + k.GetValue(v));
                }
            }
            catch (Exception ex) { sb.AppendLine("  " + name + ": " + ex.Message); }
        }

        private static Encoding Latin1
        {
            // Same byte-for-byte round trip as ScreenFit: every byte maps to one char and back.
            get { return Encoding.GetEncoding(28591); }
        }
    }
}
