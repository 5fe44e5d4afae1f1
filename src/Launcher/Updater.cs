using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Самообновление лаунчера по записи «launcher» в launcher/manifest.json: сравнить версии,
    /// скачать новый exe, проверить его sha256 и подменить им запущенный.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// true, если версия a новее b. Части сравниваются как числа ("3.0.10" новее "3.0.9"),
        /// недостающие считаются нулями; приставка "v" и хвост после "-" или "+" (метка сборки,
        /// "3.0.0+abc123") не учитываются. Пустая a никогда не новее.
        /// </summary>
        public static bool IsNewer(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return false;
            int[] x = Parts(a), y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p > q;
            }
            return false;
        }

        static int[] Parts(string v)
        {
            if (string.IsNullOrEmpty(v)) return new int[0];
            v = v.Trim().TrimStart('v', 'V');
            int cut = v.IndexOfAny(new[] { '-', '+', ' ' });
            if (cut >= 0) v = v.Substring(0, cut);
            string[] s = v.Split('.');
            int[] r = new int[s.Length];
            // A part that is not a number counts as 0.
            for (int i = 0; i < s.Length; i++) int.TryParse(s[i], out r[i]);
            return r;
        }

        /// <summary>
        /// Служебный режим --self-update-now: одна проверка манифеста и, если есть версия новее,
        /// скачивание и подмена. 0 — лаунчер уже свежий или новый передан на запуск, 1 — ошибка.
        /// </summary>
        public static int RunNow(Options opt)
        {
            try
            {
                Log.Info("самообновление: проверяем " + opt.ManifestUrl);
                LauncherManifest man = Remote.FetchManifest(opt.ManifestUrl, 20000);
                if (man.Launcher == null) { Log.Info("самообновление: в манифесте нет записи о лаунчере"); return 0; }
                if (!IsNewer(man.Launcher.Version, Program.Version))
                {
                    Log.Info("самообновление: версия " + Program.Version + " свежая (на сайте " + man.Launcher.Version + ")");
                    return 0;
                }
                Log.Info("самообновление: " + Program.Version + " → " + man.Launcher.Version);
                string exe = Download(opt, man.Launcher);
                Apply(exe);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error("самообновление: " + Http.Describe(ex));
                return 1;
            }
        }

        /// <summary>
        /// Качает новый exe в %LOCALAPPDATA%\PelnoVio\update и сверяет sha256 с манифестом;
        /// не совпало — файл удаляется и поднимается LauncherException. Адрес без http(s) берётся
        /// относительно адреса манифеста.
        /// </summary>
        public static string Download(Options opt, LauncherInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.Href))
                throw new LauncherException("Сайт игры не дал ссылку на новый лаунчер.", "Скачайте новую версию вручную: play.example/ro/");
            string href = info.Href;
            if (Http.IsLocalSource(href) && opt != null && !Http.IsLocalSource(opt.ManifestUrl))
                href = new Uri(new Uri(opt.ManifestUrl), href).ToString();

            string dir = Path.Combine(AppConfig.LocalAppDir, "update");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "PelnoVio.Launcher-" + info.Version + ".exe");
            // Always a fresh download: a leftover file from an earlier attempt is not resumed.
            if (File.Exists(path)) File.Delete(path);
            Log.Info("самообновление: качаем " + href + " (" + Fmt.Size(info.Bytes) + ")");
            Downloader.Download(href, path, info.Bytes, null, CancellationToken.None, s => Log.Info(s));

            string sha = Hasher.Sha256(path, null, CancellationToken.None);
            // A manifest without a sha256 never matches, so an unchecked exe is never started.
            if (!string.Equals(sha, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("самообновление: sha256 " + sha + " ≠ " + (info.Sha256.Length > 0 ? info.Sha256 : "(нет в манифесте)"));
                try { File.Delete(path); } catch { }
                throw new LauncherException("Новый лаунчер скачался с ошибкой.", "Попробуйте позже или скачайте новую версию вручную: play.example/ro/");
            }
            Log.Info("самообновление: файл проверен, sha256 " + Fmt.ShortHash(sha, 8, 8));
            return path;
        }

        /// <summary>
        /// Подмена: запущенный exe переименовывается в «.old» (Windows разрешает переименовать
        /// работающий файл), новый кладётся на его место и запускается. Вызывающий после этого
        /// закрывается. «.old» от прошлого обновления удаляется здесь же.
        /// </summary>
        public static void Apply(string exe)
        {
            string current = Assembly.GetEntryAssembly().Location;
            string old = current + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(current, old);
            try { File.Copy(exe, current, false); }
            catch
            {
                // Puts the running exe back under its name, so the launcher still starts next time.
                File.Move(old, current);
                throw;
            }
            Log.Info("самообновление: " + Path.GetFileName(current) + " заменён, запускаем новую версию");
            var psi = new ProcessStartInfo(current);
            psi.WorkingDirectory = Path.GetDirectoryName(current);
            psi.UseShellExecute = false;
            Process.Start(psi);
            try { File.Delete(exe); } catch { }
        }
    }
}
