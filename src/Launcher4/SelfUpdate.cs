using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelnoVio.Launcher4
{
    /// <summary>Мини-манифест лаунчера с сервера обновлений.</summary>
    public class SelfUpdateInfo
    {
        public string Version = "";
        /// <summary>Absolute URL, or a path relative to BaseUrl.</summary>
        public string Href = "";
        public string Sha = "";
        public long Bytes;
    }

    /// <summary>
    /// Самообновление лаунчера по launcher.json рядом с components.json:
    /// { "version": "4.0.1", "url": "...", "sha256": "...", "bytes": N, "botPackage": { "url", "sha256", "bytes" } }.
    /// botPackage читает BotManager.
    /// </summary>
    public static class SelfUpdate
    {
        /// <summary>Null when launcher.json cannot be fetched or has no version.</summary>
        public static SelfUpdateInfo Fetch(Config cfg)
        {
            try
            {
                HttpResult r = Http.Get(Config.CombineUrl(cfg.BaseUrl, "launcher.json"), null, 10000, 2);
                if (r.Status != 200 || r.Data == null || r.Data.Length == 0)
                {
                    Log.Warn("launcher.json: " + (string.IsNullOrEmpty(r.Error) ? "HTTP " + r.Status : r.Error));
                    return null;
                }
                var o = J.Obj(J.Parse(Encoding.UTF8.GetString(r.Data)));
                var info = new SelfUpdateInfo();
                info.Version = J.Str(o, "version", "");
                info.Href = J.Str(o, "url", "");
                info.Sha = J.Str(o, "sha256", "");
                info.Bytes = J.Long(o, "bytes", 0);
                if (info.Version.Length == 0) { Log.Warn("launcher.json: нет version"); return null; }
                Log.Info("launcher.json: версия " + info.Version + ", " + info.Bytes + " Б");
                return info;
            }
            catch (Exception ex)
            {
                Log.Warn("launcher.json: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Numeric compare part by part, missing parts count as 0: "4.0.1" is newer than "4.0",
        /// "4.0.0" is not newer than "4". Anything unreadable is not newer.
        /// </summary>
        public static bool IsNewer(string remote, string current)
        {
            List<int> a = Parts(remote), b = Parts(current);
            if (a == null || b == null) return false;
            for (int i = 0; i < Math.Max(a.Count, b.Count); i++)
            {
                int x = i < a.Count ? a[i] : 0, y = i < b.Count ? b[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        static List<int> Parts(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            // "4.0.1+abc" or "4.0.1-beta" compare by "4.0.1".
            int cut = v.IndexOfAny(new[] { '+', '-', ' ' });
            if (cut > 0) v = v.Substring(0, cut);
            var res = new List<int>();
            foreach (string p in v.Trim().TrimStart('v', 'V').Split('.'))
            {
                int n;
                if (!int.TryParse(p, out n) || n < 0) return null;
                res.Add(n);
            }
            return res;
        }

        /// <summary>
        /// Скачивает новый exe рядом с текущим (".new") и проверяет sha256 и размер.
        /// onExit = false: подмена сразу (запущенный exe можно переименовать, но не перезаписать:
        /// текущий уходит в ".old"); возвращает путь exe. onExit = true: возвращает путь ".new",
        /// подмену делает помощник после выхода (UiBridge4.PrepareUpdateOnExit).
        /// </summary>
        public static string Apply(SelfUpdateInfo r, Config cfg, bool onExit)
        {
            string exe = Shortcut.LauncherExe;
            string url = r.Href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || r.Href.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? r.Href : Config.CombineUrl(cfg.BaseUrl, r.Href);
            HttpResult res = Http.Get(url, null, 120000, 3);
            if (res.Status != 200 || res.Data == null || res.Data.Length == 0)
                throw new LauncherException("Не удалось скачать лаунчер " + r.Version + ".",
                    string.IsNullOrEmpty(res.Error) ? "HTTP " + res.Status : res.Error);
            string fresh = exe + ".new";
            File.WriteAllBytes(fresh, res.Data);
            string sha = Http.HashFile(fresh);
            if (!string.Equals(sha, r.Sha, StringComparison.OrdinalIgnoreCase) || (r.Bytes > 0 && res.Data.Length != r.Bytes))
            {
                try { File.Delete(fresh); } catch { }
                throw new LauncherException("Скачанный лаунчер не совпал с манифестом (sha256 " + Fmt.ShortHash(sha, 12, 8) + ", " + res.Data.Length + " Б).",
                    "Попробуйте позже.");
            }
            Log.Info("самообновление: " + r.Version + " скачан → " + fresh);
            if (onExit) return fresh;
            string old = exe + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            File.Move(fresh, exe);
            Log.Info("самообновление: " + exe + " заменён (старый → " + Path.GetFileName(old) + ")");
            return exe;
        }
    }
}
