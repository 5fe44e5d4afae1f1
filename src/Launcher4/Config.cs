/*
 * Holds every launcher setting and persists them as JSON in launcher.cfg.json next to the
 * executable. Load starts from the field defaults and overlays the file, then resolves the active
 * server profile and any explicit legacy address. FromOptions calls Load and overlays command-line
 * values on top, and Save writes the settings back through a temporary file. ServerHost,
 * ServerPort and ServerName are copies of a profile unless ServerFromCliOrConfig is true. That
 * flag also decides whether Save stores the address explicitly, so UseProfile, SetAddress and Load
 * must keep it in step with how the address was chosen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PelnoVio.Launcher4
{
    /// <summary>Именованный профиль сервера (staging / prod).</summary>
    public class ServerProfile
    {
        public string Host = "127.0.0.1";
        public int Port = 26900;
        public string Name = "PelnoVio";
        public ServerProfile() { }
        public ServerProfile(string host, int port, string name) { Host = host; Port = port; Name = name; }
        public string Address { get { return Host + ":" + Port.ToString(CultureInfo.InvariantCulture); } }
    }

    /// <summary>
    /// Настройки лаунчера. Хранятся рядом с exe в launcher.cfg.json.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Активный профиль сервера по умолчанию. Имена и адреса профилей живут в словаре
        /// <see cref="Profiles"/> и в launcher.cfg.json.
        /// </summary>
        public const string DefaultProfile = "prod";

        public string InstallDir;
        /// <summary>
        /// Starts from the built-in profiles with a case-insensitive comparer. Load adds or
        /// replaces entries from the file but never removes one, so after Load both staging and
        /// prod still resolve.
        /// </summary>
        public Dictionary<string, ServerProfile> Profiles = DefaultProfiles();
        public string ActiveProfile = DefaultProfile;
        /// <summary>
        /// Working copy of the server address. Load and UseProfile normally overwrite it from the
        /// active profile, so these initializers matter only before that.
        /// </summary>
        public string ServerHost = "127.0.0.1";
        public int ServerPort = 26900;
        public string ServerName = "PelnoVio";
        public string BaseUrl = "https://server.example/ro/4th/";
        public string Resolution = "1920x1080";
        public bool Windowed = true;
        public bool AutoCheckLauncher = true;
        public string FontSize = "normal"; // brand | normal | large | compat
        public bool DpiLarge;
        public string RenderScale = "auto";

        /// <summary>Учётка/персонаж для автовхода.</summary>
        public string BotLogin = "";
        public string BotPasswordEnc = "";
        public string BotChar = "1";
        public string BotMap = "";
        public string BotRole = "farm";

        public int BotHp = 50;
        public int BotSp = 30;
        public bool BotLoot = true;
        public bool BotSell = false;
        public bool BotSkills = true;
        public bool BotRoute = true;
        public string BotFarmItems = "";
        public bool BotRulesAccepted;
        public bool BotFarmZeny;
        public bool BotFarmAuto;
        public string BotAttackSkill = "";
        public bool FontChosen; // выбран ли шрифт явно
        /// <summary>
        /// The registry value ApplyDpi found before writing its own flag; Save writes it to the
        /// file only when it is non-empty.
        /// </summary>
        public string DpiBackup;

        /// <summary>
        /// Runtime-only markers of where a value came from. Save builds its JSON by hand and writes
        /// none of them, and of these Load sets only ServerFromCliOrConfig.
        /// </summary>
        [NonSerialized] public bool InstallDirFromCli;
        [NonSerialized] public bool BaseUrlFromCli;
        [NonSerialized] public bool ServerFromCliOrConfig;
        [NonSerialized] public bool ServerFromCli;
        [NonSerialized] public bool ProfileFromCli;

        /// <summary>Встроенные профили.</summary>
        public static Dictionary<string, ServerProfile> DefaultProfiles()
        {
            // Case-insensitive keys let PROD and prod find the same entry; UseProfile and Save
            // store the lower-cased name.
            var d = new Dictionary<string, ServerProfile>(StringComparer.OrdinalIgnoreCase);
            d["staging"] = new ServerProfile("127.0.0.1", 26900, "PelnoVio");
            d[DefaultProfile] = new ServerProfile("server.example", 6900, "PelnoVio");
            return d;
        }

        public static string ExeDir
        {
            get
            {
                // Falls back to the application base directory if reading the assembly location
                // throws.
                try { return Path.GetDirectoryName(typeof(Config).Assembly.Location); }
                catch { return AppDomain.CurrentDomain.BaseDirectory; }
            }
        }

        public static string ConfigPath { get { return Path.Combine(ExeDir, "launcher.cfg.json"); } }

        /// <summary>
        /// Папка клиента по умолчанию: если существует C:\Games — ставим туда,
        /// иначе в LocalAppData.
        /// </summary>
        public static string DefaultInstallDir
        {
            get
            {
                const string gamesBase = @"C:\Games\PelnoVio-4th";
                try
                {
                    // Only C:\Games itself has to exist; the PelnoVio-4th subfolder may not exist
                    // yet.
                    if (Directory.Exists(@"C:\Games")) return gamesBase;
                }
                catch { }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoVio");
            }
        }

        /// <summary>
        /// The state, ETag and release-cache files live inside the game folder, so their paths
        /// change whenever InstallDir does.
        /// </summary>
        public string StatePath { get { return Path.Combine(InstallDir, ".launcher-state.json"); } }
        public string EtagPath { get { return Path.Combine(InstallDir, ".launcher-etags.json"); } }
        public string ReleaseCachePath { get { return Path.Combine(InstallDir, ".launcher-release.json"); } }

        public string ServerAddress { get { return ServerHost + ":" + ServerPort.ToString(CultureInfo.InvariantCulture); } }

        public static string NormalizeBase(string url)
        {
            // Null or empty comes back unchanged; otherwise " base/ro " becomes "base/ro/".
            if (string.IsNullOrEmpty(url)) return url;
            url = url.Trim();
            if (!url.EndsWith("/")) url += "/";
            return url;
        }

        public static string CombineUrl(string baseUrl, string rel)
        {
            // Leading slashes of rel are dropped so the join never doubles the separator: base "x"
            // with "/files/a" gives "x/files/a".
            return NormalizeBase(baseUrl) + rel.TrimStart('/');
        }

        /// <summary>
        /// URL файла клиента на сервере. Вложенные пути (SaveData/grf/count.txt) кодируются
        /// посегментно, иначе «/» превратится в «%2F» и сервер вернёт 404.
        /// </summary>
        public string FileUrl(string relPath)
        {
            // Backslashes become slashes before the split, so SaveData\grf\count.txt yields
            // files/SaveData/grf/count.txt, and a segment "a b.txt" is escaped to a%20b.txt.
            string p = relPath.Replace('\\', '/');
            var segs = p.Split('/');
            for (int i = 0; i < segs.Length; i++) segs[i] = Uri.EscapeDataString(segs[i]);
            return CombineUrl(BaseUrl, "files/" + string.Join("/", segs));
        }

        /// <summary>Выбрать профиль сервера «одним полем» — Config.UseProfile("staging"/"prod").</summary>
        public void UseProfile(string name)
        {
            // An unknown or empty name throws before any field changes, and the hint lists the
            // available names.
            var p = FindProfile(name);
            if (p == null)
                throw new LauncherException("Неизвестный профиль сервера: " + name,
                    "Доступны: " + string.Join(", ", ProfileNames()) + " (--profile <имя>).");
            ActiveProfile = name.ToLowerInvariant();
            ServerHost = p.Host;
            ServerPort = p.Port;
            ServerName = p.Name;
            ServerFromCliOrConfig = false; // адрес выбран профилем, а не отдельно
        }

        public ServerProfile FindProfile(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            ServerProfile p;
            // Returns null for empty names as well as unknown ones, so callers must check the
            // result before using it; Load does this by falling back to prod.
            return Profiles.TryGetValue(name, out p) ? p : null;
        }

        public List<string> ProfileNames()
        {
            var list = new List<string>(Profiles.Keys);
            // Sorted so the list of names in error hints always comes out in the same order.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Совпадает ли адрес с одним из известных профилей.
        /// </summary>
        public bool IsKnownAddress(string host, int port)
        {
            // Host comparison ignores case, and the port must match exactly. Load uses this to
            // recognise addresses that an older config copied from a profile.
            foreach (var kv in Profiles)
                if (string.Equals(kv.Value.Host, host, StringComparison.OrdinalIgnoreCase) && kv.Value.Port == port)
                    return true;
            return false;
        }

        public static Config Load()
        {
            var c = new Config();
            // Set before the try, so a missing or unreadable file still leaves a usable folder.
            c.InstallDir = DefaultInstallDir;
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var o = J.Obj(J.Parse(File.ReadAllText(ConfigPath)));
                    c.InstallDir = J.Str(o, "installDir", c.InstallDir);
                    c.BaseUrl = NormalizeBase(J.Str(o, "baseUrl", c.BaseUrl));
                    c.Resolution = J.Str(o, "resolution", c.Resolution);
                    // Empty values and the two listed older resolutions become 1920x1080, so a
                    // config still holding 1280x720 is upgraded on load.
                    if (string.IsNullOrEmpty(c.Resolution) || c.Resolution == "1280x720" || c.Resolution == "1024x768")
                        c.Resolution = "1920x1080";
                    c.Windowed = J.Bool(o, "windowed", c.Windowed);
                    c.AutoCheckLauncher = J.Bool(o, "autoCheckLauncher", c.AutoCheckLauncher);
                    c.BotLogin = J.Str(o, "botLogin", c.BotLogin);
                    c.BotPasswordEnc = J.Str(o, "botPasswordEnc", c.BotPasswordEnc);
                    c.BotChar = J.Str(o, "botChar", c.BotChar);
                    c.BotMap = J.Str(o, "botMap", c.BotMap);
                    c.BotRole = J.Str(o, "botRole", c.BotRole);
                    c.BotRulesAccepted = J.Bool(o, "botRulesAccepted", c.BotRulesAccepted);
                    c.BotHp = (int)J.Long(o, "botHp", c.BotHp);
                    c.BotSp = (int)J.Long(o, "botSp", c.BotSp);
                    c.BotLoot = J.Bool(o, "botLoot", c.BotLoot);
                    c.BotSell = J.Bool(o, "botSell", c.BotSell);
                    c.BotSkills = J.Bool(o, "botSkills", c.BotSkills);
                    c.BotRoute = J.Bool(o, "botRoute", c.BotRoute);
                    c.BotFarmItems = J.Str(o, "botFarmItems", c.BotFarmItems);
                    c.BotFarmZeny = J.Bool(o, "botFarmZeny", c.BotFarmZeny);
                    c.BotFarmAuto = J.Bool(o, "botFarmAuto", c.BotFarmAuto);
                    c.BotAttackSkill = J.Str(o, "botAttackSkill", c.BotAttackSkill);
                    // The diagnostic key is only reported. It changes no setting, and Save never
                    // writes it back, so it disappears after the next save.
                    if (J.Bool(o, "diagnostic", false))
                        Log.Warn("launcher.cfg.json: режим диагностики удалён (стоковый Ragexe нерабочий) — "
                            + "используется обычный клиент");
                    c.FontSize = J.Str(o, "fontSize", c.FontSize);
                    c.FontChosen = J.Bool(o, "fontChosen", false);
                    // The stored fontSize counts only when fontChosen is true; otherwise it resets
                    // to normal, and any value outside brand, normal, large and compat also
                    // becomes normal.
                    if (!c.FontChosen) c.FontSize = "normal";
                    if (c.FontSize != "brand" && c.FontSize != "normal" && c.FontSize != "large" && c.FontSize != "compat")
                        c.FontSize = "normal";
                    c.DpiLarge = J.Bool(o, "dpiLarge", c.DpiLarge);
                    c.RenderScale = J.Str(o, "renderScale", c.RenderScale);
                    c.DpiBackup = J.Str(o, "dpiBackup", c.DpiBackup);

                    // Профили серверов — отдельный редактируемый блок.
                    Dictionary<string, object> pr = null;
                    // Entries from the file are written into the existing dictionary, so a file
                    // profile named prod or staging replaces the built-in one while the other
                    // remains. Entries that are not JSON objects are skipped.
                    if (o.ContainsKey("profiles") && o["profiles"] != null) pr = J.Obj(o["profiles"]);
                    if (pr != null)
                    {
                        foreach (var kv in pr)
                        {
                            var one = kv.Value as Dictionary<string, object>;
                            if (one == null) continue;
                            c.Profiles[kv.Key] = new ServerProfile(
                                J.Str(one, "host", "127.0.0.1"), J.Int(one, "port", 26900),
                                J.Str(one, "name", "PelnoVio"));
                        }
                    }

                    // Активный профиль — одно поле; старый конфиг без «profile» = prod.
                    string act = J.Str(o, "profile", DefaultProfile);
                    // An unknown name falls back to prod, which exists because built-ins are never
                    // removed, so the p below cannot be null.
                    if (c.FindProfile(act) == null) act = DefaultProfile;
                    c.ActiveProfile = act.ToLowerInvariant();
                    var p = c.FindProfile(act);
                    c.ServerHost = p.Host;
                    c.ServerPort = p.Port;
                    c.ServerName = p.Name;

                    // Явные старые адреса серверов читаем; адреса известных профилей отбрасываем.
                    bool hadProfile = o.ContainsKey("profile");
                    if (o.ContainsKey("serverHost") || o.ContainsKey("serverPort"))
                    {
                        string h = J.Str(o, "serverHost", c.ServerHost);
                        int po = J.Int(o, "serverPort", c.ServerPort);
                        // Известный адрес профиля снимаем, но только без явного «profile».
                        bool garbage = !hadProfile && c.IsKnownAddress(h, po);
                        if (!garbage)
                        {
                            c.ServerHost = h;
                            c.ServerPort = po;
                            c.ServerName = J.Str(o, "serverName", c.ServerName);
                            c.ServerFromCliOrConfig = true;
                        }
                        else Log.Info("launcher.cfg.json: старый авто-адрес "
                            + h + ":" + po + " заменён профилем " + c.ActiveProfile);
                    }
                }
                else c.UseProfile(DefaultProfile);
            }
            catch (Exception e)
            {
                // A read or parse error keeps whatever fields were already read and falls back to
                // prod; a failure there is swallowed as well.
                Log.Warn("не прочитал launcher.cfg.json: " + e.Message);
                try { c.UseProfile(DefaultProfile); } catch { }
            }
            // These run after the try, so they hold on every path Load takes; an empty installDir
            // from the file is replaced by the default folder.
            c.BaseUrl = NormalizeBase(c.BaseUrl);
            if (string.IsNullOrEmpty(c.InstallDir)) c.InstallDir = DefaultInstallDir;
            return c;
        }

        public static Config FromOptions(CliOptions o)
        {
            var c = Config.Load();
            if (o == null) return c;
            // Only the font choice is saved at once; the other command-line values live only in
            // this instance unless something calls Save later.
            if (!string.IsNullOrEmpty(o.Font))
            {
                c.FontSize = o.Font == "brand" ? "brand"
                    : o.Font == "large" ? "large"
                    : o.Font == "compat" ? "compat"
                    : "normal";
                c.FontChosen = true;
                try { c.Save(); } catch { }
            }
            // GetFullPath resolves a relative folder against the current working directory.
            if (!string.IsNullOrEmpty(o.Dir)) { c.InstallDir = Path.GetFullPath(o.Dir); c.InstallDirFromCli = true; }
            if (!string.IsNullOrEmpty(o.BaseUrl)) { c.BaseUrl = NormalizeBase(o.BaseUrl); c.BaseUrlFromCli = true; }
            if (!string.IsNullOrEmpty(o.Resolution)) c.Resolution = o.Resolution;
            if (o.DpiLarge) c.DpiLarge = true;
            if (!string.IsNullOrEmpty(o.BotLogin)) c.BotLogin = o.BotLogin;
            if (!string.IsNullOrEmpty(o.BotChar)) c.BotChar = o.BotChar;
            if (!string.IsNullOrEmpty(o.BotMap)) c.BotMap = o.BotMap;
            if (!string.IsNullOrEmpty(o.BotRole)) c.BotRole = o.BotRole;
            if (o.BotRules) c.BotRulesAccepted = true;
            if (!string.IsNullOrEmpty(o.BotFarmItems)) c.BotFarmItems = o.BotFarmItems;
            if (o.BotFarmZeny) c.BotFarmZeny = true;
            if (o.BotFarmAuto) c.BotFarmAuto = true;
            if (!string.IsNullOrEmpty(o.BotAttackSkill)) c.BotAttackSkill = o.BotAttackSkill;
            if (!string.IsNullOrEmpty(o.RenderScale)) c.RenderScale = o.RenderScale;
            // The profile is applied before the server option, so when both are given the explicit
            // address wins while ActiveProfile still names the profile.
            if (!string.IsNullOrEmpty(o.Profile)) { c.UseProfile(o.Profile); c.ProfileFromCli = true; }
            if (!string.IsNullOrEmpty(o.Server))
            {
                // host:port
                string h = o.Server; int p = c.ServerPort;
                int i = o.Server.LastIndexOf(':');
                if (i > 0)
                {
                    h = o.Server.Substring(0, i);
                    int parsed;
                    if (int.TryParse(o.Server.Substring(i + 1), out parsed)) p = parsed;
                }
                // Marked explicit so Save writes this address into the file.
                c.ServerHost = h; c.ServerPort = p; c.ServerFromCliOrConfig = true; c.ServerFromCli = true;
            }
            return c;
        }

        /// <summary>Задать адрес сервера; если он совпал с профилем — подтянуть имя и активный профиль.</summary>
        public void SetAddress(string host, int port, string name)
        {
            ServerHost = host; ServerPort = port;
            if (!string.IsNullOrEmpty(name)) ServerName = name;
            // Если адрес совпал с профилем — подтянем его имя и активный профиль, а не будем
            // считать это «свободным» адресом; иначе адрес явный и сохраняется в конфиге.
            bool matched = false;
            foreach (var kv in Profiles)
                if (kv.Value.Host == host && kv.Value.Port == port)
                {
                    ActiveProfile = kv.Key.ToLowerInvariant();
                    ServerName = kv.Value.Name;
                    matched = true;
                    break;
                }
            // On Save, a matched address is stored only as the profile name, while an unmatched
            // one is written out in full.
            ServerFromCliOrConfig = !matched;
        }

        public void Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(ConfigPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var o = new Dictionary<string, object>();
                o["installDir"] = InstallDir;
                o["baseUrl"] = BaseUrl;
                o["profile"] = ActiveProfile;
                var pr = new Dictionary<string, object>();
                foreach (var kv in Profiles)
                {
                    var one = new Dictionary<string, object>();
                    one["host"] = kv.Value.Host; one["port"] = kv.Value.Port; one["name"] = kv.Value.Name;
                    // Profile names are lower-cased on write.
                    pr[kv.Key.ToLowerInvariant()] = one;
                }
                o["profiles"] = pr;
                // The address is written only when it did not come from a profile; this is how
                // Load tells explicit addresses apart from profile copies.
                if (ServerFromCliOrConfig)
                {
                    o["serverHost"] = ServerHost;
                    o["serverPort"] = ServerPort;
                    o["serverName"] = ServerName;
                }
                o["resolution"] = Resolution;
                o["windowed"] = Windowed;
                o["autoCheckLauncher"] = AutoCheckLauncher;
                o["fontSize"] = FontSize;
                o["botLogin"] = BotLogin;
                o["botPasswordEnc"] = BotPasswordEnc;
                o["botChar"] = BotChar;
                o["botMap"] = BotMap;
                o["botRole"] = BotRole;
                o["botRulesAccepted"] = BotRulesAccepted;
                o["botHp"] = BotHp;
                o["botSp"] = BotSp;
                o["botLoot"] = BotLoot;
                o["botSell"] = BotSell;
                o["botSkills"] = BotSkills;
                o["botRoute"] = BotRoute;
                o["botFarmItems"] = BotFarmItems;
                o["botFarmZeny"] = BotFarmZeny;
                o["botFarmAuto"] = BotFarmAuto;
                o["botAttackSkill"] = BotAttackSkill;
                o["fontChosen"] = FontChosen;
                o["dpiLarge"] = DpiLarge;
                o["renderScale"] = RenderScale;
                if (!string.IsNullOrEmpty(DpiBackup)) o["dpiBackup"] = DpiBackup;
                // Writing to .tmp first leaves the old file whole if serialisation or the write
                // fails. Between the delete and the move there is still a moment when no config
                // file exists.
                string tmp = ConfigPath + ".tmp";
                File.WriteAllText(tmp, J.Serialize(o), new UTF8Encoding(false));
                if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
                File.Move(tmp, ConfigPath);
            }
            catch (Exception e)
            {
                // Errors are only logged, and callers get no sign that the save failed.
                Log.Warn("не сохранил launcher.cfg.json: " + e.Message);
            }
        }
    }

    /// <summary>Понятная ошибка для игрока с необязательной подсказкой.</summary>
    public class LauncherException : Exception
    {
        /// <summary>
        /// Optional extra text shown alongside the message, such as the profile list from
        /// UseProfile; null when none is given.
        /// </summary>
        public readonly string Hint;
        public LauncherException(string message) : base(message) { Hint = null; }
        public LauncherException(string message, string hint) : base(message) { Hint = hint; }
    }
}
