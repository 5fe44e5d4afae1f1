using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PelnoVio.Launcher
{
    /// <summary>Итог проверки одного ключевого файла игры.</summary>
    public class FileCheck
    {
        public string RelPath;      // путь от папки игры
        public long Size;           // размер на диске, -1 — файла нет
        public bool SizeOk;
        public string Problem;      // что не так, по-русски; null, если всё в порядке
    }

    /// <summary>
    /// Папка игры: выбор и проверка папки, запись в неё файлов, локальный манифест
    /// (launcher-manifest.json — что и из какого архива поставлено), адрес сервера в
    /// data\clientinfo.xml, ярлык и запуск клиента.
    /// </summary>
    public static class Installer
    {
        /// <summary>Локальный манифест в папке игры, рядом с launcher-diag.log.</summary>
        const string ManifestName = "launcher-manifest.json";
        const string ExeName = "Ragnarok.exe";
        const string ServerHost = "play.example";
        const int ServerPort = 6900;
        const string ServerName = "Своя Культура";

        /// <summary>
        /// Both files get the same content; the client reads one or the other depending on its
        /// build. ReadClientInfoHost reads the first.
        /// </summary>
        static readonly string[] ClientInfoFiles = { "clientinfo.xml", "sclientinfo.xml" };

        /// <summary>Файлы, без которых игра не запустится или запустится без графики.</summary>
        static readonly string[] CoreFiles = { ExeName, "data.grf", "rdata.grf", "prerenewal.grf", "DDraw.dll", "D3DImm.dll", "dgVoodoo.conf" };

        /// <summary>Файлы dgVoodoo: обёртка DirectDraw/Direct3D и её настройки.</summary>
        static readonly string[] DgVoodooFiles = { "DDraw.dll", "D3DImm.dll", "dgVoodoo.conf" };

        // ---------------- папка ----------------

        /// <summary>
        /// Папка установки: --dir, иначе сохранённая, иначе папка по умолчанию. Системные папки
        /// (корень диска, Windows, Program Files) заменяются папкой по умолчанию.
        /// </summary>
        public static string GuessDir(string saved, Options opt)
        {
            string dir = null;
            if (opt != null && !string.IsNullOrEmpty(opt.InstallDir)) dir = opt.InstallDir;
            else if (!string.IsNullOrEmpty(saved)) dir = saved;
            if (string.IsNullOrEmpty(dir)) return NormalizePath(AppConfig.DefaultInstallDir);
            dir = NormalizePath(dir);
            if (IsSystemDir(dir))
            {
                Log.Warn("папка " + dir + " системная — ставим игру в " + AppConfig.DefaultInstallDir);
                return NormalizePath(AppConfig.DefaultInstallDir);
            }
            return dir;
        }

        static bool IsSystemDir(string dir)
        {
            try
            {
                string root = Path.GetPathRoot(dir);
                if (!string.IsNullOrEmpty(root) && string.Equals(dir.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return true;
                // An empty folder path (what these give outside Windows) never matches.
                foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.Windows,
                    Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
                {
                    string s = Environment.GetFolderPath(f);
                    if (string.IsNullOrEmpty(s)) continue;
                    s = s.TrimEnd('\\', '/');
                    if (string.Equals(dir, s, StringComparison.OrdinalIgnoreCase) ||
                        dir.StartsWith(s + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Полный путь без кавычек и хвостовой косой черты (кроме корня диска).</summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            string p = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            p = Path.GetFullPath(p);
            string root = Path.GetPathRoot(p);
            if (p.Length > (root ?? "").Length) p = p.TrimEnd('\\', '/');
            return p;
        }

        /// <summary>Игра стоит, если в папке есть файл запуска.</summary>
        public static bool IsInstalled(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            return File.Exists(Path.Combine(dir, ExeName));
        }

        /// <summary>Свободное место на диске папки; -1, если узнать не удалось.</summary>
        public static long FreeBytes(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir)) return -1;
                string root = Path.GetPathRoot(Path.GetFullPath(dir));
                if (string.IsNullOrEmpty(root)) return -1;
                return new DriveInfo(root).AvailableFreeSpace;
            }
            catch { return -1; }
        }

        /// <summary>Создаёт папку и пробует записать в неё файл; без прав — LauncherException.</summary>
        public static void EnsureWritable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".sk-write.tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                throw new LauncherException("Нет прав на запись в папку " + dir + ": " + ex.Message,
                    "Выберите другую папку («ОБЗОР…») — например, в своей папке пользователя.");
            }
        }

        /// <summary>
        /// Кладёт файл на место через временную копию рядом с целью, так что цель либо старая,
        /// либо новая целиком.
        /// </summary>
        public static void CopyAtomic(string src, string dst)
        {
            string parent = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) Directory.CreateDirectory(parent);
            string tmp = dst + ".launcher-tmp";
            File.Copy(src, tmp, true);
            if (File.Exists(dst))
            {
                // File.Replace fails on a read-only target.
                File.SetAttributes(dst, FileAttributes.Normal);
                File.Replace(tmp, dst, null);
            }
            else File.Move(tmp, dst);
        }

        // ---------------- локальный манифест ----------------
        // {
        //   "client": { "name", "sha256", "bytes", "at" },
        //   "server": { "host", "port" },
        //   "components": { "<имя>": { "sha256", "bytes", "at" } },
        //   "adoptedFrom", "downloadedBytes", "savedBytes", "copiedBytes", …,
        //   "launcher", "updated"
        // }

        static string ManifestPath(string dir) { return Path.Combine(dir, ManifestName); }

        /// <summary>Локальный манифест; нет файла или он испорчен — пустой словарь.</summary>
        public static Dictionary<string, object> LoadManifest(string dir)
        {
            try
            {
                string path = ManifestPath(dir);
                if (File.Exists(path)) return J.Obj(J.Parse(File.ReadAllText(path, Encoding.UTF8)));
            }
            catch (Exception ex) { Log.Warn(ManifestName + " не прочитан: " + ex.Message); }
            return new Dictionary<string, object>();
        }

        static void SaveManifest(string dir, Dictionary<string, object> mf)
        {
            mf["launcher"] = Program.Version;
            mf["updated"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            File.WriteAllText(ManifestPath(dir), J.Serialize(mf), new UTF8Encoding(false));
        }

        /// <summary>sha256 архива, из которого ставилась игра; null, если не записан.</summary>
        public static string ManifestClientSha(Dictionary<string, object> mf)
        {
            return J.Str(J.ObjOrNull(mf, "client"), "sha256", null);
        }

        /// <summary>sha256 компоненты по имени; null, если не записан.</summary>
        public static string ManifestComponentSha(Dictionary<string, object> mf, string name)
        {
            return J.Str(J.ObjOrNull(J.ObjOrNull(mf, "components"), name), "sha256", null);
        }

        public static void SetManifestClient(string dir, string name, string sha, long bytes)
        {
            var mf = LoadManifest(dir);
            mf["client"] = new Dictionary<string, object>
            {
                { "name", name ?? "" },
                { "sha256", sha ?? "" },
                { "bytes", bytes },
                { "at", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") }
            };
            SaveManifest(dir, mf);
        }

        /// <summary>Записывает адрес сервера, прописанный в clientinfo.</summary>
        public static void SetManifestServer(string dir)
        {
            var mf = LoadManifest(dir);
            mf["server"] = new Dictionary<string, object> { { "host", ServerHost }, { "port", ServerPort } };
            SaveManifest(dir, mf);
        }

        public static void SetManifestComponent(string dir, string name, string sha, long bytes)
        {
            var mf = LoadManifest(dir);
            var comps = J.ObjOrNull(mf, "components");
            if (comps == null) { comps = new Dictionary<string, object>(); mf["components"] = comps; }
            comps[name] = new Dictionary<string, object>
            {
                { "sha256", sha ?? "" },
                { "bytes", bytes },
                { "at", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") }
            };
            SaveManifest(dir, mf);
        }

        /// <summary>Произвольное значение верхнего уровня (откуда перенесли игру, сколько сэкономили…).</summary>
        public static void SetManifestValue(string dir, string key, object value)
        {
            var mf = LoadManifest(dir);
            mf[key] = value;
            SaveManifest(dir, mf);
        }

        // ---------------- адрес сервера ----------------

        /// <summary>Прописывает наш сервер в data\clientinfo.xml и data\sclientinfo.xml.</summary>
        public static void WriteClientInfo(string dir)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
            sb.Append("<clientinfo>\n");
            sb.Append("\t<servicetype>korea</servicetype>\n");
            sb.Append("\t<servertype>primary</servertype>\n");
            sb.Append("\t<connection>\n");
            sb.Append("\t\t<display>").Append(ServerName).Append("</display>\n");
            sb.Append("\t\t<address>").Append(ServerHost).Append("</address>\n");
            sb.Append("\t\t<port>").Append(ServerPort).Append("</port>\n");
            sb.Append("\t\t<version>55</version>\n");
            sb.Append("\t\t<langtype>1</langtype>\n");
            sb.Append("\t</connection>\n");
            sb.Append("</clientinfo>");
            string data = Path.Combine(dir, "data");
            Directory.CreateDirectory(data);
            foreach (string name in ClientInfoFiles)
                File.WriteAllText(Path.Combine(data, name), sb.ToString(), new UTF8Encoding(false));
            Log.Info("clientinfo: " + ServerHost + ":" + ServerPort);
        }

        /// <summary>Адрес сервера из data\clientinfo.xml; null, если файла или адреса нет.</summary>
        public static string ReadClientInfoHost(string dir)
        {
            string path = Path.Combine(dir, "data", ClientInfoFiles[0]);
            if (!File.Exists(path)) return null;
            Match m = Regex.Match(File.ReadAllText(path, Encoding.UTF8), "<address>\\s*([^<]*?)\\s*</address>", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        // ---------------- проверка файлов ----------------

        /// <summary>
        /// Проверяет ключевые файлы по размеру: файла нет, он пустой или его размер не совпадает
        /// с записанным в локальном манифесте для компоненты с тем же именем. Содержимое не хешируется.
        /// </summary>
        public static List<FileCheck> CheckCoreFiles(string dir)
        {
            var list = new List<FileCheck>();
            var comps = J.ObjOrNull(LoadManifest(dir), "components");
            foreach (string rel in CoreFiles)
            {
                var c = new FileCheck();
                c.RelPath = rel;
                var fi = new FileInfo(Path.Combine(dir, rel));
                c.Size = fi.Exists ? fi.Length : -1;
                long expected = J.Long(J.ObjOrNull(comps, rel), "bytes", 0);
                if (!fi.Exists) c.Problem = "нет файла";
                else if (c.Size == 0) c.Problem = "пустой файл";
                else if (expected > 0 && c.Size < expected) c.Problem = "файл короче ожидаемого: " + Fmt.Size(c.Size) + " из " + Fmt.Size(expected);
                else if (expected > 0 && c.Size != expected) c.Problem = "размер " + Fmt.Size(c.Size) + ", ожидался " + Fmt.Size(expected);
                c.SizeOk = c.Problem == null;
                list.Add(c);
            }
            return list;
        }

        /// <summary>Каких файлов dgVoodoo нет в папке игры (имена из DDraw.dll, D3DImm.dll, dgVoodoo.conf).</summary>
        public static List<string> MissingDgVoodoo(string dir)
        {
            var list = new List<string>();
            foreach (string name in DgVoodooFiles)
                if (!File.Exists(Path.Combine(dir, name))) list.Add(name);
            return list;
        }

        // ---------------- ярлык и запуск ----------------

        /// <summary>
        /// Ярлык лаунчера на рабочем столе (рабочая папка — папка игры). Возвращает путь к .lnk
        /// или null, если создать не вышло.
        /// </summary>
        public static string CreateShortcut(string dir, string name)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrEmpty(desktop)) { Log.Warn("ярлык: не нашли рабочий стол"); return null; }
                string exe = System.Windows.Forms.Application.ExecutablePath;
                string lnk = Path.Combine(desktop, name + ".lnk");
                ShellLink.Write(lnk, exe, dir, exe, name + " — лаунчер игры");
                Log.Info("ярлык: " + lnk + " → " + exe);
                return lnk;
            }
            catch (Exception ex)
            {
                Log.Warn("ярлык не создан: " + ex.Message);
                return null;
            }
        }

        /// <summary>Запускает клиент игры с рабочей папкой — папкой игры.</summary>
        public static Process LaunchGame(string dir)
        {
            string exe = Path.Combine(dir, ExeName);
            if (!File.Exists(exe)) throw new LauncherException("Не нашли файл запуска игры.", "Нажмите «ПОЧИНИТЬ» — вернём файлы на место.");
            var psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            Process p;
            try { p = Process.Start(psi); }
            catch (Exception ex) { throw new LauncherException("Не удалось запустить игру: " + ex.Message, "Попробуйте ещё раз или перезагрузите компьютер."); }
            if (p == null) throw new LauncherException("Не удалось запустить игру.", "Попробуйте ещё раз или перезагрузите компьютер.");
            Log.Info(ExeName + " запущен: pid " + p.Id + ", папка " + dir);
            return p;
        }

        /// <summary>
        /// Есть ли уже процесс Ragnarok из этой папки. Процесс, чей путь прочитать нельзя, тоже
        /// считается нашим.
        /// </summary>
        public static bool GameAlreadyRunning(string dir)
        {
            string d = NormalizePath(dir) + Path.DirectorySeparatorChar;
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
            {
                string path = null;
                try { path = p.MainModule.FileName; } catch { }
                if (path == null || path.StartsWith(d, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
