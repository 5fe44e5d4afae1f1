/*
 * Runs a game launcher's lifecycle. At boot it reads the release list, the component manifest, the
 * server status and the install folder. From there it installs from an archive, adopts a client
 * already on disk, updates components, checks or repairs files, and launches the game. Long work
 * runs on thread-pool tasks, guarded by the shared busy flag and a CancellationTokenSource made
 * per operation; the parts that touch the window go through the dispatch delegate. After each
 * change to these private fields, Push serializes the whole State() snapshot as a "state" message,
 * while EmitStatus sends server reachability and player counts as separate "status" messages. The
 * web UI answers with JSON commands that Command routes, and Boot must run first because it loads
 * releases, the manifest and the installed flag that most commands depend on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Логика лаунчера: установка, обновление, проверка файлов, поиск уже
    /// установленной у пользователя игры с переносом и подбором параметров запуска.
    /// Состояние наружу уходит снимками «state», действия приходят командами «cmd».
    /// </summary>
    public class LauncherCore
    {
        /// <summary>
        /// Command-line options. Besides the source URLs, the launcher reads overrides such as
        /// FreeBytesOverride, ClientDir and SkipScan from here. It also reads the AutoInstall,
        /// UseExisting and PlayNow flags, which are acted on only at the end of boot.
        /// </summary>
        private readonly Options opt;
        /// <summary>
        /// The bool it returns is never read. Every send except the one in EmitStatus is wrapped in
        /// try/catch, so a failing transport does not break an operation.
        /// </summary>
        private readonly Func<string, bool> emit;          // отправка JSON в веб-интерфейс
        /// <summary>
        /// May be null. In that case Ui() runs the action inline on the calling thread and logs any
        /// exception instead of throwing.
        /// </summary>
        private readonly Action<Action> dispatch;          // выполнение в UI-потоке окна

        // данные
        private AppConfig cfg;
        /// <summary>
        /// Set by Installer.GuessDir in the constructor and replaced only by SetPath. Every
        /// install, adopt, repair, launch and disk-space calculation, and the path shown in State,
        /// reads this field.
        /// </summary>
        private string installDir;
        /// <summary>
        /// The full-client archive description (Client with Href, Bytes and Sha256). Install,
        /// adopt, update detection and the disk estimate all need it. It stays null, or keeps its
        /// previous value, when a fetch fails.
        /// </summary>
        private Releases releases;
        /// <summary>
        /// The per-file component list (Target, Sha256, Bytes and a Repair flag) plus the launcher
        /// version. FetchList, Repair, StartAdopt and the scan's size totals all read it, and each
        /// checks for null first.
        /// </summary>
        private LauncherManifest manifest;
        private ServerStatus status;
        /// <summary>
        /// Filled only by the boot scan, either from one --client folder or a full search. The
        /// first entry with Verdict &gt; 0 becomes foundClient.
        /// </summary>
        private List<ClientCandidate> candidates;
        /// <summary>
        /// Non-null only while the game is not installed. FinishOk and the "downloadFresh" command
        /// clear it. While it is set, the primary button and State offer adoption instead of a
        /// fresh download.
        /// </summary>
        private ClientCandidate foundClient;
        private ScreenChoice screenChoice;

        // состояние
        private string phase = "boot";
        private string kicker = "проверяем";
        private string title = "Готовимся…";
        private string subtitle = "";
        private bool installed;
        private bool updateAvailable;
        private bool updateFull;        // обновление целиком (архив изменился)
        private bool launcherUpdate;
        private string launcherNewVersion;
        /// <summary>
        /// Forced to true in offline mode at boot. RefreshStatus leaves it untouched when offline,
        /// so it stays true for the whole session.
        /// </summary>
        private bool serverReachable;

        private string opLabel = "";
        private string opSub = "";
        /// <summary>
        /// Makes Boot run only once. Retry clears it to run the whole boot sequence again.
        /// </summary>
        private bool started;
        private double percent;
        private bool progressVisible;
        private bool marquee;
        private bool progressDone;

        private string teleDone = "";
        private string teleSpeed = "";
        private string teleEta = "";
        private string primaryLabel = "СЕКУНДУ…";
        private string primaryIcon = "down";
        private string primaryMode = "none";
        private bool primaryDisabled = true;

        private string errorText;
        private string errorHint;
        private bool errorRepair;
        /// <summary>
        /// Recent download speed samples, capped at 60 by Progress. Only StartInstall clears it, so
        /// adopt, update and repair samples add to whatever is already there.
        /// </summary>
        private readonly List<double> spark = new List<double>();
        private string screenInfo;
        private bool paused;
        private string pathNote = "";
        private bool gameLaunched;
        private bool gameResponsive = true;
        private string gfxName;
        private bool launchFailed;
        private string diagPath;
        private bool diagReady;
        private string diagNote;
        /// <summary>
        /// Number of launch variants GameLauncher tried. It is shown in the error block only when
        /// the launch failed and the count is positive.
        /// </summary>
        private int launchAttemptsCount;
        private int gamePid;                       // процесс игры
        private string gameWindowTitle;            // заголовок её окна

        // фоновая работа
        private CancellationTokenSource cts;
        private System.Windows.Forms.Timer statusTimer;
        /// <summary>
        /// Set to true on the caller's thread when an operation starts. It is cleared by SetError,
        /// by Cancelled, or in the operation's finally block. Every Start*, Primary, Play and
        /// SetPath entry point returns early while it is true.
        /// </summary>
        private bool busy;

        /// <summary>Команда управления окном: 1=свернуть, 2=развернуть, 3=закрыть, 4=перетаскивание.</summary>
        public System.Action<int> WindowCommand;

        /// <summary>
        /// Subscribing to Log.Line forwards every log line to the UI as a "log" message through
        /// OnLog. The config is loaded before the install directory is guessed because GuessDir
        /// takes the saved InstallDir.
        /// </summary>
        public LauncherCore(Options options, Func<string, bool> emitJson, Action<Action> uiDispatch)
        {
            opt = options;
            emit = emitJson;
            dispatch = uiDispatch;
            cfg = AppConfig.Load();
            installDir = Installer.GuessDir(cfg.InstallDir, opt);
            Log.Line += OnLog;
        }

        // ---------------- состояние UI ----------------

        public Dictionary<string, object> State()
        {
            // A new dictionary tree is built on every call, so each Push sends a complete snapshot
            // rather than a diff.
            var p = new Dictionary<string, object>();
            p["phase"] = phase;
            p["kicker"] = kicker;
            p["title"] = title;
            p["subtitle"] = subtitle;

            p["progress"] = new Dictionary<string, object>
            {
                { "visible", progressVisible },
                { "percent", Math.Round(percent, 1) },
                { "label", opLabel },
                { "sub", opSub },
                { "marquee", marquee },
                { "done", progressDone }
            };

            p["telemetry"] = new Dictionary<string, object>
            {
                { "visible", progressVisible },
                { "done", teleDone },
                { "speed", teleSpeed },
                { "eta", teleEta },
                { "mirror", "game.example" }
            };

            p["controls"] = new Dictionary<string, object>
            {
                { "pause", busy && phase == "downloading" },
                { "cancel", busy }
            };

            p["primary"] = new Dictionary<string, object>
            {
                { "label", primaryLabel },
                { "icon", primaryIcon },
                { "disabled", primaryDisabled },
                { "mode", primaryMode }
            };

            p["actions"] = new Dictionary<string, object>
            {
                { "repair", !busy && installed },
                { "folder", true },
                { "log", true },
                { "support", true },
                { "fitScreen", !busy && installed },
                { "diag", !busy && !string.IsNullOrEmpty(installDir) && installed }
            };

            // -1 means the free space is unknown. disk.ok then stays true and the bar falls back
            // to 8%, so a failing drive query never blocks installation in the UI.
            long free = -1;
            try { free = Installer.FreeBytes(installDir); } catch { }
            p["path"] = new Dictionary<string, object>
            {
                { "dir", installDir ?? "" },
                { "note", string.IsNullOrEmpty(pathNote) ? "проверяем папку…" : pathNote },
                { "ok", string.IsNullOrEmpty(pathNote) || pathNote.IndexOf("нет прав", StringComparison.OrdinalIgnoreCase) < 0 }
            };

            p["options"] = new Dictionary<string, object>
            {
                { "shortcut", cfg.CreateShortcut },
                { "autoUpdate", cfg.AutoUpdate },
                { "tray", cfg.Tray }
            };

            p["disk"] = new Dictionary<string, object>
            {
                { "drive", string.IsNullOrEmpty(installDir) ? "C:" : (Path.GetPathRoot(installDir) ?? "C:") },
                { "free", free >= 0 ? Fmt.SizeGb(free) + " ГБ" : "—" },
                { "need", NeedGb() },
                { "ok", free < 0 || free > NeedBytes() },
                { "pct", free >= 0 ? (int)Math.Max(2, Math.Min(100, 100 - free / (1024.0 * 1024 * 1024) / 4)) : 8 }
            };

            // A copy is sent so that later Progress calls on the worker thread do not change the
            // list held in this snapshot.
            p["spark"] = new List<double>(spark);

            p["version"] = Program.Version;
            p["build"] = "25.11.2026";
            p["sha"] = releases != null && releases.Client != null ? Fmt.ShortHash(releases.Client.Sha256, 8, 6) : "";
            p["sig"] = installed ? "Файлы проверены" : "Проверка при установке";
            p["badge"] = releases != null && releases.Client != null ? Fmt.SizeGb(releases.Client.Bytes) + " ГБ · game.example" : "";

            // Stays null unless an installed game has an update. The UI therefore receives delta
            // as null in every other case.
            Dictionary<string, object> delta = null;
            if (installed && updateAvailable)
            {
                delta = new Dictionary<string, object>();
                delta["show"] = true;
                delta["text"] = updateFull ? "Полное обновление игры" : "Обновление файлов";
                delta["old"] = updateFull ? "скачаем заново" : "только изменённое";
            }
            p["delta"] = delta;

            // The branches are in priority order. A found client beats everything when the game is
            // not installed, an update note appears only for installed games, and the plain
            // install text is the fallback.
            var changes = new List<string>();
            if (foundClient != null && !installed)
            {
                changes.Add("Нашли вашу игру — качать 4 ГБ не нужно");
                changes.Add("Перенесём файлы и скачаем только нужное");
            }
            else if (installed && updateAvailable)
            {
                changes.Add("Скачаем только изменившиеся файлы");
            }
            else if (!installed)
            {
                changes.Add("Установим игру, проверим файлы и настроим под ваш экран");
            }
            p["changes"] = changes;

            Dictionary<string, object> found = null;
            // The card is hidden once the phase is "downloading", so it disappears as soon as
            // adoption or install starts. A Verdict of 2 or more is shown as a full match; a lower
            // one is shown as a partial match.
            if (foundClient != null && !installed && phase != "downloading")
            {
                found = new Dictionary<string, object>();
                found["dir"] = foundClient.Dir;
                found["verdict"] = foundClient.Verdict >= 2 ? "файлы подходят" : "подходит частично";
                found["note"] = "Экономия " + Fmt.Size(foundClient.SavingsBytes) + " интернет-трафика · " + (foundClient.Note ?? "");
                p["found"] = found;
            }
            else
            {
                p["found"] = null;
            }

            if (errorText != null)
            {
                var er = new Dictionary<string, object>();
                er["text"] = errorText;
                er["hint"] = errorHint ?? "";
                er["repair"] = errorRepair;
                er["launch"] = launchFailed;
                er["diag"] = diagReady;
                // The attempt count is added only when the launch itself failed and GameLauncher
                // reported tries. Play sets the count to zero when Run threw, so the line is left
                // out in that case.
                if (launchFailed && launchAttemptsCount > 0) er["tried"] = "способов запуска проверено: " + launchAttemptsCount;
                p["error"] = er;
            }
            else p["error"] = null;

            p["diag"] = diagNote ?? "";

            var settings = new Dictionary<string, object>();
            // Prefers the resolution chosen in this session, then the one saved in config, then
            // "auto" when no width has been stored.
            settings["res"] = screenChoice != null
                ? screenChoice.Width + "×" + screenChoice.Height
                : (cfg.ScreenW > 0 ? cfg.ScreenW + "×" + cfg.ScreenH : "авто");
            settings["fullscreen"] = cfg.Fullscreen;
            settings["auto"] = cfg.AutoScreen;
            settings["gfx"] = string.IsNullOrEmpty(gfxName) ? "подберём при первом запуске" : gfxName;
            settings["note"] = string.IsNullOrEmpty(screenInfo)
                ? "Настройки подбираются под ваш компьютер и подставляются сами."
                : screenInfo;
            p["settings"] = settings;

            p["char"] = new Dictionary<string, object> { { "available", false } };
            p["news"] = News();
            p["events"] = Events();
            p["launch"] = new Dictionary<string, object>
            {
                { "ok", gameLaunched },
                { "window", gamePid > 0 && !string.IsNullOrEmpty(gameWindowTitle) },
                { "title", gameWindowTitle ?? "" },
                { "gfx", gfxName ?? "" },
                { "pid", gamePid },
                { "responsive", gameResponsive }
            };
            // "launched" also requires a window title. A process that started without a detected
            // window does not switch the UI into its in-game view.
            p["launched"] = gameLaunched && !string.IsNullOrEmpty(gameWindowTitle);
            return p;
        }

        /// <summary>
        /// Static content rebuilt on every State call, so each snapshot carries fresh but identical
        /// lists.
        /// </summary>
        private static List<object> News()
        {
            return new List<object>
            {
                new Dictionary<string, object> { { "kind", "upd" }, { "tag", "обновление" }, { "date", "25.11" }, { "title", "Лаунчер 2.0 — новый интерфейс" }, { "text", "Стал быстрее и понятнее: прогресс, события и настройки в одном окне." } },
                new Dictionary<string, object> { { "kind", "evt" }, { "tag", "событие" }, { "date", "среда" }, { "title", "Осада замка (WoE)" }, { "text", "Каждую среду и субботу с 20:00 до 22:00 по Москве." } },
                new Dictionary<string, object> { { "kind", "fix" }, { "tag", "исправлено" }, { "date", "25.11" }, { "title", "Установка без перекачки" }, { "text", "Если игра уже стоит на компьютере — используем её и скачаем только нужное." } }
            };
        }

        private static List<object> Events()
        {
            return new List<object>
            {
                new Dictionary<string, object> { { "title", "Осада замка" }, { "when", "среда и суббота · 20:00–22:00 МСК" }, { "note", "Приходите гильдией — замки ждут." } },
                new Dictionary<string, object> { { "title", "Двойной опыт" }, { "when", "выходные · весь день" }, { "note", "Отличное время прокачать героя." } },
                new Dictionary<string, object> { { "title", "Мировые боссы" }, { "when", "ежедневно · 21:00 МСК" }, { "note", "Собирайтесь вместе — дроп общий." } }
            };
        }

        private string NeedGb()
        {
            long need = NeedBytes();
            return need > 0 ? Fmt.SizeGb(need) + " ГБ" : "—";
        }

        /// <summary>
        /// An installed game needs only 256 MiB of headroom. A fresh install needs room for the
        /// archive plus its extracted files, plus 512 MiB. For example, a 2 GiB archive needs 2×2 +
        /// 0.5 = 4.5 GiB. DoInstall repeats this formula for its hard check, so change both
        /// together. The result is 0 when releases are unknown.
        /// </summary>
        private long NeedBytes()
        {
            if (installed) return 256L << 20;
            if (releases != null && releases.Client != null)
                return releases.Client.Bytes * 2 + (512L << 20);
            return 0;
        }

        // ---------------- отправка ----------------

        private void LogUi(string level, string message)
        {
            // Errors are swallowed so that logging can never fail the code path that produced the
            // line.
            try { emit(J.Serialize(new Dictionary<string, object> { { "type", "log" }, { "data", new Dictionary<string, object> { { "ts", DateTime.Now.ToString("HH:mm:ss") }, { "level", level }, { "msg", message } } } })); } catch { }
        }

        /// <summary>
        /// For a line shaped like "[12:00:01] [warn] disk slow", the first "] [" is at index 9. The
        /// next "] " after it is at 16, so the tag is "warn", the message is "disk slow" and the
        /// level is "warn". The tag "error" becomes "err", and any other tag becomes "info". Lines
        /// without this pattern go out whole as "info".
        /// </summary>
        private void OnLog(string line)
        {
            try
            {
                string level = "info", msg = line;
                int i = line.IndexOf("] [", StringComparison.Ordinal);
                if (i > 0)
                {
                    int j = line.IndexOf("] ", i + 3, StringComparison.Ordinal);
                    if (j > i)
                    {
                        string tag = line.Substring(i + 3, j - i - 3);
                        msg = line.Substring(j + 2);
                        level = tag == "error" ? "err" : tag == "warn" ? "warn" : "info";
                    }
                }
                LogUi(level, msg);
            }
            catch { }
        }

        /// <summary>
        /// Push sends the snapshot and swallows failures. StateMessage only returns the same JSON,
        /// for a caller that sends it itself, and does not catch.
        /// </summary>
        public void Push() { try { emit(J.Serialize(new Dictionary<string, object> { { "type", "state" }, { "data", State() } })); } catch { } }

        public string StateMessage() { return J.Serialize(new Dictionary<string, object> { { "type", "state" }, { "data", State() } }); }

        /// <summary>
        /// SetPhase and SetOp each push. SetError also moves to "error" and clears busy, but leaves
        /// the primary button as it is; the callers' finally blocks call UpdatePrimary. ClearError
        /// neither pushes nor resets the phase.
        /// </summary>
        private void SetPhase(string p, string kick, string ttl, string sub) { phase = p; kicker = kick; title = ttl; subtitle = sub ?? ""; Push(); }
        private void SetOp(string label, string sub, double pct, bool showPct, bool marqueeMode) { opLabel = label ?? ""; opSub = sub ?? ""; percent = pct; progressVisible = showPct; marquee = marqueeMode; Push(); }
        private void SetError(string text, string hint, bool repair) { errorText = text; errorHint = hint; errorRepair = repair; phase = "error"; busy = false; Push(); }
        private void ClearError() { errorText = null; errorHint = null; errorRepair = false; }

        // ---------------- запуск ----------------

        public void Boot()
        {
            if (started) return;
            started = true;
            phase = "checking";
            SetPhase("checking", "проверяем", "Смотрим, что нового", "Пара секунд — проверяем сервер и файлы игры.");
            // All network and disk probing happens off the UI thread. The final state is applied
            // back through Ui() inside DoBootInner.
            Task.Run(() => DoBoot());
        }

        /// <summary>
        /// Catches anything DoBootInner throws outside its own try blocks. The resulting message
        /// contains neither phrase that Retry looks for, so Retry then installs or plays instead of
        /// rebooting.
        /// </summary>
        private void DoBoot()
        {
            try { DoBootInner(); }
            catch (Exception ex)
            {
                Log.Error("boot: " + ex);
                Ui(() => SetError("Не удалось запуститься: " + ex.Message, "Нажмите «Повторить».", false));
            }
        }

        private void DoBootInner()
        {
            // 1. данные с сервера
            string relErr = null;
            try
            {
                // On failure, the assignment does not happen. releases keeps any value from an
                // earlier boot, and only whether relErr is non-null decides the error shown later.
                releases = Remote.FetchReleases(opt.Source, 20000);
                Log.Info("download.json: файлов " + releases.Files.Count + ", обновлён " + (releases.Updated == DateTime.MinValue ? "?" : Fmt.Date(releases.Updated)));
            }
            catch (Exception ex) { relErr = Http.Describe(ex); Log.Error("download.json: " + ex.Message); }

            // A missing manifest is only a warning. Install still works without it, but component
            // updates, repair and adoption need it.
            try { manifest = Remote.FetchManifest(opt.ManifestUrl, 20000); Log.Info("manifest.json: лаунчер " + (manifest.Launcher != null ? manifest.Launcher.Version : "?") + ", компонентов " + manifest.Components.Count); }
            catch (Exception ex) { Log.Warn("manifest.json: " + ex.Message); }

            try { status = Remote.FetchStatus(opt.StatusUrl, 8000); } catch { }
            // The TCP probe uses a 2.5-second timeout here. Offline mode skips it entirely and
            // reports the server as reachable.
            serverReachable = opt.Offline ? true : Http.TcpCheck("game.example", 6900, 2500);
            Log.Info("сервер game.example:" + 6900 + (serverReachable ? " доступен" : " НЕ ОТВЕЧАЕТ"));

            // 2. состояние папки
            pathNote = CheckPath();
            // installed is read from disk here and again by Play, SetPath and Cancelled. Other
            // code trusts the cached flag.
            installed = Installer.IsInstalled(installDir);

            // 3. если игры нет — ищем уже установленную у пользователя
            if (!installed && !opt.SkipScan)
            {
                try
                {
                    long clientBytes = releases != null && releases.Client != null ? releases.Client.Bytes : 0;
                    long fullBytes = 0;
                    // fullBytes is the total declared size of all manifest components.
                    // ClientFinder uses it together with the archive size to evaluate candidates.
                    if (manifest != null) foreach (var c in manifest.Components) fullBytes += c.Bytes;
                    // An explicit --client folder replaces the search. If no game executable is
                    // found there, candidates stays empty and no found client is offered.
                    if (!string.IsNullOrEmpty(opt.ClientDir))
                    {
                        candidates = new List<ClientCandidate>();
                        string dir = ClientFinder.Normalize(opt.ClientDir);
                        string exe = ClientFinder.FindExe(dir);
                        if (exe != null)
                        {
                            var c = ClientFinder.Evaluate(dir, exe, manifest, clientBytes, fullBytes);
                            c.Source = "параметр --client";
                            candidates.Add(c);
                            Log.Info("--client: " + dir + " — " + c.VerdictShort + " (" + (c.LogDetail ?? c.VerdictText) + ")");
                        }
                    }
                    else
                    {
                        Log.Info("=== поиск установленного клиента Ragnarok Online ===");
                        candidates = ClientFinder.Scan(installDir, manifest, clientBytes, fullBytes, s => Log.Info(s), CancellationToken.None, 7000);
                    }
                }
                catch (Exception ex) { Log.Warn("поиск клиента: " + ex.Message); }
            }

            // 4. экран и итоговое состояние
            Ui(() =>
            {
                ClearError();
                if (installed)
                {
                    var mf = Installer.LoadManifest(installDir);
                    string sha = Installer.ManifestClientSha(mf);
                    updateAvailable = false;
                    updateFull = false;
                    // A full update is chosen when the installed manifest records a client hash
                    // that differs from the release hash. An empty local hash skips this check and
                    // falls through to the per-component comparison.
                    if (releases != null && releases.Client != null && !string.IsNullOrEmpty(sha) &&
                        !String.Equals(sha, releases.Client.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        updateAvailable = true;
                        updateFull = true;
                    }
                    else if (manifest != null && manifest.Components.Count > 0)
                    {
                        var todo = FetchList();
                        if (todo.Count > 0) { updateAvailable = true; updateFull = false; }
                    }
                }

                launcherUpdate = manifest != null && manifest.Launcher != null && Updater.IsNewer(manifest.Launcher.Version, Program.Version);
                if (launcherUpdate) launcherNewVersion = manifest.Launcher.Version;

                // Takes the first candidate, in ClientFinder's order, whose Verdict is positive.
                // Candidates with Verdict 0 are ignored.
                if (!installed && candidates != null)
                    foreach (var c in candidates) if (c.Verdict > 0) { foundClient = c; break; }

                ApplyScreenFit(false);

                if (relErr != null)
                    SetError("Не удалось связаться с сайтом игры", "Проверьте интернет и нажмите «Повторить».", false);
                else if (!installed && foundClient != null)
                {
                    SetPhase("foundClient", "нашли игру", "Нашли вашу игру на компьютере", "Файлы подходят — перенесём их и скачаем только нужное, без 4 ГБ заново.");
                    SetOp("Игра найдена", foundClient.Dir + " · экономия " + Fmt.Size(foundClient.SavingsBytes), 0, false, false);
                }
                else if (installed && updateAvailable)
                {
                    SetPhase("ready", "обновление", "Доступно обновление", "Скачаем только изменившиеся файлы — это быстро, весь клиент заново не нужен.");
                    SetOp("", "", 0, false, false);
                }
                else if (installed)
                {
                    SetPhase("ready", "готово", "Готово! Заходи", "Игра на месте, файлы проверены. Жми «ИГРАТЬ».");
                    SetOp("", "", 0, false, false);
                }
                else
                {
                    SetPhase("notInstalled", "установка", "Игра ещё не установлена", "Скачаем игру, проверим файлы и настроим под ваш компьютер — одна кнопка.");
                    SetOp("Готовы к установке", releases != null && releases.Client != null ? "Игра " + Fmt.SizeGb(releases.Client.Bytes) + " ГБ" : "", 0, true, false);
                }

                UpdatePrimary();

                if (!serverReachable)
                    SetError("Сервер игры сейчас недоступен", "game.example:6900 не отвечает — возможно, идут техработы. Игру установить можно, а вход будет доступен, когда сервер вернётся.", false);

                Push();

                // автоматические действия из командной строки
                if (opt.AutoInstall && !installed && releases != null && releases.Client != null) StartInstall();
                else if (opt.UseExisting && !installed && foundClient != null) StartAdopt(foundClient);
                if (opt.PlayNow && installed && !opt.AutoInstall) Play();
            });

            // 5. фоновые таймеры
            StartStatusTimer();
            EmitStatus();
            Ui(() => Push());
        }

        private void StartStatusTimer()
        {
            // A System.Windows.Forms timer ticks on the thread that created it, so it is created
            // through Ui(). Each tick calls RefreshStatus, which moves the network work to the
            // thread pool.
            Ui(() =>
            {
                // A retry runs the startup again; the timer of the first one keeps going.
                if (statusTimer != null) return;
                statusTimer = new System.Windows.Forms.Timer();
                statusTimer.Interval = 30000;
                statusTimer.Tick += (s, e) => RefreshStatus();
                statusTimer.Start();
            });
        }

        /// <summary>
        /// Precedence: a running operation disables the button, then a failed launch offers retry,
        /// then a found client, then install, then update (full or file-level), and finally play.
        /// Primary() follows the same cases to act on the click.
        /// </summary>
        private void UpdatePrimary()
        {
            if (busy)
            {
                primaryLabel = "СЕКУНДУ…"; primaryIcon = "down"; primaryMode = "none"; primaryDisabled = true;
            }
            else if (launchFailed && installed)
            {
                primaryLabel = "ПОПРОБОВАТЬ СНОВА"; primaryIcon = "refresh"; primaryMode = "retry"; primaryDisabled = false;
            }
            else if (!installed && foundClient != null)
            {
                primaryLabel = "ИСПОЛЬЗОВАТЬ ЭТУ ИГРУ"; primaryIcon = "check"; primaryMode = "install"; primaryDisabled = false;
            }
            else if (!installed)
            {
                primaryLabel = "УСТАНОВИТЬ ИГРУ"; primaryIcon = "down"; primaryMode = "install"; primaryDisabled = false;
            }
            else if (updateAvailable)
            {
                primaryLabel = updateFull ? "ОБНОВИТЬ ИГРУ" : "ОБНОВИТЬ ФАЙЛЫ"; primaryIcon = "down"; primaryMode = "update"; primaryDisabled = false;
            }
            else
            {
                primaryLabel = "ИГРАТЬ"; primaryIcon = "play"; primaryMode = "play"; primaryDisabled = false;
            }
        }

        // ---------------- команды веб-интерфейса ----------------

        public void Command(string json)
        {
            Dictionary<string, object> m;
            try { m = J.Obj(J.Parse(json)); } catch { return; }
            string cmd = J.Str(m, "cmd", "");
            switch (cmd)
            {
                case "ready": Push(); Ui(() => EmitStatus()); break;
                case "primary": Primary(); break;
                case "install": StartInstall(); break;
                case "useExisting": if (foundClient != null) StartAdopt(foundClient); break;
                // Dropping the found client makes UpdatePrimary and State stop offering adoption
                // before the fresh install starts.
                case "downloadFresh": foundClient = null; StartInstall(); break;
                case "repair": Repair(); break;
                case "checkFiles": CheckFiles(); break;
                case "cancel": Cancel(); break;
                case "pause": Pause(J.Bool(m, "value", false)); break;
                case "retry": Retry(); break;
                case "retryLaunch": Play(); break;
                case "collectDiag": CollectDiag(); break;
                case "browse": Ui(() => Browse()); break;
                case "setPath": SetPath(J.Str(m, "value", null)); break;
                case "toggleOpt": ToggleOpt(J.Str(m, "key", "")); break;
                case "setFullscreen": Ui(() => { cfg.Fullscreen = J.Bool(m, "value", false); cfg.Save(); ApplyScreenFit(true); }); break;
                case "setAutoScreen": Ui(() => { cfg.AutoScreen = J.Bool(m, "value", true); cfg.Save(); if (cfg.AutoScreen) ApplyScreenFit(true); else { screenInfo = "Авто-подбор выключен — настройки ваши."; Push(); } }); break;
                case "fitScreen": Ui(() => ApplyScreenFit(true)); break;
                case "refreshStatus": RefreshStatus(); break;
                case "openFolder": Ui(() => OpenPath(installed ? installDir : installDir)); break;
                case "openLog": Ui(() => OpenPath(Log.Path)); break;
                case "support": Ui(() => OpenUrl("https://t.me/example_game_support")); break;
                case "link": Links(J.Str(m, "name", "")); break;
                case "showLauncher":
                    // Responsiveness is probed only when a game process id is known. Clearing
                    // gameLaunched turns State's "launched" off, so the UI leaves its in-game
                    // view.
                    bool runningResponsive = gamePid > 0 && GameLauncher.IsResponsive(gamePid);
                    gameResponsive = runningResponsive;
                    gameLaunched = false;
                    Log.Info("возврат в лаунчер (игра " + (gamePid > 0 ? "pid " + gamePid + (gameResponsive ? " отвечает" : " НЕ отвечает") : "не запущена") + ")");
                    Ui(() =>
                    {
                        if (WindowCommand != null) WindowCommand(5);
                        Push();
                    });
                    break;
                case "closeGame":
                    Ui(() =>
                    {
                        Log.Info("по кнопке закрываем игру");
                        // Passes installDir to GameLauncher.KillAll, which decides which running
                        // processes belong to this install.
                        GameLauncher.KillAll(installDir, s => Log.Info(s));
                        // All game tracking is reset, whatever KillAll managed to close.
                        gamePid = 0; gameWindowTitle = ""; gameLaunched = false; gameResponsive = true;
                        opLabel = "Игра закрыта"; opSub = "можно запустить заново";
                        Push();
                    });
                    break;
                case "minimize": Ui(() => { if (WindowCommand != null) WindowCommand(1); }); break;
                case "maximize": Ui(() => { if (WindowCommand != null) WindowCommand(2); }); break;
                case "close": Ui(() => { if (WindowCommand != null) WindowCommand(3); }); break;
                case "drag": Ui(() => { if (WindowCommand != null) WindowCommand(4); }); break;
            }
        }

        /// <summary>
        /// With a dispatcher, exceptions inside the action are handled by the dispatcher. Without
        /// one, the action runs inline and failures are only logged.
        /// </summary>
        private void Ui(Action a) { if (dispatch != null) dispatch(a); else { try { a(); } catch (Exception ex) { Log.Warn("ui: " + ex.Message); } } }

        /// <summary>
        /// Branches in the same order as UpdatePrimary, so a click does what the button label says.
        /// A full update reinstalls from the archive, while a file-level update downloads only the
        /// changed components.
        /// </summary>
        private void Primary()
        {
            if (busy) return;
            if (!installed && foundClient != null) { StartAdopt(foundClient); return; }
            if (!installed) { StartInstall(); return; }
            if (launchFailed) { Play(); return; }
            if (updateAvailable)
            {
                if (updateFull) StartInstall(); else StartComponentUpdate();
                return;
            }
            Play();
        }

        private void Retry()
        {
            // Retry picks its action by matching the error text. The "Сервер игры" and "сайтом игры"
            // messages re-run the whole boot, and any message containing "файл" reinstalls.
            // Rewording these error strings changes what "Повторить" does.
            if (errorText != null && (errorText.IndexOf("Сервер игры", StringComparison.Ordinal) >= 0 || errorText.IndexOf("сайтом игры", StringComparison.Ordinal) >= 0))
            { started = false; Boot(); return; }
            if (!installed) { StartInstall(); return; }
            if (errorText != null && errorText.IndexOf("файл", StringComparison.OrdinalIgnoreCase) >= 0)
            { StartInstall(); return; }
            // Any other error on an installed game, including a failed launch, is retried by
            // launching again.
            Play();
        }

        // ---------------- установка с нуля ----------------

        public void StartInstall()
        {
            if (busy) return;
            if (releases == null || releases.Client == null)
            { SetError("Не удалось связаться с сайтом игры", "Проверьте интернет и нажмите «Повторить».", false); return; }
            ClearError();
            busy = true;
            paused = false;
            Downloader.PauseGate.Set();
            cts = new CancellationTokenSource();
            spark.Clear();
            SetPhase("downloading", "установка", "Качаем игру", "Можно свернуть окно — загрузка не прервётся, а при обрыве продолжится с того же места.");
            SetOp("Качаем игру", "подключаемся к серверу…", 0, true, false);
            UpdatePrimary();
            Push();
            var ct = cts.Token;
            Task.Run(() => DoInstall(ct));
        }

        /// <summary>
        /// Steps in order: writable check, fresh release data, disk check, archive download and
        /// verify, extraction, component patching, configuration, manifest records, shortcut, cache
        /// cleanup. Any exception ends in the error state. Cancellation at any token check lands in
        /// Cancelled.
        /// </summary>
        private void DoInstall(CancellationToken ct)
        {
            DateTime t0 = DateTime.Now;
            string tmp = Path.Combine(AppConfig.CacheDir, "client.7z");
            try
            {
                Installer.EnsureWritable(installDir);
                // Release data is fetched again before the disk check so that the size and hash
                // come from the server's current list. A failed fetch keeps the boot-time data.
                RefreshReleases();
                // Same formula as NeedBytes. For example, a 3 GiB archive needs 6.5 GiB free, and
                // FreeBytesOverride, when non-negative, stands in for the real free-space reading.
                long need = releases.Client.Bytes * 2 + (512L << 20);
                long free = opt.FreeBytesOverride >= 0 ? opt.FreeBytesOverride : Installer.FreeBytes(installDir);
                if (free >= 0 && free < need)
                    throw new LauncherException("Мало места на диске: нужно ~" + Fmt.SizeGb(need) + " ГБ, свободно " + Fmt.SizeGb(free) + " ГБ.", "Освободите место или выберите другую папку.");

                // 1. архив
                ReleaseFile used;
                string sha = PrepareArchive(ct, out used);
                ct.ThrowIfCancellationRequested();

                // 2. распаковка
                phase = "extracting";
                SetPhase("extracting", "распаковка", "Распаковываем игру", "Не выключайте компьютер — раскладываем файлы по местам.");
                SetOp("Распаковываем игру", "готовимся…", 0, true, false);
                string tool = SevenZip.EnsureTool();
                SevenZip.VerifyTool(tool);
                SevenZip.Extract(tool, tmp, installDir, p => Progress("extracting", "Распаковываем игру", "файл: " + HumanFile(p.Note), p.Done, true), ct, s => Log.Info(s));
                ct.ThrowIfCancellationRequested();

                // 3. компоненты и патч экрана
                SetOp("Обновляем нужные файлы", "докачиваем пару мегабайт", 0, true, false);
                // The components are compared against the freshly extracted files. Any whose hash
                // differs from the manifest is downloaded over the archive copy.
                List<ComponentInfo> todo = FetchList();
                if (todo.Count > 0) ApplyComponents(todo, ct);

                phase = "configuring";
                SetPhase("configuring", "настройка", "Секунду, настраиваем", "Прописываем адрес сервера, ярлык и настройки экрана.");
                SetOp("Секунду, настраиваем", "адрес сервера и ярлык", 100, true, false);
                ApplyScreenFit(true);
                Installer.WriteClientInfo(installDir);
                Installer.SetManifestClient(installDir, used.Name, used.Sha256, used.Bytes);
                Installer.SetManifestServer(installDir);
                Installer.LoadManifest(installDir);
                // Records the hash of each component on disk in the local manifest. FetchList
                // reads these recorded hashes instead of hashing the files again. Failures for
                // individual files are ignored.
                if (manifest != null) foreach (var c in manifest.Components)
                {
                    string local = Path.Combine(installDir, c.Target);
                    try { if (File.Exists(local)) Installer.SetManifestComponent(installDir, c.Name, Hasher.Sha256(local, null, ct), new FileInfo(local).Length); } catch { }
                }

                if (cfg.CreateShortcut && !opt.NoShortcut) Installer.CreateShortcut(installDir, "Тихая Гавань");
                // The downloaded archive stays in the cache only when KeepCache is set. Otherwise
                // it is deleted after a successful install.
                if (!opt.KeepCache) TryDelete(tmp);

                phase = "finishing";
                SetPhase("finishing", "готово", "Почти готово", "Ещё пара секунд.");
                SetOp("Готово! Игра установлена", "ярлык на рабочем столе · можно играть", 100, true, false);
                FinishOk("Установка завершена за " + Fmt.Eta(DateTime.Now - t0));
            }
            catch (OperationCanceledException) { Cancelled(); }
            catch (LauncherException lex) { Log.Error(lex.Message); SetError(lex.Message, lex.Hint, false); }
            catch (Exception ex) { Log.Error("установка: " + ex); SetError("Что-то пошло не так: " + ex.Message, "Подробности в журнале.", false); }
            finally { busy = false; progressDone = true; Ui(() => { UpdatePrimary(); Push(); }); }
        }

        /// <summary>Скачивает и проверяет архив. При расхождении с сервером перезапрашивает данные и качает ещё раз.</summary>
        private string PrepareArchive(CancellationToken ct, out ReleaseFile used)
        {
            string tmp = Path.Combine(AppConfig.CacheDir, "client.7z");
            var variant = releases.Client;
            used = variant;
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                Log.Info("--- архив, попытка " + attempt + "/2: " + variant.Name + " · " + Fmt.Size(variant.Bytes) + " · sha " + variant.Sha256 + " ---");
                SetPhase("downloading", "загрузка", "Качаем игру", "Можно свернуть окно — загрузка не прервётся.");

                // The archive always goes to the same cache path. Downloader receives the expected
                // size, and the progress callback feeds Progress for the telemetry and speed
                // chart.
                Downloader.Download(variant.Href, tmp, variant.Bytes, p => Progress("downloading", "Качаем игру", null, p.Percent, true, p), ct, s => Log.Info(s));
                ct.ThrowIfCancellationRequested();

                long size = 0;
                try { size = new FileInfo(tmp).Length; } catch { }
                // For example, an expected size of 1000 with 998 bytes on disk fails the size
                // check. Hashing is skipped, got stays null, and the retry path is taken.
                bool sizeOk = variant.Bytes <= 0 || size == variant.Bytes;
                Log.Info("размер: ожидался " + variant.Bytes + ", получен " + size + (sizeOk ? " — ок" : " — РАСХОЖДЕНИЕ"));

                string got = null;
                if (sizeOk)
                {
                    SetPhase("verifying", "проверка", "Проверяем файлы", "Убеждаемся, что всё скачалось целиком.");
                    SetOp("Проверяем файлы", "это быстро", 0, true, false);
                    got = Hasher.Sha256(tmp, p => Progress("verifying", "Проверяем файлы", null, p.Percent, true, p), ct);
                    Log.Info("sha256: получен " + got + (String.Equals(got, variant.Sha256, StringComparison.OrdinalIgnoreCase) ? " — совпал" : " — РАСХОЖДЕНИЕ"));
                }

                bool shaOk = string.IsNullOrEmpty(variant.Sha256) || String.Equals(got, variant.Sha256, StringComparison.OrdinalIgnoreCase);
                if (sizeOk && shaOk) { used = variant; return tmp; }

                Log.Warn("архив не совпал с данными сервера — перезапрашиваем манифест");
                SetOp("Уточняем данные сервера", "проверяем свежие данные…", 0, false, true);
                Releases again = null;
                try { again = Remote.FetchReleases(opt.Source, 20000); }
                catch (Exception ex) { Log.Error("повторный download.json: " + ex.Message); }
                bool changed = false;
                if (again != null && again.Client != null)
                {
                    Log.Info("download.json (повтор): обновлён " + (again.Updated == DateTime.MinValue ? "?" : Fmt.Date(again.Updated)) + ", " + Fmt.Size(again.Client.Bytes) + ", sha " + again.Client.Sha256);
                    // "changed" means the server now describes a different size or hash than the
                    // one just downloaded against. Only then does the next attempt switch to the
                    // new variant.
                    changed = again.Client.Bytes != variant.Bytes || !String.Equals(again.Client.Sha256, variant.Sha256, StringComparison.OrdinalIgnoreCase);
                    releases = again;
                    if (changed) { variant = again.Client; Log.Info("данные сервера изменились — качаем заново"); }
                    else Log.Warn("данные сервера не изменились — файл на сервере отличается от манифеста");
                }
                // A wrong size is retried even when the server data is unchanged, since the
                // download itself may have been cut short. The temporary file is deleted before
                // either retrying or giving up.
                bool retry = changed || !sizeOk;
                TryDelete(tmp);
                if (!retry || attempt == 2) break;
            }
            used = variant;
            throw new LauncherException("Файл игры скачался битым — сейчас попробуем ещё раз.", "Нажмите «Повторить»: заново запросим данные у сервера и скачаем игру. Если повторится — напишите нам.");
        }

        private void RefreshReleases()
        {
            try
            {
                var fresh = Remote.FetchReleases(opt.Source, 20000);
                if (fresh != null && fresh.Client != null)
                {
                    releases = fresh;
                    Log.Info("download.json (свежий): обновлён " + (fresh.Updated == DateTime.MinValue ? "?" : Fmt.Date(fresh.Updated)) + ", " + Fmt.Size(fresh.Client.Bytes) + ", sha " + fresh.Client.Sha256);
                }
            }
            catch (Exception ex) { Log.Warn("download.json (свежий) не получен: " + ex.Message); }
        }

        private void Progress(string ph, string label, string extra, double pct, bool show, TransferProgress p = null)
        {
            // Only speeds above 1 B/s are sampled, and the oldest sample is dropped past 60.
            if (p != null && p.SpeedBps > 1d) { spark.Add(p.SpeedBps); if (spark.Count > 60) spark.RemoveAt(0); }
            opLabel = label;
            if (p != null)
            {
                teleDone = Fmt.Size(p.Done) + " / " + Fmt.Size(p.Total);
                teleSpeed = Fmt.Speed(p.SpeedBps);
                // Strips any leading "~" and spaces from the formatted time, then adds exactly one
                // "~". An ETA of zero or less is shown as "—".
                teleEta = p.Eta > TimeSpan.Zero ? "~" + Fmt.Eta(p.Eta).TrimStart('~', ' ') : "—";
                // When the transfer knows its total, the transfer's own percentage replaces the
                // value passed in. Otherwise the bar switches to marquee mode just below.
                if (p.HasTotal) pct = p.Percent;
            }
            // A null extra keeps the previous sub-caption, which is how archive downloads leave
            // opSub unchanged.
            if (extra != null) opSub = extra;
            percent = pct;
            progressVisible = show;
            marquee = p != null && !p.HasTotal;
            Push();
        }

        /// <summary>Скачивает и кладёт компоненты, проверяя их sha256.</summary>
        private long ApplyComponents(List<ComponentInfo> todo, CancellationToken ct)
        {
            long done = 0;
            int i = 0;
            foreach (var c in todo)
            {
                ct.ThrowIfCancellationRequested();
                i++;
                string tmp = Path.Combine(AppConfig.CacheDir, "comp-" + c.Name);
                string caption = "Обновляем нужные файлы (" + i + "/" + todo.Count + ")";
                SetOp(caption, c.Name, 0, true, false);
                Downloader.Download(c.Href, tmp, c.Bytes, p => Progress("downloading", caption, c.Name, p.Percent, true, p), ct, s => Log.Info(s));
                ct.ThrowIfCancellationRequested();
                string sha = Hasher.Sha256(tmp, null, ct);
                if (!String.Equals(sha, c.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(tmp);
                    throw new LauncherException("Файл обновления скачался битым — попробуем ещё раз.", "Нажмите «Повторить».");
                }
                Installer.CopyAtomic(tmp, Path.Combine(installDir, c.Target));
                Installer.SetManifestComponent(installDir, c.Name, sha, c.Bytes);
                TryDelete(tmp);
                done += c.Bytes;
                Log.Info("обновлён " + c.Name + " (" + Fmt.Size(c.Bytes) + ")");
            }
            return done;
        }

        /// <summary>
        /// A component is scheduled when its file is missing or when its hash differs from the
        /// manifest. The recorded hash is used when there is one; otherwise the file is hashed. A
        /// hash failure leaves "have" null, which counts as different. An empty manifest yields an
        /// empty list. Repair hashes each repairable file itself instead.
        /// </summary>
        private List<ComponentInfo> FetchList()
        {
            var todo = new List<ComponentInfo>();
            if (manifest == null) return todo;
            var mf = Installer.LoadManifest(installDir);
            foreach (var c in manifest.Components)
            {
                string local = Path.Combine(installDir, c.Target);
                bool need = !File.Exists(local);
                if (!need)
                {
                    string have = Installer.ManifestComponentSha(mf, c.Name);
                    if (string.IsNullOrEmpty(have))
                    {
                        try { have = Hasher.Sha256(local, null, CancellationToken.None); } catch { }
                    }
                    need = !String.Equals(have, c.Sha256, StringComparison.OrdinalIgnoreCase);
                }
                if (need) todo.Add(c);
            }
            return todo;
        }

        // ---------------- подхват найденного клиента ----------------

        public void StartAdopt(ClientCandidate c)
        {
            if (busy || c == null) return;
            if (releases == null || releases.Client == null || manifest == null)
            { SetError("Нет данных с сайта игры для настройки", "Проверьте интернет и нажмите «Повторить».", false); return; }
            ClearError();
            busy = true;
            paused = false;
            Downloader.PauseGate.Set();
            cts = new CancellationTokenSource();
            SetPhase("downloading", "перенос", "Переносим вашу игру", "Копируем файлы в нашу папку и скачаем только нужное.");
            SetOp("Переносим игру в нашу папку", c.Dir, 0, true, false);
            UpdatePrimary();
            Push();
            var ct = cts.Token;
            Task.Run(() => DoAdopt(c, ct));
        }

        private void DoAdopt(ClientCandidate c, CancellationToken ct)
        {
            DateTime t0 = DateTime.Now;
            long copied = 0, downloaded = 0;
            var missed = new List<string>();
            try
            {
                Installer.EnsureWritable(installDir);
                long totalSize;
                // PlanCopy returns paths relative to the found folder, together with their total
                // size. The same relative path is used under installDir.
                List<string> files = ClientFinder.PlanCopy(c.Dir, installDir, out totalSize);
                if (files.Count == 0) throw new LauncherException("В найденной папке нет файлов игры.", "Выберите другую папку или скачайте нашу игру.");
                long free = opt.FreeBytesOverride >= 0 ? opt.FreeBytesOverride : Installer.FreeBytes(installDir);
                // The required space is the found client's size plus 512 MiB. For example, a 3.5
                // GiB folder needs about 4 GiB free.
                long need = totalSize + (512L << 20);
                if (free >= 0 && free < need)
                    throw new LauncherException("Мало места для переноса игры: нужно ~" + Fmt.SizeGb(need) + " ГБ, свободно " + Fmt.SizeGb(free) + " ГБ.", "Освободите место или выберите другую папку.");

                Log.Info("план переноса: " + files.Count + " файлов, " + Fmt.Size(totalSize));
                int lastPct = -1;
                foreach (var rel in files)
                {
                    ct.ThrowIfCancellationRequested();
                    string src = Path.Combine(c.Dir, rel);
                    string dst = Path.Combine(installDir, rel);
                    try
                    {
                        string parent = Path.GetDirectoryName(dst);
                        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) Directory.CreateDirectory(parent);
                        File.Copy(src, dst, true);
                    }
                    catch (Exception ex) { Log.Warn("не скопирован " + rel + ": " + ex.Message); continue; }
                    long sz = 0; try { sz = new FileInfo(dst).Length; } catch { }
                    copied += sz;
                    // Progress is pushed only when the whole-number percentage changes. This keeps
                    // a copy of thousands of files to about 100 pushes. An empty plan total shows
                    // 100%.
                    int pct = totalSize > 0 ? (int)(copied * 100 / totalSize) : 100;
                    if (pct != lastPct) { lastPct = pct; opLabel = "Переносим игру в нашу папку"; opSub = "перенесено " + Fmt.Size(copied) + " из " + Fmt.Size(totalSize); percent = pct; progressVisible = true; marquee = false; Push(); }
                }
                Log.Info("перенесено " + Fmt.Size(copied) + " за " + Fmt.Eta(DateTime.Now - t0));

                SetOp("Обновляем нужные файлы", "докачиваем только нужное", 0, true, false);
                List<ComponentInfo> todo = FetchList();
                if (todo.Count > 0) downloaded = ApplyComponents(todo, ct);
                ApplyScreenFit(true);

                Installer.WriteClientInfo(installDir);
                Installer.SetManifestClient(installDir, releases.Client.Name, releases.Client.Sha256, releases.Client.Bytes);
                Installer.SetManifestServer(installDir);
                Installer.LoadManifest(installDir);
                foreach (var cm in manifest.Components)
                {
                    string local = Path.Combine(installDir, cm.Target);
                    try { if (File.Exists(local)) Installer.SetManifestComponent(installDir, cm.Name, Hasher.Sha256(local, null, ct), new FileInfo(local).Length); } catch { }
                }
                // The saved figure is the archive size minus the component bytes downloaded,
                // floored at 0. For example, a 4 GiB archive with 30 MiB of components reports
                // about 3.97 GiB saved.
                long saved = Math.Max(0, releases.Client.Bytes - downloaded);
                Installer.SetManifestValue(installDir, "adoptedFrom", c.Dir);
                Installer.SetManifestValue(installDir, "downloadedBytes", downloaded);
                Installer.SetManifestValue(installDir, "savedBytes", saved);
                if (cfg.CreateShortcut && !opt.NoShortcut) Installer.CreateShortcut(installDir, "Тихая Гавань");

                // Core files whose size does not match only add a note to the finish message. The
                // adoption still counts as a successful install.
                foreach (var f in Installer.CheckCoreFiles(installDir)) if (!f.SizeOk) missed.Add(f.RelPath);
                phase = "finishing";
                FinishOk("Перенесли игру за " + Fmt.Eta(DateTime.Now - t0) + " · сэкономлено " + Fmt.Size(saved) + (missed.Count > 0 ? " · часть файлов не хватает" : ""));
            }
            catch (OperationCanceledException) { Cancelled(); }
            catch (LauncherException lex) { Log.Error(lex.Message); SetError(lex.Message, lex.Hint, false); }
            catch (Exception ex) { Log.Error("перенос: " + ex); SetError("Не удалось перенести найденную игру: " + ex.Message, "Можно скачать нашу игру кнопкой «УСТАНОВИТЬ ИГРУ».", false); }
            finally { busy = false; progressDone = true; Ui(() => { UpdatePrimary(); Push(); }); }
        }

        /// <summary>
        /// Called from worker threads and does not clear busy; the caller's finally block does
        /// that. It marks the game installed and resets the update, found-client and launch-failure
        /// flags, so the next primary action is "play".
        /// </summary>
        private void FinishOk(string detail)
        {
            installed = true;
            updateAvailable = false;
            updateFull = false;
            foundClient = null;
            launchFailed = false;
            SetPhase("ready", "готово", "Готово! Заходи", "Игра на месте, файлы проверены. Жми «ИГРАТЬ».");
            opLabel = "Готово"; opSub = detail; percent = 100; progressVisible = true; progressDone = true; marquee = false;
            UpdatePrimary();
            Push();
        }

        // ---------------- обновление, проверка, отмена ----------------

        public void StartComponentUpdate()
        {
            if (busy) return;
            ClearError();
            busy = true;
            paused = false;
            Downloader.PauseGate.Set();
            cts = new CancellationTokenSource();
            SetPhase("downloading", "обновление", "Обновляем игру", "Скачиваем только изменившиеся файлы — это быстро.");
            SetOp("Обновляем нужные файлы", "проверяем, что изменилось", 0, true, false);
            UpdatePrimary();
            Push();
            var ct = cts.Token;
            Task.Run(() =>
            {
                try
                {
                    List<ComponentInfo> todo = FetchList();
                    Log.Info("к обновлению: " + todo.Count + " файл(ов)");
                    ApplyComponents(todo, ct);
                    Installer.WriteClientInfo(installDir);
                    ApplyScreenFit(true);
                    FinishOk("Обновили файлов: " + todo.Count);
                }
                catch (OperationCanceledException) { Cancelled(); }
                catch (LauncherException lex) { Log.Error(lex.Message); SetError(lex.Message, lex.Hint, false); }
                catch (Exception ex) { Log.Error("обновление: " + ex); SetError("Не удалось обновить файлы: " + ex.Message, "Попробуйте ещё раз.", false); }
                finally { busy = false; progressDone = true; Ui(() => { UpdatePrimary(); Push(); }); }
            });
        }

        /// <summary>
        /// Checks core files by size through Installer.CheckCoreFiles, without hashing. It creates
        /// no token source, so Cancel has no effect on it. Problems become an error with repair
        /// offered.
        /// </summary>
        public void CheckFiles()
        {
            if (busy || !installed) return;
            ClearError();
            busy = true;
            SetPhase("checking", "проверка", "Проверяем файлы", "Смотрим, всё ли на месте и целое.");
            SetOp("Проверяем файлы", "это быстро", 0, false, true);
            UpdatePrimary();
            Push();
            Task.Run(() =>
            {
                try
                {
                    List<FileCheck> checks = Installer.CheckCoreFiles(installDir);
                    var problems = new List<string>();
                    foreach (var f in checks) if (!f.SizeOk) problems.Add(f.RelPath);
                    if (problems.Count == 0)
                    {
                        phase = "ready";
                        SetPhase("ready", "готово", "Файлы в порядке", "Всё целое — можно играть.");
                        SetOp("Проверка пройдена", "все файлы на месте", 100, true, false);
                        Log.Info("проверка файлов: всё на месте");
                    }
                    else
                    {
                        Log.Warn("проверка файлов: проблемы — " + string.Join(", ", problems.ToArray()));
                        SetError("Не хватает или испорчены файлы игры", "Нажмите «Починить» — восстановим нужное автоматически.", true);
                    }
                }
                catch (Exception ex) { Log.Error("проверка: " + ex); SetError("Не удалось проверить файлы: " + ex.Message, "Попробуйте ещё раз.", false); }
                finally { busy = false; Ui(() => { UpdatePrimary(); Push(); }); }
            });
        }

        /// <summary>
        /// Without an installed game or a manifest, repair becomes a full install. Otherwise only
        /// components flagged Repair are considered, and each one is hashed again instead of
        /// trusting the recorded hash. Errors keep the repair option on.
        /// </summary>
        public void Repair()
        {
            if (busy) return;
            if (!installed || manifest == null) { StartInstall(); return; }
            ClearError();
            busy = true;
            paused = false;
            Downloader.PauseGate.Set();
            cts = new CancellationTokenSource();
            SetPhase("downloading", "починка", "Починим игру", "Восстанавливаем недостающие файлы.");
            SetOp("Возвращаем файлы на место", "проверяем, чего не хватает", 0, true, false);
            UpdatePrimary();
            Push();
            var ct = cts.Token;
            Task.Run(() =>
            {
                try
                {
                    var todo = new List<ComponentInfo>();
                    foreach (var c in manifest.Components)
                    {
                        if (!c.Repair) continue;
                        string local = Path.Combine(installDir, c.Target);
                        bool bad = !File.Exists(local);
                        if (!bad)
                        {
                            string have = null;
                            try { have = Hasher.Sha256(local, null, ct); } catch { }
                            bad = !String.Equals(have, c.Sha256, StringComparison.OrdinalIgnoreCase);
                        }
                        if (bad) todo.Add(c);
                    }
                    if (todo.Count == 0)
                    {
                        // The path with nothing to fix skips FinishOk, so the update and
                        // launch-failure flags keep their values.
                        phase = "ready"; SetPhase("ready", "готово", "Чинить нечего", "Все файлы на месте — можно играть.");
                        Log.Info("починка: всё на месте");
                    }
                    else
                    {
                        Log.Info("починка: файлов к восстановлению " + todo.Count);
                        ApplyComponents(todo, ct);
                        ApplyScreenFit(true);
                        FinishOk("Восстановили файлов: " + todo.Count);
                    }
                }
                catch (OperationCanceledException) { Cancelled(); }
                catch (LauncherException lex) { Log.Error(lex.Message); SetError(lex.Message, lex.Hint, true); }
                catch (Exception ex) { Log.Error("починка: " + ex); SetError("Не удалось починить: " + ex.Message, "Попробуйте ещё раз.", true); }
                finally { busy = false; Ui(() => { UpdatePrimary(); Push(); }); }
            });
        }

        // ---------------- запуск игры ----------------

        public void Play()
        {
            if (busy) return;
            if (!Installer.IsInstalled(installDir))
            { installed = false; SetError("Игра ещё не установлена в этой папке", "Нажмите «УСТАНОВИТЬ ИГРУ» — всё сделаем сами.", false); return; }

            ClearError();
            launchFailed = false;

            // адрес сервера и уже запущенная игра
            try
            {
                string host = Installer.ReadClientInfoHost(installDir);
                // When the recorded server host differs, the client info and the manifest server
                // entry are rewritten before launch. A read failure is only logged.
                if (!String.Equals(host, "game.example", StringComparison.OrdinalIgnoreCase))
                {
                    Installer.WriteClientInfo(installDir);
                    Installer.SetManifestServer(installDir);
                    Log.Info("адрес сервера обновлён: game.example:" + 6900);
                }
            }
            catch (Exception ex) { Log.Warn("clientinfo: " + ex.Message); }

            // An already running copy that has a window is brought to the front. No operation
            // starts and busy is never set.
            Process running = GameLauncher.RunningWithWindow(installDir);
            if (running != null)
            {
                GameLauncher.Focus(running);
                opLabel = "Игра уже запущена";
                opSub = "переключитесь в окно игры — лаунчер не нужен";
                Log.Info("игра уже запущена (pid " + running.Id + ") — переключаемся в её окно");
                Push();
                return;
            }

            ApplyScreenFit(false);

            // нужные DLL-файлы графики
            var missing = Installer.MissingDgVoodoo(installDir);
            // Two of the graphics DLLs are required. If either is missing, the launch stops with
            // repair offered. Other missing graphics files are only logged, and GameLauncher
            // handles them itself.
            bool needCoreGfx = missing.Contains("DDraw.dll") || missing.Contains("D3DImm.dll");
            if (needCoreGfx)
            {
                SetError("Для запуска не хватает файлов графики", "Антивирус мог их удалить. Нажмите «Починить» — вернём на место.", true);
                return;
            }
            if (missing.Count > 0)
                Log.Info("файлы графики: отсутствует " + string.Join(", ", missing.ToArray()) + " — настроим сами при запуске");

            // запуск в фоне
            busy = true;
            ClearError();
            cts = new CancellationTokenSource();
            SetPhase("launching", "запуск", "Запускаем игру…", "Подбираем графику под ваш компьютер — это занимает пару секунд.");
            SetOp("Запускаем игру", "проверяем зависшие копии и настройки графики", 100, true, false);
            UpdatePrimary();
            Push();
            var ct = cts.Token;
            Task.Run(() =>
            {
                LaunchResult r = null;
                try
                {
                    // GameLauncher tries the launch variants itself. Stage text goes back to the
                    // UI, and cancellation is passed as a predicate it can poll. An exception
                    // leaves r null, which is reported as a generic failure.
                    r = GameLauncher.Run(installDir, opt, cfg, s => Log.Info(s), stage => Ui(() => { opLabel = stage; Push(); }), () => ct.IsCancellationRequested);
                }
                catch (Exception ex) { Log.Error("запуск игры: " + ex); }
                LaunchResult res = r;
                Ui(() =>
                {
                    busy = false;
                    UpdatePrimary();
                    if (res == null)
                    {
                        launchFailed = true;
                        launchAttemptsCount = 0;
                        SetPhase("error", "не получилось", "Не удалось запустить игру", "Собрали диагностику — поможем разобраться.");
                        SetError("Не удалось запустить игру на этом компьютере",
                            "Нажмите «Собрать диагностику» — отправим её в поддержку (t.me/example_game_support).", false);
                        return;
                    }
                    // A cancelled launch returns quietly to the ready screen without recording
                    // diagnostics or a failure.
                    if (res.Cancelled)
                    {
                        SetPhase("ready", "готово", "Готово! Заходи", "Игра на месте, файлы проверены. Жми «ИГРАТЬ».");
                        SetOp("", "", 0, false, false);
                        Push();
                        return;
                    }
                    gameLaunched = res.Ok;
                    launchAttemptsCount = res.Count;
                    diagPath = res.DiagPath;
                    diagReady = !string.IsNullOrEmpty(diagPath);
                    // On success the process id, window title and responsiveness are stored;
                    // closeGame and showLauncher read them later. On failure they are cleared and
                    // GameLauncher's own error text is shown.
                    if (res.Ok)
                    {
                        gfxName = res.Name;
                        gamePid = res.Pid;
                        gameWindowTitle = res.WindowTitle ?? "";
                        gameResponsive = GameLauncher.IsResponsive(res.Pid);
                        screenInfo = "Запуск: " + res.Name + (res.StaleKilled > 0 ? " · закрыли зависших копий: " + res.StaleKilled : "");
                        SetPhase("ready", "в игре", "Игра запущена", "Окно игры уже открылось — хорошей охоты!");
                        SetOp("Игра запущена", res.Name + " · окно за " + (res.ElapsedMs / 1000.0).ToString("0.0") + " с", 100, true, false);
                        progressDone = true;
                        Log.Info("игра запущена: вариант " + res.Name + ", окно \"" + res.WindowTitle + "\" (pid " + res.Pid + ")");
                    }
                    else
                    {
                        launchFailed = true;
                        gamePid = 0;
                        gameWindowTitle = "";
                        gfxName = "не удалось подобрать — собрана диагностика";
                        SetOp("", "", 0, false, false);
                        SetPhase("error", "не получилось", "Не удалось запустить игру на этом компьютере",
                            "Мы сами перебрали способы запуска графики. Ниже — что делать дальше.");
                        SetError(res.ErrorText, res.ErrorHint, true);
                        UpdatePrimary();
                    }
                    Push();
                    // The report is written on the UI thread after the state push. When a report
                    // path is given without a screenshot path, the window is closed afterwards
                    // with command 3.
                    WritePlayReport(res);
                    // отчёт о запуске без скриншота: закрываем лаунчер
                    if (!string.IsNullOrEmpty(opt.PlayReport) && string.IsNullOrEmpty(opt.ShotPath) && WindowCommand != null) WindowCommand(3);
                });
            });
        }

        /// <summary>Сохраняет результат запуска в файл для отладки.</summary>
        private void WritePlayReport(LaunchResult r)
        {
            if (string.IsNullOrEmpty(opt.PlayReport)) return;
            try
            {
                var obj = new Dictionary<string, object>();
                obj["ok"] = r.Ok;
                obj["cancelled"] = r.Cancelled;
                obj["variant"] = r.Variant;
                obj["name"] = r.Name;
                obj["windowTitle"] = r.WindowTitle;
                obj["pid"] = r.Pid;
                obj["elapsedMs"] = r.ElapsedMs;
                obj["staleKilled"] = r.StaleKilled;
                obj["attempts"] = r.Count;
                obj["diagPath"] = r.DiagPath ?? "";
                obj["errorText"] = r.ErrorText ?? "";
                var list = new List<object>();
                foreach (var a in r.Attempts)
                {
                    var e = new Dictionary<string, object>();
                    e["variant"] = a.Variant;
                    e["name"] = a.Name;
                    e["ok"] = a.Ok;
                    e["detail"] = a.Detail ?? "";
                    e["pid"] = a.Pid;
                    e["waitedMs"] = a.WaitedMs;
                    e["windowTitle"] = a.WindowTitle ?? "";
                    e["errorText"] = a.ErrorText ?? "";
                    e["exitCode"] = a.ExitCode;
                    list.Add(e);
                }
                obj["list"] = list;
                obj["version"] = Program.Version;
                obj["at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                string folder = Path.GetDirectoryName(opt.PlayReport);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(opt.PlayReport, J.Serialize(obj), new UTF8Encoding(false));
                Log.Info("отчёт о запуске: " + opt.PlayReport);
            }
            catch (Exception ex) { Log.Warn("отчёт о запуске не записан: " + ex.Message); }
        }

        /// <summary>Собирает диагностику запуска и показывает её в проводнике.</summary>
        public void CollectDiag()
        {
            if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir))
            { Log.Warn("диагностика: папка игры не найдена"); return; }
            diagNote = "собираем диагностику…";
            Push();
            Task.Run(() =>
            {
                string path = Diag.Collect(installDir, s => Log.Info(s));
                Ui(() =>
                {
                    diagNote = string.IsNullOrEmpty(path) ? "не удалось собрать диагностику" : "диагностика: " + path;
                    if (!string.IsNullOrEmpty(path))
                    {
                        diagPath = path;
                        diagReady = true;
                        try { Process.Start("explorer.exe", File.Exists(path) ? "/select,\"" + path + "\"" : "\"" + path + "\""); }
                        catch (Exception ex) { Log.Warn("проводник: " + ex.Message); }
                    }
                    Push();
                });
            });
        }

        // ---------------- экран и настройки ----------------

        private void ApplyScreenFit(bool force)
        {
            if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir)) return;
            try
            {
                screenChoice = ScreenFit.Choose(opt.ScreenW, opt.ScreenH, opt.Fullscreen || cfg.Fullscreen);
                if (cfg != null && !cfg.AutoScreen && !force) return;

                DateTime applied = DateTime.MinValue;
                // Without force, a valid saved apply time is parsed so that later edits by the
                // player can be detected.
                bool wasApplied = !force && cfg != null && !string.IsNullOrEmpty(cfg.ScreenApplied)
                    && DateTime.TryParse(cfg.ScreenApplied, null, System.Globalization.DateTimeStyles.RoundtripKind, out applied);
                string optFile = Path.Combine(installDir, "savedata", "OptionInfo.lua");
                // If OptionInfo.lua was written more than one minute after the last apply, it is
                // treated as the player's own change and left alone. For example, an apply at
                // 10:00 and a write at 10:05 skips the fit, while a write at 10:00:30 counts as
                // the launcher's own.
                if (wasApplied && File.Exists(optFile) && File.GetLastWriteTime(optFile) > applied.AddMinutes(1))
                {
                    screenInfo = "экран " + (screenChoice != null ? screenChoice.Width + "×" + screenChoice.Height : "") + " · настройки ваши";
                    return;
                }

                string info;
                ScreenFit.Apply(installDir, screenChoice, force, s => Log.Info(s), out info);
                screenInfo = info;
                if (cfg != null)
                {
                    // Saving the apply time and resolution is what the edit detection above
                    // compares against on the next call. It also feeds State's resolution
                    // fallback.
                    cfg.ScreenApplied = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    cfg.ScreenW = screenChoice.Width;
                    cfg.ScreenH = screenChoice.Height;
                    cfg.Save();
                }
                Push();
            }
            catch (Exception ex) { Log.Warn("настройки экрана: " + ex.Message); }
        }

        /// <summary>
        /// Invalid status replies are discarded, so the last good player count stays. Offline mode
        /// skips the TCP probe and keeps the reachable flag as it is.
        /// </summary>
        public void RefreshStatus()
        {
            Task.Run(() =>
            {
                try
                {
                    ServerStatus fresh = Remote.FetchStatus(opt.StatusUrl, 8000);
                    if (fresh != null && fresh.Valid) status = fresh;
                    if (!opt.Offline) serverReachable = Http.TcpCheck("game.example", 6900, 2500);
                }
                catch { }
                EmitStatus();
                Push();
            });
        }

        /// <summary>
        /// The ping is the time of a separate TCP connect, with a 1.5-second timeout. It has a
        /// minimum of 1 ms, so an online server never shows 0. When the server is unreachable, no
        /// probe is made and the ping is sent as 0.
        /// </summary>
        public void EmitStatus()
        {
            int ms = 0;
            if (serverReachable)
            {
                var sw = Stopwatch.StartNew();
                Http.TcpCheck("game.example", 6900, 1500);
                ms = (int)Math.Max(1, sw.ElapsedMilliseconds);
            }
            var data = new Dictionary<string, object>();
            data["online"] = serverReachable;
            data["players"] = status != null ? status.Players : 0;
            data["ping"] = serverReachable ? ms : 0;
            data["chip"] = serverReachable ? "СЕРВЕР ОНЛАЙН" : "СЕРВЕР НЕ ОТВЕЧАЕТ";
            data["hasTime"] = status != null && status.Updated != DateTime.MinValue;
            data["updated"] = status != null && status.Updated != DateTime.MinValue ? Fmt.Clock(status.Updated.ToLocalTime()) : "";
            emit(J.Serialize(new Dictionary<string, object> { { "type", "status" }, { "data", data } }));
        }

        /// <summary>
        /// Only signals the current token. The running operation notices it at its next check and
        /// ends in Cancelled. With no operation running, this only cancels a token nobody is
        /// waiting on.
        /// </summary>
        public void Cancel()
        {
            if (cts != null)
            {
                Log.Info("отмена по кнопке");
                try { cts.Cancel(); } catch { }
            }
        }

        /// <summary>
        /// The pause gate belongs to Downloader, not to this operation. Pausing blocks whatever
        /// download is waiting on it. Resuming opens it and leaves the current sub-caption as it
        /// is.
        /// </summary>
        private void Pause(bool value)
        {
            paused = value;
            if (value) Downloader.PauseGate.Reset(); else Downloader.PauseGate.Set();
            Log.Info(value ? "загрузка на паузе" : "загрузка продолжена");
            opSub = value ? "на паузе — нажмите «Продолжить»" : opSub;
            Push();
        }

        /// <summary>
        /// The installed flag is read from disk again because a cancelled operation may have left
        /// the folder in either state. The phase and button follow that result.
        /// </summary>
        private void Cancelled()
        {
            Log.Warn("операция отменена");
            busy = false;
            installed = Installer.IsInstalled(installDir);
            phase = installed ? "ready" : "notInstalled";
            SetPhase(phase, installed ? "готово" : "установка",
                installed ? "Готово! Заходи" : "Игра ещё не установлена",
                installed ? "Игра на месте. Можно продолжать." : "Скачаем игру, проверим файлы и настроим под ваш компьютер.");
            opLabel = "Отменено"; opSub = "можно продолжить позже"; progressVisible = false; progressDone = false;
            UpdatePrimary();
            Push();
        }

        // ---------------- папка, параметры, ссылки ----------------

        private void Browse()
        {
            // Runs on the UI thread through Ui(). The dialog is modal, and the folder is applied
            // only when the user confirms.
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Куда установить игру «Тихая Гавань»?";
                dlg.ShowNewFolderButton = true;
                try { if (Directory.Exists(installDir)) dlg.SelectedPath = installDir; } catch { }
                if (dlg.ShowDialog() == DialogResult.OK) SetPath(dlg.SelectedPath);
            }
        }

        /// <summary>
        /// Ignored while busy so that a running operation keeps its target folder. The choice is
        /// saved at once, and the phase is derived from whether the new folder already holds an
        /// install. No new client scan is run.
        /// </summary>
        private void SetPath(string path)
        {
            if (string.IsNullOrEmpty(path) || busy) return;
            installDir = Installer.NormalizePath(path);
            cfg.InstallDir = installDir;
            cfg.Save();
            installed = Installer.IsInstalled(installDir);
            Log.Info("папка установки: " + installDir);
            pathNote = CheckPath();
            if (installed)
            {
                ApplyScreenFit(false);
                SetPhase("ready", "готово", "Готово! Заходи", "Игра на месте, файлы проверены.");
                SetOp("Игра готова", "все файлы на месте", 100, true, false);
            }
            else
            {
                SetPhase("notInstalled", "установка", "Игра ещё не установлена", "Скачаем игру, проверим файлы и настроим под ваш компьютер.");
                SetOp("Готовы к установке", installDir, 0, true, false);
            }
            UpdatePrimary();
            Push();
        }

        /// <summary>
        /// The probe file is written and deleted to prove write access. The failure message's "нет
        /// прав" prefix is what State's path.ok looks for.
        /// </summary>
        private string CheckPath()
        {
            try
            {
                string d = installDir;
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                string probe = Path.Combine(d, ".sk-check.tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                long free = Installer.FreeBytes(d);
                return "папка доступна для записи" + (free > 0 ? " · свободно " + Fmt.SizeGb(free) + " ГБ" : "");
            }
            catch (Exception ex) { return "нет прав на запись: " + ex.Message; }
        }

        /// <summary>
        /// Flips one of three saved options by key and saves the config. The log line reports the
        /// new value of the option that was flipped.
        /// </summary>
        private void ToggleOpt(string key)
        {
            if (key == "shortcut") cfg.CreateShortcut = !cfg.CreateShortcut;
            else if (key == "autoUpdate") cfg.AutoUpdate = !cfg.AutoUpdate;
            else if (key == "tray") cfg.Tray = !cfg.Tray;
            cfg.Save();
            Log.Info("настройка «" + key + "» → " + (key == "shortcut" ? cfg.CreateShortcut : key == "autoUpdate" ? cfg.AutoUpdate : cfg.Tray));
            Push();
        }

        /// <summary>
        /// Maps a UI link name to an address. Unknown names do nothing.
        /// </summary>
        private void Links(string name)
        {
            if (name == "Сайт") OpenUrl("https://game.example/ro/");
            else if (name == "Личный кабинет") OpenUrl("https://game.example/cabinet/");
            else if (name == "Telegram") OpenUrl("https://t.me/example_game_support");
            else if (name == "Discord") OpenUrl("https://t.me/example_game_support");
            else if (name == "Что нового") OpenUrl("https://game.example/ro/launcher/manifest.json");
        }

        private void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); Log.Info("открыт адрес: " + url); }
            catch (Exception ex) { Log.Warn("не удалось открыть " + url + ": " + ex.Message); }
        }

        /// <summary>
        /// A missing target is created first: a path ending in ".log" as an empty file, anything
        /// else as a folder. Files open in Notepad and folders through the shell.
        /// </summary>
        private void OpenPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    if (path.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) File.WriteAllText(path, "");
                    else Directory.CreateDirectory(path);
                }
                if (File.Exists(path)) Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
                else Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                Log.Info("открыто: " + path);
            }
            catch (Exception ex) { Log.Warn("не удалось открыть " + path + ": " + ex.Message); }
        }

        /// <summary>
        /// Missing files are not an error. A failed delete is logged and never thrown, so cleanup
        /// cannot mask the real result of an operation.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { Log.Warn("не удалось удалить " + path + ": " + ex.Message); }
        }

        /// <summary>
        /// The name is lowercased and the first matching substring wins, so "Data.GRF" maps to the
        /// game-data label. Empty names and unmatched names get the generic label.
        /// </summary>
        private static string HumanFile(string name)
        {
            if (string.IsNullOrEmpty(name)) return "файлы игры";
            string n = name.ToLowerInvariant();
            if (n.IndexOf("data.grf") >= 0) return "данные игры";
            if (n.IndexOf("prerenewal") >= 0) return "карты и предметы";
            if (n.IndexOf("rdata") >= 0) return "дополнительные данные";
            if (n.IndexOf("ragnarok") >= 0) return "файлы запуска";
            return "файлы игры";
        }
    }
}
