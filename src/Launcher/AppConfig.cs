/*
 * Holds the launcher's saved settings and its per-user folders, downloads a file with resume,
 * retries and progress reports, hashes a file as a stream, formats sizes, speeds and times with
 * Russian culture rules, and defines plain result types for window waits and game launches.
 * AppConfig.Load reads config.json into fields and uses defaults for absent keys, and Save writes
 * every field back. Downloader.Download writes into a partial file that survives between calls, so
 * a later call resumes from the bytes already on disk. Both Download and Hasher.Sha256 pass
 * TransferProgress snapshots to a handler. Downloader keeps static state shared by every call: a
 * smoothed speed that each download resets, and PauseGate, which each download opens at the start
 * and which blocks the read loop while it is reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Настройки лаунчера, сохранённые между запусками, — %APPDATA%\PelnoVio\config.json.
    /// </summary>
    public class AppConfig
    {
        public string InstallDir;
        public bool   CreateShortcut = true;
        public bool   AutoUpdate = true;
        /// <summary>Показывать иконку в области уведомлений.</summary>
        public bool   Tray = true;
        /// <summary>Подбирать разрешение экрана автоматически.</summary>
        public bool   AutoScreen = true;
        /// <summary>Какое разрешение лаунчер уже поставил.</summary>
        public string ScreenApplied;            // "1366x768"
        /// <summary>
        /// Load casts the stored long down to int, and a missing key gives 0, so 0 means no size
        /// was saved.
        /// </summary>
        public int    ScreenW;
        public int    ScreenH;
        public bool   Fullscreen;
        public int    WindowW;
        public int    WindowH;
        /// <summary>Графический вариант игры, выбранный пользователем.</summary>
        public string GfxVariant;
        /// <summary>Сигнатура видеоустройства, для которого уже настроено разрешение.</summary>
        public string GfxApplied;

        /// <summary>Папка конфигурации лаунчера в профиле пользователя.</summary>
        public static string Dir
        {
            // Combines the roaming application-data folder with the launcher folder name and
            // creates the folder on any access, so FilePath and Save need no separate directory
            // check.
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelnoVio");
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                return d;
            }
        }

        public static string FilePath { get { return Path.Combine(Dir, "config.json"); } }

        /// <summary>Локальная папка лаунчера в %LOCALAPPDATA%.</summary>
        public static string LocalAppDir
        {
            get
            {
                // Same pattern under the local application-data folder; CacheDir and ToolsDir go
                // through this getter, so the parent exists before their subfolder is created.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoVio");
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>Кэш скачанных установочных файлов.</summary>
        public static string CacheDir
        {
            get
            {
                string d = Path.Combine(LocalAppDir, "cache");
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                return d;
            }
        }

        public static string ToolsDir
        {
            get
            {
                string d = Path.Combine(LocalAppDir, "tools");
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>Куда ставить игру по умолчанию — в профиль пользователя.</summary>
        public static string DefaultInstallDir
        {
            // Same path as LocalAppDir, but this getter does not create the folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoVio"); }
        }

        public static AppConfig Load()
        {
            // Starts from field defaults, so a missing file returns CreateShortcut, AutoUpdate,
            // Tray and AutoScreen on and everything else null or zero; if reading fails partway,
            // fields assigned before the exception keep their read values.
            var c = new AppConfig();
            try
            {
                if (File.Exists(FilePath))
                {
                    var map = J.Obj(J.Parse(File.ReadAllText(FilePath, Encoding.UTF8)));
                    c.InstallDir    = J.Str(map, "installDir", null);
                    c.CreateShortcut = J.Bool(map, "createShortcut", true);
                    c.AutoUpdate     = J.Bool(map, "autoUpdate", true);
                    c.Tray           = J.Bool(map, "tray", true);
                    c.AutoScreen     = J.Bool(map, "autoScreen", true);
                    c.ScreenApplied  = J.Str(map, "screenApplied", null);
                    // The (int) cast keeps the low 32 bits; values written by Save were ints, so
                    // they fit.
                    c.ScreenW        = (int)J.Long(map, "screenW", 0);
                    c.ScreenH        = (int)J.Long(map, "screenH", 0);
                    c.Fullscreen     = J.Bool(map, "fullscreen", false);
                    c.WindowW        = (int)J.Long(map, "windowW", 0);
                    c.WindowH        = (int)J.Long(map, "windowH", 0);
                    c.GfxVariant     = J.Str(map, "gfxVariant", null);
                    c.GfxApplied     = J.Str(map, "gfxApplied", null);
                    // Устаревший ключ "server" — пересохраняем файл без него.
                    if (map.ContainsKey("server")) c.Save();
                }
            }
            catch (Exception e) { Log.Warn("config.json не прочитан: " + e.Message); }
            return c;
        }

        public void Save()
        {
            try
            {
                var map = new Dictionary<string, object>();
                // Null strings are written as empty strings, so the saved file always has every
                // key.
                map["installDir"]     = InstallDir ?? "";
                map["createShortcut"] = CreateShortcut;
                map["autoUpdate"]     = AutoUpdate;
                map["tray"]           = Tray;
                map["autoScreen"]     = AutoScreen;
                map["screenApplied"]  = ScreenApplied ?? "";
                map["screenW"]        = ScreenW;
                map["screenH"]        = ScreenH;
                map["fullscreen"]     = Fullscreen;
                map["windowW"]        = WindowW;
                map["windowH"]        = WindowH;
                map["gfxVariant"]     = GfxVariant ?? "";
                map["gfxApplied"]     = GfxApplied ?? "";
                // Written in local time with offset; Load never reads savedAt back.
                map["savedAt"]        = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                // UTF8Encoding(false) writes no byte-order mark; the file is replaced whole, and
                // any failure is only logged.
                File.WriteAllText(FilePath, J.Serialize(map), new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Warn("config.json не записан: " + e.Message); }
        }
    }

    public class TransferProgress
    {
        public long Done;
        public long Total;          // 0, если неизвестно
        public bool HasTotal;
        public double SpeedBps;     // скользящее среднее
        public TimeSpan Eta;        // TimeSpan.Zero, если скорость неизвестна
        public string Note;

        public double Percent
        {
            // Example: Done 512, Total 2048 gives 25; Done past Total is clamped to 100, and an
            // unknown total gives 0.
            get { return HasTotal && Total > 0 ? Math.Min(100.0, 100.0 * Done / Total) : 0; }
        }
    }

    public static class Downloader
    {
        const int BufferSize = 128 * 1024;        // 128 КБ: баланс «живости» прогресса и накладных расходов
        /// <summary>
        /// Total tries per call, counting the first; a 416 restart after the first attempt gives
        /// its attempt back.
        /// </summary>
        const int Attempts = 6;

        public static void Download(string url, string destPath, long expectedTotal,
                                    TransferProgressHandler handler, CancellationToken ct,
                                    Action<string> log)
        {
            if (string.IsNullOrEmpty(url)) throw new LauncherException("Сайт игры не дал ссылку на скачивание.", "Нажмите «ПОВТОРИТЬ».");
            // Resets the static smoothed speed so an earlier download's rate does not carry over,
            // and opens the pause gate in case an earlier download left it closed.
            EmaSpeed = 0; PauseGate.Set();

            string dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // OpenOrCreate keeps a partial file from an earlier call, and its length counts as
            // bytes already received; FileShare.Read lets others read the file while it grows.
            using (var f = new FileStream(destPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 1 << 20))
            {
                long done = f.Length;
                // A cached file longer than the expected size cannot be a prefix of it, so it is
                // cut to zero; with expectedTotal 0 or less this check is skipped.
                if (expectedTotal > 0 && done > expectedTotal)
                {
                    log("кэш больше ожидаемого размера — начинаем заново");
                    f.SetLength(0);
                    done = 0;
                }
                f.Position = done;
                if (done > 0) log("докачка: уже скачано " + Fmt.Size(done));

                var sw = Stopwatch.StartNew();
                var window = new List<KeyValuePair<long, long>>();   // (мс, байт) — окно скорости
                // Samples are (elapsed ms, bytes done); seeding with the starting count makes the
                // first speed measure only new bytes, not the resumed prefix.
                window.Add(new KeyValuePair<long, long>(0, done));
                long total = expectedTotal;
                int attempt = 0;

                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    attempt++;
                    try
                    {
                        // Свежий параметр на каждую попытку, чтобы обойти промежуточные кэши.
                        string u = url;
                        // Example: …/a.zip becomes …/a.zip?_=<UTC ticks>, while a URL that already
                        // has a query gets &_= appended instead.
                        u += (u.IndexOf('?') >= 0 ? "&_=" : "?_=") + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);

                        var req = (HttpWebRequest)WebRequest.Create(u);
                        req.Method = "GET";
                        req.Timeout = 60000;
                        req.ReadWriteTimeout = 60000;
                        req.UserAgent = Http.UserAgent;
                        req.AllowAutoRedirect = true;
                        // Прозрачный кэш вызвал бы «докачку» из устаревшей копии вместо GET на сервер.
                        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                        // Any exception from setting this header is swallowed, and the
                        // NoCacheNoStore policy still applies.
                        try { req.Headers["Cache-Control"] = "no-cache"; } catch { }
                        // Диапазон — только при наличии начала: открытый «bytes=0-» годится не всякому серверу.
                        if (done > 0) req.AddRange(done);

                        using (var resp = (HttpWebResponse)req.GetResponse())
                        {
                            // HttpWebRequest throws WebException on its own for error statuses;
                            // any other status that reaches here is turned into one, so it follows
                            // the retry path.
                            if (resp.StatusCode == HttpStatusCode.PartialContent)
                            {
                                // Content-Length is the remainder here: 100 MB already on disk
                                // plus a 400 MB body gives a total of 500 MB.
                                if (resp.ContentLength > 0) total = done + resp.ContentLength;
                                log("сервер поддерживает докачку (HTTP 206), остаток " + Fmt.Size(resp.ContentLength));
                            }
                            else if (resp.StatusCode == HttpStatusCode.OK)       // 200: докачку не приняли
                            {
                                // A 200 reply carries the whole file, so the partial bytes are
                                // discarded and writing restarts at offset 0; appending the full
                                // body after them would corrupt the file.
                                if (done > 0) { log("сервер не поддерживает докачку — загрузка с нуля"); f.SetLength(0); done = 0; f.Position = 0; }
                                if (resp.ContentLength > 0) total = resp.ContentLength;
                            }
                            else throw new WebException("неожиданный ответ сервера: HTTP " + (int)resp.StatusCode);

                            // When the reply gives no length, the caller's expected size stays the
                            // target; it may still be 0, which leaves progress without a total.
                            if (total <= 0) total = expectedTotal;       // известный ранее ориентир

                            // One report goes out before any body bytes, so the handler sees the
                            // resumed offset at once.
                            var first = new TransferProgress { Done = done, Total = total, HasTotal = total > 0, Note = "соединение установлено" };
                            if (handler != null) handler(first);

                            using (var stream = resp.GetResponseStream())
                            {
                                var buf = new byte[BufferSize];
                                long lastTick = 0;

                                int read;
                                while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    // Blocks while PauseGate is reset; the token still ends the
                                    // wait by throwing OperationCanceledException.
                                    PauseGate.Wait(ct);
                                    f.Write(buf, 0, read);
                                    done += read;

                                    long now = sw.ElapsedMilliseconds;
                                    window.Add(new KeyValuePair<long, long>(now, done));
                                    while (window.Count > 2 && window[0].Key < now - 4000) window.RemoveAt(0);   // окно ~4 с

                                    // Limits reports to one per 200 ms, however fast 128 KB chunks
                                    // arrive.
                                    if (now - lastTick >= 200 || read == 0)
                                    {
                                        lastTick = now;
                                        if (handler != null) handler(Snapshot(done, total, window, now));
                                    }
                                }
                            }
                        }

                        // The stream has ended. With a known size, the download counts as complete
                        // only when done reaches total; it then flushes to disk and sends a final
                        // report.
                        if (total > 0 && done >= total) { f.Flush(true); if (handler != null) handler(Snapshot(done, total, window, sw.ElapsedMilliseconds)); return; }
                        // With no size ever known, any non-empty body counts as complete.
                        if (total <= 0 && done > 0) { f.Flush(true); return; }
                        // Otherwise a short body becomes an IOException, which the catch below
                        // treats as a retryable break.
                        throw new IOException("соединение закрыто раньше времени (получено " + done + " из " + total + ")");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Тихая порча файла хуже обрыва: 416 значит, что кэш с другим составом байт.
                        var wex = ex as WebException;
                        var resp416 = wex != null ? wex.Response as HttpWebResponse : null;
                        // Only a resume (done > 0) is restarted this way; a 416 on a fresh request
                        // falls through to the ordinary retry count.
                        if (resp416 != null && resp416.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && done > 0)
                        {
                            log("сервер отверг докачку (HTTP 416) — файл на сервере изменился, качаем заново");
                            try { f.SetLength(0); } catch { }
                            done = 0; f.Position = 0; window.Clear();
                            window.Add(new KeyValuePair<long, long>(sw.ElapsedMilliseconds, 0));
                            // Decrementing before the loop's increment makes the restart free from
                            // the second attempt on: attempt 3 becomes 2, then 3 again. On attempt
                            // 1 it stays 1, and the restart counts as attempt 2.
                            if (attempt > 1) attempt--;
                            // Closing the error response releases the connection before the next
                            // request.
                            resp416.Close();
                            continue;
                        }

                        // The partial file stays on disk; the hint says that pressing retry
                        // resumes from it.
                        if (attempt >= Attempts)
                        {
                            log("загрузка не удалась после " + attempt + " попыток: " + Http.Describe(ex));
                            throw new LauncherException("Не получилось скачать игру: " + Http.Describe(ex) + ".",
                                "Уже скачано " + Fmt.Size(done) + " — нажмите «ПОВТОРИТЬ», продолжим с этого места.");
                        }
                        log("обрыв на попытке " + attempt + "/" + Attempts + ": " + Http.Describe(ex) + " — повтор через 2 с");
                        if (wex != null && wex.Response != null) wex.Response.Close();
                        // Resyncing from the file length makes the next Range header start right
                        // after the bytes actually written.
                        done = f.Length;                 // файловая позиция могла остаться дальше сброшенных байт
                        f.Position = done;
                        window.Clear();
                        window.Add(new KeyValuePair<long, long>(sw.ElapsedMilliseconds, done));
                        // A fixed 2 s pause; cancellation during the sleep is seen only at the top
                        // of the loop.
                        Thread.Sleep(2000);
                    }
                }
            }
        }

        /// <summary>Скользящее среднее скорости + ETA на основе крайних точек окна.</summary>
        static TransferProgress Snapshot(long done, long total, List<KeyValuePair<long, long>> samples, long nowMs)
        {
            var p = new TransferProgress { Done = done, Total = total, HasTotal = total > 0 };

            double spd = 0;
            if (samples.Count >= 2)
            {
                long t0 = samples[0].Key, b0 = samples[0].Value;
                long t1 = samples[samples.Count - 1].Key, b1 = samples[samples.Count - 1].Value;
                // Uses only the oldest and newest samples: 0 B at 1000 ms and 4 194 304 B at 3000
                // ms give 2 097 152 B/s.
                if (t1 > t0) spd = (b1 - b0) * 1000.0 / (t1 - t0);
            }
            // дополнительное сглаживание, чтобы цифра не дёргалась на паузах
            if (spd > 1) EmaSpeed = EmaSpeed <= 0 ? spd : EmaSpeed * 0.65 + spd * 0.35;
            else if (EmaSpeed > 0) spd = EmaSpeed;

            p.SpeedBps = spd;
            // Example: 300 MB left at 2 MB/s gives an ETA of 150 s; with no speed or no total, Eta
            // stays zero.
            if (spd > 1 && total > 0 && done < total) p.Eta = TimeSpan.FromSeconds((total - done) / spd);
            return p;
        }

        /// <summary>
        /// Shared by every Download call; each Download resets it to 0 when it starts.
        /// </summary>
        static double EmaSpeed;

        /// <summary>Затвор паузы загрузки. Открыт по умолчанию.</summary>
        public static readonly System.Threading.ManualResetEventSlim PauseGate = new System.Threading.ManualResetEventSlim(true);
    }

    /// <summary>
    /// SHA-256 файла с потоковым чтением и прогрессом — большой файл нельзя читать целиком в память.
    /// </summary>
    public static class Hasher
    {
        public static string Sha256(string path, TransferProgressHandler handler, CancellationToken ct)
        {
            // Reads in 1 MiB chunks; FileShare.Read lets others read the file but not write it
            // while it is hashed.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var sha = SHA256.Create())
            {
                long total = fs.Length;
                long done = 0;
                var buf = new byte[1 << 20];
                var sw = Stopwatch.StartNew();
                long lastTick = 0;
                int read;
                while ((read = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    // Feeds the chunk with no output copy; the digest exists only after
                    // TransformFinalBlock.
                    sha.TransformBlock(buf, 0, read, null, 0);
                    done += read;
                    long now = sw.ElapsedMilliseconds;
                    // Reports at most every 150 ms, but the last chunk (done == total) always
                    // reports, so the handler sees 100%.
                    if (handler != null && (now - lastTick >= 150 || done == total))
                    {
                        lastTick = now;
                        var p = new TransferProgress { Done = done, Total = total, HasTotal = true,
                                                       SpeedBps = now > 0 ? done * 1000.0 / now : 0 };
                        if (p.SpeedBps > 1 && total > done) p.Eta = TimeSpan.FromSeconds((total - done) / p.SpeedBps);
                        handler(p);
                    }
                }
                // Closes the hash with an empty final block; sha.Hash is valid only after this
                // call.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // The 32 digest bytes become 64 lowercase hex characters.
                return Fmt.Hex(sha.Hash);
            }
        }
    }

    public class LauncherException : Exception
    {
        /// <summary>
        /// Advice text kept apart from Message; null when the one-argument constructor is used.
        /// </summary>
        public readonly string Hint;
        public LauncherException(string message) : base(message) { Hint = null; }
        public LauncherException(string message, string hint) : base(message) { Hint = hint; }
    }

    public static class Fmt
    {
        /// <summary>
        /// ru-RU formatting gives a decimal comma, so 1.5 MB prints as "1,5 МБ".
        /// </summary>
        static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

        public static string Size(long bytes)
        {
            // A negative size prints a dash.
            if (bytes < 0) return "—";
            double b = bytes;
            // Binary units with fixed decimals: 1800 bytes gives "2 КБ", 1 572 864 gives "1,5 МБ",
            // and 3 221 225 472 gives "3,00 ГБ".
            if (b < 1024) return b.ToString("0", Ru) + " Б";
            if (b < 1048576) return (b / 1024).ToString("0", Ru) + " КБ";
            if (b < 1073741824) return (b / 1048576).ToString("0.0", Ru) + " МБ";
            return (b / 1073741824).ToString("0.00", Ru) + " ГБ";
        }

        public static string SizeGb(long bytes)
        {
            // No unit and always one decimal: 2 684 354 560 bytes gives "2,5".
            return (bytes / 1073741824.0).ToString("0.0", Ru);
        }

        public static string Speed(double bps)
        {
            // A speed of 1 B/s or less prints a dash, the same cutoff Snapshot and Hasher use for
            // computing an ETA.
            if (bps <= 1) return "—";
            if (bps < 1024) return bps.ToString("0", Ru) + " Б/с";
            if (bps < 1048576) return (bps / 1024).ToString("0.0", Ru) + " КБ/с";
            return (bps / 1048576).ToString("0.0", Ru) + " МБ/с";
        }

        public static string Eta(TimeSpan t)
        {
            if (t <= TimeSpan.Zero) return "—";
            if (t.TotalSeconds < 5) return "меньше 5 с";
            // Examples: 3725 s gives "~1 ч 2 мин", 125 s gives "~2 мин 5 с", and 3 s gives "меньше
            // 5 с".
            if (t.TotalHours >= 1) return string.Format(Ru, "~{0} ч {1} мин", (int)t.TotalHours, t.Minutes);
            if (t.TotalMinutes >= 1) return string.Format(Ru, "~{0} мин {1} с", (int)t.TotalMinutes, t.Seconds);
            return string.Format(Ru, "~{0} с", (int)t.TotalSeconds);
        }

        public static string Num(long v)
        {
            // N0 gives no decimals and inserts the ru-RU group separator every three digits.
            return v.ToString("N0", Ru);
        }

        public static string Hex(byte[] data)
        {
            if (data == null) return "";
            var sb = new StringBuilder(data.Length * 2);
            // "x2" gives two lowercase digits per byte, so a byte 0x0A becomes "0a".
            for (int i = 0; i < data.Length; i++) sb.Append(data[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static string ShortHash(string sha, int head, int tail)
        {
            if (string.IsNullOrEmpty(sha)) return "—";
            // The whole string is returned when abbreviating would not shorten it, because the
            // ellipsis costs one character. With head 8 and tail 4, a 64-character hash becomes 8
            // characters, then …, then 4 characters.
            if (sha.Length <= head + tail + 1) return sha;
            return sha.Substring(0, head) + "…" + sha.Substring(sha.Length - tail);
        }

        public static string Clock(DateTime local)
        {
            // Formats the value as given, with no time-zone conversion; the same holds for Date.
            return local.ToString("HH:mm:ss", Ru);
        }

        public static string Date(DateTime local)
        {
            return local.ToString("dd.MM.yyyy HH:mm", Ru);
        }
    }

    /// <summary>Окно верхнего уровня: дескриптор, заголовок, класс.</summary>
    public class WinInfo
    {
        public IntPtr Hwnd;
        public string Title = "";
        public string Class = "";
        public bool Visible;
    }

    /// <summary>Исход ожидания окна игры: открылось, процесс умер или окно не появилось.</summary>
    public class WaitOutcome
    {
        public WaitKind Kind;
        public string Title = "";
        public string ErrorText = "";
        /// <summary>
        /// -1 until an exit code is set.
        /// </summary>
        public int ExitCode = -1;
        public int ElapsedMs;

        public string Describe()
        {
            switch (Kind)
            {
                // Seconds with one decimal in the current culture, since no culture is passed:
                // 1500 ms gives 1.5.
                case WaitKind.Window:      return "окно \"" + Title + "\" за " + (ElapsedMs / 1000.0).ToString("0.0") + " с";
                case WaitKind.Exited:      return "процесс завершился, код " + ExitCode + ", окна не было";
                case WaitKind.ErrorWindow: return "окно ошибки \"" + Title + "\"" + (ErrorText.Length > 0 ? ": " + ErrorText : "");
                // Any other Kind lands here, and integer division truncates: 7900 ms gives 7 s.
                default:                   return "окна нет за " + (ElapsedMs / 1000) + " с";
            }
        }
    }

    public class LaunchAttempt
    {
        public bool   Ok;
        public int    Pid;
        public int    WaitedMs;
        public string Variant = "";
        public string Name = "";
        public string Detail = "";
        public string WindowTitle = "";
        public string ErrorText = "";
        public int    ExitCode = -1;
    }

    public class LaunchResult
    {
        public bool   Ok;
        public bool   Cancelled;
        public int    StaleKilled;
        public int    Pid;
        public string Variant = "";
        public string Name = "";
        public string WindowTitle = "";
        public string ErrorText = "";
        public string ErrorHint = "";
        public int    ElapsedMs;
        public string DiagPath = "";
        /// <summary>
        /// The list reference is fixed; attempts are added to it, and Count reads its size.
        /// </summary>
        public readonly List<LaunchAttempt> Attempts = new List<LaunchAttempt>();
        public int Count { get { return Attempts.Count; } }
    }
}
