/*
 * Starts the launcher: opens the log, parses the options, then either runs a command mode through
 * Cli.Run and returns its exit code, or shows the WebForm4 window. After the window closes,
 * WebForm4.FallbackNeeded becomes a warning and exit code 1. LauncherException and all other
 * exceptions are caught here, logged and echoed to the console, so Main returns 1 instead of
 * crashing.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace PelnoVio.Launcher4 {
	/// <summary>
	/// Точка входа лаунчера 4. С режимом (первое слово без «--»: check, install, launch, ...) —
	/// командный режим Cli.Run, код выхода — его; без режима — окно WebForm4.
	/// </summary>
	public static class Program {
		/// <summary>Версия из AssemblyInformationalVersion (без «+коммит»).</summary>
		public static readonly string Version = ReadVersion();

		/// <summary>
		/// Windows Forms needs the UI thread in a single-threaded apartment.
		/// </summary>
		[STAThread]
		static int Main(string[] args) {
			Log.Open();
			Log.Info("Лаунчер 4 " + Version + " — запуск: " + string.Join(" ", args));
			try {
				CliOptions o = CliOptions.Parse(args);
				if (!string.IsNullOrEmpty(o.Mode)) {
					int code = Cli.Run(o);
					Log.Info("режим " + o.Mode + ": код выхода " + code);
					return code;
				}
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new WebForm4(Config.FromOptions(o), o));
				// The flag is read only after Application.Run returns, so the warning is shown
				// once the window has closed.
				if (WebForm4.FallbackNeeded) {
					string msg = "Для окна лаунчера нужен Microsoft Edge WebView2 Runtime. Установите его и запустите лаунчер снова."
						+ " Командные режимы (check, install, launch ...) работают и без него.";
					Log.Error(msg);
					TryWrite(msg);
					MessageBox.Show(msg, "Северная Гавань", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return 1;
				}
				Log.Info("лаунчер закрыт");
				return 0;
			} catch (LauncherException lex) {
				Log.Error("Ошибка: " + lex.Message + (lex.Hint != null ? " | " + lex.Hint : ""));
				TryWrite("Ошибка: " + lex.Message);
				if (lex.Hint != null) TryWrite(lex.Hint);
				return 1;
			} catch (Exception ex) {
				Log.Error("Фатальная ошибка: " + ex);
				TryWrite("Ошибка: " + ex.Message);
				return 1;
			}
		}

		/// <summary>Одна строка в консоль; ошибки вывода (нет консоли, закрытый поток) глотаются.</summary>
		public static void TryWrite(string line) {
			try { Console.WriteLine(line); } catch { }
		}

		/// <summary>
		/// Strips build metadata after '+'; for example, "4.1.0+abc123" becomes "4.1.0". If the
		/// attribute is missing, the result is an empty string.
		/// </summary>
		static string ReadVersion() {
			AssemblyInformationalVersionAttribute a = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(
				typeof(Program).Assembly, typeof(AssemblyInformationalVersionAttribute));
			string v = a != null ? a.InformationalVersion : "";
			int plus = v.IndexOf('+');
			return plus > 0 ? v.Substring(0, plus) : v;
		}
	}
}
