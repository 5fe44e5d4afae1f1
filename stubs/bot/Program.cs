// Stand-in for the bot of launcher 4: Python (python/python.exe) running lightbot.py. The real bot
// plays a game account and is not part of this repository. This console exe is packed into the bot
// zip as python/python.exe beside a lightbot.py, and BotManager.Start runs it as it would run Python:
//   python.exe -u lightbot.py probe --user <login> --seconds <n> --role farm|town --field <map>
// (working folder: install\bot; LB_* environment variables from the config).
// It checks that the script exists (like Python, exit 2 if not), prints log lines (BotManager copies
// them into runtime\bot.log), rewrites runtime\status.json every second
//   {"state","user","role","field","charIndex","uptime","updated"}  (charIndex: LB_CHAR_INDEX, 0-based)
// and runs until it is killed or --seconds have passed, also after the launcher that started it has
// exited (bot-start from the command line).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace BotStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var rest = new List<string>(args);
            if (rest.Count > 0 && rest[0] == "-u") rest.RemoveAt(0);
            if (rest.Count == 0) { Say("usage: python.exe -u lightbot.py probe --user U --seconds N --role R --field F"); return 2; }
            string script = rest[0];
            if (!File.Exists(script))
            {
                Say("python.exe: can't open file '" + Path.GetFullPath(script) + "': [Errno 2] No such file or directory");
                return 2;
            }
            string user = Opt(rest, "--user", ""), role = Opt(rest, "--role", "farm"), field = Opt(rest, "--field", "");
            long seconds;
            if (!long.TryParse(Opt(rest, "--seconds", "60"), out seconds)) seconds = 60;
            int slot;
            int.TryParse(Environment.GetEnvironmentVariable("LB_CHAR_INDEX") ?? "0", out slot);

            Say("[lightbot] stand-in: " + (rest.Count > 1 ? rest[1] : "") + " user=" + user + " role=" + role + " field=" + field + " char=" + slot);
            Say("[lightbot] accounts.json " + (File.Exists("accounts.json") ? "найден" : "нет") + ", light-fleet.json " + (File.Exists("light-fleet.json") ? "найден" : "нет"));
            Say("[lightbot] farm auto=" + (Environment.GetEnvironmentVariable("LB_FARM_AUTO") ?? "0")
                + " items=" + (Environment.GetEnvironmentVariable("LB_FARM_ITEMS") ?? "")
                + " zeny=" + (Environment.GetEnvironmentVariable("LB_FARM_ZENY") ?? "0")
                + " skill=" + (Environment.GetEnvironmentVariable("LB_ATTACK_SKILL") ?? ""));

            Directory.CreateDirectory("runtime");
            DateTime start = DateTime.UtcNow;
            for (long t = 0; t <= seconds; t++)
            {
                WriteStatus(t < seconds ? "running" : "done", user, role, field, slot, t);
                if (t % 5 == 0) Say("[lightbot] " + DateTime.Now.ToString("HH:mm:ss") + " " + user + " на " + field + ": работаю, " + t + " с");
                if (t < seconds) Thread.Sleep(Math.Max(0, (int)(start.AddSeconds(t + 1) - DateTime.UtcNow).TotalMilliseconds));
            }
            Say("[lightbot] время вышло, выход");
            return 0;
        }

        static string Opt(List<string> a, string name, string def)
        {
            int i = a.IndexOf(name);
            return i >= 0 && i + 1 < a.Count ? a[i + 1] : def;
        }

        static void WriteStatus(string state, string user, string role, string field, int slot, long uptime)
        {
            string json = "{\"state\":\"" + Esc(state) + "\",\"user\":\"" + Esc(user) + "\",\"role\":\"" + Esc(role)
                + "\",\"field\":\"" + Esc(field) + "\",\"charIndex\":" + slot + ",\"uptime\":" + uptime
                + ",\"updated\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\"}";
            string path = Path.Combine("runtime", "status.json"), tmp = path + ".tmp";
            try
            {
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex) { Say("[lightbot] status.json: " + ex.Message); }
        }

        /// <summary>A line to the output; once the launcher that read it has exited, the bot runs on without it.</summary>
        static void Say(string line)
        {
            try { Console.WriteLine(line); } catch (IOException) { }
        }

        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }
    }
}
