using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Лаунчер: ставит клиент игры, проверяет обновления и сам обновляется.
    /// Параметры командной строки смотри в Options.Parse.
    /// </summary>
    static partial class Program
    {
        public const string BuildDate = "25.11.2026";

        // Версия лаунчера — из атрибута AssemblyInformationalVersion.
        public static readonly string Version = ReadVersion();

        /// <summary>
        /// Falls back to "1.0.0" when the attribute is missing, empty or unreadable. This string
        /// also names the payload folder and is part of the HTTP user agent.
        /// </summary>
        private static string ReadVersion()
        {
            try
            {
                object[] attrs = typeof(Program).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                if (attrs.Length > 0)
                {
                    string v = ((AssemblyInformationalVersionAttribute)attrs[0]).InformationalVersion;
                    if (!string.IsNullOrEmpty(v)) return v.Trim();
                }
            }
            catch { }
            return "1.0.0";
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Parsing comes before logging so that --log can choose where the log goes.
            Options opt = Options.Parse(args);

            // Логи лаунчера — в папке настроек лаунчера, если путь не задан явно.
            string logPath = string.IsNullOrEmpty(opt.LogPath)
                ? Path.Combine(AppConfig.Dir, "launcher.log")
                : opt.LogPath;
            Log.Init(logPath);
            Log.Info("лаунчер v" + Version + " (сборка " + BuildDate + "), аргументы: " + string.Join(" ", args));
            Log.Info("Windows " + Environment.OSVersion + ", .NET " + Environment.Version);

            // CatchException sends UI-thread exceptions to OnThreadException, so the window keeps
            // running instead of the process ending.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += OnThreadException;
            // Covers exceptions outside the UI thread. The handler only logs, so the process still
            // terminates.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            try
            {
                // DiagOnly is checked before SelfUpdateNow, and both exit without showing any UI.
                // The exit code is 1 when no archive path comes back.
                if (opt.DiagOnly)
                {
                    // Служебный режим: собрать архив диагностики для установленной игры и вывести путь в лог.
                    string dir = Installer.GuessDir(AppConfig.Load().InstallDir, opt);
                    Log.Info("сбор диагностики для " + dir);
                    string made = Diag.Collect(dir, msg => Log.Info(msg));
                    Log.Info("диагностика: " + (string.IsNullOrEmpty(made) ? "не собрана" : made));
                    Environment.ExitCode = string.IsNullOrEmpty(made) ? 1 : 0;
                    return;
                }

                if (opt.SelfUpdateNow)
                {
                    // Служебный режим: одна проверка обновления и выход.
                    Environment.ExitCode = Updater.RunNow(opt);
                    return;
                }

                // Both --check and --install run without a window. --auto alone does not take this
                // branch; it only silences the fatal message box.
                if (opt.Check || opt.Install)
                {
                    // Set the console up before the headless runner prints anything, so every line
                    // it writes ends in CRLF.
                    PrepareConsole();
                    string line;
                    // The runner's exit code becomes the process exit code (0 or 1 for --check),
                    // so scripts and scheduled maintenance jobs can test it.
                    Environment.ExitCode = HeadlessRunner.Run(opt, out line);
                    return;
                }

                // Visual styles come after the headless modes: those never create a window.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Режим масштабирования задаётся явным вызовом — до первого создания формы.
                RuntimeConfig.TrySetProcessPerMonitorDpiAwareV2();
                Log.Info("масштабирование: PerMonitorV2 (манифест/конфиг + явный вызов)");
                // Интерфейс по умолчанию — WebForm (WebView2); SK_LEGACY_UI=1 включает WinForms-интерфейс.
                if (Environment.GetEnvironmentVariable("SK_LEGACY_UI") == "1")
                    using (MainForm form = new MainForm(opt))
                    {
                        Application.Run(form);
                    }
                else
                    Application.Run(new WebForm(opt));
                Log.Info("Application.Run завершился");
            }
            catch (LauncherException lex)
            {
                Log.Error("Фатальная ошибка: " + lex.Message + (lex.Hint != null ? " | " + lex.Hint : ""));
                // lex.ToString() carries the stack trace and the inner exception into the dialog,
                // not just the message.
                ShowFatal(lex.ToString(), opt);
                Environment.ExitCode = 1;
            }
            catch (Exception ex)
            {
                Log.Error("необработанная ошибка: " + ex);
                ShowFatal(ex.ToString(), opt);
                Environment.ExitCode = 1;
            }
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Log.Error("ошибка интерфейса: " + e.Exception);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error("фатальная ошибка: " + e.ExceptionObject);
        }

    }
}
