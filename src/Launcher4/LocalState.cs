using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelnoVio.Launcher4 {
	/// <summary>Что лаунчер знает о файле на диске: время изменения (тики UTC) и sha256 на тот момент.</summary>
	public class StateEntry {
		public long MtimeUtc;
		public string Sha = "";
	}

	/// <summary>
	/// Состояние папки клиента — .launcher-state.json:
	/// { "version", "updated", "files": { "путь": { "mtime": тики UTC, "sha256" } } }.
	/// Файл с тем же размером и mtime, что записаны здесь, считается неизменным без пересчёта sha256.
	/// </summary>
	public class LocalState {
		public readonly Dictionary<string, StateEntry> Files = new Dictionary<string, StateEntry>(StringComparer.OrdinalIgnoreCase);
		public string Version = "";
		public string Updated = "";

		/// <summary>Нет файла или он битый — пустое состояние (всё будет сверено по sha256).</summary>
		public static LocalState Load(string path) {
			LocalState s = new LocalState();
			try {
				if (!File.Exists(path)) return s;
				Dictionary<string, object> o = J.Obj(J.Parse(File.ReadAllText(path)));
				s.Version = J.Str(o, "version", "");
				s.Updated = J.Str(o, "updated", "");
				Dictionary<string, object> files = J.ObjOrNull(o, "files");
				if (files != null) {
					foreach (KeyValuePair<string, object> kv in files) {
						Dictionary<string, object> e = kv.Value as Dictionary<string, object>;
						if (e == null) continue;
						StateEntry se = new StateEntry();
						se.MtimeUtc = J.Long(e, "mtime", 0);
						se.Sha = J.Str(e, "sha256", "");
						s.Files[kv.Key] = se;
					}
				}
			} catch (Exception ex) {
				Log.Warn("состояние клиента не прочитано (" + path + "): " + ex.Message);
				s.Files.Clear();
			}
			return s;
		}

		public StateEntry Get(FileItem fi) {
			StateEntry e;
			return Files.TryGetValue(fi.Path, out e) ? e : null;
		}

		/// <summary>Запоминает файл, только что сверенный или скачанный: его mtime на диске и sha256 из раздачи.</summary>
		public void Put(FileItem fi, string installDir) {
			StateEntry e = new StateEntry();
			e.MtimeUtc = File.GetLastWriteTimeUtc(fi.LocalPath(installDir)).Ticks;
			e.Sha = fi.Sha;
			Files[fi.Path] = e;
		}

		/// <summary>Пишет через .tmp, чтобы обрыв не оставил половину файла.</summary>
		public void Save(string path) {
			Dictionary<string, object> files = new Dictionary<string, object>();
			foreach (KeyValuePair<string, StateEntry> kv in Files) {
				Dictionary<string, object> e = new Dictionary<string, object>();
				e["mtime"] = kv.Value.MtimeUtc;
				e["sha256"] = kv.Value.Sha;
				files[kv.Key] = e;
			}
			Dictionary<string, object> o = new Dictionary<string, object>();
			o["version"] = Version ?? "";
			o["updated"] = Updated ?? "";
			o["files"] = files;
			string tmp = path + ".tmp";
			File.WriteAllText(tmp, J.Serialize(o), new UTF8Encoding(false));
			if (File.Exists(path)) File.Delete(path);
			File.Move(tmp, path);
		}
	}
}
