/*
 * Starts the game client after preparing the folder, registry and game options, and reports the
 * outcome in a LaunchResult instead of throwing for most failures. Launch runs the preparation
 * steps in a fixed order, and most are wrapped so a failure is only logged. It returns early if a
 * Ragexe process is already running. It then starts the exe and, on an elevation-required error,
 * retries once after ClientExe.ForceNormal puts another file in place. Finally it polls every half
 * second until the process exits, a main window appears or the wait runs out; only a seen window
 * or an already running client sets Ok.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PelnoVio.Launcher4
{
    public class LaunchResult
    {
        /// <summary>True, если клиент стартовал (окно появилось за таймаут) или уже запущен.</summary>
        public bool Ok;

        /// <summary>
        /// Set as soon as the process starts, so it is non-zero even when the client exits at once
        /// or never shows a window.
        /// </summary>
        public int ProcessId;
        public bool WindowSeen;
        public string Message = "";
        /// <summary>Заголовок, выставленный окну клиента.</summary>
        public string WindowTitle = "";
        /// <summary>Предупреждение, но запуск продолжается (не блокирует кнопку «Играть»).</summary>
        public string Warning = "";
    }

    public static class GameLaunch
    {
        /// <summary>
        /// Must match Compat.ExeName, since the font copy and the DPI value target the file started
        /// here.
        /// </summary>
        public const string ExeName = "Ragexe.exe";

        /// <summary>
        /// Запуск обычного клиента. Лаунчер проверяет DLL VC++, применяет масштаб, геометрию окна
        /// и DPI-флаг. Если Windows требует прав администратора (код 740) — подкладывает
        /// рабочий exe и повторяет запуск.
        /// </summary>
        public static LaunchResult Launch(Config cfg, string account, int windowTimeoutSec)
        {
            var r = new LaunchResult();
            string dir = cfg.InstallDir;
            // Not wrapped in a try, so an exception from this call propagates to the caller before
            // anything else runs.
            ClientExe.Ensure(cfg);
            string exe = Path.Combine(dir, ExeName);

            try
            {
                // Missing runtime DLLs only produce a warning; the launch goes ahead, and the
                // exit-code check below reports it if the client cannot load them.
                if (!File.Exists(Path.Combine(dir, "msvcp140.dll"))
                    || !File.Exists(Path.Combine(dir, "vcruntime140.dll")))
                {
                    r.Warning = "Не найдены msvcp140.dll / vcruntime140.dll — обновите клиент в лаунчере или установите Visual C++ 2015–2022 x86";
                    Log.Warn("DLL VC++ 2015-2022 x86 отсутствуют в " + dir + " — обновите клиент/установите Visual C++");
                }
            }
            catch { }
            // Without the exe, the probe, option, DPI and start steps are all skipped.
            if (!File.Exists(exe)) { r.Message = "Клиент не установлен: нет " + exe; return r; }

            string probeNote;
            ServerProbe.Ensure(cfg, true, out probeNote);
            ClientInfo.Write(cfg);

            string scaleNote;
            try
            {
                scaleNote = GameOptions.ApplyAutoScaleOnly(cfg);
                if (!string.IsNullOrEmpty(scaleNote)) Log.Info("масштаб: " + scaleNote);
            }
            catch (Exception ex) { Log.Warn("масштаб: " + ex.Message); }

            string geoNote;
            try
            {
                geoNote = GameOptions.ApplyWindowGeometry(cfg);
                if (!string.IsNullOrEmpty(geoNote))
                {
                    r.Warning = geoNote;
                    Log.Info("геометрия: " + geoNote);
                }
            }
            catch (Exception ex) { Log.Warn("геометрия: " + ex.Message); }

            string dpiNote;
            try
            {
                dpiNote = Compat.ApplyDpi(cfg);
                if (!string.IsNullOrEmpty(dpiNote)) Log.Info("DPI: " + dpiNote);
            }
            catch (Exception ex) { Log.Warn("DPI: " + ex.Message); }

            try
            {
                // Matches any process named Ragexe, not only one started from this InstallDir. The
                // first pid is reported, and all the returned Process objects are disposed.
                var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName));
                if (running.Length > 0)
                {
                    r.Ok = true;
                    r.ProcessId = running[0].Id;
                    r.Message = "Игра уже запущена.";
                    Log.Info("Ragexe.exe уже в процессах: pid " + running[0].Id);
                    foreach (var q in running) q.Dispose();
                    return r;
                }
            }
            catch (Exception ex) { Log.Warn("проверка процессов: " + ex.Message); }

            var startInfo = new ProcessStartInfo(exe);
            startInfo.WorkingDirectory = dir;
            // Without the shell, a start that needs elevation throws a Win32Exception with native
            // code 740 instead of prompting, and the retry below relies on that code.
            startInfo.UseShellExecute = false; // права как у лаунчера
            Log.Info("запуск: " + exe + " (cwd " + dir + ", сервер " + cfg.ServerAddress
                + (string.IsNullOrEmpty(account) ? "" : ", аккаунт " + account) + ")");
            Log.Info("команда Ragexe: \"" + exe + "\" " + startInfo.Arguments + " (UseShellExecute=false, права как у лаунчера)");

            string error;
            int code;
            Process p = TryStart(startInfo, out error, out code);
            bool swapped = false;
            // Only one retry is made. If ForceNormal returns an empty name, nothing is swapped and
            // the 740 message asks the player to restore the client.
            if (p == null && code == 740)
            {
                string normal = ClientExe.ForceNormal(cfg);
                if (!string.IsNullOrEmpty(normal))
                {
                    swapped = true;
                    Log.Warn("Ragexe.exe требует прав администратора (740) — подложен рабочий вариант " + normal + ", повторяю запуск");
                    p = TryStart(startInfo, out error, out code);
                }
            }
            if (p == null)
            {
                Log.Warn("Ragexe.exe не стартовал" + (code != 0 ? " (Win32 " + code + ")" : "") + ": " + error);
                r.Message = code == 740
                    ? (swapped
                        ? "Клиент требовал прав администратора (740) — лаунчер подложил рабочий exe, нажмите «Играть» ещё раз."
                        : "Клиент требует прав администратора (740), а рабочих вариантов exe в папке нет. Нажмите «Восстановить клиент».")
                    : "Не удалось запустить Ragexe.exe: " + error;
                return r;
            }

            r.ProcessId = p.Id;
            // Disposes the Process object on every return below; the game process itself keeps
            // running.
            using var started = p;
            // Number of 500 ms polls, at least four: a 15 s timeout gives 30 polls, while 0 or 1
            // still waits about 2 s.
            int waits = Math.Max(4, windowTimeoutSec * 2);
            for (int i = 0; i < waits; i++)
            {
                Thread.Sleep(500);
                try
                {
                    // Refresh discards cached process data so that MainWindowHandle is read fresh
                    // on each poll.
                    p.Refresh();
                    if (p.HasExited)
                    {
                        string exitCode;
                        // Reading ExitCode can throw. In that case a text replaces the number, and
                        // neither of the specific messages below matches.
                        try { exitCode = p.ExitCode.ToString(); } catch { exitCode = "недоступен (повышенные права)"; }
                        r.Message = exitCode == "740"
                            ? "Клиент требует права администратора (код 740). Нажмите «Играть» ещё раз — лаунчер подложит обычный exe; если повторится, «Восстановить клиент»."
                            : exitCode == "-1073741515"
                            ? "Не найдены DLL Visual C++ (msvcp140.dll / vcruntime140.dll). Обновите клиент в лаунчере или установите Visual C++ 2015–2022 x86."
                            : "Клиент завершился сразу после запуска (код " + exitCode + "). Смотрите launcher-diag.log. Если не запускается: Настройки → «Восстановить клиент».";
                        Log.Warn("Ragexe.exe завершился, код " + exitCode + " (или недоступен при повышенных правах)");
                        return r;
                    }
                    string wt = p.MainWindowTitle;
                    if (p.MainWindowHandle != IntPtr.Zero)
                    {
                        // The same title text is stored in r.WindowTitle and logged below, so the
                        // three strings must change together.
                        WindowTitle.Apply(p, "Своя Культура", Path.Combine(dir, "PelnoVio.ico"), 30000);

                        r.Ok = true; r.WindowSeen = true; r.WindowTitle = "Своя Культура";
                        r.Message = "Игра запущена";
                        Log.Info("окно игры: \"Своя Культура\" (pid " + p.Id + ")");
                        return r;
                    }
                }
                catch (Exception e) { Log.Warn("ожидание окна: " + e.Message); break; }
            }

            r.Message = "Процесс запущен (pid " + p.Id + "), но окно не появилось за " + windowTimeoutSec + " с.";
            Log.Warn(r.Message);
            return r;
        }

        private static Process TryStart(ProcessStartInfo psi, out string error, out int code)
        {
            error = null;
            // Code stays 0 for non-Win32 exceptions, so only a Win32 failure can trigger the 740
            // retry.
            code = 0;
            try
            {
                return Process.Start(psi);
            }
            catch (Win32Exception ex)
            {
                error = ex.Message;
                code = ex.NativeErrorCode;
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }
    }
}
