using System;
using System.Windows.Forms;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Точка входа. Режимы:
    ///   (без ключей) — интерактивный лаунчер;
    ///   --check      — проверка сервера без интерфейса, код выхода 0/1 (для техработ);
    ///   --auto       — тихая установка (для Установка.cmd и админов);
    ///   --install    — то же, что --auto.
    /// </summary>
    static class Program
    {
        public const string Version = "3.0.0";

        [STAThread]
        static int Main(string[] args)
        {
            // Declared outside the try so the catch blocks can still see which mode was requested.
            // It stays null if Parse itself throws.
            Options opt = null;
            try
            {
                opt = Options.Parse(args);
                Log.Open();
                Log.Info("Своя Культура Лаунчер " + Version + " — запуск: " + Environment.CommandLine);
                Log.Info("Windows " + Environment.OSVersion + ", .NET " + Environment.Version);
                string args2 = "";
                foreach (string a in args) { if (args2.Length > 0) args2 += " "; args2 += a; }
                if (args2.Length > 0) Log.Info("Ключи запуска: " + args2);

                // Both --check and --install run without a window. --auto alone does not take this
                // branch; it only silences the fatal message box further down.
                if (opt.Check || opt.Install)
                {
                    // Set the console up before the headless runner prints anything, so every line
                    // it writes ends in CRLF.
                    PrepareConsole();
                    string line;
                    // The runner's exit code becomes the process exit code (0 or 1 for --check),
                    // so scripts and scheduled maintenance jobs can test it.
                    int code = HeadlessRunner.Run(opt, out line);
                    return code;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Режим масштабирования задаётся явным вызовом — до первого создания формы.
                RuntimeConfig.TrySetProcessPerMonitorDpiAwareV2();
                Log.Info("масштабирование: PerMonitorV2 (манифест/конфиг + явный вызов)");
                using (MainForm form = new MainForm(opt))
                {
                    Application.Run(form);
                }
                Log.Info("Лаунчер закрыт");
                return 0;
            }
            catch (LauncherException lex)
            {
                Log.Error("Фатальная ошибка: " + lex.Message + (lex.Hint != null ? " | " + lex.Hint : ""));
                // lex.ToString() carries the stack trace and the inner exception into the dialog,
                // not just the message.
                ShowFatal(lex.ToString(), opt);
                return 1;
            }
            catch (Exception ex)
            {
                Log.Error("Фатальная ошибка: " + ex);
                ShowFatal(ex.ToString(), opt);
                return 1;
            }
        }

        /// <summary>В консольном режиме (--check/--auto) выводим перевод строки Windows.</summary>
        internal static void PrepareConsole()
        {
            try
            {
                // A redirected stream (a pipe or a file) keeps its default line ending. Only a
                // real console gets CRLF.
                if (!Console.IsOutputRedirected)
                    Console.Out.NewLine = "\r\n";
            }
            catch { }
        }

        /// <summary>
        /// Фатальную ошибку показываем окном, только если формы нет и режим интерактивный.
        /// </summary>
        static void ShowFatal(string text, Options opt)
        {
            // Headless modes must never block on a modal dialog, because nobody is there to close
            // it.
            if (opt != null && (opt.Check || opt.Auto || opt.Install)) return;
            // If a form is still open it has already shown the error itself, so a second dialog
            // would be a duplicate.
            if (Application.OpenForms.Count > 0) return;
            try
            {
                MessageBox.Show("Что-то пошло не так.\r\n\r\nЛоги: " + Log.Dir + "\r\n\r\n" + text,
                    "Своя Культура — ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }
    }

    /// <summary>Ключи запуска.</summary>
    public class Options
    {
        public string Source;                 // --source URL
        public string ManifestUrl;            // --manifest URL
        public string StatusUrl;              // --status URL
        public string ClientDir;              // --client ПАПКА (явный клиент)
        public string ScreenText = "";        // --screen 1280x800 | 1280x800+45
        public int ScreenW = 0, ScreenH = 0;
        public float UiScale = 0f;            // --scale N
        public int SizeW = 0, SizeH = 0;      // --size WxH
        public bool Check, Auto, Install, StatusOnly, Offline, SkipScan;
        public bool UseExisting, AutoInstall, NoShortcut, KeepCache, Fullscreen;
        public long FreeBytesOverride = -1;   // --free-bytes (для тестов)

        public static Options Parse(string[] args)
        {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // The next argument is read ahead as a possible value. Options that take a value
                // skip it with i++ even when it is missing (v == null), which simply ends the
                // loop.
                string v = (i + 1 < args.Length) ? args[i + 1] : null;
                // Keys match case-insensitively. Unknown keys fall through the switch and are
                // ignored.
                switch (a.ToLowerInvariant())
                {
                    case "--source": if (v != null) o.Source = v; i++; break;
                    case "--manifest": if (v != null) o.ManifestUrl = v; i++; break;
                    case "--status": if (v != null) o.StatusUrl = v; i++; break;
                    case "--status-only": o.StatusOnly = true; break;
                    case "--check": o.Check = true; break;
                    case "--auto": o.Auto = true; break;
                    case "--install": case "--install-auto": o.Install = true; break;
                    case "--offline": o.Offline = true; break;
                    case "--skip-scan": o.SkipScan = true; break;
                    case "--client": if (v != null) o.ClientDir = v; i++; break;
                    case "--use-existing": o.UseExisting = true; break;
                    case "--auto-install": o.AutoInstall = true; break;
                    case "--no-shortcut": o.NoShortcut = true; break;
                    case "--keep-cache": o.KeepCache = true; break;
                    case "--fullscreen": o.Fullscreen = true; break;
                    case "--free-bytes":
                        // The value is in megabytes, with a comma or a dot as the decimal mark.
                        // "1,5" becomes 1.5 × 1048576 = 1572864 bytes. An unparsable value leaves
                        // -1, which means "measure the real disk".
                        if (v != null) { double d; if (double.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) o.FreeBytesOverride = (long)(d * 1048576); }
                        i++; break;
                    case "--scale":
                        if (v != null) { float s; if (float.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s)) o.UiScale = s; }
                        i++; break;
                    case "--size":
                        if (v != null)
                        {
                            // "1280X800" is lowercased first, so an upper-case X also splits.
                            // Anything other than exactly two integer parts leaves SizeW and SizeH
                            // at 0, which means "no size given".
                            string[] p = v.ToLowerInvariant().Split('x');
                            int w, h;
                            if (p.Length == 2 && int.TryParse(p[0], out w) && int.TryParse(p[1], out h)) { o.SizeW = w; o.SizeH = h; }
                        }
                        i++; break;
                    case "--screen":
                        if (v != null)
                        {
                            o.ScreenText = v;
                            // "1280x800+45" splits on '+' and space into ["1280x800", "45"]. Only
                            // the WxH part is parsed here, and the offset stays in ScreenText. If
                            // the value is empty or has only separators, p is empty and p[0]
                            // throws.
                            string[] p = v.ToLowerInvariant().Split(new char[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            string[] wh = p[0].Split('x');
                            int w, h;
                            if (wh.Length == 2 && int.TryParse(wh[0], out w) && int.TryParse(wh[1], out h)) { o.ScreenW = w; o.ScreenH = h; }
                        }
                        i++; break;
                    case "/?": case "-?": case "--help": case "-h":
                        // Help ends the process immediately, before the log is opened or any
                        // window is created.
                        PrintHelp(); Environment.Exit(0); break;
                }
            }
            return o;
        }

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
            Console.WriteLine("Журнал: %LOCALAPPDATA%\\PelnoVio\\logs\\launcher.log");
        }
    }
}
