using System;
using System.Diagnostics;
using System.Net.Sockets;

namespace PelnoVio.Launcher4 {
	/// <summary>
	/// Проверка игрового сервера (TCP на login-порт) перед записью clientinfo.xml. Если адрес
	/// не отвечает и не выбран явно (--server, --profile, адрес в launcher.cfg.json), на этот
	/// запуск берётся первый отвечающий профиль; в конфиг это не сохраняется.
	/// </summary>
	public static class ServerProbe {
		public const int TimeoutMs = 2500;

		/// <summary>
		/// note — итог проверки текущего адреса. Возвращает описание переключения профиля
		/// или null, если адрес остался прежним.
		/// </summary>
		public static string Ensure(Config cfg, bool allowSwitch, out string note) {
			string err;
			long ms;
			if (Probe(cfg.ServerHost, cfg.ServerPort, out err, out ms)) {
				note = "сервер " + cfg.ServerAddress + " отвечает (" + ms + " мс)";
				Log.Info(note);
				return null;
			}
			note = "сервер " + cfg.ServerAddress + " не отвечает: " + err;
			Log.Warn(note);
			if (!allowSwitch || cfg.ServerFromCli || cfg.ProfileFromCli || cfg.ServerFromCliOrConfig) return null;
			string from = cfg.ActiveProfile;
			foreach (string name in cfg.ProfileNames()) {
				if (string.Equals(name, from, StringComparison.OrdinalIgnoreCase)) continue;
				ServerProfile p = cfg.FindProfile(name);
				if (!Probe(p.Host, p.Port, out err, out ms)) continue;
				cfg.UseProfile(name);
				return "сервер профиля " + from + " не отвечает — на этот запуск выбран профиль " + cfg.ActiveProfile + " (" + cfg.ServerAddress + ")";
			}
			return null;
		}

		/// <summary>TCP-подключение с таймаутом; ms — сколько заняло.</summary>
		static bool Probe(string host, int port, out string error, out long ms) {
			error = null;
			Stopwatch sw = Stopwatch.StartNew();
			try {
				using (TcpClient c = new TcpClient()) {
					IAsyncResult ar = c.BeginConnect(host, port, null, null);
					if (!ar.AsyncWaitHandle.WaitOne(TimeoutMs)) { error = "нет ответа за " + TimeoutMs + " мс"; return false; }
					c.EndConnect(ar);
					return true;
				}
			} catch (Exception ex) {
				error = ex.Message;
				return false;
			} finally {
				ms = sw.ElapsedMilliseconds;
			}
		}
	}
}
