using System;
using System.Globalization;

namespace PelnoVio.Launcher4 {
	/// <summary>
	/// Ключи командной строки. Первое слово без «--» — режим (check, verify, update, install, repair,
	/// launch, shortcuts, news, self-update-check, self-update, reset-ui, update-bot, bot-start);
	/// без режима открывается окно. Ключи со значением: «--ключ значение».
	/// </summary>
	public class CliOptions {
		public string Mode;
		public bool Quiet;
		public bool JsonOut;
		public string ReportPath;

		public string Dir;
		public string BaseUrl;
		public string Profile;
		/// <summary>host:port</summary>
		public string Server;
		/// <summary>WxH</summary>
		public string Resolution;
		/// <summary>brand | normal | large | compat</summary>
		public string Font;
		public bool DpiLarge;
		public string RenderScale;

		public string Account;
		public int WindowTimeoutSec = 30;
		public bool NoShortcuts;
		public bool NoDesktopShortcut;
		public bool NoStartMenuShortcut;

		public string BotLogin;
		public string BotPass;
		public string BotChar;
		public string BotMap;
		public string BotRole;
		public bool BotRules;
		public string BotFarmItems;
		public bool BotFarmZeny;
		public bool BotFarmAuto;
		public string BotAttackSkill;
		public bool BotAuto;
		public bool BotTray;

		// Окно: размер, масштаб и сценарий автотеста (клики, ввод, скриншоты).
		public int SizeW;
		public int SizeH;
		public double Zoom;
		public string ShotPath;
		public int ShotDelayMs;
		public string ClickSel;
		public string Click2Sel;
		public string Click3Sel;
		public string TypeText;
		public string Type2Text;
		public string Shot2Path;
		public int Shot2DelayMs;

		/// <summary>Неизвестный ключ пишется в лог и пропускается.</summary>
		public static CliOptions Parse(string[] args) {
			CliOptions o = new CliOptions();
			int i = 0;
			// Значение следующего аргумента; у последнего ключа значения нет — пустая строка.
			Func<string> next = () => i + 1 < args.Length ? args[++i] : "";
			for (; i < args.Length; i++) {
				string a = args[i];
				switch (a) {
					case "--quiet": o.Quiet = true; break;
					case "--json": o.JsonOut = true; break;
					case "--report": o.ReportPath = next(); break;
					case "--dir": o.Dir = next(); break;
					case "--base-url": o.BaseUrl = next(); break;
					case "--profile": o.Profile = next(); break;
					case "--server": o.Server = next(); break;
					case "--resolution": o.Resolution = next(); break;
					case "--font": o.Font = next(); break;
					case "--dpi-large": o.DpiLarge = true; break;
					case "--render-scale": o.RenderScale = next(); break;
					case "--account": o.Account = next(); break;
					case "--window-timeout": o.WindowTimeoutSec = ToInt(next(), o.WindowTimeoutSec); break;
					case "--no-shortcuts": o.NoShortcuts = true; break;
					case "--no-desktop-shortcut": o.NoDesktopShortcut = true; break;
					case "--no-start-menu-shortcut": o.NoStartMenuShortcut = true; break;
					case "--bot-login": o.BotLogin = next(); break;
					case "--bot-pass": o.BotPass = next(); break;
					case "--bot-char": o.BotChar = next(); break;
					case "--bot-map": o.BotMap = next(); break;
					case "--bot-role": o.BotRole = next(); break;
					case "--bot-rules": o.BotRules = true; break;
					case "--bot-farm-items": o.BotFarmItems = next(); break;
					case "--bot-farm-zeny": o.BotFarmZeny = true; break;
					case "--bot-farm-auto": o.BotFarmAuto = true; break;
					case "--bot-attack-skill": o.BotAttackSkill = next(); break;
					case "--bot-auto": o.BotAuto = true; break;
					case "--bot-tray": o.BotTray = true; break;
					case "--size": {
						// 1280x800
						string[] wh = next().ToLowerInvariant().Split('x');
						if (wh.Length == 2) { o.SizeW = ToInt(wh[0], 0); o.SizeH = ToInt(wh[1], 0); }
						break;
					}
					case "--zoom": {
						double z;
						if (double.TryParse(next().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out z)) o.Zoom = z;
						break;
					}
					case "--shot": o.ShotPath = next(); break;
					case "--shot-delay": o.ShotDelayMs = ToInt(next(), o.ShotDelayMs); break;
					case "--click": o.ClickSel = next(); break;
					case "--click2": o.Click2Sel = next(); break;
					case "--click3": o.Click3Sel = next(); break;
					case "--type": o.TypeText = next(); break;
					case "--type2": o.Type2Text = next(); break;
					case "--shot2": o.Shot2Path = next(); break;
					case "--shot2-delay": o.Shot2DelayMs = ToInt(next(), o.Shot2DelayMs); break;
					default:
						if (!a.StartsWith("-") && o.Mode == null) o.Mode = a;
						else Log.Warn("неизвестный ключ: " + a);
						break;
				}
			}
			return o;
		}

		static int ToInt(string s, int def) {
			int v;
			return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
		}
	}
}
