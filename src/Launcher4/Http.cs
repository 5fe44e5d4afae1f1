using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace PelnoVio.Launcher4 {
	/// <summary>Ответ Http.Get. Status 0 — ответа нет (причина в Error); 304 — не изменилось с ETag.</summary>
	public class HttpResult {
		public int Status;
		public byte[] Data;
		public string Etag;
		public string Error;
	}

	/// <summary>HTTP раздачи: запросы с ETag и повторами, докачка файлов через .part, sha256.</summary>
	public static class Http {
		public static string UserAgent { get { return "PelnoVio-Launcher/" + Program.Version; } }

		/// <summary>
		/// GET целиком в память. С etag сервер может ответить 304 без тела. Нет связи и 5xx
		/// повторяются (всего retries попыток, пауза 1 с, 2 с, ...); 200, 304 и 4xx — сразу.
		/// </summary>
		public static HttpResult Get(string url, string etag = null, int timeoutMs = 15000, int retries = 3) {
			HttpResult r = null;
			int attempts = Math.Max(1, retries);
			for (int attempt = 1; attempt <= attempts; attempt++) {
				r = GetOnce(url, etag, timeoutMs);
				if (r.Status == 200 || r.Status == 304 || (r.Status >= 400 && r.Status < 500)) return r;
				if (attempt < attempts) {
					Log.Warn("HTTP " + url + ": " + r.Error + " — повтор " + (attempt + 1) + " из " + attempts);
					Thread.Sleep(1000 * attempt);
				}
			}
			Log.Warn("HTTP " + url + ": " + r.Error);
			return r;
		}

		static HttpResult GetOnce(string url, string etag, int timeoutMs) {
			HttpResult r = new HttpResult();
			try {
				HttpWebRequest req = Request(url, timeoutMs);
				req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
				if (!string.IsNullOrEmpty(etag)) req.Headers[HttpRequestHeader.IfNoneMatch] = etag;
				using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
					r.Status = (int)resp.StatusCode;
					r.Etag = resp.Headers[HttpResponseHeader.ETag];
					using (Stream s = resp.GetResponseStream())
					using (MemoryStream ms = new MemoryStream()) {
						s.CopyTo(ms);
						r.Data = ms.ToArray();
					}
				}
			} catch (WebException ex) {
				// 304 и коды ошибок приходят исключением, но с ответом сервера.
				HttpWebResponse resp = ex.Response as HttpWebResponse;
				if (resp != null) {
					r.Status = (int)resp.StatusCode;
					r.Etag = resp.Headers[HttpResponseHeader.ETag];
					if (r.Status != 304) r.Error = "HTTP " + r.Status + " " + resp.StatusDescription;
					resp.Close();
				} else r.Error = ex.Message;
			} catch (Exception ex) {
				r.Error = ex.Message;
			}
			return r;
		}

		static HttpWebRequest Request(string url, int timeoutMs) {
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
			req.UserAgent = UserAgent;
			req.Proxy = null;
			req.Timeout = timeoutMs;
			req.ReadWriteTimeout = timeoutMs;
			return req;
		}

		/// <summary>sha256 файла, hex в нижнем регистре.</summary>
		public static string HashFile(string path) {
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (SHA256 sha = SHA256.Create())
				return Fmt.Hex(sha.ComputeHash(fs));
		}

		/// <summary>
		/// Качает файл раздачи в local: сначала в local + ".part", с места обрыва (Range), затем
		/// сверяет размер и sha256 и ставит на место. Прогресс — в st (CurrentFile, FileDone/FileTotal,
		/// TotalDone = baseDone + скачанное). st.Abort прерывает загрузку, .part остаётся для докачки.
		/// Не скачалось — LauncherException.
		/// </summary>
		public static void DownloadFile(string url, string local, FileItem fi, UpdateStatus st, Component comp, int index, int count, long baseDone) {
			string dir = Path.GetDirectoryName(local);
			if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
			string part = local + ".part";
			string what = (comp != null ? comp.Id + ": " : "") + fi.Path;
			try {
				long have = File.Exists(part) ? new FileInfo(part).Length : 0;
				if (have > fi.Size) { File.Delete(part); have = 0; }
				long start = have;
				st.Set(s => {
					s.CurrentFile = fi.Path; s.FileDone = start; s.FileTotal = fi.Size; s.TotalDone = baseDone + start;
					s.Message = "Загрузка " + index + " из " + count + ": " + fi.Path;
				});
				if (have < fi.Size || !File.Exists(part)) Fetch(url, part, have, fi, st, baseDone);
				long got = new FileInfo(part).Length;
				if (got != fi.Size) {
					// Короче — докачаем при следующем запуске, длиннее — заново.
					if (got > fi.Size) File.Delete(part);
					throw new IOException("размер " + got + " Б вместо " + fi.Size + " Б");
				}
				string sha = HashFile(part);
				if (!string.Equals(sha, fi.Sha, StringComparison.OrdinalIgnoreCase)) {
					File.Delete(part);
					throw new IOException("sha256 не совпал: " + Fmt.ShortHash(sha, 12, 8));
				}
				if (File.Exists(local)) {
					File.SetAttributes(local, FileAttributes.Normal);
					File.Delete(local);
				}
				File.Move(part, local);
				st.Set(s => { s.FileDone = fi.Size; s.TotalDone = baseDone + fi.Size; });
			} catch (LauncherException) {
				throw;
			} catch (Exception ex) {
				Log.Warn("загрузка " + what + ": " + ex.Message);
				throw new LauncherException("Не удалось скачать " + fi.Path + ": " + ex.Message,
					"Проверьте интернет-соединение и повторите — загрузка продолжится с места обрыва.");
			}
		}

		/// <summary>Дописывает в part с позиции have; сервер без Range (200) — пишет файл заново.</summary>
		static void Fetch(string url, string part, long have, FileItem fi, UpdateStatus st, long baseDone) {
			HttpWebRequest req = Request(url, 30000);
			if (have > 0) req.AddRange(have);
			HttpWebResponse resp;
			try {
				resp = (HttpWebResponse)req.GetResponse();
			} catch (WebException ex) {
				HttpWebResponse er = ex.Response as HttpWebResponse;
				// 416: .part не подходит к файлу на сервере — начнём с нуля.
				if (er != null && (int)er.StatusCode == 416) { er.Close(); File.Delete(part); }
				throw;
			}
			using (resp) {
				bool append = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
				if (!append) have = 0;
				using (Stream s = resp.GetResponseStream())
				using (FileStream fs = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read)) {
					byte[] buf = new byte[81920];
					DateTime last = DateTime.MinValue;
					int n;
					while ((n = s.Read(buf, 0, buf.Length)) > 0) {
						fs.Write(buf, 0, n);
						have += n;
						if (st.Abort) throw new LauncherException("Обновление отменено.");
						DateTime now = DateTime.UtcNow;
						// Частота обновлений прогресса — не чаще 5 раз в секунду.
						if ((now - last).TotalMilliseconds >= 200) {
							last = now;
							long done = have;
							st.Set(x => { x.FileDone = done; x.TotalDone = baseDone + done; });
						}
					}
				}
			}
		}
	}
}
