/*
 * Updates the game client in three steps. FetchRelease loads the file manifest from the server,
 * using a stored ETag and falling back to a cached copy. ComputePlan compares each manifest file
 * with the install folder, and Apply downloads whatever differs, then rebuilds client info,
 * removes files that are no longer listed and saves the local state. Progress and failures go
 * through the shared UpdateStatus, whose Abort flag is checked between downloads. Release and Plan
 * are kept on the instance: Apply reuses a computed plan, and ComputePlan fetches the manifest
 * when none is loaded. Non-fatal problems are logged or collected in Warnings rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PelnoVio.Launcher4 {

	public class Updater {
		public readonly Config Cfg;
		public readonly UpdateStatus St;
		public Release Release;
		public Plan Plan;
		public bool Offline;

		/// <summary>HTTP 304 без локальных данных — один раз сбрасываем сохранённый ETag.</summary>
		private bool _etagRetried;

		/// <summary>Ошибки/предупреждения верификации для показа в окне обновления.</summary>
		public readonly List<string> Warnings = new List<string>();

		public Updater(Config cfg, UpdateStatus st) {
			Cfg = cfg;
			St = st;
		}

		// ---------------- список файлов ----------------

		public void FetchRelease() {
			St.Set(s => {
				s.Phase = Phase.Checking;
				s.Message = "Проверяем обновления";
			});
			string url = Config.CombineUrl(Cfg.BaseUrl, "components.json");
			// The ETag stored for this exact URL is sent, so an unchanged manifest can come back
			// as 304 with no body.
			string etag = ReadEtag(url);
			HttpResult r = Http.Get(url, etag, 15000, 3);
			// Only a non-empty 200 body is parsed; the raw text is also written out as the cache
			// used on 304 or when the server is unreachable.
			if (r.Status == 200 && r.Data != null && r.Data.Length > 0) {
				string text = System.Text.Encoding.UTF8.GetString(r.Data);
				Release = Release.Parse(text);
				if (Release.FileCount <= 0 || Release.Components.Count == 0) {
					// Пустой манифест ломал бы всю сверку.
					throw new LauncherException("Сервер обновлений вернул пустой список файлов.", "Попробуйте позже или напишите в поддержку: t.me/support_example");
				}
				// The cache and ETag writes are best-effort: a failure only logs a warning,
				// because the parsed release is already in memory.
				try {
					File.WriteAllText(Cfg.ReleaseCachePath, text, new System.Text.UTF8Encoding(false));
					if (!string.IsNullOrEmpty(r.Etag)) WriteEtag(url, r.Etag);
				} catch (Exception ex) { Log.Warn("кэш релиза не сохранён: " + ex.Message); }
				// BaseUrl comes from the config, not from the manifest, on both the fresh and the
				// cached path.
				Release.BaseUrl = Cfg.BaseUrl;
				Log.Info("релиз: " + Release.Name + " " + Release.Version + ", файлов " + Release.FileCount + ", " + Fmt.Size(Release.TotalBytes));
				TryMigrateSavedata();
			} else if (r.Status == 304) {
				// На сервере то же, что у нас ETag — но кэш мог потеряться. Сбрасываем ETag и один раз перепрошиваемся.
				if (!_etagRetried) {
					// The flag limits this to one retry. After the ETag file is deleted, the
					// recursive call reads no stored ETag; a second 304 falls through to the
					// cache.
					_etagRetried = true;
					try { File.Delete(Cfg.EtagPath); } catch { }
					FetchRelease();
					return;
				}
				if (!UseCachedRelease("HTTP 304")) throw new LauncherException("Список файлов не изменился, но локального кэша нет.", "Удалите папку клиента и установите заново.");
			} else {
				// нет связи — работаем по кэшу; если и его нет, закрываем.
				if (!UseCachedRelease(r.Error)) throw new LauncherException("Не удалось получить список файлов обновления.", string.IsNullOrEmpty(r.Error) ? "Проверьте интернет-соединение." : r.Error);
				// Offline is set only when the cache stands in for a failed request; the 304 path
				// uses the cache without marking the updater offline.
				Offline = true;
				Warnings.Add("Сервер обновлений недоступен (" + (r.Error ?? "нет связи") + ") — использую сохранённый список файлов.");
			}
		}

		/// <summary>Однократно переносит old_userdata и manifest.version при первом запуске (best-effort).</summary>
		private void TryMigrateSavedata() {
			try {
				string migMsg = ClientSettings.EnsureMigration(Cfg, Release != null ? Release.Version : null);
				if (!string.IsNullOrEmpty(migMsg)) Warnings.Add(migMsg);
			} catch (Exception mex) { Log.Warn("savedata миграция: " + mex.Message); }
		}

		/// <summary>
		/// Returns false instead of throwing when the cache is missing, unreadable or lists no
		/// files, so each caller raises its own error.
		/// </summary>
		private bool UseCachedRelease(string why) {
			try {
				if (!File.Exists(Cfg.ReleaseCachePath)) return false;
				Release = Release.Parse(File.ReadAllText(Cfg.ReleaseCachePath));
				if (Release.FileCount <= 0 || Release.Components.Count == 0) return false;
				Release.BaseUrl = Cfg.BaseUrl;
				Log.Warn("список файлов взят из кэша (" + why + ")");
				TryMigrateSavedata();
				return true;
			} catch (Exception e) { Log.Warn("кэш релиза не прочитан: " + e.Message); return false; }
		}

		// ---------------- сверка ----------------

		public Plan ComputePlan(bool verifyAll) {
			// The manifest is fetched lazily. FetchRelease throws on its own failures, so this
			// null check is only a final guard.
			if (Release == null) { FetchRelease(); if (Release == null) throw new InvalidOperationException("нет релиза"); }
			// The saved state records a modification time and hash per file, which lets the quick
			// check skip re-hashing.
			LocalState state = LocalState.Load(Cfg.StatePath);
			Plan plan = new Plan();
			St.Set(s => { s.Phase = Phase.Checking; s.Message = "Сверяем файлы с сервером"; s.CurrentFile = ""; });
			int seen = 0, total = Release.FileCount;
			foreach (Component comp in Release.Components) {
				bool touched = false;
				foreach (FileItem fi in comp.Files) {
					seen++;
					// Protected paths count as present without touching the disk. Managed paths
					// are left out of the plan entirely and are not counted as present.
					if (Protection.IsProtected(fi.Path)) { plan.OkCount++; plan.OkBytes += fi.Size; continue; }
					if (Release.IsManaged(fi.Path)) continue;
					// Пользовательский AI/*.lua — не обновляем, кроме случая его отсутствия на диске
					// (первая установка или удаление пользователем).
					if (IsUserAiLua(fi.Path) && File.Exists(fi.LocalPath(Cfg.InstallDir))) { plan.OkCount++; plan.OkBytes += fi.Size; continue; }
					string local = fi.LocalPath(Cfg.InstallDir);
					string why = null;
					try {
						if (!File.Exists(local)) { why = "нет файла"; }
						else {
							FileInfo fi2 = new FileInfo(local);
							// A size mismatch decides the case without hashing.
							if (fi2.Length != fi.Size) why = "другой размер";
							else if (!verifyAll) {
								StateEntry st = state.Get(fi);
								DateTime mtime = File.GetLastWriteTimeUtc(local);
								long mt = mtime.Ticks;
								// In quick mode, a same-size file is hashed only if its state
								// entry is missing, the recorded UTC modification ticks differ, or
								// the recorded hash differs from the manifest's. A matching entry
								// lets the file pass without being read.
								if (st == null || st.MtimeUtc != mt || !string.Equals(st.Sha, fi.Sha, StringComparison.OrdinalIgnoreCase)) {
									string actual = Http.HashFile(local);
									if (!string.Equals(actual, fi.Sha, StringComparison.OrdinalIgnoreCase)) why = "файл изменён";
								}
							} else {
								// verifyAll hashes every file whose size matches.
								string actual = Http.HashFile(local);
								if (!string.Equals(actual, fi.Sha, StringComparison.OrdinalIgnoreCase)) why = "повреждён";
							}
						}
					} catch (Exception ex) { why = "не читается: " + ex.Message; }
					// The running count also includes skipped files, so the message refreshes only
					// when a checked file lands on a multiple of 25 or on the total.
					if (seen % 25 == 0 || seen == total) St.Set(s => s.Message = "Сверяем файлы: " + seen + " из " + total);
					if (why == null) { plan.OkCount++; plan.OkBytes += fi.Size; continue; }
					PlanItem item = new PlanItem();
					item.Comp = comp; item.File = fi; item.Why = why; plan.Items.Add(item);
					plan.DownloadBytes += fi.Size;
					// Each component is added to Touched at most once, in the order it first needs
					// a download.
					if (!touched) { plan.Touched.Add(comp); touched = true; }
				}
			}
			plan.ToDownload = plan.Items.Count;
			Plan = plan;
			Log.Info("план: к загрузке " + plan.Items.Count + " файл(ов) на " + Fmt.Size(plan.DownloadBytes) + ", на месте " + plan.OkCount);
			return plan;
		}

		// ---------------- докачка ----------------

		public void Apply(bool verifyAll) {
			// A plan from an earlier ComputePlan is reused as is; only when none exists is one
			// computed with this verifyAll.
			Plan plan = Plan ?? ComputePlan(verifyAll);
			if (!Release.IsManaged("data\\clientinfo.xml"))
				Log.Warn("в components.json нет managed-файлов clientinfo");
			if (plan.Items.Count == 0) {
				// Всё на месте, но revs/ clientinfo пересобираем: после обрыва прошлого обновления они могли не дописаться.
				ClientInfo.Write(Cfg);
				CleanupObsolete();
				RemoveStaleFiles();
				SaveState(LocalState.Load(Cfg.StatePath));
				ClientExe.Ensure(Cfg);
				RemoveStaleFiles();
				St.Set(s => { s.Phase = Phase.Ready; s.Message = "Всё на месте"; s.CurrentFile = ""; s.TotalDone = 0; s.TotalTotal = 0; s.FilesDone = 0; s.FilesTotal = 0; });
				return;
			}
			// Проверяем, что хватит места (докачка в .part + сборка).
			try {
				string root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(Cfg.InstallDir));
				DriveInfo di = new DriveInfo(root);
				long free = di.AvailableFreeSpace;
				// The requirement is the download size plus a 100 MiB margin; for example, 2 GiB
				// to download needs 2 GiB + 100 MiB free.
				long need = plan.DownloadBytes + 100L * 1024 * 1024;
				if (free < need) throw new LauncherException("Не хватает места на диске " + root + ": нужно " + Fmt.Size(need) + ", свободно " + Fmt.Size(free) + ".", "Освободите место или выберите другую папку в настройках.");
			} catch (LauncherException) { throw; } catch (Exception ex) { Log.Warn("не проверил место на диске: " + ex.Message); }
			if (!Directory.Exists(Cfg.InstallDir)) Directory.CreateDirectory(Cfg.InstallDir);
			LocalState state = LocalState.Load(Cfg.StatePath);
			// Reset clears the speed tracking before this run's totals are set; Abort keeps
			// whatever value it had.
			St.Reset();
			St.Set(s => { s.Phase = Phase.Downloading; s.TotalTotal = plan.DownloadBytes; s.TotalDone = 0; s.FilesTotal = plan.Items.Count; s.FilesDone = 0; s.Message = "Начинаем загрузку"; });
			Log.Info("загрузка: " + plan.Items.Count + " файл(ов), " + Fmt.Size(plan.DownloadBytes) + " → " + Cfg.InstallDir);
			long baseDone = 0;
			int index = 0;
			foreach (PlanItem item in plan.Items) {
				// Cancellation is checked only between files, before each download starts.
				if (St.Abort) throw new LauncherException("Обновление отменено.");
				index++;
				string local = item.File.LocalPath(Cfg.InstallDir);
				// Пользовательский AI/*.lua уже есть на диске — не перезаписываем, только фиксируем состояние.
				if (IsUserAiLua(item.File.Path) && File.Exists(local)) { state.Put(item.File, Cfg.InstallDir); continue; }
				// baseDone carries the bytes of the earlier files, so the download can report
				// overall progress alongside per-file progress.
				Http.DownloadFile(Cfg.FileUrl(item.File.Path), local, item.File, St, item.Comp, index, plan.Items.Count, baseDone);
				state.Put(item.File, Cfg.InstallDir);
				// baseDone advances by the manifest size, not by bytes received, so TotalDone
				// lines up with TotalTotal, which is plan.DownloadBytes.
				baseDone += item.File.Size;
				St.Set(s => { s.TotalDone = baseDone; s.FilesDone = index; });
				state.Version = Release.Version; state.Updated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				// The state is saved after every file, so an interrupted run keeps the finished
				// files recorded and the next quick check can pass them without hashing.
				state.Save(Cfg.StatePath);
			}
			ClientInfo.Write(Cfg);
			CleanupObsolete();
			RemoveStaleFiles();
			SaveState(state);
			ClientExe.Ensure(Cfg);
			// The totals are forced to full, so the final view reads complete even when some items
			// were skipped.
			St.Set(s => { s.Phase = Phase.Ready; s.Message = "Готово к игре"; s.TotalDone = s.TotalTotal; s.FilesDone = s.FilesTotal; s.CurrentFile = ""; s.Speed = 0; });
			Log.Info("обновление завершено");
		}

		public static bool IsUserAiLua(string path) {
			// Matches paths under AI\USER_AI\ that end in .lua, ignoring case and accepting either
			// slash, e.g. ai/user_ai/Util.lua.
			string n = (path ?? "").Replace('/', '\\');
			return n.StartsWith("AI\\USER_AI\\", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".lua", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Удаляет на диске файлы из прошлого манифеста, которых нет в новом (managed, не protected).</summary>
		private void RemoveStaleFiles() {
			try {
				if (Release == null || string.IsNullOrEmpty(Cfg.InstallDir) || !Directory.Exists(Cfg.InstallDir)) return;
				// The set of current paths holds both manifest files and managed paths, normalised
				// so that comparisons ignore slashes and case.
				HashSet<string> fresh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (var comp in Release.Components) foreach (var fi in comp.Files) fresh.Add(NormPath(fi.Path));
				foreach (string mp in Release.Managed) fresh.Add(NormPath(mp));
				int removed = 0;
				LocalState state = LocalState.Load(Cfg.StatePath);
				// Only files recorded in the saved state are considered, so a file that was never
				// tracked is not deleted here.
				foreach (string key in state.Files.Keys) {
					string p = key;
					if (fresh.Contains(NormPath(p))) continue;
					if (Protection.IsProtected(p)) continue;
					string local = Path.Combine(Cfg.InstallDir, p);
					if (!File.Exists(local)) continue;
					try {
						// Attributes are reset first so that read-only files can also be deleted.
						File.SetAttributes(local, FileAttributes.Normal);
						File.Delete(local);
						removed++;
						Log.Info("удалён из предыдущего манифеста: " + p);
					} catch (Exception ex) { Log.Warn("не удалён из предыдущего манифеста " + p + ": " + ex.Message); }
				}
				if (removed > 0) Log.Info("удалено вне нового манифеста: " + removed);
			} catch (Exception e) { Log.Warn("удаление вне манифеста: " + e.Message); }
		}

		/// <summary>
		/// Normalises a path for comparison; for example, "/Data/X.txt" becomes "data\x.txt".
		/// </summary>
		private static string NormPath(string p) { return (p ?? "").Replace('/', '\\').TrimStart('\\').ToLowerInvariant(); }
		private void CleanupObsolete() {
			try {
				if (Release == null) return;
				List<string> current = new List<string>();
				foreach (Component comp in Release.Components) foreach (FileItem f in comp.Files) current.Add(f.Path);
				// Only the manifest's file paths are passed on here; managed paths are not
				// included.
				ObsoleteCleanup.Cleanup(Cfg, current);
			} catch (Exception e) { Log.Warn("чистка старых файлов: " + e.Message); }
		}

		private void SaveState(LocalState state) {
			try {
				// Оставляем только пути из текущего манифеста (files и managed).
				if (Release != null) {
					HashSet<string> fresh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					foreach (var comp in Release.Components) foreach (var fi in comp.Files) fresh.Add(NormPath(fi.Path));
					foreach (string mp in Release.Managed) fresh.Add(NormPath(mp));
					List<string> drop = new List<string>();
					// Keys to drop are collected first, because removing entries from the
					// dictionary while enumerating its keys would throw.
					foreach (string key in state.Files.Keys) {
						if (fresh.Contains(NormPath(key))) continue;
						drop.Add(key);
					}
					foreach (string d in drop) state.Files.Remove(d);
					if (drop.Count > 0) Log.Info("state: удалено записей вне манифеста: " + drop.Count);
				}
				// Version is stored as an empty string when no release is loaded.
				state.Version = Release != null ? Release.Version : "";
				state.Updated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				state.Save(Cfg.StatePath);
			} catch (Exception e) { Log.Warn("состояние не сохранено: " + e.Message); }
		}

		public bool IsInstalled() {
			// Клиент считается установленным, если есть data.grf и любой из вариантов Ragexe.
			try {
				string ragexe = Path.Combine(Cfg.InstallDir, "Ragexe.exe");
				string grf = Path.Combine(Cfg.InstallDir, "data.grf");
				// The client counts as installed when data.grf is present together with any one of
				// four executable names; any exception counts as not installed.
				bool hasBranded = File.Exists(ragexe) || File.Exists(Path.Combine(Cfg.InstallDir, "Ragexe-brand.exe")) || File.Exists(Path.Combine(Cfg.InstallDir, "Ragexe-normal.exe")) || File.Exists(Path.Combine(Cfg.InstallDir, "Ragexe-large.exe"));
				return hasBranded && File.Exists(grf);
			} catch { return false; }
		}

		public long InstalledBytes() {
			try {
				if (!Directory.Exists(Cfg.InstallDir)) return 0;
				long total = 0;
				// Sums the sizes of all files under the install folder, recursively; a file whose
				// size cannot be read is skipped.
				foreach (string f in Directory.GetFiles(Cfg.InstallDir, "*", SearchOption.AllDirectories)) {
					try { total += new FileInfo(f).Length; } catch { }
				}
				return total;
			} catch { return 0; }
		}

		private string ReadEtag(string url) {
			try {
				if (!File.Exists(Cfg.EtagPath)) return null;
				// The ETag file is a JSON object keyed by manifest URL, so several URLs can keep
				// separate ETags.
				var d = J.Obj(J.Parse(File.ReadAllText(Cfg.EtagPath)));
				return d.ContainsKey(url) ? Convert.ToString(d[url]) : null;
			} catch { return null; }
		}
		private void WriteEtag(string url, string etag) {
			try {
				var d = new Dictionary<string, object>();
				// An unreadable ETag file is replaced by a fresh object that holds only this URL.
				if (File.Exists(Cfg.EtagPath)) { try { d = J.Obj(J.Parse(File.ReadAllText(Cfg.EtagPath))); } catch { d = new Dictionary<string, object>(); } }
				d[url] = etag;
				File.WriteAllText(Cfg.EtagPath, J.Serialize(d), new System.Text.UTF8Encoding(false));
			} catch (Exception e) { Log.Warn("etag не сохранён: " + e.Message); }
		}
	}
}
