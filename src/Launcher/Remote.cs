/*
 * Defines the records built from three remote JSON documents and the helpers that fetch and parse
 * them. Http.GetText reads either a local file or a URL with cache-busting. Each Remote.Fetch*
 * call runs that read and the J parsing on a task inside Bounded, which adds an outer wait limit
 * on top of the request timeout. FetchReleases and FetchManifest let errors through to the caller,
 * while FetchStatus turns every failure into Valid = false. Http.Describe maps those errors to
 * user-facing text, and TcpCheck probes a port on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Text;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Built from each object in the "files" array of download.json. Sha256 is lower-cased, and
    /// entries with an empty name are dropped.
    /// </summary>
    public class ReleaseFile
    {
        public string Name;     // имя файла (pelnovio-client.7z)
        public string Href;     // полный адрес для скачивания
        public long Bytes;      // размер
        public string Sha256;   // контрольная сумма
        public override string ToString() { return Name; }
        /// <summary>
        /// Read from "expires" as a long. It is 0 when absent.
        /// </summary>
        public long Expires;
    }

    public class Releases
    {
        public DateTime Updated = DateTime.MinValue;
        public readonly List<ReleaseFile> Files = new List<ReleaseFile>();

        /// <summary>
        /// Linear, case-insensitive search where the first match wins. It returns null when no file
        /// has that name.
        /// </summary>
        public ReleaseFile Find(string name)
        {
            foreach (ReleaseFile f in Files)
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        /// <summary>
        /// Both properties look up a fixed file name on every access and return null when the
        /// release lacks it, so callers must check.
        /// </summary>
        public ReleaseFile Client { get { return Find("pelnovio-client.7z"); } }
        public ReleaseFile Patch { get { return Find("pelnovio-patch.zip"); } }
    }

    public class LauncherInfo
    {
        public string Version;  // версия лаунчера
        public string Href;     // адрес для скачивания exe
        public long Bytes;      // размер exe
        public string Sha256;   // контрольная сумма exe
        public string Published;
    }

    /// <summary>Отдельная компонента из манифеста лаунчера.</summary>
    public class ComponentInfo
    {
        public string Name;
        public string Target;   // имя файла в папке игры
        public long Bytes;
        public string Sha256;
        public string Href;     // адрес скачивания
        public bool Repair;
    }

    /// <summary>Ожидаемый размер файла клиента.</summary>
    public class ExpectedFile
    {
        public string Name;     // имя в каталоге клиента
        public long Bytes;
    }

    public class LauncherManifest
    {
        public LauncherInfo Launcher;
        public readonly List<ExpectedFile> ExpectedFiles = new List<ExpectedFile>();
        public readonly List<ComponentInfo> Components = new List<ComponentInfo>();
        public string Notes;
        public ComponentInfo Find(string name)
        {
            foreach (ComponentInfo c in Components)
                if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        /// <summary>
        /// Returns 0 for unlisted names. Entries with Bytes of 0 or less are never added, so 0
        /// always means no expectation.
        /// </summary>
        public long ExpectedSize(string name)
        {
            foreach (ExpectedFile f in ExpectedFiles)
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f.Bytes;
            return 0;
        }
    }

    /// <summary>Состояние игрового сервера из status.json.</summary>
    public class ServerStatus
    {
        public bool Online;
        public int Players;
        public bool Login;
        public bool Char;
        public bool Map;
        public bool Valid;
        public DateTime Updated = DateTime.MinValue;
    }

    public static class Http
    {
        /// <summary>
        /// Runs once, before Http is first used. SecurityProtocol is replaced with TLS 1.2 alone,
        /// and 8 connections per host are allowed. Either assignment may fail without stopping the
        /// other.
        /// </summary>
        static Http()
        {
            // .NET 4 по умолчанию не включает TLS 1.2.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            catch { }
            try { ServicePointManager.DefaultConnectionLimit = 8; }
            catch { }
        }

        public static string UserAgent
        {
            get { return "PelnoVioLauncher/" + Program.Version + " (Windows; +https://game-site.example/ro/)"; }
        }

        /// <summary>
        /// file: URIs count as local and http:/https: as remote. Anything else, such as
        /// "C:\x\download.json" or a relative path, is treated as local. Null or empty is not
        /// local.
        /// </summary>
        public static bool IsLocalSource(string src)
        {
            if (string.IsNullOrEmpty(src)) return false;
            if (src.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return true;
            if (src.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                || src.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
                return false;
            return true; // обычный путь
        }

        private static string LocalPath(string src)
        {
            if (src.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                string p = src.Substring("file:".Length).TrimStart('/');
                return p.Replace('/', '\\');
            }
            return src;
        }

        /// <summary>GET как текст UTF-8. Для URL добавляются cache-bust и заголовки без кэша.</summary>
        public static string GetText(string url, int timeoutMs)
        {
            // Local sources are read in full as UTF-8 with no timeout. A missing file throws
            // FileNotFoundException instead of returning null.
            if (IsLocalSource(url))
            {
                string p = LocalPath(url);
                if (!System.IO.File.Exists(p)) throw new System.IO.FileNotFoundException("файл не найден: " + p, p);
                return System.IO.File.ReadAllText(p, Encoding.UTF8);
            }

            // Appends t=<Unix seconds> and _=<ticks>, joined with '&' when the URL already has a
            // query. For example, "…/status.json?x=1" becomes "…?x=1&t=…&_=…", so each request has
            // a distinct address.
            string glue = url.IndexOf('?') >= 0 ? "&" : "?";
            long unix = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string noCache = url + glue + "t=" + unix.ToString(CultureInfo.InvariantCulture)
                + "&_=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(noCache);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = UserAgent;
            req.AllowAutoRedirect = true;
            // Each header is set in its own try, so one failing assignment does not stop the
            // others.
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            try { req.Headers["Cache-Control"] = "no-cache, no-store, max-age=0"; }
            catch { }
            try { req.Headers["Pragma"] = "no-cache"; }
            catch { }
            // A date ten years back means nearly any resource counts as modified since then, so
            // the server is expected to send the body instead of 304.
            try { req.IfModifiedSince = DateTime.Now.AddYears(-10); }
            catch { }
            // GetResponse throws WebException for error statuses. Describe reads the status code
            // from that exception.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (System.IO.Stream s = resp.GetResponseStream())
            using (System.IO.StreamReader r = new System.IO.StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Короткая проверка соединения к порту: вернёт true, если TCP-подключение удалось за timeoutMs.
        /// </summary>
        public static bool TcpCheck(string host, int port, int timeoutMs)
        {
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                IAsyncResult ar = client.BeginConnect(host, port, null, null);
                // A timed-out wait returns false. The finally block then closes the client,
                // abandoning the pending connect. EndConnect throws on refusal, which is caught
                // and also yields false.
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                client.EndConnect(ar);
                return client.Connected;
            }
            catch { return false; }
            finally
            {
                if (client != null) { try { client.Close(); } catch { } }
            }
        }

        /// <summary>Человеческое описание сетевой ошибки (код HTTP или причина), без техжаргона в заголовке.</summary>
        public static string Describe(Exception ex)
        {
            // Checks HTTP status first, then transport status, then falls back to the message. For
            // example, 503 maps to the temporarily-unavailable text, and 418 gives the generic
            // text with "(418)". A non-WebException returns its own Message.
            if (ex == null) return "неизвестная ошибка";
            WebException we = ex as WebException;
            if (we != null)
            {
                HttpWebResponse resp = we.Response as HttpWebResponse;
                if (resp != null)
                {
                    int code = (int)resp.StatusCode;
                    if (code == 403) return "сайт игры не дал скачать файл — ссылка устарела";
                    if (code == 404) return "файл не найден на сайте игры";
                    if (code == 410) return "ссылка на скачивание устарела";
                    if (code == 429) return "много попыток скачивания — подождите минуту";
                    if (code >= 500) return "сайт игры временно недоступен";
                    return "сайт игры ответил ошибкой (" + code + ")";
                }
                if (we.Status == WebExceptionStatus.NameResolutionFailure) return "нет связи с сайтом игры — проверьте интернет";
                if (we.Status == WebExceptionStatus.Timeout) return "сайт игры не отвечает";
                if (we.Status == WebExceptionStatus.ConnectFailure) return "не удалось подключиться к сайту игры";
                return we.Message;
            }
            return ex.Message;
        }
    }

    /// <summary>
    /// Данные с сайта игры:
    ///   • download.json — ссылки на файлы клиента;
    ///   • manifest.json — версия и контрольная сумма лаунчера, ожидаемые файлы и компоненты;
    ///   • status.json — состояние игрового сервера.
    /// </summary>
    public static class Remote
    {
        /// <summary>Ждёт результат задачи, но не дольше — иначе поднимает понятную ошибку вместо вечного зависания.</summary>
        private static T Bounded<T>(Func<T> fn, int timeoutMs, string what)
        {
            // fn runs on a separate task. On timeout a LauncherException is thrown while the task
            // keeps running. The AggregateException is unwrapped so callers see the original type,
            // such as a WebException for Http.Describe.
            System.Threading.Tasks.Task<T> t = System.Threading.Tasks.Task.Factory.StartNew(fn);
            try
            {
                if (!t.Wait(timeoutMs))
                    throw new LauncherException(
                        "Сайт игры не ответил за " + (timeoutMs / 1000) + " с — похоже, нет интернета.",
                        "Проверьте подключение к сети и нажмите «Повторить».");
                return t.Result;
            }
            catch (AggregateException ae)
            {
                if (ae.InnerException != null) throw ae.InnerException; // ошибка из потока задачи
                throw;
            }
        }

        public static Releases FetchReleases(string source, int timeoutMs)
        {
            return Bounded<Releases>(delegate
            {
                // The request timeout is capped at 15000 while the outer wait is timeoutMs +
                // 12000. With timeoutMs = 20000, GetText gets 15000 and Bounded waits up to 32000.
                return FetchReleasesCore(source, Math.Min(timeoutMs, 15000));
            }, timeoutMs + 12000, "download.json");
        }

        private static Releases FetchReleasesCore(string source, int timeoutMs)
        {
            string json = Http.GetText(source, timeoutMs);
            Dictionary<string, object> root = J.Obj(J.Parse(json));
            Releases rel = new Releases();
            rel.Updated = J.ParseIso(J.Str(root, "updated", null));
            // Non-object entries in "files" are skipped.
            foreach (object o in J.Arr(root, "files"))
            {
                Dictionary<string, object> f = o as Dictionary<string, object>;
                if (f == null) continue;
                ReleaseFile item = new ReleaseFile();
                item.Name = J.Str(f, "name", "");
                item.Href = J.Str(f, "href", "");
                item.Bytes = J.Long(f, "bytes", 0);
                item.Sha256 = J.Str(f, "sha256", "").ToLowerInvariant();
                item.Expires = J.Long(f, "expires", 0);
                if (item.Name.Length > 0) rel.Files.Add(item);
            }
            return rel;
        }

        public static LauncherManifest FetchManifest(string url, int timeoutMs)
        {
            return Bounded<LauncherManifest>(delegate
            {
                // With timeoutMs = 30000, the request gets 12000 and the outer wait is 20000. The
                // outer wait never exceeds 20000, whatever the caller passes.
                return FetchManifestCore(url, Math.Min(timeoutMs, 12000));
            }, Math.Min(timeoutMs, 12000) + 8000, "manifest.json");
        }

        private static LauncherManifest FetchManifestCore(string url, int timeoutMs)
        {
            string json = Http.GetText(url, timeoutMs);
            Dictionary<string, object> root = J.Obj(J.Parse(json));
            LauncherManifest m = new LauncherManifest();
            m.Notes = J.Str(root, "notes", null);
            Dictionary<string, object> l = J.ObjOrNull(root, "launcher");
            // Launcher stays null when the manifest has no "launcher" object, so callers must
            // check before reading it.
            if (l != null)
            {
                m.Launcher = new LauncherInfo();
                m.Launcher.Version = J.Str(l, "version", "0.0.0");
                m.Launcher.Href = J.Str(l, "href", "");
                m.Launcher.Bytes = J.Long(l, "bytes", 0);
                m.Launcher.Sha256 = J.Str(l, "sha256", "").ToLowerInvariant();
                m.Launcher.Published = J.Str(l, "published", null);
            }
            foreach (object o in J.Arr(root, "files"))
            {
                Dictionary<string, object> f = o as Dictionary<string, object>;
                if (f == null) continue;
                ExpectedFile expected = new ExpectedFile();
                    expected.Name = J.Str(f, "name", "");
                    expected.Bytes = J.Long(f, "bytes", 0);
                    // An entry needs both a name and a positive size. Others are dropped, so
                    // ExpectedSize reports 0 for them.
                    if (expected.Name.Length > 0 && expected.Bytes > 0) m.ExpectedFiles.Add(expected);
            }
            foreach (object o in J.Arr(root, "components"))
            {
                Dictionary<string, object> c = o as Dictionary<string, object>;
                if (c == null) continue;
                ComponentInfo item = new ComponentInfo();
                item.Name = J.Str(c, "name", "");
                // Target falls back to the component name when "target" is absent.
                item.Target = J.Str(c, "target", item.Name);
                item.Bytes = J.Long(c, "bytes", 0);
                item.Sha256 = J.Str(c, "sha256", "").ToLowerInvariant();
                item.Href = J.Str(c, "href", "");
                item.Repair = J.Bool(c, "repair", false);
                // A component is kept only when it has both a name and an href.
                if (item.Name.Length > 0 && item.Href.Length > 0) m.Components.Add(item);
            }
            return m;
        }

        /// <summary>Состояние сервера из status.json; при любой ошибке — Valid = false.</summary>
        public static ServerStatus FetchStatus(string url, int timeoutMs)
        {
            // The catch also covers Bounded's timeout exception, so FetchStatus never throws.
            try
            {
                return Bounded<ServerStatus>(delegate
                {
                    // With timeoutMs = 5000, the request gets 5000 and Bounded waits 13000.
                    return FetchStatusCore(url, Math.Min(timeoutMs, 8000));
                }, Math.Min(timeoutMs, 8000) + 8000, "status.json");
            }
            catch
            {
                ServerStatus failed = new ServerStatus();
                failed.Valid = false;
                return failed;
            }
        }

        private static ServerStatus FetchStatusCore(string url, int timeoutMs)
        {
            ServerStatus s = new ServerStatus();
            try
            {
                string text = Http.GetText(url, timeoutMs);
                Dictionary<string, object> root = J.Obj(J.Parse(text));
                // Valid is set only after the JSON parses. An exception on a later field is caught
                // below and sets it back to false.
                s.Valid = true;
                s.Players = (int)J.Long(root, "players_online", 0);
                s.Login = J.Bool(root, "login", false);
                s.Char = J.Bool(root, "char", false);
                s.Map = J.Bool(root, "map", false);
                string status = J.Str(root, "status", "");
                // Online requires all three of login, char and map. Otherwise, status "online"
                // together with at least one true flag still counts as online: login true with
                // char and map false gives Online. All three false stays offline whatever status
                // says.
                s.Online = s.Login && s.Char && s.Map;
                if (!s.Online && string.Equals(status, "online", StringComparison.OrdinalIgnoreCase))
                {
                    if (s.Login || s.Char || s.Map) s.Online = true;
                }
                s.Updated = J.ParseIso(J.Str(root, "updated", null));
            }
            catch
            {
                s.Valid = false;
            }
            return s;
        }
    }


    /// <summary>
    /// Выбранный размер и режим окна игры для экрана.
    /// </summary>
    public class ScreenChoice
    {
        public int Width;
        public int Height;
        public bool Fullscreen;
        public int ScreenW;
        public int ScreenH;
        public int WorkW;
        public int WorkH;
        public string Reason;

        public string Text
        {
            get
            {
                // Example: Width 1280, Height 800, Fullscreen false gives "1280×800 · окно".
                return Width + "×" + Height + (Fullscreen ? " · полный экран" : " · окно");
            }
        }
    }
}
