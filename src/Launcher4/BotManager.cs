/*
 * Downloads, verifies and unpacks a bot package under the install directory, then runs its bundled
 * Python interpreter as a child process and tracks it. EnsurePackage first refreshes the expected
 * URL, SHA-256 and size from the server's launcher.json, falling back to the compiled-in
 * constants, and skips the work when the marker file already holds the expected hash. Start writes
 * a fleet profile and a one-entry accounts file, passes options through environment variables, and
 * streams the child's output into runtime\bot.log. Stop kills the child and removes the accounts
 * file. Start and Stop share the static process handle under one lock, and ReadStatus and TailLog
 * read the files left in runtime.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace PelnoVio.Launcher4
{
    public static class BotManager
    {
        /// <summary>
        /// Serializes Start and Stop so only one child is created or torn down at a time and _proc
        /// is not swapped during a check.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Kept separate from Sync so output callbacks can write the log while Start or Stop holds
        /// Sync.
        /// </summary>
        private static readonly object LogSync = new object();
        /// <summary>
        /// Package metadata last resolved by FetchMeta, shared by every caller and reset to the
        /// constants below at the start of each fetch.
        /// </summary>
        private static string _metaUrl = "";
        private static string _metaSha = "";
        private static long _metaBytes = 0;
        /// <summary>
        /// Built-in fallbacks, used when launcher.json is unreachable or malformed, or lacks a
        /// botPackage object or one of its keys.
        /// </summary>
        public const string PackageUrl = "https://downloads.example/ro/bot/lightbot-pkg-2026.zip";
        public const string PackageSha = "83f472782515b9f82712c00ef4b80956c077a831a2865323575d6d2967fe485f";
        public const long PackageBytes = 12007575;


        /// <summary>
        /// The one bot process tracked here; null before the first Start and after Stop.
        /// </summary>
        private static Process _proc;

        public static string Dir(Config cfg) { return Path.Combine(cfg.InstallDir, "bot"); }
        public static string RuntimeDir(Config cfg) { return Path.Combine(Dir(cfg), "runtime"); }
        public static string LogPath(Config cfg) { return Path.Combine(RuntimeDir(cfg), "bot.log"); }
        public static string StatusPath(Config cfg) { return Path.Combine(RuntimeDir(cfg), "status.json"); }
        public static string AccountsPath(Config cfg) { return Path.Combine(Dir(cfg), "accounts.json"); }
        public static string FleetPath(Config cfg) { return Path.Combine(Dir(cfg), "light-fleet.json"); }
        /// <summary>
        /// Holds the hash of the package last extracted into Dir. EnsurePackage compares it with
        /// the expected hash to decide whether to download again.
        /// </summary>
        private static string Marker(Config cfg) { return Path.Combine(Dir(cfg), ".package-sha"); }

        public static bool IsRunning
        {
            // HasExited throws for a Process that was disposed or never started, so any such
            // failure counts as not running.
            get { try { return _proc != null && !_proc.HasExited; } catch { return false; } }
        }

        private static void FetchMeta(Config cfg)
        {
            // Reset first so a failed or partial fetch leaves the built-in values rather than
            // values from an earlier call.
            _metaUrl = PackageUrl; _metaSha = PackageSha; _metaBytes = PackageBytes;
            try
            {
                // The tick count makes each request URL distinct, so caches along the way do not
                // serve a stale launcher.json.
                string u = cfg.BaseUrl.TrimEnd('/') + "/launcher.json?t=" + DateTime.UtcNow.Ticks;
                var r = Http.Get(u, null, 10000, 2);
                if (r.Status != 200 || r.Data == null || r.Data.Length == 0) return;
                var meta = J.Obj(J.Parse(Encoding.UTF8.GetString(r.Data)));
                // Keys missing inside botPackage keep the values already set, because each J call
                // gets the current field as its default.
                if (!meta.ContainsKey("botPackage") || meta["botPackage"] == null) return;
                var bp = J.Obj(meta["botPackage"]);
                _metaUrl = J.Str(bp, "url", _metaUrl);
                _metaSha = J.Str(bp, "sha256", _metaSha);
                _metaBytes = J.Long(bp, "bytes", _metaBytes);
                Log.Info("bot package meta: expected=" + _metaSha + " bytes=" + _metaBytes);
            }
            catch (Exception e) { Log.Warn("bot package meta: " + e.Message); }
        }

        /// <summary>
        /// Used after a hash mismatch. It drops the marker so no later call treats the install as
        /// current, and it deletes runtime along with its log and status.
        /// </summary>
        private static void ResetPackage(Config cfg)
        {
            try { string m = Marker(cfg); if (File.Exists(m)) File.Delete(m); } catch { }
            try { string rt = RuntimeDir(cfg); if (Directory.Exists(rt)) Directory.Delete(rt, true); } catch { }
        }

        /// <summary>Распаковывает пакет бота в install/bot, если его нет или его sha256 не совпадает с текущими метаданными.</summary>
        public static string EnsurePackage(Config cfg, bool force, out string error)
        {
            // Returns null on success or when the package is already current; otherwise the same
            // message is both returned and stored in error.
            error = null;
            try
            {
                string dir = Dir(cfg);
                Directory.CreateDirectory(dir);
                FetchMeta(cfg);
                string expected = _metaSha; string url = _metaUrl;
                if (string.IsNullOrEmpty(expected)) expected = PackageSha;
                // Skipped when force is set or lightbot.py is gone, so a damaged install is
                // repaired even if the marker still matches.
                if (!force && File.Exists(Marker(cfg)) && File.Exists(Path.Combine(dir, "lightbot.py")))
                {
                    string have = File.ReadAllText(Marker(cfg)).Trim();
                    // The comparison ignores case, so an upper-case hex hash from metadata still
                    // matches a lower-case marker.
                    if (string.Equals(have, expected, StringComparison.OrdinalIgnoreCase)) return null; // актуально
                }
                string tmp = Path.Combine(dir, ".package.tmp");
                string buildDir = Path.Combine(dir, ".extract");

                string actual = "";
                // Two tries. A first mismatch resets and downloads again, and a second mismatch
                // returns an error naming both hashes.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    try { if (Directory.Exists(buildDir)) Directory.Delete(buildDir, true); } catch { }
                    try
                    {
                        // The ticks suffix is joined with & or ?, depending on whether the URL
                        // already has a query string; for example, "a/pkg.zip?v=1" becomes
                        // "a/pkg.zip?v=1&t=…".
                        string u = url + (url.Contains("?") ? "&t=" : "?t=") + DateTime.UtcNow.Ticks;
                        var psi = new ProcessStartInfo("curl.exe");
                        // --noproxy * bypasses any proxy, -L follows redirects and --max-time caps
                        // the transfer at 300 s. WaitForExit allows 320 s, so curl's own limit
                        // fires first.
                        psi.Arguments = "--noproxy * -s -L --max-time 300 -o " + QuoteArg(tmp) + " " + QuoteArg(u);
                        psi.UseShellExecute = false; psi.CreateNoWindow = true;
                        using (var pr = Process.Start(psi)) pr.WaitForExit(320000);
                    }
                    catch
                    {
                        // Runs only when starting or waiting on curl throws, and uses the URL
                        // without the ticks suffix and with no proxy. A curl that starts but exits
                        // with an error does not reach this branch.
                        var wc = new WebClient(); wc.Proxy = null; wc.Headers[HttpRequestHeader.UserAgent] = Http.UserAgent; wc.DownloadFile(url, tmp);
                    }
                    // The hash is the only test applied to the download; the byte count from
                    // metadata is only logged.
                    actual = Http.HashFile(tmp);
                    Log.Info("bot package: expected=" + expected + " actual=" + actual);
                    if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) break;
                    ResetPackage(cfg);
                    if (attempt == 1)
                    {
                        try { File.Delete(tmp); } catch { }
                        error = "sha256 пакета бота не совпал: ожидали " + expected + ", получили " + actual;
                        Log.Warn("bot package: expected=" + expected + " actual=" + actual);
                        return error;
                    }
                }
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    error = "sha256 пакета бота не совпал: ожидали " + expected + ", получили " + actual;
                    return error;
                }

                // Распаковываем пакет в служебную папку и копируем в install/bot.
                Directory.CreateDirectory(buildDir);
                // Extracting into a scratch folder first means a corrupt archive throws before any
                // file in Dir is replaced.
                ZipFile.ExtractToDirectory(tmp, buildDir);
                CopyTree(buildDir, dir, true);
                // The marker is written only after the copy succeeds, so an exception during
                // copying leaves no new marker to vouch for a partial install.
                File.WriteAllText(Marker(cfg), expected);
                try { File.Delete(tmp); } catch { }
                try { Directory.Delete(buildDir, true); } catch { }
                Log.Info("бот: пакет распакован в " + dir + " (" + _metaBytes + " Б, sha " + expected.Substring(0, 12) + "…)");
                return null;
            }
            catch (Exception e) { error = "пакет бота: " + e.Message; Log.Warn(error); return error; }
        }

        /// <summary>Копирует файлы, но ничего внутри runtime\ не трогает (status/лог/runtime.pid и т.д.).</summary>
        private static void CopyTree(string src, string dst, bool overwrite)
        {
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src))
            {
                string tgt = Path.Combine(dst, Path.GetFileName(f));
                // A .package-sha inside the archive is not copied, so only EnsurePackage writes
                // the marker, and only after verifying.
                if (!string.Equals(Path.GetFileName(f), ".package-sha", StringComparison.OrdinalIgnoreCase))
                    File.Copy(f, tgt, overwrite);
            }
            foreach (var d in Directory.GetDirectories(src))
            {
                string name = Path.GetFileName(d);
                // This check runs at every depth, so a folder named runtime is skipped wherever it
                // appears. Files already in dst but absent from the package are left alone.
                if (string.Equals(name, "runtime", StringComparison.OrdinalIgnoreCase)) continue;
                CopyTree(d, Path.Combine(dst, name), overwrite);
            }
        }

        /// <summary>Запускает «лёгкий» бот (lightbot.py probe) с таблицей accounts.json.</summary>
        public static string Start(Config cfg, string login, string password, string charSlot, string map, string role, out string error)
        {
            error = null;
            lock (Sync)
            {
                try
                {
                    // A second Start while the bot runs returns success without touching any file
                    // or setting.
                    if (IsRunning) return null;
                    if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password)) { error = "укажите логин и пароль"; return error; }
                    string dir = Dir(cfg);
                    // The package is checked only when the interpreter is missing; an existing
                    // install starts as is, even if its marker is stale.
                    if (!File.Exists(Path.Combine(dir, "python", "python.exe")))
                    {
                        // EnsurePackage returns the same message it stores through out, so error
                        // ends up holding that message or null.
                        error = EnsurePackage(cfg, false, out error);
                        if (error != null) return error;
                    }
                    Directory.CreateDirectory(RuntimeDir(cfg));
                    // fleet-профиль
                    string host = cfg.ActiveProfile == "prod" ? "game.example" : cfg.ServerHost;
                    // Only the login port comes from config; the char and map ports are fixed, and
                    // a throwing ServerPort getter leaves 6900.
                    int lp = 6900, cp = 6121, mp = 5121;
                    try { lp = cfg.ServerPort; } catch { }
                    // Hand-built JSON; Esc keeps the host valid inside its quoted string.
                    string fleet = "{\"net\":{\"host\":\"" + Esc(host) + "\",\"login_port\":" + lp +
                                   ",\"char_port\":" + cp + ",\"map_port\":" + mp + "},\"accounts\":\"accounts.json\",\"packetver\":20250716" +
                                   ",\"db_container\":\"\",\"db_name\":\"\",\"seed\":42,\"stagger\":0.0,\"default_count\":1}";
                    File.WriteAllText(FleetPath(cfg), fleet, new UTF8Encoding(false));
                    // аккаунты
                    int charSlotInt = 0;
                    // The slot is typed 1-based and turned into a 0-based index. "3" gives 2,
                    // while "1", "0", null and non-numeric text all give 0.
                    int.TryParse((charSlot ?? "1").Trim(), out charSlotInt);
                    if (charSlotInt > 0) charSlotInt -= 1; if (charSlotInt < 0) charSlotInt = 0;
                    // The char field holds the raw slot text, not the converted index. The
                    // password is written in clear text and removed by TryDeleteAccounts on exit
                    // or Stop.
                    string acc = "[{\"user\":\"" + Esc(login) + "\",\"pass\":\"" + Esc(password) + "\",\"char\":\"" + Esc(charSlot) + "\",\"map\":\"" + Esc(map) + "\",\"x\":0,\"y\":0,\"mode\":\"farm\",\"role\":\"" + Esc(role) + "\",\"field\":\"" + Esc(map) + "\"}]";
                    File.WriteAllText(AccountsPath(cfg), acc, new UTF8Encoding(false));
                    // лог/состояние
                    string logp = LogPath(cfg);
                    // Truncated on each start so the log, and TailLog, show only the current run.
                    File.WriteAllText(logp, "", new UTF8Encoding(false));
                    string py = Path.Combine(dir, "python", "python.exe");
                    var psi = new ProcessStartInfo(py);
                    psi.WorkingDirectory = dir;
                    psi.UseShellExecute = false; psi.CreateNoWindow = true;
                    psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                    // Any role other than town, ignoring case, is passed as farm.
                    psi.Arguments = "-u lightbot.py probe --user " + QuoteArg(login) + " --seconds 31536000 --role " + (string.Equals(role, "town", StringComparison.OrdinalIgnoreCase) ? "town" : "farm") + " --field " + QuoteArg(map);
                    // These variables are set on the launcher's own environment and inherited by
                    // the child. Passing null removes a variable, so an option cleared since an
                    // earlier start does not linger.
                    Environment.SetEnvironmentVariable("LB_PACKETVER", "20250716");
                    Environment.SetEnvironmentVariable("LB_CHAR_INDEX", charSlotInt.ToString());
                    Environment.SetEnvironmentVariable("LB_FARM_AUTO", cfg.BotFarmAuto ? "1" : null);
                    // Item and zeny settings are sent only when auto farming is off; with it on,
                    // both variables are removed.
                    Environment.SetEnvironmentVariable("LB_FARM_ITEMS", (cfg.BotFarmAuto || string.IsNullOrEmpty(cfg.BotFarmItems)) ? null : cfg.BotFarmItems);
                    Environment.SetEnvironmentVariable("LB_FARM_ZENY", (!cfg.BotFarmAuto && cfg.BotFarmZeny) ? "1" : null);
                    Environment.SetEnvironmentVariable("LB_ATTACK_SKILL", string.IsNullOrEmpty(cfg.BotAttackSkill) ? null : cfg.BotAttackSkill);
                    Environment.SetEnvironmentVariable("LB_LOOT_ALL", cfg.BotLoot ? "1" : "0");
                    Environment.SetEnvironmentVariable("LB_VENDOR", cfg.BotSell ? "1" : "0");
                    var proc = new Process();
                    proc.StartInfo = psi; proc.EnableRaisingEvents = true;
                    proc.OutputDataReceived += (s, e) => { if (e.Data != null) AppendRaw(cfg, e.Data); };
                    proc.ErrorDataReceived += (s, e) => { if (e.Data != null) AppendRaw(cfg, e.Data); };
                    // Deletes the accounts file when the bot exits by itself, not only on Stop.
                    proc.Exited += (s, e) => { try { TryDeleteAccounts(cfg); } catch { } };
                    // The asynchronous reads begin after Start. _proc is set only once the process
                    // is running, so a failed start keeps the previous value.
                    proc.Start(); proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
                    _proc = proc;
                    Log.Info("бот: запущен lightbot.py probe, cwd " + dir + ", map " + map + ", slot " + (charSlotInt + 1) + ", pid " + proc.Id);
                    return null;
                }
                catch (Exception ex) { error = "запуск бота: " + ex.Message; Log.Warn(error); return error; }
            }
        }

        /// <summary>Останавливает бота и удаляет accounts.json (пароли не лежат на диске после выключения).</summary>
        public static string Stop(Config cfg)
        {
            lock (Sync)
            {
                try
                {
                    var p = _proc;
                    // Kills the process, then waits up to 3 s for it to exit. Failures of either
                    // step are ignored so the cleanup below still runs.
                    if (p != null && !p.HasExited) { try { p.Kill(); } catch { } try { p.WaitForExit(3000); } catch { } }
                    _proc = null;
                    // Runs even when no bot was running, so Stop also clears a leftover accounts
                    // file.
                    TryDeleteAccounts(cfg);
                    AppendRaw(cfg, "бот остановлен лаунчером");
                    Log.Info("бот: остановлен");
                    return null;
                }
                catch (Exception e) { return "остановка бота: " + e.Message; }
            }
        }

        private static void TryDeleteAccounts(Config cfg)
        {
            // Attributes are reset first because File.Delete fails on a read-only file.
            try { string p = AccountsPath(cfg); if (File.Exists(p)) { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); } } catch { }
        }

        private static void AppendRaw(Config cfg, string line)
        {
            // stdout and stderr arrive on two threads; one append at a time keeps the file open once.
            lock (LogSync) try { Directory.CreateDirectory(RuntimeDir(cfg)); File.AppendAllText(LogPath(cfg), line + "\r\n", new UTF8Encoding(false)); } catch { }
        }

        public static string ReadStatus(Config cfg)
        {
            // Returns null when there is no status file or it cannot be read; otherwise the
            // content is cut to its first 8000 characters.
            try { string p = StatusPath(cfg); if (!File.Exists(p)) return null; string s = File.ReadAllText(p); return s.Length > 8000 ? s.Substring(0, 8000) : s; } catch { return null; }
        }

        public static string TailLog(Config cfg, int lines)
        {
            try
            {
                string p = LogPath(cfg); if (!File.Exists(p)) return "";
                string[] all = File.ReadAllLines(p);
                // When the file has fewer lines than asked, all of them are returned; a negative
                // count yields an empty string. The whole file is read on each call.
                int n = Math.Min(lines, all.Length); var sb = new StringBuilder();
                for (int i = all.Length - n; i < all.Length; i++) sb.AppendLine(all[i]);
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Escapes backslash and double quote for a JSON string and drops CR and LF; other control
        /// characters pass through.
        /// </summary>
        private static string Esc(string s) { if (s == null) return ""; return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", ""); }

        /// <summary>
        /// Quotes one argument for the Windows command-line parser. Backslashes are literal except
        /// before a quote, where they are doubled plus one to escape the quote.
        /// </summary>
        private static string QuoteArg(string s)
        {
            if (s == null) s = "";
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in s)
            {
                if (ch == '\\') { slashes++; continue; }
                // For example, a\"b becomes "a\\\"b": three backslashes, then the quote.
                if (ch == '"') { sb.Append('\\', slashes * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', slashes); sb.Append(ch); }
                slashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote; for
            // example, C:\dir\ becomes "C:\dir\\".
            sb.Append('\\', slashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
