/*
 * Keeps a timestamped UTF-8 log in the game folder and gathers support material from it. Append
 * and Snapshot both call Rotate before writing, so once the log reaches about 1.5 MB it becomes a
 * single .old copy and a fresh file starts. Snapshot appends a multi-section state report built
 * from the GfxFit descriptions, the primary screen size and the running client processes. Collect
 * copies that log, the launcher log and several game config files into a timestamped staging
 * folder under the local app directory, adds a system report and tries to pack the folder into an
 * archive. Failures are caught and at most logged, so diagnostics do not break the caller's flow.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PelnoVio.Launcher
{
    // Диагностика запуска и «Собрать диагностику»: ход запуска пишется в файл в папке игры.
    public static class Diag
    {
        /// <summary>
        /// Path joins this name to the install folder, and Collect reuses it as the name of the
        /// copied log.
        /// </summary>
        const string DiagName = "launcher-diag.log";

        /// <summary>
        /// Inside this class this method hides System.IO.Path, which is why the other methods spell
        /// System.IO.Path out in full.
        /// </summary>
        public static string Path(string installDir) { return System.IO.Path.Combine(installDir, DiagName); }
        /// <summary>
        /// The threshold is 1,500,000 bytes: a 1,600,000-byte log is copied over any existing .old
        /// file and then deleted, so at most one older generation is kept. A missing file or any IO
        /// error leaves the log as it is, and the next write simply appends to it.
        /// </summary>
        static void Rotate(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length < 1500000) return;
                var old = path + ".old";
                // Copy with overwrite followed by delete replaces an existing .old file, which
                // File.Move would refuse to do.
                File.Copy(path, old, true);
                File.Delete(path);
            }
            catch { }
        }
        /// <summary>
        /// Writes one line prefixed with the local time in brackets. The callback runs even when
        /// the file write failed, so the message still reaches the caller's log.
        /// </summary>
        public static void Append(string installDir, string line, Action<string> log)
        {
            try
            {
                var path = Path(installDir);
                Rotate(path);
                // UTF8Encoding(false) means no byte-order mark is written.
                File.AppendAllText(path, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
            if (log != null) log("диагностика: " + line);
        }

        // Снимок состояния: видеокарта, экран, файлы, настройки экрана, реестр и все процессы Ragnarok.
        public static void Snapshot(string installDir, string tag, Action<string> log)
        {
            try
            {
                // The report is built in memory and written with a single append, so an exception
                // from a GfxFit call loses the whole snapshot instead of leaving half a section.
                // The screen and process parts have their own try blocks, so a failure there drops
                // only that part.
                var sb = new StringBuilder();
                sb.AppendLine("========== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · " + tag + " · лаунчер v" + Program.Version + " ==========");
                sb.Append(GfxFit.DescribeHardware());
                try { sb.AppendLine("Экран: " + System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width + "x" + System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height + ", рабочая область " + System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width + "x" + System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height); } catch { }
                sb.AppendLine("Папка игры: " + installDir);
                sb.AppendLine("Файлы игры:");
                sb.Append(GfxFit.DescribeFiles(installDir));
                sb.AppendLine("Настройки экрана (savedata\\OptionInfo.lua):");
                sb.Append(GfxFit.DescribeOptionInfo(installDir));
                sb.AppendLine("Реестр Gravity Soft:");
                sb.Append(GfxFit.DescribeRegistry());
                sb.AppendLine("Открытые процессы Ragnarok.exe:");
                try
                {
                    bool any = false;
                    // Each process is disposed after it is read. Its line shows the pid, the main
                    // window title (empty if it cannot be read) and whether a main window handle
                    // exists.
                    foreach (var p in System.Diagnostics.Process.GetProcessesByName("Ragnarok"))
                    using (p)
                    {
                        any = true;
                        string t = "";
                        try { t = p.MainWindowTitle; } catch { }
                        sb.AppendLine("  pid " + p.Id + " · окно \"" + t + "\" · " + (p.MainWindowHandle != IntPtr.Zero ? "есть" : "нет"));
                    }
                    if (!any) sb.AppendLine("  нет");
                }
                catch { }
                var path = Path(installDir);
                Rotate(path);
                File.AppendAllText(path, sb.ToString() + Environment.NewLine, new UTF8Encoding(false));
                if (log != null) log("диагностика: снимок состояния записан в " + System.IO.Path.GetFileName(path));
            }
            catch (Exception ex) { if (log != null) log("диагностика: снимок не записан — " + ex.Message); }
        }

        // Собирает журналы и конфиги в архив в папке diagnostics; возвращает путь к архиву, к папке или null.
        public static string Collect(string installDir, Action<string> log)
        {
            // With no callback given, messages go to Log.Info, so the log calls below need no null
            // checks.
            if (log == null) log = Log.Info;
            var dir = System.IO.Path.Combine(AppConfig.LocalAppDir, "diagnostics");
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The staging folder and the archive share the same stamp, which has one-second
            // resolution, so each archive can be matched to its folder.
            var staging = System.IO.Path.Combine(dir, "sk-diag-" + stamp);
            try
            {
                Directory.CreateDirectory(staging);
                // Copy skips missing sources without a message, so the staging folder holds only
                // files that existed. The backup config keeps its own name, so both config
                // versions sit side by side.
                Copy(Path(installDir), staging, DiagName, log);
                Copy(Log.Path, staging, "launcher.log", log);
                Copy(System.IO.Path.Combine(installDir, "dgVoodoo.conf"), staging, "dgVoodoo.conf", log);
                Copy(System.IO.Path.Combine(installDir, "dgVoodoo.conf.bak-launcher"), staging, "dgVoodoo.conf.bak-launcher", log);
                Copy(System.IO.Path.Combine(installDir, "savedata", "OptionInfo.lua"), staging, "OptionInfo.lua", log);
                Copy(System.IO.Path.Combine(installDir, "DATA.INI"), staging, "DATA.INI", log);
                Copy(System.IO.Path.Combine(installDir, "opensetup.ini"), staging, "opensetup.ini", log);
                var setup = new StringBuilder();
                setup.AppendLine("Своя Культура · диагностика запуска");
                setup.AppendLine("Дата: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                setup.AppendLine("Лаунчер: v" + Program.Version + " (сборка 25.11.2026)");
                setup.AppendLine();
                setup.Append(GfxFit.DescribeHardware());
                setup.AppendLine();
                setup.AppendLine("Файлы игры:");
                setup.Append(GfxFit.DescribeFiles(installDir));
                setup.AppendLine("Настройки экрана:");
                setup.Append(GfxFit.DescribeOptionInfo(installDir));
                setup.AppendLine("Реестр Gravity Soft:");
                setup.Append(GfxFit.DescribeRegistry());
                // system.txt repeats the hardware, files, screen-settings and registry sections of
                // Snapshot, without the process list.
                File.WriteAllText(System.IO.Path.Combine(staging, "system.txt"), setup.ToString(), new UTF8Encoding(false));
                var archive = System.IO.Path.Combine(dir, "sk-diag-" + stamp + ".7z");
                string tool = null;
                // If the archiver cannot be obtained, tool stays null and the method falls through
                // to returning the staging folder.
                try { tool = SevenZip.EnsureTool(); } catch { }
                if (!string.IsNullOrEmpty(tool) && File.Exists(tool))
                {
                    // The switches add files at compression level 3 and answer yes to prompts. The
                    // wildcard over the staging contents puts the files at the archive root
                    // instead of inside a subfolder.
                    var psi = new System.Diagnostics.ProcessStartInfo(tool, "a -mx=3 -y \"" + archive + "\" \"" + System.IO.Path.Combine(staging, "*") + "\"");
                    psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                    // Both output streams are drained in the background, so a full pipe cannot
                    // block the archiver; the wait is capped at 60 s.
                    using (var p = System.Diagnostics.Process.Start(psi)) { p.BeginOutputReadLine(); p.BeginErrorReadLine(); p.WaitForExit(60000); }
                }
                // An archive of 200 bytes or less counts as not produced, and the caller gets the
                // staging folder path instead. Null comes back only when an exception escapes, for
                // example when the staging folder cannot be created.
                if (File.Exists(archive) && new FileInfo(archive).Length > 200)
                {
                    log("диагностика собрана: " + archive + " (" + new FileInfo(archive).Length + " байт)");
                    return archive;
                }
                log("диагностика: архив не собрался, папка с файлами: " + staging);
                return staging;
            }
            catch (Exception ex) { log("диагностика: ошибка сбора — " + ex.Message); return null; }
        }
        /// <summary>
        /// Overwrites a file of the same name in the folder. Null, empty or missing sources and any
        /// copy error leave the folder unchanged.
        /// </summary>
        static void Copy(string from, string folder, string name, Action<string> log)
        {
            try
            {
                if (string.IsNullOrEmpty(from) || !File.Exists(from)) return;
                File.Copy(from, System.IO.Path.Combine(folder, name), true);
            }
            catch { }
        }
    }
}
