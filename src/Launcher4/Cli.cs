/*
 * Runs the launcher's command-line modes. Run stores the quiet flag and profile in static fields,
 * builds a Config from the options, prints a header and hands off to one handler per mode string.
 * Most handlers create an UpdateStatus and Updater and fetch the release before reading it. They
 * print readable lines through Say and finish with Report, which adds common fields and writes the
 * dictionary as JSON to a file, stdout or both. Download progress reaches the console only through
 * OnProgress. The update path subscribes it to the status Changed event, and it throttles output
 * using the last-file and last-time fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PelnoVio.Launcher4 {
    // Режимы командной строки. Exit codes: 0 — всё хорошо (проверено/установлено/запущено),
    // 2 — check нашёл расхождения, 1 — ошибка.
    public static class Cli {
        public static int Run(CliOptions o) {
            // These statics must be set before any handler runs, because OnProgress reads _quiet
            // and Report reads _profile. A null profile becomes empty so that Report can leave the
            // key out.
            _quiet = o.Quiet;
            _profile = o.Profile ?? "";
            Config cfg = ApplyOverrides(o);
            Say("Своя Культура — лаунчер " + Program.Version + " · клиент «Своя Культура»");
            Say("Раздача: " + cfg.BaseUrl);
            Say("Папка клиента: " + cfg.InstallDir);
            Say("Профиль сервера: " + cfg.ActiveProfile + " · " + cfg.ServerAddress);

            // Mode names are matched exactly and case-sensitively. "update" and "install" share
            // one handler, and "check" differs from "verify" only in asking ComputePlan to hash
            // every file.
            switch (o.Mode) {
                case "news":
                    return NewsMode(cfg, o);
                case "self-update-check":
                    return SelfUpdateCheck(cfg, o);
                case "self-update":
                    return SelfUpdateApply(cfg, o);
                case "launch":
                    return LaunchMode(cfg, o);
                case "shortcuts":
                    return ShortcutsMode(cfg, o);
                case "check":
                    return CheckMode(cfg, o, false);
                case "verify":
                    return CheckMode(cfg, o, true);
                case "update":
                case "install":
                    return UpdateMode(cfg, o);
                case "repair":
                    return RepairMode(cfg, o);
                case "reset-ui":
                    return ResetUiMode(cfg, o);
                // Passes true to EnsurePackage, unlike bot-start; the exit code is 0 only when
                // EnsurePackage reports no error.
                case "update-bot": {
                    string err;
                    BotManager.EnsurePackage(cfg, true, out err);
                    Say(err == null ? "пакет бота обновлён" : "бот: " + err);
                    return err == null ? 0 : 1;
                }
                // Refuses to start unless the config says the bot rules were accepted. The
                // password comes only from the command-line options and falls back to an empty
                // string, while login, character, map and role come from the config. The printed
                // result and the exit code follow the error returned by Start.
                case "bot-start": {
                    if (!cfg.BotRulesAccepted) {
                        Say("нужно --bot-rules");
                        return 1;
                    }
                    string err;
                    BotManager.EnsurePackage(cfg, false, out err);
                    string err2;
                    BotManager.Start(cfg, cfg.BotLogin, o.BotPass ?? "",
                        cfg.BotChar, cfg.BotMap, cfg.BotRole, out err2);
                    Say(err2 == null ? "бот запущен" : "бот: " + err2);
                    return err2 == null ? 0 : 1;
                }
                // Any other mode string ends with code 1 and, unlike most handlers, writes no
                // report.
                default:
                    Say("Неизвестный режим: " + o.Mode);
                    return 1;
            }
        }

        static Config ApplyOverrides(CliOptions o) {
            return Config.FromOptions(o);
        }

        /// <summary>
        /// FetchRelease has to run before Release or ComputePlan are read. The exit code is 2 when
        /// the plan has any file to download and 0 otherwise, so a clientinfo mismatch or an
        /// offline server alone never makes it nonzero.
        /// </summary>
        static int CheckMode(Config cfg, CliOptions o, bool verifyAll) {
            var status = new UpdateStatus();
            var u = new Updater(cfg, status);
            u.FetchRelease();
            Say("Релиз: " + u.Release.Name + " " + u.Release.Version + " · " + u.Release.Client);
            Say("Файлов в раздаче: " + u.Release.FileCount + ", " + Fmt.Size(u.Release.TotalBytes));
            var plan = u.ComputePlan(verifyAll);
            PrintPlan(cfg, u, plan, verifyAll);
            int code = plan.HasWork ? 2 : 0;
            // Matches compares only the first clientinfo path with freshly built content; a
            // mismatch is reported, but nothing is written here.
            bool ciOk = ClientInfo.Matches(cfg);
            Say("Адрес сервера: " + cfg.ServerAddress + " · clientinfo.xml " +
                (ciOk ? "в порядке" : "будет перезаписан при запуске"));
            if (u.Offline) Say("Внимание: сервер обновлений недоступен; сверка по сохранённому списку.");
            Report(o, new Dictionary<string, object> {
                {"mode", verifyAll ? "verify" : "check"},
                {"ok", code == 0},
                {"exit", code},
                {"baseUrl", cfg.BaseUrl},
                {"installDir", cfg.InstallDir},
                {"release", ReleaseDict(u.Release)},
                {"plan", PlanDict(plan)},
                {"server", cfg.ServerAddress},
                {"clientinfoOk", ciOk},
                {"offline", u.Offline}
            });
            return code;
        }

        /// <summary>
        /// With nothing to download, it still runs the server probe and Apply, then returns 0
        /// without progress output. Otherwise it subscribes progress printing, applies, optionally
        /// creates shortcuts and reports totals.
        /// </summary>
        static int UpdateMode(Config cfg, CliOptions o) {
            var status = new UpdateStatus();
            var u = new Updater(cfg, status);
            u.FetchRelease();
            Say("Релиз: " + u.Release.Name + " " + u.Release.Version + " · файлов " +
                u.Release.FileCount + " · " + Fmt.Size(u.Release.TotalBytes));
            var plan = u.ComputePlan(false);
            PrintPlan(cfg, u, plan, false);
            // Captured before Apply so that installedBefore in the report shows the state before
            // this run.
            bool was = u.IsInstalled();
            if (!plan.HasWork) {
                Say("Всё на месте — качать нечего.");
                {
                    string su;
                    // Only a non-empty probe status reaches the log; the probe does not affect the
                    // exit code.
                    string suSt = ServerProbe.Ensure(cfg, true, out su);
                    if (!string.IsNullOrEmpty(suSt)) Log.Info(suSt);
                }
                u.Apply(false);
                Say("clientinfo.xml: " + cfg.ServerAddress);
                Report(o, new Dictionary<string, object> {
                    {"mode", o.Mode},
                    {"ok", true},
                    {"exit", 0},
                    {"baseUrl", cfg.BaseUrl},
                    {"installDir", cfg.InstallDir},
                    {"release", ReleaseDict(u.Release)},
                    {"plan", PlanDict(plan)},
                    {"downloaded", 0},
                    {"server", cfg.ServerAddress}
                });
                return 0;
            }
            Say("К загрузке: " + plan.Items.Count + " файл(ов), " + Fmt.Size(plan.DownloadBytes));
            // Subscribed only after the no-work branch has returned, so the up-to-date path prints
            // no progress lines. Each Changed event then goes through the throttling in
            // OnProgress.
            status.Changed += delegate { OnProgress(status); };
            try {
                u.Apply(false);
            } catch (Exception) {
                Say("Загрузка прервана на " + Fmt.Size(status.Snapshot().TotalDone) +
                    " — при повторе докачаем с этого места.");
                throw;
            }
            ShortcutResult sc = null;
            // NoShortcuts skips both kinds; otherwise desktop and Start menu shortcuts each follow
            // their own flag. Failures are printed but do not change the exit code.
            if (!o.NoShortcuts) {
                sc = Shortcut.EnsureAll(!o.NoDesktopShortcut, !o.NoStartMenuShortcut);
                foreach (var c in sc.Created) Say("ярлык: " + c);
                foreach (var f in sc.Failed) Say("ярлык не создан: " + f);
            }
            StatusSnapshot end = status.Snapshot();
            Say("");
            // File and byte counts come from the plan, not from measured transfers; elapsed time
            // runs from the status StartedUtc to now.
            Say("Итог: скачано " + plan.Items.Count + " файл(ов), " + Fmt.Size(plan.DownloadBytes) +
                " за " + Fmt.Eta(DateTime.UtcNow - end.StartedUtc));
            Say("Готово к игре · сервер " + cfg.ServerAddress + " (в clientinfo.xml, игроку не показывается)");
            Report(o, new Dictionary<string, object> {
                {"mode", o.Mode},
                {"ok", true},
                {"exit", 0},
                {"baseUrl", cfg.BaseUrl},
                {"installDir", cfg.InstallDir},
                {"release", ReleaseDict(u.Release)},
                {"plan", PlanDict(plan)},
                {"downloaded", plan.Items.Count},
                {"bytesDownloaded", plan.DownloadBytes},
                {"shortcuts", sc == null ? new List<object>() : ToObjList(sc.Created)},
                {"installedBefore", was},
                {"server", cfg.ServerAddress}
            });
            return 0;
        }

        /// <summary>
        /// Takes the version from the cached release manifest; with no cache, ver is null and both
        /// the message and the marker use "manual". The exit code is 0 on success and 1 otherwise.
        /// The report also carries the backup path and the marker as read back after the reset.
        /// </summary>
        static int ResetUiMode(Config cfg, CliOptions o) {
            string ver = ClientSettings.CurrentReleaseVersion(cfg);
            string bak;
            bool done = ClientSettings.Reset(cfg, ver, out bak);
            if (done) Say("Настройки клиента сброшены" + (bak != null ? " (бэкап: " + Path.GetFileName(bak) + ")" : "") + ", версия " + (ver ?? "manual"));
            else Say("Не удалось сбросить настройки клиента");
            Report(o, new Dictionary<string, object> {
                {"mode", "reset-ui"},
                {"ok", done},
                {"exit", done ? 0 : 1},
                {"installDir", cfg.InstallDir},
                {"backup", bak},
                {"release", ver},
                {"savedata", Path.Combine(cfg.InstallDir, "savedata")},
                {"marker", ClientSettings.ReadMarker(cfg)}
            });
            return done ? 0 : 1;
        }

        /// <summary>
        /// Repair messages are routed through Say so they reach stdout and the log. Here every
        /// failure yields 2, not 1: the code is 0 only when Repair reports Ok and a clean
        /// verification, so Ok with differences left still gives 2.
        /// </summary>
        static int RepairMode(Config cfg, CliOptions o) {
            Say("Восстановление клиента по канону: " + cfg.InstallDir);
            var status = new UpdateStatus();
            RepairResult r = Repair.Run(cfg, status, delegate(string s) { Say(s); });
            Say("");
            Say("ИТОГ: проверено " + r.Checked + ", докачано " + r.Downloaded + " файл(ов) на " +
                Fmt.Size(r.DownloadedBytes) + ", удалено " + r.Deleted + " лишн. файл(ов)");
            if (r.QuarantineDir != null) Say("Карантин: " + r.QuarantineDir);
            foreach (string d in r.DeletedFiles) Say("  удалён: " + d);
            foreach (string e in r.Errors) Say("  ошибка: " + e);
            Say(r.VerifiedClean ? "Канон подтверждён: --verify не находит расхождений"
                : "ВНИМАНИЕ: остались расхождения");
            Report(o, new Dictionary<string, object> {
                {"mode", "repair"},
                {"ok", r.Ok && r.VerifiedClean},
                {"exit", r.Ok && r.VerifiedClean ? 0 : 2},
                {"checked", r.Checked},
                {"downloaded", r.Downloaded},
                {"downloadedBytes", r.DownloadedBytes},
                {"deleted", r.Deleted},
                {"deletedFiles", r.DeletedFiles},
                {"quarantine", r.QuarantineDir},
                {"errors", r.Errors},
                {"verifiedClean", r.VerifiedClean},
                {"summary", r.Summary},
                {"installDir", cfg.InstallDir},
                {"server", cfg.ServerAddress}
            });
            return r.Ok && r.VerifiedClean ? 0 : 2;
        }

        /// <summary>
        /// Checks the installation first and returns 1 with a minimal report if it is missing.
        /// Otherwise GameLaunch gets the account and window timeout from the options, and its Ok
        /// flag alone decides between 0 and 1. The window title is printed only when the window was
        /// seen.
        /// </summary>
        static int LaunchMode(Config cfg, CliOptions o) {
            var status = new UpdateStatus();
            var u = new Updater(cfg, status);
            if (!u.IsInstalled()) {
                Say("Клиент не установлен в " + cfg.InstallDir);
                Report(o, new Dictionary<string, object> {
                    {"mode", "launch"}, {"ok", false}, {"exit", 1},
                    {"message", "не установлен"}, {"installDir", cfg.InstallDir}
                });
                return 1;
            }
            LaunchResult r = GameLaunch.Launch(cfg, o.Account, o.WindowTimeoutSec);
            if (r.Ok) {
                Say("ОК: " + r.Message + (r.WindowSeen ? " — окно \"" + r.WindowTitle + "\"" : "") +
                    " (pid " + r.ProcessId + ")");
                Say("clientinfo.xml: " + cfg.ServerAddress);
            }
            else Say("Не удалось: " + r.Message);
            Report(o, new Dictionary<string, object> {
                {"mode", "launch"},
                {"ok", r.Ok},
                {"exit", r.Ok ? 0 : 1},
                {"message", r.Message},
                {"windowTitle", r.WindowTitle},
                {"windowSeen", r.WindowSeen},
                {"pid", r.ProcessId},
                {"server", cfg.ServerAddress},
                {"installDir", cfg.InstallDir}
            });
            return r.Ok ? 0 : 1;
        }

        /// <summary>
        /// Succeeds only when the feed holds at least one item. A load error is appended to the
        /// header line, and an empty feed gives exit 1 even without an error.
        /// </summary>
        static int NewsMode(Config cfg, CliOptions o) {
            var feed = News.Load(cfg);
            Say("Новости portal.example · обновлено " + feed.Updated +
                (string.IsNullOrEmpty(feed.Error) ? "" : " · " + feed.Error));
            foreach (var it in feed.Items) Say("- " + it.Date + " [" + it.Tag + "] " + it.Title + " — " + it.Text);
            Say("Все новости: " + feed.Link);
            Report(o, new Dictionary<string, object> {
                {"mode", "news"},
                {"ok", feed.Items.Count > 0},
                {"exit", feed.Items.Count > 0 ? 0 : 1},
                {"count", feed.Items.Count},
                {"link", feed.Link},
                {"error", feed.Error ?? ""}
            });
            return feed.Items.Count > 0 ? 0 : 1;
        }

        /// <summary>
        /// Exit 2 means a newer launcher is available, 1 means the manifest could not be fetched
        /// and 0 means up to date. A null fetch result makes newer false and gives 1, while a
        /// fetched newer version gives 2.
        /// </summary>
        static int SelfUpdateCheck(Config cfg, CliOptions o) {
            var r = SelfUpdate.Fetch(cfg);
            var newer = r != null && SelfUpdate.IsNewer(r.Version, Program.Version);
            Say("Лаунчер: " + Program.Version + " · на сервере: " + (r == null ? "неизвестно" : r.Version));
            if (r != null) Say("ссылка: " + r.Href + " · " + Fmt.Size(r.Bytes) + " · sha256 " + Fmt.ShortHash(r.Sha, 12, 8));
            Say(newer ? "Доступно обновление лаунчера." : "Обновление лаунчера не требуется.");
            int code = newer ? 2 : (r == null ? 1 : 0);
            Report(o, new Dictionary<string, object> {
                {"mode", "self-update-check"},
                {"ok", r != null},
                {"exit", code},
                {"current", Program.Version},
                {"remote", r == null ? "" : r.Version},
                {"newer", newer},
                {"sha256", r == null ? "" : r.Sha}
            });
            return code;
        }

        /// <summary>
        /// A missing manifest returns 1 without a report, and an up-to-date launcher returns 0 with
        /// newer false. Otherwise the path returned by Apply is printed and reported; exceptions
        /// from Apply are not caught here.
        /// </summary>
        static int SelfUpdateApply(Config cfg, CliOptions o) {
            var r = SelfUpdate.Fetch(cfg);
            if (r == null) {
                Say("Мини-манифест лаунчера недоступен.");
                return 1;
            }
            if (!SelfUpdate.IsNewer(r.Version, Program.Version)) {
                Say("Лаунчер уже актуален (" + Program.Version + ").");
                Report(o, new Dictionary<string, object> {
                    {"mode", "self-update"}, {"ok", true}, {"exit", 0},
                    {"version", Program.Version}, {"newer", false}
                });
                return 0;
            }
            string path = SelfUpdate.Apply(r, cfg, false);
            Say("Лаунчер обновлён до " + r.Version + " → " + path);
            Report(o, new Dictionary<string, object> {
                {"mode", "self-update"}, {"ok", true}, {"exit", 0},
                {"version", r.Version}, {"path", path}, {"newer", true}
            });
            return 0;
        }

        /// <summary>
        /// Creates shortcuts regardless of NoShortcuts and honours only the desktop and Start menu
        /// flags; the exit code is 0 only when no shortcut failed.
        /// </summary>
        static int ShortcutsMode(Config cfg, CliOptions o) {
            ShortcutResult sc = Shortcut.EnsureAll(!o.NoDesktopShortcut, !o.NoStartMenuShortcut);
            foreach (var c in sc.Created) Say("ярлык: " + c);
            foreach (var f in sc.Failed) Say("не создан: " + f);
            Say("лаунчер: " + Shortcut.LauncherExe);
            Report(o, new Dictionary<string, object> {
                {"mode", "shortcuts"},
                {"ok", sc.Failed.Count == 0},
                {"exit", sc.Failed.Count == 0 ? 0 : 1},
                {"created", ToObjList(sc.Created)},
                {"failed", ToObjList(sc.Failed)},
                {"launcher", Shortcut.LauncherExe},
                {"profile", cfg.ActiveProfile}
            });
            return sc.Failed.Count == 0 ? 0 : 1;
        }

        /// <summary>
        /// Copies strings into a List&lt;object&gt; for the report dictionaries; a null input
        /// yields an empty list.
        /// </summary>
        static List<object> ToObjList(List<string> items) {
            var res = new List<object>();
            if (items != null) foreach (var i in items) res.Add(i);
            return res;
        }

        // Мелкие файлы грузятся мгновенно — 2 с ограничивают частоту вывода строк
        static void OnProgress(UpdateStatus st) {
            // Quiet mode silences only these progress lines; Say still prints everything else.
            if (_quiet) return;
            StatusSnapshot s = st.Snapshot();
            DateTime now = DateTime.UtcNow;
            // A change of current file prints at once, while the same file prints at most every 2
            // seconds. Both fields update before the phase check, so events in other phases also
            // reset the timer. The initial MinValue and empty name let the first event with a file
            // through.
            bool fileChanged = s.CurrentFile != _lastFile;
            if (!fileChanged && (now - _lastProgress).TotalSeconds < 2.0) return;
            _lastProgress = now;
            _lastFile = s.CurrentFile;
            if (s.Phase == Phase.Downloading || s.Phase == Phase.Verifying) {
                if (s.CurrentFile.Length > 0) {
                    // Percent of the current file, rounded in the invariant culture: 512 of 2048
                    // bytes gives "25". A zero total gives "0" instead of dividing by zero.
                    string pct = s.FileTotal > 0
                        ? (100.0 * s.FileDone / s.FileTotal).ToString("0", CultureInfo.InvariantCulture)
                        : "0";
                    // Remaining bytes divided by speed, read as seconds: 3,000,000 total with
                    // 1,000,000 done at 500,000 per second gives 4 seconds. A speed of 1 or less,
                    // or no total, shows a dash.
                    string eta = s.Speed > 1 && s.TotalTotal > 0
                        ? Fmt.Eta(TimeSpan.FromSeconds((s.TotalTotal - s.TotalDone) / s.Speed))
                        : "—";
                    // FilesDone + 1 shows the file in progress as a 1-based index, e.g. [4/120]
                    // after three finished files.
                    Say(string.Format(CultureInfo.InvariantCulture,
                        "[{0}/{1}] {2} · {3}/{4} · {5}% · {6} · ETA {7}",
                        s.FilesDone + 1, s.FilesTotal, s.CurrentFile,
                        Fmt.Size(s.FileDone), Fmt.Size(s.FileTotal), pct,
                        Fmt.Speed(s.Speed), eta));
                }
            }
        }

        /// <summary>
        /// Prints one table row per release component. Plan items are matched to components by
        /// reference: dl counts a component's planned items and sums their sizes, and the rest
        /// count as present. So 120 files with 3 planned show 117 on disk and 3 to load.
        /// </summary>
        static void PrintPlan(Config cfg, Updater up, Plan plan, bool verifyAll) {
            Say("");
            Say(string.Format("Компонент        файлов  на месте  к загрузке  размер", 0));
            foreach (var comp in up.Release.Components) {
                int ok = 0, dl = 0; long bytes = 0;
                foreach (var it in plan.Items) if (it.Comp == comp) { dl++; bytes += it.File.Size; }
                ok = comp.Files.Count - dl;
                Say(string.Format("  {0,-14} {1,5} {2,9} {3,11}  {4}", comp.Id, comp.Files.Count, ok, dl, Fmt.Size(bytes)));
            }
            Say(string.Format("Итого: {0} файл(ов) {1} на диске, к загрузке {2} файл(ов) на {3}",
                up.Release.FileCount, Fmt.Size(plan.OkBytes), plan.Items.Count, Fmt.Size(plan.DownloadBytes)));
            Say(plan.HasWork ? "Результат: требуется обновление." : "Результат: всё на месте.");
            if (verifyAll) Say("Режим: полная проверка sha256 всех файлов.");
            Say("");
        }

        /// <summary>
        /// Null input becomes an empty dictionary, so the report still serializes.
        /// </summary>
        static Dictionary<string, object> ReleaseDict(Release r) {
            if (r == null) return new Dictionary<string, object>();
            return new Dictionary<string, object> {
                {"name", r.Name}, {"version", r.Version}, {"client", r.Client},
                {"fileCount", r.FileCount}, {"totalBytes", r.TotalBytes}, {"generated", r.Generated}
            };
        }

        /// <summary>
        /// Lists only the components in Touched, each with the count and summed size of the plan
        /// items whose Comp is that component; a null plan gives an empty dictionary.
        /// </summary>
        static Dictionary<string, object> PlanDict(Plan p) {
            if (p == null) return new Dictionary<string, object>();
            var comps = new List<object>();
            foreach (var c in p.Touched) {
                int n = 0; long b = 0;
                foreach (var i in p.Items) if (i.Comp == c) { n++; b += i.File.Size; }
                comps.Add(new Dictionary<string, object> { {"id", c.Id}, {"files", n}, {"bytes", b} });
            }
            return new Dictionary<string, object> {
                {"download", p.Items.Count}, {"bytes", p.DownloadBytes},
                {"ok", p.OkCount}, {"okBytes", p.OkBytes}, {"components", comps}
            };
        }

        /// <summary>
        /// Adds the local timestamp, the launcher version and, if set, the profile to the caller's
        /// dictionary, then serializes it. A file is written only when ReportPath is set, with its
        /// directory created and UTF-8 without a byte-order mark. JsonOut also sends the JSON to
        /// stdout. Any exception is logged as a warning and swallowed, so reporting never changes a
        /// mode's exit code.
        /// </summary>
        static void Report(CliOptions o, Dictionary<string, object> data) {
            try {
                data["generated"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                data["launcherVersion"] = Program.Version;
                if (!string.IsNullOrEmpty(_profile)) data["profile"] = _profile;
                string json = J.Serialize(data);
                if (!string.IsNullOrEmpty(o.ReportPath)) {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(o.ReportPath));
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(o.ReportPath, json, new UTF8Encoding(false));
                }
                if (o.JsonOut) Say(json);
            } catch (Exception ex) {
                Log.Warn("отчёт не записан: " + ex.Message);
            }
        }

        // Строка в stdout (для живых/CI-отчётов) и в лог
        static void Say(string line) {
            // Writes regardless of _quiet; the log copy carries a "cli:" prefix.
            Program.TryWrite(line);
            Log.Info("cli: " + line);
        }

        /// <summary>
        /// Shared state for one Run: _quiet and _profile are set at its start, and _lastProgress
        /// and _lastFile hold the throttle state of OnProgress.
        /// </summary>
        static bool _quiet;
        static string _profile = "";
        static DateTime _lastProgress = DateTime.MinValue;
        static string _lastFile = "";
    }
}
