using System;
using System.Collections.Generic;
using System.Threading;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Режимы без окна: --check (проверка сервера, код 0/1 для техработ) и --install
    /// (установка клиента и запуск игры той же логикой, что у окна, — через LauncherCore).
    /// Ход пишется строками в консоль, итог — последней строкой.
    /// </summary>
    public static class HeadlessRunner
    {
        const string GameHost = "game.example";
        const int GamePort = 6900;

        /// <summary>
        /// Выполняет --check или --install; line — итоговая строка, она же выведена в консоль.
        /// </summary>
        public static int Run(Options opt, out string line)
        {
            int code = opt.Check ? Check(opt, out line) : Install(opt, out line);
            Log.Info((opt.Check ? "--check: " : "--install: ") + line + " (код " + code + ")");
            Console.WriteLine(line);
            return code;
        }

        /// <summary>
        /// Сервер жив, если отвечает порт входа и status.json (когда он получен) говорит «онлайн».
        /// С --status-only решает только status.json: без него — недоступен.
        /// </summary>
        static int Check(Options opt, out string line)
        {
            ServerStatus st = Remote.FetchStatus(opt.StatusUrl, 8000);
            bool tcp = true;
            if (!opt.StatusOnly)
            {
                tcp = Http.TcpCheck(GameHost, GamePort, 2500);
                Log.Info("сервер " + GameHost + ":" + GamePort + (tcp ? " доступен" : " НЕ ОТВЕЧАЕТ"));
            }
            bool up = opt.StatusOnly ? st.Valid && st.Online : tcp && (!st.Valid || st.Online);

            string players = st.Valid ? ", игроков: " + st.Players : "";
            if (up) line = "сервер онлайн" + players + (st.Valid ? "" : " (status.json не получен)");
            else if (!tcp) line = "сервер не отвечает: " + GameHost + ":" + GamePort + " недоступен";
            else if (!st.Valid) line = "сервер: нет данных (status.json не получен)";
            else line = "сервер " + (st.Login || st.Char || st.Map ? "работает частично" : "офлайн") + players
                + " (login " + OnOff(st.Login) + ", char " + OnOff(st.Char) + ", map " + OnOff(st.Map) + ")";
            return up ? 0 : 1;
        }

        static string OnOff(bool v) { return v ? "да" : "нет"; }

        /// <summary>
        /// Ведёт LauncherCore так же, как кнопка главного действия окна: загрузка данных, затем
        /// «primary» (установка, перенос найденной игры или обновление), пока не дойдёт до запуска
        /// игры. Действия «UI-потока» выполняются сразу, по одному за раз.
        /// </summary>
        static int Install(Options opt, out string line)
        {
            object gate = new object();
            Action<Action> dispatch = a =>
            {
                lock (gate)
                {
                    try { a(); } catch (Exception ex) { Log.Warn("ui: " + ex.Message); }
                }
            };
            LauncherCore core = new LauncherCore(opt, json => true, dispatch);
            string shown = null;
            bool played = false;
            core.Boot();
            // Four presses cover the longest path: adopt a found copy, update it, then play.
            for (int round = 0; ; round++)
            {
                Dictionary<string, object> s = WaitIdle(core, gate, ref shown);
                Dictionary<string, object> err = J.ObjOrNull(s, "error");
                string mode = J.Str(J.ObjOrNull(s, "primary"), "mode", "none");
                if (played)
                {
                    Dictionary<string, object> launch = J.ObjOrNull(s, "launch");
                    if (J.Bool(launch, "ok", false))
                    {
                        line = "игра запущена: " + J.Str(launch, "gfx", "") + ", окно \"" + J.Str(launch, "title", "") + "\", pid " + J.Long(launch, "pid", 0);
                        return 0;
                    }
                    if (err == null)
                    {
                        // Play returned without starting a copy: the game is already open.
                        line = J.Str(J.ObjOrNull(s, "progress"), "label", "игра уже запущена");
                        return 0;
                    }
                }
                // An error left by boot (server down, no site data) does not stop the first press:
                // the window lets the user press the button too, and the press reports its own error.
                if (err != null && (round > 0 || mode == "none"))
                {
                    string hint = J.Str(err, "hint", "");
                    line = "не получилось: " + J.Str(err, "text", "") + (hint.Length > 0 ? " — " + hint : "");
                    return 1;
                }
                if (mode == "none" || round >= 4)
                {
                    line = "не получилось: лаунчер остановился на шаге «" + J.Str(s, "title", "") + "»";
                    return 1;
                }
                played = mode == "play" || mode == "retry";
                dispatch(() => core.Command("{\"cmd\":\"primary\"}"));
            }
        }

        /// <summary>
        /// Ждёт, пока LauncherCore закончит текущую работу: загрузка прошла, ничего не выполняется
        /// и кнопка снова чем-то назначена (или показана ошибка). Новые заголовки этапов — в консоль.
        /// </summary>
        static Dictionary<string, object> WaitIdle(LauncherCore core, object gate, ref string shown)
        {
            while (true)
            {
                Dictionary<string, object> s;
                lock (gate) s = core.State();
                string title = J.Str(s, "title", "");
                if (title != shown) { shown = title; Console.WriteLine("  " + title); }
                string phase = J.Str(s, "phase", "");
                bool busy = J.Bool(J.ObjOrNull(s, "controls"), "cancel", false);
                string mode = J.Str(J.ObjOrNull(s, "primary"), "mode", "none");
                // A finished job clears busy a moment before the button is reassigned, so "none"
                // still counts as working unless an error is shown.
                if (phase != "boot" && phase != "checking" && !busy && (mode != "none" || phase == "error")) return s;
                Thread.Sleep(300);
            }
        }
    }
}
