using System;
using System.Collections.Generic;
using System.IO;

namespace PelnoVio.Launcher4 {
	/// <summary>
	/// Чистка хвостов после обновления: недокачанные «файл.part» для путей, которых в текущей
	/// раздаче больше нет (докачивать их некуда), и брошенные «*.launcher-tmp» от прерванной
	/// записи clientinfo/exe. .part файлов текущей раздачи остаются — с них продолжится докачка.
	/// </summary>
	public static class ObsoleteCleanup {
		const string PartExt = ".part";
		const string TmpExt = ".launcher-tmp";

		/// <summary>current — пути файлов текущей раздачи. Возвращает число удалённых файлов.</summary>
		public static int Cleanup(Config cfg, List<string> current) {
			string root = cfg.InstallDir;
			if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return 0;
			HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string p in current) keep.Add(Release.Norm(p) + PartExt);
			string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			int removed = 0;
			foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
				bool part = f.EndsWith(PartExt, StringComparison.OrdinalIgnoreCase);
				if (!part && !f.EndsWith(TmpExt, StringComparison.OrdinalIgnoreCase)) continue;
				string rel = Release.Norm(Path.GetFullPath(f).Substring(full.Length).Replace(Path.DirectorySeparatorChar, '\\'));
				if (Protection.IsProtected(rel)) continue;
				if (part && keep.Contains(rel)) continue;
				try {
					File.SetAttributes(f, FileAttributes.Normal);
					File.Delete(f);
					removed++;
					Log.Info("удалён хвост прошлой загрузки: " + rel);
				} catch (Exception ex) { Log.Warn("не удалён " + rel + ": " + ex.Message); }
			}
			return removed;
		}
	}
}
