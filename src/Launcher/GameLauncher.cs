/*
 * Starts the game client and tries graphics variants in turn until one of them produces a usable
 * window. Run closes stale client copies, builds the ordered variant list, and for each variant
 * calls Prepare (wrappers, compatibility layer, wrapper config, screen settings), StartGame and
 * WaitForWindow. WaitForWindow polls the process until it exits, shows a window with an error-like
 * title, shows a normal titled window, or times out. KillGame stops a failed attempt's process
 * before the next variant is tried, and the first success is saved to the config and ends the run.
 * Window discovery goes through Win32 enumeration in WindowsOf, and processes are filtered to the
 * install folder by their executable path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PelnoVio.Launcher
{
    public static class GameLauncher
    {
        /// <summary>
        /// Each attempt waits 22 seconds unless the options give a positive LaunchTimeoutMs.
        /// </summary>
        public const int DefaultTimeoutMs = 22000;

        /// <summary>
        /// This has the Win32 enumeration callback shape: returning true continues the enumeration.
        /// </summary>
        delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextW(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassNameW(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

        /// <summary>
        /// The buffers are fixed, so longer titles and class names are cut off, and a failed call
        /// yields an empty string.
        /// </summary>
        static string WindowText(IntPtr h) { var sb = new StringBuilder(512); try { GetWindowTextW(h, sb, 512); } catch { } return sb.ToString(); }
        static string WindowClass(IntPtr h) { var sb = new StringBuilder(256); try { GetClassNameW(h, sb, 256); } catch { } return sb.ToString(); }

        /// <summary>
        /// Enumerates every top-level window on the desktop and keeps those owned by pid, recording
        /// handle, title, class and visibility in enumeration order. Child windows are not
        /// included. If the enumeration fails, the windows collected so far are returned.
        /// </summary>
        public static List<WinInfo> WindowsOf(int pid)
        {
            var list = new List<WinInfo>();
            try
            {
                EnumWindows((h, lp) =>
                {
                    uint p; GetWindowThreadProcessId(h, out p);
                    if ((int)p == pid)
                    {
                        var w = new WinInfo();
                        w.Hwnd = h; w.Title = WindowText(h); w.Class = WindowClass(h); w.Visible = IsWindowVisible(h);
                        list.Add(w);
                    }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return list;
        }

        // Диалоги ошибок — окна класса #32770 или окна с заголовком. Возвращаем
        // тексты их дочерних элементов построчно, "" если не получилось.
        static string DialogText(int pid)
        {
            var sb = new StringBuilder();
            try
            {
                foreach (var w in WindowsOf(pid))
                {
                    // The filter keeps standard dialog-class windows and any window that has a
                    // title, so the children of a titled main window are read as well.
                    if (w.Class != "#32770" && w.Title.Length == 0) continue;
                    try
                    {
                        var hwnd = w.Hwnd;
                        EnumChildWindows(hwnd, (ch, lp) =>
                        {
                            var t = WindowText(ch);
                            // Texts of one character or less are dropped. A text already found
                            // anywhere in the collected output is skipped, so repeated labels
                            // appear once. Because the check is by substring, a short text
                            // contained in an earlier, longer one is skipped too.
                            if (t.Length > 1 && sb.ToString().IndexOf(t, StringComparison.Ordinal) < 0) sb.AppendLine(t);
                            return true;
                        }, IntPtr.Zero);
                    }
                    catch { }
                }
            }
            catch { }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// A case-insensitive substring match against English and Russian error words: "Critical
        /// Error" and "Ошибка" both match, and null or empty returns false.
        /// </summary>
        public static bool IsErrorTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return false;
            var t = title.ToLowerInvariant();
            return t.IndexOf("error", StringComparison.Ordinal) >= 0 || t.IndexOf("ошиб", StringComparison.Ordinal) >= 0 ||
                   t.IndexOf("cannot init", StringComparison.Ordinal) >= 0 || t.IndexOf("critical", StringComparison.Ordinal) >= 0 ||
                   t.IndexOf("unsupported", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Reading MainModule can throw, for example when access is denied. Null then means the
        /// path is unknown.
        /// </summary>
        static string ExePath(Process p) { try { return p.MainModule.FileName; } catch { return null; } }

        // Уже работающий клиент игры с реальным окном в папке нашей установки.
        public static Process RunningWithWindow(string installDir)
        {
            try
            {
                foreach (var p in Process.GetProcessesByName("Ragnarok"))
                {
                    try
                    {
                        var path = ExePath(p);
                        // A process whose path cannot be read is not excluded, so it is treated as
                        // belonging to this install.
                        if (path != null && !IsUnder(path, installDir)) continue;
                        var h = p.MainWindowHandle;
                        var t = h != IntPtr.Zero ? p.MainWindowTitle : "";
                        // The title is read only when a main handle exists, so this skips every
                        // process that has no main window handle.
                        if (h == IntPtr.Zero && t.Length == 0) continue;
                        // Зависший процесс тоже держит окно с заголовком — проверяем, что окно видимое и не показывает ошибку.
                        foreach (var w in WindowsOf(p.Id))
                        {
                            // Returns the first matching process that has a visible, titled,
                            // non-error window. A process showing only an error dialog is passed
                            // over.
                            if (w.Visible && w.Title.Length > 0 && !IsErrorTitle(w.Title)) return p;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Restores the first visible titled window of the process and tries to bring it to the
        /// foreground. It returns what SetForegroundWindow returns, which Windows may deny, and
        /// false when no such window exists.
        /// </summary>
        public static bool Focus(Process p)
        {
            try
            {
                var ws = WindowsOf(p.Id);
                foreach (var w in ws)
                {
                    if (!w.Visible || w.Title.Length == 0) continue;
                    ShowWindow(w.Hwnd, 9); // SW_RESTORE
                    return SetForegroundWindow(w.Hwnd);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Case-insensitive prefix check on full paths with trailing backslashes removed. Appending
        /// the separator stops C:\Game2\x from matching C:\Game, and the equality test covers file
        /// equal to dir.
        /// </summary>
        static bool IsUnder(string file, string dir)
        {
            try
            {
                var f = Path.GetFullPath(file).TrimEnd('\\').ToLowerInvariant();
                var d = Path.GetFullPath(dir).TrimEnd('\\').ToLowerInvariant();
                return f.StartsWith(d + "\\", StringComparison.Ordinal) || f == d;
            }
            catch { return false; }
        }

        // Процесс с таким pid жив.
        public static bool ProcessAlive(int pid)
        {
            if (pid <= 0) return false;
            // GetProcessById throws for a pid that does not exist, which lands in the catch and
            // returns false.
            try { var p = Process.GetProcessById(pid); return p != null && !p.HasExited; }
            catch { return false; }
        }

        // Игра жива и её окно реагирует на ввод — шлём безопасный WM_NULL с коротким таймаутом.
        public static bool IsResponsive(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                var p = Process.GetProcessById(pid);
                if (p == null || p.HasExited) return false;
                var ws = WindowsOf(pid); IntPtr target = IntPtr.Zero;
                // A window counts here by the same test RunningWithWindow uses: the first window
                // that is visible, titled and not an error.
                foreach (var w in ws) { if (w.Visible && w.Title.Length > 0 && !IsErrorTitle(w.Title)) { target = w.Hwnd; break; } }
                if (target == IntPtr.Zero) return false;
                IntPtr res;
                // Sends WM_NULL (0x0000) with SMTO_ABORTIFHUNG (0x2) and a 700 ms timeout. A
                // nonzero result means the window's thread handled the message in time, and zero
                // means it is hung or timed out.
                var rc = SendMessageTimeout(target, 0x0000, IntPtr.Zero, IntPtr.Zero, 0x2, 700, out res);
                return rc != IntPtr.Zero;
            }
            catch { return false; }
        }

        // Закрыть все клиенты игры из папки установки: мягко через окно, потом принудительно.
        public static int KillAll(string installDir, Action<string> log)
        {
            int n = 0;
            try
            {
                foreach (var p in Process.GetProcessesByName("Ragnarok"))
                {
                    try
                    {
                        var path = ExePath(p);
                        // The same install filter as in RunningWithWindow: only an unreadable path
                        // or a path under installDir gets through.
                        if (path != null && !IsUnder(path, installDir)) continue;
                        if (log != null) log("закрываем игру: pid " + p.Id);
                        try { p.CloseMainWindow(); } catch { }
                        // Asks the process to close politely, waits one second, then kills it. If
                        // the wait or the kill throws, a second Kill is tried. Every matching
                        // process that went through this sequence is counted, whether or not it
                        // has exited by the end.
                        try { if (!p.WaitForExit(1000)) p.Kill(); } catch { try { p.Kill(); } catch { } }
                        try { p.WaitForExit(4000); } catch { }
                        n++;
                    }
                    catch (Exception ex) { if (log != null) log("закрыть процесс: " + ex.Message); }
                }
            }
            catch { }
            return n;
        }

        // Закрыть только клиенты игры, у которых нет живого видимого окна (зависшие копии).
        public static int KillStale(string installDir, Action<string> log)
        {
            int n = 0;
            try
            {
                foreach (var p in Process.GetProcessesByName("Ragnarok"))
                {
                    try
                    {
                        var path = ExePath(p);
                        if (path != null && !IsUnder(path, installDir)) continue;
                        bool live = false;
                        // Same live-window test as in RunningWithWindow, so a client showing only
                        // an error dialog counts as stale and is closed.
                        foreach (var w in WindowsOf(p.Id)) { if (w.Visible && w.Title.Length > 0 && !IsErrorTitle(w.Title)) { live = true; break; } }
                        if (live) continue;

                        int pid = p.Id;
                        int age = -1;
                        // StartTime can throw for a process that cannot be queried, and an age of
                        // -1 leaves the age out of the message.
                        try { age = (int)(DateTime.Now - p.StartTime).TotalSeconds; } catch { }
                        log("зависший процесс игры найден: pid " + pid + (path != null ? " (" + Path.GetFileName(path) + ")" : "") + (age >= 0 ? ", живёт " + age + " с" : "") + ", окна нет — закрываем");
                        try { p.CloseMainWindow(); } catch { }
                        // The grace period here is 1.2 seconds before the kill, followed by up to
                        // 3 seconds more for the process to go away.
                        try { if (!p.WaitForExit(1200)) p.Kill(); } catch { try { p.Kill(); } catch { } }
                        try { p.WaitForExit(3000); } catch { }
                        n++;
                    }
                    catch (Exception ex) { log("не удалось закрыть зависший процесс: " + ex.Message); }
                }
            }
            catch (Exception ex) { log("поиск процессов игры: " + ex.Message); }
            log(n == 0 ? "зависших копий игры нет" : "закрыто зависших копий игры: " + n);
            return n;
        }
        /// <summary>
        /// Stops the process of one attempt: a close request, 800 ms of grace, then Kill, with a
        /// direct Kill if anything throws. The final wait and the log line run even when the
        /// process had already exited.
        /// </summary>
        static void KillGame(Process p, Action<string> log)
        {
            if (p == null) return;
            try
            {
                if (!p.HasExited)
                {
                    try { p.CloseMainWindow(); } catch { }
                    if (!p.WaitForExit(800)) p.Kill();
                }
            }
            catch { try { p.Kill(); } catch { } }
            try { p.WaitForExit(4000); } catch { }
            log("процесс игры остановлен (pid " + p.Id + ")");
        }
        /// <summary>
        /// Native turns off the wrappers and the compatibility layer. Windowed turns on the
        /// wrappers, writes the windowed wrapper config, applies the fallback screen settings and
        /// turns on the compatibility layer for the exe. Every other variant turns on the wrappers
        /// without the compatibility layer, writes that variant's config and applies the automatic
        /// screen choice. Registry settings are ensured after every branch.
        /// </summary>
        static void Prepare(string installDir, GfxVariant variant, Options opt, AppConfig cfg, Action<string> log)
        {
            var exe = Path.Combine(installDir, "Ragnarok.exe");
            string gname;
            switch (variant)
            {
                case GfxVariant.Native:
                    GfxFit.EnableWrappers(installDir, false, log);
                    GfxFit.SetCompatLayer(exe, false, log);
                    // The native variant always runs non-fullscreen: the screen selection gets no
                    // config, so the user's fullscreen setting stays as it is.
                    if (cfg == null || cfg.AutoScreen) ApplyAutoScreen(installDir, opt, null, log);
                    break;
                case GfxVariant.Windowed:
                    // Оконный режим: wrapper-DLL, запасные настройки экрана и режим совместимости для exe.
                    GfxFit.EnableWrappers(installDir, true, log);
                    string msg;
                    GfxFit.EnsureDgVoodoo(installDir, GfxVariant.Windowed, log, out msg);
                    string rnote;
                    ScreenFit.Fallback(installDir, log, out rnote);
                    GfxFit.SetCompatLayer(exe, true, log);
                    break;
                default: // D3D11 и FullscreenExclusive
                    GfxFit.EnableWrappers(installDir, true, log);
                    GfxFit.SetCompatLayer(exe, false, log);
                    GfxFit.EnsureDgVoodoo(installDir, variant, log, out gname);
                    // Passing cfg here lets the user's Fullscreen setting take part in the screen
                    // choice.
                    if (cfg == null || cfg.AutoScreen) ApplyAutoScreen(installDir, opt, cfg, log);
                    break;
            }
            GfxFit.EnsureRegistry(log, out gname);
        }

        // Подбор разрешения/оконного режима: автоподбор по экрану.
        static void ApplyAutoScreen(string installDir, Options opt, AppConfig cfg, Action<string> log)
        {
            try
            {
                // Width and height come from the options, or are 0 when there are none. Fullscreen
                // is requested only when a config with Fullscreen set is passed in.
                var choice = ScreenFit.Choose(opt != null ? opt.ScreenW : 0, opt != null ? opt.ScreenH : 0,
                    cfg != null && cfg.Fullscreen);
                string note; ScreenFit.Apply(installDir, choice, false, log, out note);
            }
            catch (Exception ex) { log("настройки экрана: " + ex.Message); }
        }

        /// <summary>
        /// Throws LauncherException with a user-facing message and hint when the exe is missing or
        /// Process.Start returns null. Run's catch records these as failed attempts. The working
        /// directory is the install folder, so relative paths resolve against it.
        /// </summary>
        static Process StartGame(string installDir, GfxVariant variant, Action<string> log)
        {
            var exe = Path.Combine(installDir, "Ragnarok.exe");
            if (!File.Exists(exe)) throw new LauncherException("Не нашли файл запуска игры.", "Нажмите «ПОЧИНИТЬ» — вернём файлы на место.");
            var psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = installDir;
            psi.UseShellExecute = false;
            var p = Process.Start(psi);
            if (p == null) throw new LauncherException("Не удалось запустить игру.", "Попробуйте ещё раз или перезагрузите компьютер.");
            log("Ragnarok.exe запущен: pid " + p.Id + " · вариант " + GfxFit.VariantName(variant));
            return p;
        }

        /// <summary>
        /// Polls about every 250 ms until timeoutMs has elapsed: with 22000 that is at most about
        /// 88 rounds. Each round checks, in order, cancellation (reported as Timeout), exit, and
        /// the main window, falling back to the first visible titled window found by pid. A titled
        /// window ends the wait as Window, or as ErrorWindow with the dialog text when IsErrorTitle
        /// matches.
        /// </summary>
        public static WaitOutcome WaitForWindow(Process p, int timeoutMs, Func<bool> cancelled, Action<string> log)
        {
            var o = new WaitOutcome();
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (cancelled != null && cancelled()) { o.Kind = WaitKind.Timeout; o.ElapsedMs = (int)sw.ElapsedMilliseconds; return o; }
                bool exited = false;
                try { exited = p.HasExited; } catch { }
                if (exited)
                {
                    Thread.Sleep(150); // дать диалогу ошибки появиться
                    o.Kind = WaitKind.Exited;
                    // ExitCode can throw, and the field then keeps its default.
                    try { o.ExitCode = p.ExitCode; } catch { }
                    o.ElapsedMs = (int)sw.ElapsedMilliseconds;
                    return o;
                }
                IntPtr h = IntPtr.Zero; string t = "";
                // Refresh is needed because Process caches the main window handle and title after
                // the first read.
                try { p.Refresh(); h = p.MainWindowHandle; t = h != IntPtr.Zero ? p.MainWindowTitle : ""; } catch { }
                if (h == IntPtr.Zero)
                {
                    // Главное окно ещё не определено — ищем видимые окна процесса по pid.
                    var ws = WindowsOf(p.Id);
                    foreach (var w in ws) { if (w.Visible && w.Title.Length > 0) { h = w.Hwnd; t = w.Title; break; } }
                }
                if (h != IntPtr.Zero && !string.IsNullOrEmpty(t))
                {
                    o.Title = t; o.ElapsedMs = (int)sw.ElapsedMilliseconds;
                    if (IsErrorTitle(t))
                    {
                        o.Kind = WaitKind.ErrorWindow;
                        o.ErrorText = DialogText(p.Id);
                        // When no child texts can be read, the window title itself serves as the
                        // error text.
                        if (o.ErrorText.Length == 0) o.ErrorText = t;
                        return o;
                    }
                    o.Kind = WaitKind.Window; return o;
                }
                Thread.Sleep(250);
            }
            o.Kind = WaitKind.Timeout; o.ElapsedMs = (int)sw.ElapsedMilliseconds; return o;
        }

        // Перебирает варианты графики, пока игра не откроет окно;
        // итог пишет в diag (и в cfg, если он дан).
        public static LaunchResult Run(string installDir, Options opt, AppConfig cfg, Action<string> log, Action<string> stage, Func<bool> cancelled)
        {
            if (log == null) log = Log.Info;
            var res = new LaunchResult();
            var total = Stopwatch.StartNew();
            log("=== запуск игры: авто-настройка графики ===");
            // The snapshot is taken before anything is killed or changed, so the log shows the
            // state the user started from.
            Diag.Snapshot(installDir, "перед запуском", log);
            // Stale copies are closed once before the loop, not again between attempts.
            res.StaleKilled = KillStale(installDir, log);

            // Цепочка попыток: явный вариант из командной строки; иначе — запомненный рабочий, затем цепочка.
            var chain = new List<GfxVariant>();
            GfxVariant forced;
            // A parseable forced variant makes the chain that variant alone. Otherwise the
            // remembered variant comes first and GfxFit.Chain() follows with duplicates skipped: a
            // remembered D3D11 with a chain of Native, D3D11, Windowed gives D3D11, Native,
            // Windowed.
            if (opt != null && !string.IsNullOrEmpty(opt.GfxVariant) && GfxFit.ParseVariant(opt.GfxVariant, out forced)) chain.Add(forced);
            else
            {
                GfxVariant remembered;
                if (cfg != null && GfxFit.ParseVariant(cfg.GfxVariant, out remembered))
                {
                    chain.Add(remembered);
                    log("графика: в прошлый раз сработал вариант " + GfxFit.VariantName(remembered) + " — начинаем с него");
                }
                foreach (var v in GfxFit.Chain()) if (!chain.Contains(v)) chain.Add(v);
            }
            // NoGfxFix overrides every choice above with a single D3D11 attempt, and Prepare is
            // skipped for it as well.
            if (opt != null && opt.NoGfxFix) { log("графика: --no-gfx-fix — автонастройка отключена, одна попытка как есть"); chain.Clear(); chain.Add(GfxVariant.D3D11); }

            int timeout = opt != null && opt.LaunchTimeoutMs > 0 ? opt.LaunchTimeoutMs : DefaultTimeoutMs;
            int n = 1;
            foreach (var variant in chain)
            {
                // Cancellation is checked before each attempt and again after Prepare, so a cancel
                // at those points starts no new process. An attempt interrupted this way is not
                // added to the results.
                if (cancelled != null && cancelled()) { res.Cancelled = true; break; }
                var attempt = new LaunchAttempt(); attempt.Variant = GfxFit.VariantKey(variant); attempt.Name = GfxFit.VariantName(variant);
                log("попытка " + n + " из " + chain.Count + ": " + attempt.Name + " (ждём окно до " + timeout / 1000 + " с)");
                if (stage != null) stage("Пробуем: " + attempt.Name);

                Process p = null;
                try
                {
                    if (opt == null || !opt.NoGfxFix) Prepare(installDir, variant, opt, cfg, log);
                    if (cancelled != null && cancelled()) { res.Cancelled = true; break; }
                    p = StartGame(installDir, variant, log);
                    attempt.Pid = p.Id;
                    var w = WaitForWindow(p, timeout, cancelled, log);
                    attempt.WaitedMs = w.ElapsedMs; attempt.WindowTitle = w.Title; attempt.ErrorText = w.ErrorText; attempt.ExitCode = w.ExitCode;
                    // On success the attempt is added here, because the return skips the add at
                    // the end of the loop. The config stores the variant key and one timestamp for
                    // both GfxApplied and ScreenApplied, so the next Run starts with this variant.
                    if (w.Kind == WaitKind.Window)
                    {
                        attempt.Ok = true; res.Attempts.Add(attempt);
                        res.Ok = true; res.Variant = attempt.Variant; res.Name = attempt.Name; res.WindowTitle = w.Title; res.Pid = attempt.Pid;
                        res.ElapsedMs = (int)total.ElapsedMilliseconds;
                        if (cfg != null) { cfg.GfxVariant = attempt.Variant; cfg.GfxApplied = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"); cfg.ScreenApplied = cfg.GfxApplied; cfg.Save(); }
                        log("игра открыла окно за " + (w.ElapsedMs / 1000.0).ToString("0.0") + " с (" + attempt.Name + ")");
                        Diag.Append(installDir, "успех: " + attempt.Name + " — " + w.Describe() + ", pid " + attempt.Pid, log);
                        return res;
                    }
                    attempt.Detail = w.Describe();
                    log("не вышло: " + attempt.Detail);
                    Diag.Append(installDir, "попытка " + n + " провалилась: " + attempt.Name + " — " + attempt.Detail, log);
                }
                catch (LauncherException ex) { attempt.Detail = ex.Message; log("не вышло: " + ex.Message); Diag.Append(installDir, "попытка " + n + " провалилась: " + attempt.Name + " — " + ex.Message, log); }
                catch (Exception ex) { attempt.Detail = ex.Message; log("ошибка попытки: " + ex); Diag.Append(installDir, "попытка " + n + " провалилась: " + attempt.Name + " — " + ex.Message, log); }
                finally { if (p != null && !attempt.Ok) KillGame(p, log); }
                // By now the finally block has stopped the attempt's process, and every failed
                // attempt is recorded here, including those ended by exceptions.
                res.Attempts.Add(attempt);
                n++;
            }

            // Reached when every variant has failed or the loop was cancelled. Cancellation is
            // checked again, so a cancel during the last wait is also reported.
            res.ElapsedMs = (int)total.ElapsedMilliseconds;
            res.Ok = false;
            if (cancelled != null && cancelled()) res.Cancelled = true;
            // DiagPath points the caller to the diagnostic log, and ErrorText and ErrorHint are
            // the user-facing messages.
            res.DiagPath = Diag.Path(installDir);
            res.ErrorText = "Не удалось запустить игру на этом компьютере";
            res.ErrorHint = "Мы сами перебрали варианты графики и оставили безопасные настройки. Нажмите «Собрать диагностику» — отправим её в поддержку (t.me/support_example), либо «Попробовать снова».";
            Diag.Append(installDir, "итог: окно игры не появилось ни в одном варианте (" + res.Attempts.Count + " попыток, " + res.ElapsedMs / 1000 + " с)", log);
            // A cancelled run skips this message but still gets the summary line in the diagnostic
            // log.
            if (!res.Cancelled) log("игра не запустилась: все варианты проверены, диагностика в " + res.DiagPath);
            return res;
        }
    }
}
