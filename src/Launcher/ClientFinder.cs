using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PelnoVio.Launcher
{
    /// <summary>Ключевой файл найденного клиента.</summary>
    public class ClientKeyFile
    {
        public string Name;
        public bool Exists;
        public long Bytes;
        /// <summary>Размер совпал с manifest.json (или там размера нет).</summary>
        public bool SizeMatches;
    }

    /// <summary>Игра, найденная на компьютере пользователя, и можно ли перенести её к нам.</summary>
    public class ClientCandidate
    {
        public string Dir;
        public string Source;           // где нашли: «диск C:», «папка пользователя», «параметр --client»
        /// <summary>0 — не подходит, 1 — подходит частично, 2 — подходит целиком.</summary>
        public int Verdict;
        public string VerdictShort;     // «ПОДХОДИТ» и т. п. — для плашки
        public string VerdictText;      // пояснение одной фразой
        public string Note;             // что будет при переносе
        public string LogDetail;        // размеры файлов — для журнала
        public readonly List<ClientKeyFile> Files = new List<ClientKeyFile>();
        public long AdoptBytes;         // скопируем с диска
        public long DownloadBytes;      // докачаем
        public long SavingsBytes;       // не придётся качать
    }

    /// <summary>
    /// Поиск уже установленного у пользователя Ragnarok Online: обход дисков и папки
    /// пользователя с ограничением по времени, оценка найденного по ключевым файлам
    /// (размеры — из manifest.json) и план копирования в нашу папку.
    /// </summary>
    public static class ClientFinder
    {
        const string ExeName = "Ragnarok.exe";
        static readonly string[] KeyFiles = { ExeName, "data.grf", "rdata.grf", "prerenewal.grf" };

        /// <summary>Глубина обхода от корня диска: C:\Program Files (x86)\Gravity\Ragnarok — третий уровень.</summary>
        const int MaxDepth = 3;
        static readonly string[] SkipScan = { "Windows", "$Recycle.Bin", "System Volume Information" };

        /// <summary>Путь из --client: полный, без кавычек; путь к exe — это его папка.</summary>
        public static string Normalize(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return dir;
            string d = Installer.NormalizePath(dir);
            if (File.Exists(d)) d = Path.GetDirectoryName(d);
            return d;
        }

        /// <summary>Путь к Ragnarok.exe в папке или null.</summary>
        public static string FindExe(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            string exe = Path.Combine(dir, ExeName);
            return File.Exists(exe) ? exe : null;
        }

        /// <summary>
        /// Оценивает папку: без файла запуска или data.grf — 0; все ключевые файлы на месте и
        /// размеры совпали — 2; иначе 1. clientBytes — размер нашего архива, fullBytes — сумма
        /// компонент, которые придётся докачать после переноса.
        /// </summary>
        public static ClientCandidate Evaluate(string dir, string exe, LauncherManifest manifest, long clientBytes, long fullBytes)
        {
            var c = new ClientCandidate();
            c.Dir = dir;
            c.Source = "папка " + dir;
            var missing = new List<string>();
            var differ = new List<string>();
            var detail = new List<string>();
            foreach (string name in KeyFiles)
            {
                var kf = new ClientKeyFile();
                kf.Name = name;
                var fi = new FileInfo(name == ExeName && exe != null ? exe : Path.Combine(dir, name));
                kf.Exists = fi.Exists;
                kf.Bytes = fi.Exists ? fi.Length : 0;
                long expected = manifest != null ? manifest.ExpectedSize(name) : 0;
                kf.SizeMatches = kf.Exists && (expected <= 0 || kf.Bytes == expected);
                c.Files.Add(kf);
                if (!kf.Exists) missing.Add(name);
                else if (!kf.SizeMatches) differ.Add(name);
                detail.Add(name + " " + (!kf.Exists ? "нет" : Fmt.Size(kf.Bytes) + (kf.SizeMatches ? "" : " (ждали " + Fmt.Size(expected) + ")")));
            }

            if (exe == null || missing.Contains(ExeName) || missing.Contains("data.grf"))
            {
                c.Verdict = 0;
                c.VerdictShort = "НЕ ПОДХОДИТ";
                c.VerdictText = "нет основных файлов игры: " + string.Join(", ", missing.ToArray());
                c.Note = "перенести нечего — скачаем нашу игру целиком";
            }
            else
            {
                c.Verdict = missing.Count == 0 && differ.Count == 0 ? 2 : 1;
                long total;
                PlanCopy(dir, null, out total);
                c.AdoptBytes = total;
                c.DownloadBytes = fullBytes;
                c.SavingsBytes = Math.Max(0, clientBytes - c.DownloadBytes);
                if (c.Verdict == 2)
                {
                    c.VerdictShort = "ПОДХОДИТ";
                    c.VerdictText = "все основные файлы на месте";
                    c.Note = "ваша папка останется как есть — скопируем игру к нам и докачаем только наши файлы";
                }
                else
                {
                    c.VerdictShort = "ЧАСТИЧНО";
                    c.VerdictText = (missing.Count > 0 ? "не хватает: " + string.Join(", ", missing.ToArray()) : "") +
                        (missing.Count > 0 && differ.Count > 0 ? "; " : "") +
                        (differ.Count > 0 ? "другой размер: " + string.Join(", ", differ.ToArray()) : "");
                    c.Note = "перенесём, что есть, и докачаем наши файлы; если игра не запустится — скачайте её целиком";
                }
            }
            c.LogDetail = string.Join(", ", detail.ToArray()) + (c.AdoptBytes > 0 ? " · перенос " + Fmt.Size(c.AdoptBytes) : "");
            return c;
        }

        /// <summary>
        /// Ищет клиенты в папке пользователя и на локальных дисках, не глубже MaxDepth и не дольше
        /// timeoutMs. Папку установки пропускает. Лучшие (по вердикту, затем по экономии) — первыми.
        /// </summary>
        public static List<ClientCandidate> Scan(string installDir, LauncherManifest manifest, long clientBytes, long fullBytes,
            Action<string> log, CancellationToken ct, int timeoutMs)
        {
            var found = new List<ClientCandidate>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string own = string.IsNullOrEmpty(installDir) ? "" : Installer.NormalizePath(installDir);
            var sw = Stopwatch.StartNew();
            int looked = 0;

            var roots = new List<KeyValuePair<string, string>>();
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile)) roots.Add(new KeyValuePair<string, string>(profile, "папка пользователя"));
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try { if (d.DriveType == DriveType.Fixed && d.IsReady) roots.Add(new KeyValuePair<string, string>(d.RootDirectory.FullName, "диск " + d.Name.TrimEnd('\\'))); }
                    catch { }
                }
            }
            catch { }

            Action<string, int, string> walk = null;
            walk = (dir, depth, source) =>
            {
                if (ct.IsCancellationRequested || sw.ElapsedMilliseconds > timeoutMs) return;
                looked++;
                string norm;
                try { norm = Installer.NormalizePath(dir); } catch { return; }
                if (!seen.Add(norm)) return;
                if (string.Equals(norm, own, StringComparison.OrdinalIgnoreCase)) return;
                string exe = FindExe(norm);
                if (exe != null)
                {
                    try
                    {
                        ClientCandidate c = Evaluate(norm, exe, manifest, clientBytes, fullBytes);
                        c.Source = source;
                        found.Add(c);
                        if (log != null) log("найден клиент: " + norm + " (" + source + ") — " + c.VerdictShort + " · " + c.LogDetail);
                    }
                    catch (Exception ex) { if (log != null) log("клиент в " + norm + " не оценён: " + ex.Message); }
                    // A client folder holds no other clients.
                    return;
                }
                if (depth >= MaxDepth) return;
                string[] subs;
                try { subs = Directory.GetDirectories(norm); } catch { return; }
                foreach (string sub in subs)
                {
                    string name = Path.GetFileName(sub);
                    if (Array.IndexOf(SkipScan, name) >= 0 || name.StartsWith(".")) continue;
                    try { if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                    walk(sub, depth + 1, source);
                }
            };
            foreach (var r in roots) walk(r.Key, 0, r.Value);

            found.Sort((a, b) => a.Verdict != b.Verdict ? b.Verdict.CompareTo(a.Verdict) : b.SavingsBytes.CompareTo(a.SavingsBytes));
            if (log != null)
                log("поиск клиента: просмотрено папок " + looked + " за " + sw.ElapsedMilliseconds + " мс, найдено " + found.Count +
                    (sw.ElapsedMilliseconds > timeoutMs ? " (время поиска вышло)" : ""));
            return found;
        }

        /// <summary>
        /// Список файлов для переноса (пути от src) и их общий размер. Папка назначения, если она
        /// лежит внутри src, не переносится.
        /// </summary>
        public static List<string> PlanCopy(string src, string dst, out long totalBytes)
        {
            var list = new List<string>();
            long total = 0;
            string skip = string.IsNullOrEmpty(dst) ? null : Installer.NormalizePath(dst);
            Action<string, string> add = null;
            add = (dir, rel) =>
            {
                foreach (string f in Directory.GetFiles(dir))
                {
                    list.Add(rel.Length == 0 ? Path.GetFileName(f) : Path.Combine(rel, Path.GetFileName(f)));
                    try { total += new FileInfo(f).Length; } catch { }
                }
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    string name = Path.GetFileName(sub);
                    if (skip != null && string.Equals(Installer.NormalizePath(sub), skip, StringComparison.OrdinalIgnoreCase)) continue;
                    add(sub, rel.Length == 0 ? name : Path.Combine(rel, name));
                }
            };
            if (!string.IsNullOrEmpty(src) && Directory.Exists(src)) add(src, "");
            totalBytes = total;
            return list;
        }
    }
}
