using System;

namespace PelnoVio.Launcher4 {
	/// <summary>
	/// Файлы в папке клиента, которые обновление не качает, не заменяет и не удаляет: настройки
	/// игрока (savedata\OptionInfo.lua и маркер версии), Ragexe.exe (его подставляет ClientExe из
	/// files\), служебные файлы лаунчера, папка бота, бэкапы savedata и скриншоты, а также папки
	/// лаунчеров в LocalAppData\PelnoVio — она же папка клиента по умолчанию.
	/// </summary>
	public static class Protection {
		static readonly string[] Files = {
			"savedata\\OptionInfo.lua",
			"savedata\\" + ClientSettings.MarkerName,
			ClientExe.TargetRel,
			".launcher-state.json",
			".launcher-etags.json",
			".launcher-release.json"
		};

		/// <summary>Начала путей: папки целиком (bot\, screenshot\, папки лаунчеров) и savedata-backup-*.</summary>
		static readonly string[] Prefixes = {
			"bot\\",
			"screenshot\\",
			"savedata-backup-",
			"webview2\\", "launcher4\\", "logs\\",
			"cache\\", "tools\\", "diagnostics\\", "update\\", "v2\\"
		};

		/// <summary>Путь относительно папки клиента; слеши и регистр не важны.</summary>
		public static bool IsProtected(string relPath) {
			string p = (relPath ?? "").Replace('/', '\\').TrimStart('\\');
			foreach (string f in Files) if (string.Equals(p, f, StringComparison.OrdinalIgnoreCase)) return true;
			foreach (string pre in Prefixes) if (p.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}
	}
}
