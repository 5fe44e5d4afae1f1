/*
 * Turns page commands into background work on Updater, GameLaunch, Repair, ClientSettings,
 * SelfUpdate and BotManager, and pushes results back to the page as JSON. Run lets only one
 * operation start at a time by guarding _busy with _sync. Each operation reports through the
 * shared UpdateStatus _st, whose Changed event reaches OnStatus, which throttles SendState. Check
 * refills _up, _plan and _installed, and SendState reads them from any thread. DoSelfUpdate leaves
 * a downloaded exe in _pendingExe, and PrepareUpdateOnExit, called when the window closes, hands
 * it to a cmd helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PelnoVio.Launcher4
{
    /// <summary>
    /// Мост окна WebForm4 и страницы web\index.html. Вниз (Send) — JSON с полем "type":
    /// "config" (версия, папка, настройки бота), "state" (этап, прогресс, план, ошибка, самообновление),
    /// "news", "bot" (работает ли, хвост лога, status.json), "notice" (итог команды).
    /// Вверх (Command) — {"cmd": ...}: drag, min, max, close, tray, show (окно), check, update, play,
    /// repair, resetUi, selfUpdate, cancel, botSave, botStart, botStop. Работа идёт теми же вызовами,
    /// что и командные режимы Cli (Updater, GameLaunch, Repair, ClientSettings, SelfUpdate, BotManager).
    /// </summary>
    public class UiBridge4
    {
        /// <summary>
        /// Bot commands change these settings through ApplyBot and then save them.
        /// </summary>
        readonly Config _cfg;
        readonly CliOptions _opt;
        /// <summary>
        /// One status object serves every operation, so its Abort flag and phase carry over until
        /// the next Run resets them.
        /// </summary>
        readonly UpdateStatus _st = new UpdateStatus();
        /// <summary>
        /// Guards only _busy, so the check and the set in Run happen as one step.
        /// </summary>
        readonly object _sync = new object();

        /// <summary>Отправка JSON странице; можно звать из любого потока.</summary>
        public Func<string, bool> Send;
        /// <summary>Выполнить на потоке окна.</summary>
        public Action<Action> Ui;
        /// <summary>Команда окну: drag, min, max, close, tray, show.</summary>
        public Action<string> Window;

        /// <summary>
        /// Each Check replaces these three fields, and SendState reads them on other threads.
        /// </summary>
        Updater _up;
        Plan _plan;
        bool _installed;
        /// <summary>Name of the running operation; null when idle. Only one runs at a time.</summary>
        string _busy;
        /// <summary>
        /// Set by the background fetch in Boot and again by DoSelfUpdate, then read by SendState to
        /// fill launcherNew.
        /// </summary>
        SelfUpdateInfo _remote;
        /// <summary>Downloaded launcher waiting for the swap after exit (SelfUpdate.Apply with onExit).</summary>
        string _pendingExe;
        /// <summary>
        /// Both are updated by every SendState, and OnStatus uses them to throttle progress.
        /// </summary>
        DateTime _lastState = DateTime.MinValue;
        Phase _lastPhase = Phase.Idle;
        Timer _botTimer;
        /// <summary>
        /// Makes the timer send one more bot message after the bot stops, so the page sees running
        /// = false. After that the ticks do nothing.
        /// </summary>
        bool _botWasRunning;

        public UiBridge4(Config cfg, CliOptions opt)
        {
            _cfg = cfg;
            _opt = opt;
            // Subscribed in the constructor so progress from the first Check in Boot already
            // reaches the page.
            _st.Changed += OnStatus;
        }

        /// <summary>
        /// Первое сообщение странице и фоновые проверки: файлы клиента, новости, версия лаунчера
        /// (если AutoCheckLauncher). Статус бота опрашивается раз в секунду, пока бот работает.
        /// </summary>
        public void Boot()
        {
            Log.Info("UI: мост запущен, папка " + _cfg.InstallDir);
            SendConfig();
            SendState();
            SendBot();
            // Goes through Run, so the boot check occupies _busy. Operation commands sent
            // meanwhile get a "Подождите" notice.
            Run("проверка", Check);
            Task.Run(delegate { SendNews(News.Load(_cfg)); });
            if (_cfg.AutoCheckLauncher)
                Task.Run(delegate { _remote = SelfUpdate.Fetch(_cfg); SendState(); });
            // The first tick comes after one second, then one every second until
            // PrepareUpdateOnExit disposes the timer.
            _botTimer = new Timer(delegate { if (BotManager.IsRunning || _botWasRunning) SendBot(); }, null, 1000, 1000);
        }

        /// <summary>Команда страницы. Unknown commands are logged and ignored.</summary>
        public void Command(string json)
        {
            Dictionary<string, object> m = J.Obj(J.Parse(json));
            string cmd = J.Str(m, "cmd", "");
            Log.Info("UI: команда " + cmd);
            switch (cmd)
            {
                // These six names go straight to the window callback and skip _busy, so they still
                // work while an operation runs.
                case "drag":
                case "min":
                case "max":
                case "close":
                case "tray":
                case "show":
                    Window(cmd);
                    break;
                case "check": Run("проверка", Check); break;
                case "update": Run("обновление", Update); break;
                case "play": Run("запуск", Play); break;
                case "repair": Run("восстановление", DoRepair); break;
                case "resetUi": Run("сброс настроек", ResetUi); break;
                case "selfUpdate": Run("обновление лаунчера", DoSelfUpdate); break;
                case "cancel":
                    // Checked by Updater between files and by Http inside a download.
                    _st.Abort = true;
                    break;
                // Keys missing from the message keep their current values, because ApplyBot falls
                // back to them.
                case "botSave":
                    ApplyBot(m);
                    _cfg.Save();
                    Notice("Настройки бота сохранены", true);
                    break;
                case "botStart":
                    ApplyBot(m);
                    _cfg.Save();
                    // The password goes only to BotStart and is not written into the config.
                    string pass = J.Str(m, "pass", "");
                    // Bot start and stop run outside Run, so they neither wait for nor block a
                    // client operation.
                    Task.Run(delegate { BotStart(pass); });
                    break;
                case "botStop":
                    Task.Run(delegate { BotStop(); });
                    break;
                default:
                    Log.Warn("UI: неизвестная команда " + cmd);
                    break;
            }
        }

        /// <summary>
        /// Перед закрытием окна: если новый exe скачан, запускает помощник, который после выхода
        /// ставит его на место текущего (текущий — в ".old"). False with why = null when nothing is
        /// pending; false with why when the helper did not start.
        /// </summary>
        public bool PrepareUpdateOnExit(out string why)
        {
            why = null;
            // The timer is disposed even when no update is pending.
            if (_botTimer != null) _botTimer.Dispose();
            // An update file that vanished from disk counts as nothing pending: the result is
            // false and why stays null.
            if (_pendingExe == null || !File.Exists(_pendingExe)) return false;
            try
            {
                string exe = Shortcut.LauncherExe;
                // ping to the loopback address is the plain two-second pause of cmd.
                string args = "/c ping -n 3 127.0.0.1 >nul & move /y \"" + exe + "\" \"" + exe + ".old\" >nul & move /y \""
                    + _pendingExe + "\" \"" + exe + "\" >nul";
                var psi = new ProcessStartInfo("cmd.exe", args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                // The helper is not waited for. It keeps running after the launcher exits.
                Process.Start(psi);
                Log.Info("самообновление: помощник запущен: cmd.exe " + args);
                return true;
            }
            catch (Exception ex)
            {
                why = ex.Message;
                return false;
            }
        }

        // ---------------- операции (в фоне, по одной) ----------------

        void Run(string what, Action work)
        {
            lock (_sync)
            {
                // A second command during an operation only gets a notice and is not queued.
                if (_busy != null) { Notice("Подождите: идёт " + _busy, false); return; }
                _busy = what;
            }
            // Cleared here so a cancel sent during an earlier operation does not stop this one.
            _st.Abort = false;
            // Sent at once so the page shows the operation's name before any progress arrives.
            SendState();
            Task.Run(delegate
            {
                try { work(); }
                catch (LauncherException ex)
                {
                    Log.Warn("UI " + what + ": " + ex.Message);
                    // After a cancel, a LauncherException is shown as phase Cancelled rather than
                    // as an error.
                    if (_st.Abort) _st.Set(s => { s.Phase = Phase.Cancelled; s.Message = ex.Message; s.Speed = 0; });
                    else _st.Fail(ex.Message, ex.Hint);
                }
                catch (Exception ex)
                {
                    // Logs the whole exception text with its stack, while the page gets only the
                    // message.
                    Log.Error("UI " + what + ": " + ex);
                    _st.Fail("Ошибка: " + ex.Message, "Подробности — в журнале лаунчера: " + Log.Path);
                }
                finally
                {
                    // Cleared before the final SendState, so that last message carries busy = ""
                    // and covers any update the throttle dropped.
                    lock (_sync) _busy = null;
                    SendState();
                }
            });
        }

        /// <summary>Как режим check: список файлов и план.</summary>
        void Check()
        {
            _up = new Updater(_cfg, _st);
            _up.FetchRelease();
            _plan = _up.ComputePlan(false);
            _installed = _up.IsInstalled();
            // Copied into locals so the status lambda uses this check's values.
            Plan p = _plan;
            bool inst = _installed;
            _st.Set(s =>
            {
                s.Phase = p.HasWork ? Phase.Idle : Phase.Ready;
                // Example: 12 files to fetch on an installed client give "Доступно обновление: 12
                // файл(ов), " followed by the size.
                s.Message = !p.HasWork ? "Всё на месте — можно играть"
                    : (inst ? "Доступно обновление: " : "Клиент не установлен: к загрузке ") + p.Items.Count + " файл(ов), " + Fmt.Size(p.DownloadBytes);
                s.CurrentFile = "";
            });
        }

        /// <summary>Как режим update/install: докачка по плану, затем ярлыки.</summary>
        void Update()
        {
            // Refreshes the plan first. work records whether anything was missing before Apply
            // changes the files.
            Check();
            bool work = _plan.HasWork;
            _up.Apply(false);
            // Shortcuts are rewritten only when something was downloaded.
            if (work && !_opt.NoShortcuts)
            {
                ShortcutResult sc = Shortcut.EnsureAll(!_opt.NoDesktopShortcut, !_opt.NoStartMenuShortcut);
                foreach (string f in sc.Failed) Log.Warn("ярлык не создан: " + f);
            }
            // Checks again so the state and plan sent to the page match the files after the
            // update.
            Check();
            Notice(work ? "Клиент обновлён" : "Всё на месте — качать нечего", true);
        }

        /// <summary>Как режим launch.</summary>
        void Play()
        {
            // Uses a fresh Updater, so Play works even if no Check has set _up.
            if (!new Updater(_cfg, _st).IsInstalled()) { Notice("Клиент не установлен в " + _cfg.InstallDir, false); return; }
            LaunchResult r = GameLaunch.Launch(_cfg, _opt.Account, _opt.WindowTimeoutSec);
            Notice(r.Message + (string.IsNullOrEmpty(r.Warning) ? "" : " · " + r.Warning), r.Ok);
        }

        /// <summary>Как режим repair.</summary>
        void DoRepair()
        {
            RepairResult r = Repair.Run(_cfg, _st, delegate(string s) { Log.Info("восстановление: " + s); });
            // Refreshes the plan after the repair.
            Check();
            string text = "Восстановление: " + r.Summary + (r.QuarantineDir != null ? " · карантин: " + r.QuarantineDir : "");
            foreach (string e in r.Errors) text += " · " + e;
            // Shown as a success only when the repair worked and the check found everything clean.
            Notice(text, r.Ok && r.VerifiedClean);
        }

        /// <summary>Как режим reset-ui.</summary>
        void ResetUi()
        {
            string ver = ClientSettings.CurrentReleaseVersion(_cfg);
            string bak;
            bool done = ClientSettings.Reset(_cfg, ver, out bak);
            // The backup name is shown only when Reset reported one.
            Notice(done ? "Настройки клиента сброшены" + (bak != null ? " (бэкап: " + Path.GetFileName(bak) + ")" : "")
                : "Не удалось сбросить настройки клиента", done);
        }

        /// <summary>Как режим self-update, но подмена exe — после закрытия окна.</summary>
        void DoSelfUpdate()
        {
            // Fetches again even if Boot already did, so the version compared is current.
            _remote = SelfUpdate.Fetch(_cfg);
            if (_remote == null) { Notice("Мини-манифест лаунчера недоступен", false); return; }
            // IsNewer returns false for unreadable versions, so they count as up to date. Example:
            // remote "4.0.1" against "4.0" is newer.
            if (!SelfUpdate.IsNewer(_remote.Version, Program.Version)) { Notice("Лаунчер уже актуален (" + Program.Version + ")", true); return; }
            // onExit = true returns the ".new" path and leaves the running exe alone.
            _pendingExe = SelfUpdate.Apply(_remote, _cfg, true);
            Notice("Лаунчер " + _remote.Version + " скачан — обновится после закрытия окна", true);
        }

        // ---------------- бот ----------------

        void ApplyBot(Dictionary<string, object> m)
        {
            _cfg.BotLogin = J.Str(m, "login", _cfg.BotLogin);
            _cfg.BotChar = J.Str(m, "char", _cfg.BotChar);
            _cfg.BotMap = J.Str(m, "map", _cfg.BotMap);
            _cfg.BotRole = J.Str(m, "role", _cfg.BotRole);
            _cfg.BotFarmItems = J.Str(m, "items", _cfg.BotFarmItems);
            _cfg.BotFarmZeny = J.Bool(m, "zeny", _cfg.BotFarmZeny);
            _cfg.BotFarmAuto = J.Bool(m, "auto", _cfg.BotFarmAuto);
            _cfg.BotAttackSkill = J.Str(m, "skill", _cfg.BotAttackSkill);
            _cfg.BotRulesAccepted = J.Bool(m, "rules", _cfg.BotRulesAccepted);
        }

        /// <summary>Как режим bot-start: без принятых правил бот не запускается.</summary>
        void BotStart(string pass)
        {
            if (!_cfg.BotRulesAccepted) { Notice("Бот: нужно принять правила", false); return; }
            string err;
            // The package result is not checked here. The notice depends only on what Start
            // reports.
            BotManager.EnsurePackage(_cfg, false, out err);
            string err2;
            BotManager.Start(_cfg, _cfg.BotLogin, pass, _cfg.BotChar, _cfg.BotMap, _cfg.BotRole, out err2);
            Notice(err2 == null ? "Бот запущен" : "Бот: " + err2, err2 == null);
            SendBot();
        }

        void BotStop()
        {
            string err = BotManager.Stop(_cfg);
            Notice(err == null ? "Бот остановлен" : "Бот: " + err, err == null);
            SendBot();
        }

        // ---------------- сообщения странице ----------------

        /// <summary>Progress is sent at most every 150 ms, except on a phase change.</summary>
        void OnStatus()
        {
            StatusSnapshot s = _st.Snapshot();
            DateTime now = DateTime.UtcNow;
            // Example: in the same phase, a change 100 ms after the last send is dropped. A phase
            // change is always sent.
            if (s.Phase == _lastPhase && (now - _lastState).TotalMilliseconds < 150) return;
            SendState();
        }

        void SendState()
        {
            StatusSnapshot s = _st.Snapshot();
            _lastState = DateTime.UtcNow;
            _lastPhase = s.Phase;
            Plan p = _plan;
            Release rel = _up != null ? _up.Release : null;
            SelfUpdateInfo remote = _remote;
            // Speed > 1 keeps zero out of the division. Example: total 100, done 40, speed 20
            // gives (100 − 40) / 20 = 3 seconds.
            string eta = s.Speed > 1 && s.TotalTotal > 0 ? Fmt.Eta(TimeSpan.FromSeconds((s.TotalTotal - s.TotalDone) / s.Speed)) : "";
            var d = new Dictionary<string, object>();
            d["type"] = "state";
            d["phase"] = s.Phase.ToString();
            d["message"] = s.Message;
            d["busy"] = _busy ?? "";
            d["file"] = s.CurrentFile;
            d["fileFraction"] = s.FileFraction;
            d["totalFraction"] = s.TotalFraction;
            d["filesDone"] = s.FilesDone;
            d["filesTotal"] = s.FilesTotal;
            d["done"] = Fmt.Size(s.TotalDone);
            d["total"] = Fmt.Size(s.TotalTotal);
            d["speed"] = Fmt.Speed(s.Speed);
            d["eta"] = eta;
            d["error"] = s.ErrorText;
            d["hint"] = s.ErrorHint;
            d["installed"] = _installed;
            // Trim removes the stray space when either part is empty.
            d["release"] = rel != null ? (rel.Name + " " + rel.Version).Trim() : "";
            d["hasWork"] = p != null && p.HasWork;
            d["planFiles"] = p != null ? p.Items.Count : 0;
            d["planBytes"] = p != null ? Fmt.Size(p.DownloadBytes) : "";
            d["offline"] = _up != null && _up.Offline;
            d["launcher"] = Program.Version;
            // Filled only when the remote version is strictly newer than the running one.
            d["launcherNew"] = remote != null && SelfUpdate.IsNewer(remote.Version, Program.Version) ? remote.Version : "";
            d["updatePending"] = _pendingExe != null;
            Post(d);
        }

        void SendConfig()
        {
            // Uses the same keys ApplyBot reads. The password is never sent.
            var bot = new Dictionary<string, object>();
            bot["login"] = _cfg.BotLogin;
            bot["char"] = _cfg.BotChar;
            bot["map"] = _cfg.BotMap;
            bot["role"] = _cfg.BotRole;
            bot["items"] = _cfg.BotFarmItems;
            bot["zeny"] = _cfg.BotFarmZeny;
            bot["auto"] = _cfg.BotFarmAuto;
            bot["skill"] = _cfg.BotAttackSkill;
            bot["rules"] = _cfg.BotRulesAccepted;
            var d = new Dictionary<string, object>();
            d["type"] = "config";
            d["launcher"] = Program.Version;
            d["installDir"] = _cfg.InstallDir;
            d["bot"] = bot;
            Post(d);
        }

        void SendNews(NewsFeed feed)
        {
            var items = new List<object>();
            foreach (NewsItem it in feed.Items)
                items.Add(new Dictionary<string, object> { { "date", it.Date }, { "tag", it.Tag }, { "title", it.Title }, { "text", it.Text } });
            var d = new Dictionary<string, object>();
            d["type"] = "news";
            d["updated"] = feed.Updated;
            d["link"] = feed.Link;
            // Null errors go to the page as "".
            d["error"] = feed.Error ?? "";
            d["items"] = items;
            Post(d);
        }

        /// <summary>status.json goes down parsed when it reads as JSON, else as its text.</summary>
        void SendBot()
        {
            bool running = BotManager.IsRunning;
            // Every send records the current state, which lets the timer send once more after a
            // stop.
            _botWasRunning = running;
            string raw = BotManager.ReadStatus(_cfg);
            object status = raw;
            // If status.json does not parse, its raw text goes to the page. A null read stays
            // null.
            try { if (raw != null) status = J.Parse(raw); } catch { }
            var d = new Dictionary<string, object>();
            d["type"] = "bot";
            d["running"] = running;
            d["log"] = BotManager.TailLog(_cfg, 40);
            d["status"] = status;
            Post(d);
        }

        void Notice(string text, bool ok)
        {
            Log.Info("UI: " + text);
            var d = new Dictionary<string, object>();
            d["type"] = "notice";
            d["text"] = text;
            d["ok"] = ok;
            Post(d);
        }

        void Post(Dictionary<string, object> d)
        {
            // Copied into a local so the delegate checked for null is the same one that is called.
            Func<string, bool> send = Send;
            if (send != null) send(J.Serialize(d));
        }
    }
}
