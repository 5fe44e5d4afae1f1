/*
 * Prepares the 7zr.exe embedded as a resource and runs it to unpack the game archive, turning its
 * console output into progress callbacks. EnsureTool returns the path to use, which is either a
 * reused or rewritten copy in the tools folder or a temp-folder copy. VerifyTool does a trial
 * start of that path, and Extract then runs it on the archive. Extract reads stdout on the calling
 * thread for percentages, while stderr is gathered on a background thread for error text. Failures
 * it detects are raised as LauncherException with a message and a hint for the user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Распаковка архива игры. 7zr.exe вшит в лаунчер как ресурс;
    /// прогресс берётся из строк вида "N% - имя" в выводе 7zr (-bsp1).
    /// </summary>
    public static class SevenZip
    {
        const string ResourceName = "tools.7zr.exe";

        /// <summary>Вернёт путь к 7zr.exe в папке инструментов, достаёт из ресурсов при надобности.</summary>
        public static string EnsureTool()
        {
            string dst = Path.Combine(AppConfig.ToolsDir, "7zr.exe");
            Assembly asm = Assembly.GetExecutingAssembly();
            byte[] embedded;
            using (var rs = asm.GetManifestResourceStream(ResourceName))
            {
                if (rs == null) throw new LauncherException("В лаунчере не хватает файла для распаковки.", "Скачайте лаунчер заново со страницы games.example/ro/.");
                // The whole resource is read into memory so its length can be checked and the same
                // bytes can be written to either destination.
                using (var ms = new MemoryStream()) { var buf = new byte[65536]; int k; while ((k = rs.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, k); embedded = ms.ToArray(); }
            }
            // A resource shorter than this floor is treated as an incomplete launcher download
            // rather than a usable tool.
            if (embedded.Length < 100000) throw new LauncherException("Лаунчер скачался не целиком.", "Скачайте его заново со страницы games.example/ro/.");
            // need becomes false only when the existing file has the embedded length and passes
            // the header check. Any I/O error during the check forces a rewrite.
            bool need = true;
            try
            {
                // Only the length and the first two bytes are compared, not the full content.
                if (File.Exists(dst) && new FileInfo(dst).Length == embedded.Length)
                {
                    // проверим PE-сигнатуру (антивирус мог подменить на заглушку)
                    var head = new byte[2];
                    using (var f = File.OpenRead(dst)) { if (f.Read(head, 0, 2) == 2 && head[0] == 0x4D && head[1] == 0x5A) need = false; }
                }
            }
            catch { need = true; }
            if (need)
            {
                // A failed delete is ignored, and WriteAllBytes below then either overwrites the
                // file or falls into the temp-folder branch.
                try { if (File.Exists(dst)) File.Delete(dst); } catch { }
                try
                {
                    File.WriteAllBytes(dst, embedded);
                }
                catch (Exception e)
                {
                    // файл не записался — берём свою копию в TEMP
                    string alt = Path.Combine(Path.GetTempPath(), "sk-7zr-" + Guid.NewGuid().ToString("N") + ".exe");
                    // The temp copy gets a unique name and is returned at once, so the caller runs
                    // the tool from there. Nothing here deletes it afterwards.
                    try { File.WriteAllBytes(alt, embedded); Log.Warn("7zr.exe не записался в " + dst + " (" + e.Message + "), используем " + alt); return alt; }
                    catch { throw new LauncherException("Не получилось подготовить распаковщик: " + e.Message, "Похоже, мешает антивирус. Добавьте лаунчер в исключения или запустите от имени администратора."); }
                }
            }
            return dst;
        }

        /// <summary>Пробный запуск 7zr без аргументов: проверяем, что он вообще запускается.</summary>
        public static void VerifyTool(string exePath)
        {
            try
            {
                // Run with no arguments, only to prove the file can be started, so the exit code
                // is ignored. Any start failure is wrapped in a LauncherException.
                var psi = new ProcessStartInfo(exePath, "") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                // Both streams are drained in the background so the child cannot block on a full
                // pipe. The wait is capped at 10 s, and a timeout is not treated as an error.
                using (var p = Process.Start(psi)) { p.BeginOutputReadLine(); p.BeginErrorReadLine(); p.WaitForExit(10000); }
            }
            catch (Exception e)
            {
                throw new LauncherException("Распаковщик не запускается: " + e.Message, "Антивирус мог его заблокировать. Добавьте лаунчер в исключения и нажмите «ПОВТОРИТЬ».");
            }
        }

        /// <summary>
        /// x archive -o&lt;out&gt; -y -bsp1 → процент из строк "N% - имя"; имя текущего файла идёт в Note.
        /// </summary>
        public static void Extract(string exePath, string archivePath, string outDir,
                                   TransferProgressHandler handler, CancellationToken ct, Action<string> log)
        {
            if (!File.Exists(archivePath)) throw new LauncherException("Не нашли скачанный файл игры.", "Нажмите «ПОВТОРИТЬ» — скачаем заново.");
            if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);
            // The trailing backslash is trimmed because in "-o"C:\dir\"" it would escape the
            // closing quote. The -bs switches send progress and messages to stdout, errors to
            // stderr.
            var psi = new ProcessStartInfo(exePath, "x \"" + archivePath + "\" -o\"" + outDir.TrimEnd('\\') + "\" -y -bsp1 -bso1 -bse2")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(exePath),
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            log("7zr: распаковка " + Path.GetFileName(archivePath) + " → " + outDir);
            Process proc;
            // proc is only assigned if Start succeeds, so the finally block below is entered only
            // with a live process.
            try { proc = Process.Start(psi); }
            catch (Exception e) { throw new LauncherException("Не получилось запустить распаковщик: " + e.Message, "Проверьте, не блокирует ли его антивирус, и нажмите «ПОВТОРИТЬ»."); }

            // stderr сливаем асинхронно
            var errBuf = new StringBuilder();
            // Collects stdout lines that are not progress. Once it passes 4000 chars it is cut
            // down to the last 1500.
            var logBuf = new StringBuilder();
            try
            {
                // This handler runs on a thread-pool thread, so errBuf is locked. It is read only
                // after the process has exited.
                proc.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data == null) return; string l = e.Data.Trim(); if (l.Length == 0) return;
                    lock (errBuf) { errBuf.AppendLine(l); }
                };
                proc.BeginErrorReadLine();

                // Raw bytes are read instead of whole lines, so text is handled as soon as it
                // arrives, ending in either '\r' or '\n'.
                var stdout = proc.StandardOutput.BaseStream;
                var rbuf = new byte[4096];
                // One decoder for the whole stream keeps a character split between two reads.
                var dec = Encoding.UTF8.GetDecoder();
                // Sized with GetMaxCharCount, so one full 4096-byte read always fits once decoded.
                var cbuf = new char[Encoding.UTF8.GetMaxCharCount(rbuf.Length)];
                var acc = new StringBuilder();
                var progress = new TransferProgress();
                // Total is fixed at 100, so Done carries the percentage itself.
                progress.Total = 100; progress.HasTotal = true;
                int lastPct = -1; string curName = ""; DateTime deadline = DateTime.UtcNow.AddHours(2);
                while (true)
                {
                    // Cancellation is checked once per read, and a blocked Read is not
                    // interrupted. Once the exception is thrown, the finally block kills the
                    // process.
                    ct.ThrowIfCancellationRequested();
                    int n = 0;
                    try { n = stdout.Read(rbuf, 0, rbuf.Length); }
                    catch (IOException) { break; }
                    if (n <= 0) break;
                    // acc keeps any partial line left from the previous read, and the new decoded
                    // text is appended after it.
                    acc.Append(cbuf, 0, dec.GetChars(rbuf, 0, n, cbuf, 0));
                    string all = acc.ToString();
                    // cut is the last line break in the buffer. For example, with "5% - a\r 6%"
                    // the text "5% - a" is handled and " 6%" stays in acc for the next read.
                    int cut = Math.Max(all.LastIndexOf('\r'), all.LastIndexOf('\n'));
                    // With no line break at all, the text is dropped once it exceeds 4096 chars,
                    // which bounds memory.
                    if (cut < 0) { if (acc.Length > 4096) acc.Length = 0; continue; }
                    string chunkLines = all.Substring(0, cut);
                    acc.Remove(0, cut + 1);
                    // RemoveEmptyEntries stops "\r\n" from producing empty lines.
                    foreach (var raw in chunkLines.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string ln = raw.Trim(); if (ln.Length == 0) continue;
                        var pm = Regex.Match(ln, @"^(\d{1,3})%");
                        if (pm.Success)
                        {
                            // The match holds one to three digits, so int.Parse cannot fail or
                            // overflow here.
                            int pct; pct = int.Parse(pm.Groups[1].Value);
                            // The handler fires only when the percentage changes. The file name is
                            // refreshed only at those moments, so several files within one percent
                            // report the first one.
                            if (pct != lastPct)
                            {
                                lastPct = pct;
                                int sep = ln.IndexOf(" - ", StringComparison.Ordinal);
                                if (sep > 0) curName = ln.Substring(sep + 3).Trim();
                                // The same TransferProgress instance is reused for every call, so
                                // a handler that keeps it sees later values.
                                progress.Done = pct; progress.Total = 100; progress.HasTotal = true; progress.Note = curName;
                                if (handler != null) handler(progress);
                            }
                        }
                        else
                        {
                            lock (logBuf) { logBuf.AppendLine(ln); string t = logBuf.ToString(); if (t.Length > 4000) logBuf.Remove(0, t.Length - 1500); }
                        }
                    }
                    // The two-hour deadline is only tested after a read returns, so it cannot stop
                    // a process that has gone silent.
                    if (DateTime.UtcNow > deadline) { throw new LauncherException("Распаковка идёт слишком долго — остановили.", "Нажмите «ПОВТОРИТЬ»."); }
                }

                // Stdout has already ended at this point, and the process gets another 10 minutes
                // to exit before it is killed.
                if (!proc.WaitForExit(600000)) { try { proc.Kill(); } catch { } throw new LauncherException("Распаковщик завис — остановили его.", "Проверьте свободное место на диске и нажмите «ПОВТОРИТЬ»."); }
                if (proc.ExitCode != 0)
                {
                    // Only the first 600 chars of stderr go to the log and to the space test
                    // below.
                    string tail = errBuf.ToString().Trim(); if (tail.Length > 600) tail = tail.Substring(0, 600);
                    log("7zr exit=" + proc.ExitCode + " stderr=" + tail.Replace(Environment.NewLine, " | "));
                    // Either a "Not enough space" message anywhere in stderr or "space" within the
                    // first 600 chars is reported as a disk-space failure.
                    if (errBuf.ToString().IndexOf("Not enough space", StringComparison.OrdinalIgnoreCase) >= 0 || tail.IndexOf("space", StringComparison.OrdinalIgnoreCase) >= 0)
                        throw new LauncherException("Мало места на диске для игры.", "Освободите ~5 ГБ или выберите другую папку.");
                    throw new LauncherException("Не удалось распаковать игру (код " + proc.ExitCode + ").", "Нажмите «ПОВТОРИТЬ» — файл мог скачаться не целиком, скачаем заново.");
                }
                log("7zr: распаковка завершена");
            }
            finally
            {
                using (proc)
                {
                    // This handles cancellation or any exception above, where the process may
                    // still be running.
                    try { if (!proc.HasExited) proc.Kill(); } catch { }
                    try { proc.Dispose(); } catch { }
                }
            }
        }
    }
}
