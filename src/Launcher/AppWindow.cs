/*
 * Parses command-line arguments into an Options object and declares Hit, which pairs a Btn value
 * with a RectangleF. Options.Parse walks the arguments left to right. A switch that takes a value
 * reads the next argument and skips over it, flag switches only set booleans, and any argument it
 * does not recognise is ignored. Help switches print the usage text and end the process. Get is a
 * separate lookup that returns the argument following a given name. Unlike Parse, it compares
 * names without regard to case.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace PelnoVio.Launcher
{
    /// <summary>Область нажатия кнопки интерфейса.</summary>
    public class Hit
    {
        public Btn Id;
        public RectangleF Rect;
    }

    /// <summary>Настройки из командной строки (для проверки и отладки).</summary>
    public class Options
    {
        /// <summary>
        /// Default download.json location, replaced by --source. Http.IsLocalSource treats any
        /// value not starting with http: or https: as a local path, so a file path also works here.
        /// </summary>
        public string Source = "https://game-site.example/ro/download.json";                 // адрес download.json
        public string ManifestUrl = "https://game-site.example/ro/launcher/manifest.json";    // адрес launcher/manifest.json
        public string StatusUrl = "https://game-site.example/ro/status.json";                // адрес status.json (состояние сервера)
        /// <summary>
        /// -1 means no override. --free-bytes parses its value with NumberStyles.Any and the
        /// invariant culture.
        /// </summary>
        public long FreeBytesOverride = -1;                     // подменить свободное место (тестирование)
        public int ShotDelayMs = 1800;                          // задержка перед снимком --shot
        public float UiScale = -1f;                            // -1 = по DPI/экрану; иначе явный коэффициент
        /// <summary>
        /// Held in milliseconds. --launch-timeout takes seconds and multiplies by 1000, so "30"
        /// gives 30000. Zero, negative or unparsable values keep the default.
        /// </summary>
        public int LaunchTimeoutMs = 22000;                     // таймаут авто-входа
        /// <summary>
        /// Fields not touched by a matching switch keep their defaults: null, false, 0 or the
        /// initializers above. Passing null gives a default Options.
        /// </summary>
        public static Options Parse(string[] args)
        {
            Options o = new Options();
            if (args == null) return o;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // next is null for the last argument, so a value switch placed last is ignored and
                // its field keeps its default.
                string next = (i + 1 < args.Length) ? args[i + 1] : null;
                // The string switch is exact and case-sensitive: "--Check" matches nothing and
                // falls through silently, as does any stray value.
                switch (a)
                {
                    case "--source": if (next != null) { o.Source = next; i++; } break;
                    case "--manifest": if (next != null) { o.ManifestUrl = next; i++; } break;
                    case "--status": if (next != null) { o.StatusUrl = next; i++; } break;
                    case "--dir": if (next != null) { o.InstallDir = next; i++; } break;
                    case "--log": if (next != null) { o.LogPath = next; i++; } break;
                    case "--free-bytes":
                        // The value is consumed even if parsing fails, so a bad number leaves -1
                        // and is not re-read as a switch.
                        if (next != null) { long fb; if (long.TryParse(next, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out fb)) o.FreeBytesOverride = fb; i++; }
                        break;
                    // --auto installs without questions and also keeps fatal errors out of message boxes.
                    case "--auto": o.AutoInstall = true; o.Auto = true; break;
                    case "--auto-install": o.AutoInstall = true; break;
                    case "--check": o.Check = true; break;
                    // Both spellings set only Install. Main takes its windowless branch when Check
                    // or Install is set.
                    case "--install": case "--install-auto": o.Install = true; break;
                    case "--status-only": o.StatusOnly = true; break;
                    case "--no-shortcut": o.NoShortcut = true; break;
                    case "--keep-cache": o.KeepCache = true; break;
                    case "--self-update-now": o.SelfUpdateNow = true; break;
                    case "--skip-scan": o.SkipScan = true; break;
                    // Only the text before the first '+' or space is read as the size. For
                    // "1280x800+45", Split gives "1280x800", so ScreenW=1280 and ScreenH=800, and
                    // the whole text stays in ScreenText.
                    case "--screen": if (next != null) { o.ScreenText = next; ParseSize(next.Split('+', ' ')[0], out o.ScreenW, out o.ScreenH); i++; } break;
                    case "--fullscreen": o.Fullscreen = true; break;
                    case "--shot": if (next != null) { o.ShotPath = next; i++; } break;
                    case "--click": if (next != null) { o.ClickSel = next; i++; } break;
                    case "--shot-delay":
                        if (next != null) { int sd; if (int.TryParse(next, out sd)) { o.ShotDelayMs = sd; i++; } }
                        break;
                    case "--size": if (next != null) { ParseSize(next, out o.SizeW, out o.SizeH); i++; } break;
                    case "--uiscale": case "--scale":
                        // Invariant culture makes "1.25" read as 1.25 even under a locale that
                        // uses a comma for decimals. A failed parse leaves -1, which means the
                        // scale comes from DPI and screen.
                        if (next != null) { float us; if (float.TryParse(next, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out us)) o.UiScale = us; i++; }
                        break;
                    case "--client": if (next != null) { o.ClientDir = next; i++; } break;
                    case "--use-existing": o.UseExisting = true; break;
                    case "--offline": o.Offline = true; break;
                    case "--play": o.PlayNow = true; break;
                    case "--play-report": if (next != null) { o.PlayReport = next; i++; } break;
                    case "--no-gfx-fix": o.NoGfxFix = true; break;
                    case "--launch-timeout": if (next != null) { int lt; if (int.TryParse(next, out lt) && lt > 0) { o.LaunchTimeoutMs = lt * 1000; i++; } } break;
                    case "--gfx-variant": if (next != null) { o.GfxVariant = next; i++; } break;
                    case "--diag-only": o.DiagOnly = true; break;
                    case "/?": case "-?": case "--help": case "-h":
                        // Environment.Exit ends the process at once, so later arguments are never
                        // parsed and control never returns to Main.
                        PrintHelp(); Environment.Exit(0); break;
                }
            }
            return o;
        }
        public string InstallDir;
        public bool AutoInstall;
        public bool NoShortcut;
        public bool KeepCache;
        public bool SelfUpdateNow;
        public bool SkipScan;
        public string ClientDir;
        public bool UseExisting;
        public int ScreenW, ScreenH;
        public bool Fullscreen;
        public int SizeW, SizeH;
        public string ShotPath;
        public string ClickSel;
        public bool Offline;
        public string LogPath;
        public bool PlayNow;
        public string PlayReport;
        public bool NoGfxFix;
        public string GfxVariant;
        public bool DiagOnly;
        public bool Check, Auto, Install, StatusOnly;
        public string ScreenText = "";        // --screen 1280x800 | 1280x800+45 (WxH goes to ScreenW/ScreenH, the offset stays here)

        /// <summary>
        /// Calls Program.PrepareConsole before writing, so the text goes to whatever console that
        /// sets up.
        /// </summary>
        static void PrintHelp()
        {
            Program.PrepareConsole();
            Console.WriteLine("Своя Культура — PLAY.EXAMPLE / RO");
            Console.WriteLine("Запуск без ключей — обычный лаунчер.");
            Console.WriteLine("Ключи:");
            Console.WriteLine("  --check              проверить доступность сервера и выйти (код 0/1)");
            Console.WriteLine("  --install / --auto   установить клиент без окна и сразу запустить игру");
            Console.WriteLine("  --client <папка>     указать папку уже установленного клиента РО");
            Console.WriteLine("  --use-existing       при установке использовать найденный клиент (из памяти)");
            Console.WriteLine("  --auto-install       поиск найденного клиента и установка без участия");
            Console.WriteLine("  --skip-scan          не искать существующий клиент (полная установка)");
            Console.WriteLine("  --source <URL>       взять последнюю версию (information/download.json) с указанного сайта");
            Console.WriteLine("  --manifest <URL>     манифест обновлений компонентов");
            Console.WriteLine("  --status <URL>       данные mstatus");
            Console.WriteLine("  --screen WxH[+N]     вшить в client.exe экран WxH (смещение N) и выйти");
            Console.WriteLine("  --scale <число>      масштаб интерфейса (1.25 = 125%)");
            Console.WriteLine("  --size <WxH>         размер окна лаунчера в пикселях");
            Console.WriteLine("  --fullscreen         при авто-настройке включить полноэкранный режим");
            Console.WriteLine("  --no-shortcut        не создавать ярлык на рабочем столе");
            Console.WriteLine("  --keep-cache         не удалять скачанный архив после распаковки");
            Console.WriteLine("  --dir <папка>        папка установки игры");
            Console.WriteLine("  --offline            не обращаться к сайту игры");
            Console.WriteLine("  --free-bytes <байт>  подменить свободное место на диске (для тестов)");
            Console.WriteLine("  --play               сразу запустить игру; --play-report <файл> — отчёт о запуске");
            Console.WriteLine("  --gfx-variant <имя>  графический вариант; --no-gfx-fix — без автонастройки графики");
            Console.WriteLine("  --launch-timeout <с> сколько ждать окна игры");
            Console.WriteLine("  --self-update-now    проверить и поставить обновление лаунчера и выйти");
            Console.WriteLine("  --diag-only          собрать диагностику и выйти");
            Console.WriteLine("  --shot <png> [--click <селектор>] [--shot-delay <мс>]  снимок окна");
            Console.WriteLine("  --log <файл>         куда писать журнал");
            Console.WriteLine("Журнал: %APPDATA%\\PelnoVio\\launcher.log");
        }

        /// <summary>
        /// Lower-casing first lets "1280X800" work. Besides 'x' and '*', it splits on the Cyrillic
        /// 'х'. int.TryParse writes 0 on failure, so "800" gives w=800, h=0, and "abc" gives 0×0.
        /// </summary>
        private static void ParseSize(string text, out int w, out int h)
        {
            w = 0; h = 0;
            if (string.IsNullOrEmpty(text)) return;
            string[] parts = text.ToLowerInvariant().Split(new[] { 'x', '*', 'х' });
            int.TryParse(parts[0], out w);
            if (parts.Length > 1) int.TryParse(parts[1], out h);
        }

        /// <summary>
        /// The loop stops one short of the end so that args[i + 1] always exists. A name given as
        /// the last argument therefore returns null, as does a name that is absent. The first match
        /// wins.
        /// </summary>
        public static string Get(string[] args, string name)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }
    }
}
