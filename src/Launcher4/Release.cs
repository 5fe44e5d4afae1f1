using System;
using System.Collections.Generic;

namespace PelnoVio.Launcher4 {
	/// <summary>
	/// Список файлов раздачи — components.json под BaseUrl:
	/// { "name", "version", "client", "generated", "managed": ["data\\clientinfo.xml", ...],
	///   "components": [ { "id": "core", "files": [ { "path", "size", "sha256" } ] } ] }.
	/// Файл лежит на сервере по адресу BaseUrl + "files/" + path.
	/// </summary>
	public class Release {
		public string Name = "";
		public string Version = "";
		public string Client = "";
		public string Generated = "";
		public readonly List<Component> Components = new List<Component>();
		/// <summary>Пути, которые пишет сам лаунчер (clientinfo): их не качаем и не считаем лишними.</summary>
		public readonly List<string> Managed = new List<string>();
		/// <summary>Раздача, с которой получен список; ставит Updater.</summary>
		public string BaseUrl = "";

		public int FileCount {
			get { int n = 0; foreach (Component c in Components) n += c.Files.Count; return n; }
		}

		public long TotalBytes {
			get { long b = 0; foreach (Component c in Components) foreach (FileItem f in c.Files) b += f.Size; return b; }
		}

		/// <summary>Разбирает components.json. Битый JSON — исключение.</summary>
		public static Release Parse(string text) {
			Dictionary<string, object> o = J.Obj(J.Parse(text));
			Release r = new Release();
			r.Name = J.Str(o, "name", "");
			r.Version = J.Str(o, "version", "");
			r.Client = J.Str(o, "client", "");
			r.Generated = J.Str(o, "generated", "");
			foreach (object m in J.Arr(o, "managed")) {
				string p = Convert.ToString(m);
				if (!string.IsNullOrEmpty(p)) r.Managed.Add(p);
			}
			foreach (object co in J.Arr(o, "components")) {
				Dictionary<string, object> c = J.Obj(co);
				Component comp = new Component();
				comp.Id = J.Str(c, "id", "");
				foreach (object fo in J.Arr(c, "files")) {
					Dictionary<string, object> f = J.Obj(fo);
					FileItem fi = new FileItem();
					fi.Path = J.Str(f, "path", "");
					fi.Size = J.Long(f, "size", 0);
					fi.Sha = J.Str(f, "sha256", "");
					// Запись без пути ничего не описывает.
					if (fi.Path.Length == 0) continue;
					comp.Files.Add(fi);
				}
				r.Components.Add(comp);
			}
			return r;
		}

		/// <summary>Путь из списка managed (без учёта регистра и вида слешей).</summary>
		public bool IsManaged(string path) {
			string n = Norm(path);
			foreach (string m in Managed) if (string.Equals(Norm(m), n, StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		/// <summary>"/Data/a.txt" → "Data\a.txt".</summary>
		internal static string Norm(string p) { return (p ?? "").Replace('/', '\\').TrimStart('\\'); }
	}

	/// <summary>Компонент раздачи (core, data, ai...).</summary>
	public class Component {
		public string Id = "";
		public readonly List<FileItem> Files = new List<FileItem>();
	}

	/// <summary>Файл раздачи: относительный путь, размер, sha256 (hex).</summary>
	public class FileItem {
		public string Path = "";
		public long Size;
		public string Sha = "";

		/// <summary>Полный путь файла в папке клиента.</summary>
		public string LocalPath(string installDir) {
			return System.IO.Path.Combine(installDir, Release.Norm(Path));
		}
	}

	/// <summary>Итог сверки: что качать и что уже на месте.</summary>
	public class Plan {
		public readonly List<PlanItem> Items = new List<PlanItem>();
		public int OkCount;
		public long OkBytes;
		public long DownloadBytes;
		public int ToDownload;
		/// <summary>Компоненты, в которых есть что качать (каждый один раз).</summary>
		public readonly List<Component> Touched = new List<Component>();
		public bool HasWork { get { return Items.Count > 0; } }
	}

	/// <summary>Файл к загрузке и причина («нет файла», «другой размер», ...).</summary>
	public class PlanItem {
		public Component Comp;
		public FileItem File;
		public string Why = "";
	}
}
