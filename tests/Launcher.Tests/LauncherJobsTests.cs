/*
 * Runs the launcher's real jobs against a sample site served over HTTP on loopback. SampleSite,
 * shared by the whole class as a fixture, generates samples "a" and "b" with Python scripts,
 * starts a server on a free port, and waits until it answers. Each test builds Options through
 * Options.Parse as the command line would, boots a LauncherCore, sends commands, and waits in Idle
 * by polling State until no job is running and the main button has a mode again. The checks then
 * read the game folder, the local manifest, the shared cache and the served files directly.
 * Install is the common first step: boot, expect notInstalled, press the primary button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using PelnoVio.Launcher;
using PelnoVio.Tests;
using Xunit;

namespace PelnoVio.Launcher.Tests
{
    /// <summary>
    /// The game site stand-in for the launcher: stubs/site/make_sample.py writes two samples (the
    /// second with ru.grf at revision 2) under one folder, and stubs/site/serve.py serves that folder
    /// on a free loopback port for the whole test class.
    /// </summary>
    public sealed class SampleSite : IDisposable
    {
        /// <summary>
        /// One folder holds both samples under "a" and "b"; it is deleted on Dispose.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "l3-site-" + Guid.NewGuid().ToString("N"));
        public readonly string BaseUrl;
        readonly Process server;

        public SampleSite()
        {
            string stubs = Stubs.Dir();
            // The port is chosen first so BaseUrl can be written into the samples through --base
            // before the server starts.
            int port = Stubs.FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            string maker = Path.Combine(stubs, "site", "make_sample.py");
            Stubs.Python(maker, "\"" + Path.Combine(Root, "a") + "\" --base " + BaseUrl + "a --grf-mb 1", true);
            Stubs.Python(maker, "\"" + Path.Combine(Root, "b") + "\" --base " + BaseUrl + "b --grf-mb 1 --component-rev 2", true);
            server = Stubs.Python(Path.Combine(stubs, "site", "serve.py"), "--root \"" + Root + "\" --port " + port, false);
            // A partial archive left in the shared cache by an interrupted run would be resumed.
            try { File.Delete(Path.Combine(AppConfig.CacheDir, "client.7z")); } catch { }
            // Up to 50 tries, each a 1000 ms request followed by a 100 ms pause on failure; the
            // first answer returns from the constructor, otherwise the constructor throws.
            for (int i = 0; i < 50; i++)
            {
                try { Http.GetText(BaseUrl + "a/status.json", 1000); return; }
                catch { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("serve.py did not start");
        }

        public string Url(string rel) { return BaseUrl + rel; }
        /// <summary>
        /// Maps a site path written with forward slashes to its file on disk, so tests can read
        /// what is served without HTTP.
        /// </summary>
        public string Local(string rel) { return Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar)); }

        public void Dispose()
        {
            // Both steps are best effort; errors are swallowed so Dispose never throws.
            try { server.Kill(); server.WaitForExit(3000); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// The launcher's jobs against the served sample: LauncherCore driven through Command and its
    /// emit callback, as the web window drives it, and HeadlessRunner for --install.
    /// </summary>
    [Collection("launcher cache")]
    public class LauncherJobsTests : IClassFixture<SampleSite>, IDisposable
    {
        readonly SampleSite site;
        readonly string root = Path.Combine(Path.GetTempPath(), "l3-jobs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only root is created in the constructor, so every install starts from a missing game
        /// folder.
        /// </summary>
        readonly string dir;
        readonly List<Dictionary<string, object>> sent = new List<Dictionary<string, object>>();

        public LauncherJobsTests(SampleSite site)
        {
            this.site = site;
            dir = Path.Combine(root, "game");
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch { }
        }

        /// <summary>Options as the command line gives them, pointed at sample "a" (or the given manifest).</summary>
        Options Opt(string manifest, params string[] extra)
        {
            // --offline and --no-shortcut are always present; a null manifest means sample "a"'s
            // manifest, and extra switches are appended after these.
            var args = new List<string>
            {
                "--dir", dir, "--source", site.Url("a/download.json"), "--manifest", manifest ?? site.Url("a/launcher/manifest.json"),
                "--status", site.Url("a/status.json"), "--offline", "--no-shortcut"
            };
            args.AddRange(extra);
            return Options.Parse(args.ToArray());
        }

        LauncherCore Boot(Options opt)
        {
            // Same emit and inline dispatch as the core tests; these tests read results through
            // State rather than from sent.
            var core = new LauncherCore(opt, json =>
            {
                lock (sent) sent.Add(J.Obj(J.Parse(json)));
                return true;
            }, a => a());
            core.Boot();
            return core;
        }

        /// <summary>Sends one command and waits until the core is idle again.</summary>
        static Dictionary<string, object> Do(LauncherCore core, string cmd)
        {
            core.Command("{\"cmd\":\"" + cmd + "\"}");
            // The result comes from Idle polling State, not from the emitted messages.
            return Idle(core);
        }

        /// <summary>
        /// Waits until the core has finished its work: boot is over, nothing is running, and the
        /// main button is assigned again (or an error is shown). Returns that state.
        /// </summary>
        static Dictionary<string, object> Idle(LauncherCore core)
        {
            // A 40 second deadline; the timeout message carries the phase and title the core is
            // stuck at.
            DateTime until = DateTime.Now.AddSeconds(40);
            while (true)
            {
                Dictionary<string, object> s = core.State();
                string phase = J.Str(s, "phase", "");
                // A cancel control that is shown counts as work still running.
                bool busy = J.Bool(J.ObjOrNull(s, "controls"), "cancel", false);
                // Done means past boot and checking, nothing cancellable, and either a main-button
                // mode or an error phase. For example, phase "ready" with mode "play" returns,
                // while a phase with mode "none" and no error keeps polling.
                if (phase != "boot" && phase != "checking" && !busy && (Mode(s) != "none" || phase == "error")) return s;
                if (DateTime.Now > until) throw new TimeoutException("core stuck at " + phase + ": " + J.Str(s, "title", ""));
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// "none" when the state has no primary object or that object has no mode.
        /// </summary>
        static string Mode(Dictionary<string, object> s) { return J.Str(J.ObjOrNull(s, "primary"), "mode", "none"); }

        /// <summary>
        /// Paths are written with backslashes, as in "savedata\\OptionInfo.lua", and converted to
        /// the platform separator.
        /// </summary>
        string At(string rel) { return Path.Combine(dir, rel.Replace('\\', Path.DirectorySeparatorChar)); }

        static Dictionary<string, object> ReadJson(string path)
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
        }

        /// <summary>sha256 of a served component, from the sample's manifest ("a" or "b").</summary>
        string ServedComponentSha(string sample, string name)
        {
            // Walks the manifest's components array by name; returns null when no component has
            // that name.
            foreach (object o in (object[])ReadJson(site.Local(sample + "/launcher/manifest.json"))["components"])
            {
                var c = (Dictionary<string, object>)o;
                if ((string)c["name"] == name) return (string)c["sha256"];
            }
            return null;
        }

        string ServedClientSha()
        {
            // The first entry of download.json's files list is taken as the client archive.
            return (string)((Dictionary<string, object>)((object[])ReadJson(site.Local("a/download.json"))["files"])[0])["sha256"];
        }

        /// <summary>Installs sample "a" into dir through the main button; returns the final state.</summary>
        Dictionary<string, object> Install()
        {
            // The empty folder must be reported as notInstalled before the primary button is
            // pressed.
            LauncherCore core = Boot(Opt(null, "--skip-scan"));
            Assert.Equal("notInstalled", J.Str(Idle(core), "phase", ""));
            return Do(core, "primary");
        }

        [Fact]
        public void Install_EmptyFolder_ThroughPrimary_EndsReady_WithFilesClientinfoAndArchiveSha()
        {
            Dictionary<string, object> s = Install();

            Assert.Null(J.ObjOrNull(s, "error"));
            Assert.Equal("ready", J.Str(s, "phase", ""));
            Assert.Equal("play", Mode(s));
            foreach (string f in new[] { "Ragnarok.exe", "data.grf", "rdata.grf", "prerenewal.grf", "DDraw.dll", "ru.grf", "savedata\\OptionInfo.lua" })
                Assert.True(File.Exists(At(f)), f);
            // The host read from the installed client's client info must be the one the sample was
            // made with.
            Assert.Equal("play.example", Installer.ReadClientInfoHost(dir));
            Dictionary<string, object> mf = Installer.LoadManifest(dir);
            // The local manifest must record the sha256 of the archive and of each component
            // exactly as the site serves them.
            Assert.Equal(ServedClientSha(), Installer.ManifestClientSha(mf));
            Assert.Equal(ServedComponentSha("a", "ru.grf"), Installer.ManifestComponentSha(mf, "ru.grf"));
            // After a successful install the downloaded archive is no longer in the shared cache.
            Assert.False(File.Exists(Path.Combine(AppConfig.CacheDir, "client.7z")));
        }

        [Fact]
        public void Install_WithoutManifest_StillEndsReady()
        {
            // The manifest URL here points at none.json under sample "a" instead of its
            // manifest.json.
            LauncherCore core = Boot(Opt(site.Url("a/launcher/none.json"), "--skip-scan"));
            Assert.Equal("notInstalled", J.Str(Idle(core), "phase", ""));
            Dictionary<string, object> s = Do(core, "primary");
            Assert.Null(J.ObjOrNull(s, "error"));
            Assert.Equal("play", Mode(s));
        }

        [Fact]
        public void Launch_WithAutoFitOff_KeepsThePlayersScreenSettings()
        {
            Install();
            string lua = At("savedata\\OptionInfo.lua");
            // The regex sets WIDTH to 1000, a value the launcher would not pick itself, so any
            // rewrite of the file shows up below.
            File.WriteAllText(lua, Regex.Replace(File.ReadAllText(lua), "\\[\"WIDTH\"\\] = \\d+", "[\"WIDTH\"] = 1000"));
            string mine = File.ReadAllText(lua);
            // saved is written back in finally, so the settings after the test match those before
            // it.
            AppConfig saved = AppConfig.Load();
            AppConfig cfg = AppConfig.Load();
            cfg.AutoScreen = false;
            LaunchResult r = null;
            // The game started by Run is killed in finally whenever a pid came back.
            try { r = GameLauncher.Run(dir, Opt(null, "--gfx-variant", "d3d11", "--launch-timeout", "20"), cfg, null, null, null); }
            finally
            {
                saved.Save();
                if (r != null && r.Pid > 0) try { Process.GetProcessById(r.Pid).Kill(); } catch { }
            }
            Assert.True(r.Ok);
            // With AutoScreen off the options file must stay byte for byte as the player left it.
            Assert.Equal(mine, File.ReadAllText(lua));
        }

        [Fact]
        public void CheckFiles_AfterComponentDeleted_ShowsRepairError_AndRepairBringsItBack()
        {
            Install();
            // A fresh boot after the delete still reports ready; the missing DDraw.dll is found
            // only by checkFiles.
            File.Delete(At("DDraw.dll"));
            LauncherCore core = Boot(Opt(null, "--skip-scan"));
            Assert.Equal("ready", J.Str(Idle(core), "phase", ""));

            Dictionary<string, object> s = Do(core, "checkFiles");
            Dictionary<string, object> err = J.ObjOrNull(s, "error");
            Assert.NotNull(err);
            // The error offers repair, which the next command uses.
            Assert.True(J.Bool(err, "repair", false));

            s = Do(core, "repair");
            Assert.Null(J.ObjOrNull(s, "error"));
            Assert.Equal("ready", J.Str(s, "phase", ""));
            // Repair restores the served bytes, and a second checkFiles then passes with phase
            // ready.
            Assert.Equal(ServedComponentSha("a", "DDraw.dll"), Hasher.Sha256(At("DDraw.dll"), null, CancellationToken.None));
            Assert.Equal("ready", J.Str(Do(core, "checkFiles"), "phase", ""));
        }

        [Fact]
        public void Client_InAnotherFolder_IsFound_AndUseExistingAdoptsIt()
        {
            // A plain client (no components, no local manifest) unpacked from the served archive.
            string other = Path.Combine(root, "other");
            // The served archive is unpacked with the 7z command line; a nonzero exit code fails
            // the test.
            var psi = new ProcessStartInfo("7z", "x \"" + site.Local("a/pelnovio-client.7z") + "\" -o\"" + other + "\" -y");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); }

            // --client names the other folder; without --skip-scan, boot can report it as a found
            // client.
            LauncherCore core = Boot(Opt(null, "--client", other));
            Dictionary<string, object> s = Idle(core);
            Assert.Equal("foundClient", J.Str(s, "phase", ""));
            // The found folder is compared after NormalizePath, the form in which the core reports
            // it.
            Assert.Equal(Installer.NormalizePath(other), J.Str(J.ObjOrNull(s, "found"), "dir", ""));
            Assert.Equal("install", Mode(s));

            s = Do(core, "useExisting");
            Assert.Null(J.ObjOrNull(s, "error"));
            Assert.Equal("play", Mode(s));
            // Adoption fills the game folder, including the ru.grf component, records adoptedFrom
            // in the manifest, and leaves the source folder in place.
            Assert.True(File.Exists(At("Ragnarok.exe")));
            Assert.True(File.Exists(At("ru.grf")));
            Dictionary<string, object> mf = Installer.LoadManifest(dir);
            Assert.Equal(Installer.NormalizePath(other), J.Str(mf, "adoptedFrom", ""));
            Assert.Equal(ServedClientSha(), Installer.ManifestClientSha(mf));
            Assert.True(File.Exists(Path.Combine(other, "Ragnarok.exe")));
        }

        [Fact]
        public void ManifestWithNewComponent_OffersFileUpdate_AndPrimaryFetchesOnlyIt()
        {
            Install();
            // data.grf's write time is taken before the update to show later that it was not
            // rewritten.
            DateTime grfTime = File.GetLastWriteTimeUtc(At("data.grf"));
            // Sample "b"'s manifest lists ru.grf at revision 2, so the installed copy from "a" is
            // out of date.
            LauncherCore core = Boot(Opt(site.Url("b/launcher/manifest.json"), "--skip-scan"));
            Dictionary<string, object> s = Idle(core);
            Assert.Equal("update", Mode(s));
            Assert.Equal("ОБНОВИТЬ ФАЙЛЫ", J.Str(J.ObjOrNull(s, "primary"), "label", ""));

            s = Do(core, "primary");
            Assert.Null(J.ObjOrNull(s, "error"));
            Assert.Equal("play", Mode(s));
            string rev2 = ServedComponentSha("b", "ru.grf");
            // The two revisions must differ, or the equality checks below would prove nothing.
            Assert.NotEqual(ServedComponentSha("a", "ru.grf"), rev2);
            Assert.Equal(rev2, Hasher.Sha256(At("ru.grf"), null, CancellationToken.None));
            Assert.Equal(rev2, Installer.ManifestComponentSha(Installer.LoadManifest(dir), "ru.grf"));
            // An untouched timestamp on data.grf shows that only ru.grf was fetched.
            Assert.Equal(grfTime, File.GetLastWriteTimeUtc(At("data.grf")));
        }

        [Fact]
        public void LauncherSelfUpdate_DownloadsAndChecksSha_AndRunNowFailsOnWrongSha()
        {
            Options opt = Opt(null);
            // The manifest is fetched with a 10000 ms timeout.
            LauncherManifest man = Remote.FetchManifest(opt.ManifestUrl, 10000);
            string exe = Updater.Download(opt, man.Launcher);
            Assert.Equal(man.Launcher.Sha256, Hasher.Sha256(exe, null, CancellationToken.None));
            // The downloaded exe must also match the served file's size.
            Assert.Equal(new FileInfo(site.Local("a/launcher/PelnoVio.Launcher.exe")).Length, new FileInfo(exe).Length);
            File.Delete(exe);

            // The same entry with another sha256: RunNow stops at the check, before any hand-over.
            string bad = Path.Combine(root, "manifest.json");
            // A local copy of the manifest with a sha256 that matches no served file; ManifestUrl
            // is switched to it.
            File.WriteAllText(bad, File.ReadAllText(site.Local("a/launcher/manifest.json")).Replace(man.Launcher.Sha256, new string('0', 64)));
            opt.ManifestUrl = bad;
            // RunNow returns 1, and nothing is left at the path where Download had put the exe.
            Assert.Equal(1, Updater.RunNow(opt));
            Assert.False(File.Exists(exe));
        }

        [Fact]
        public void HeadlessInstall_InstallsAndStartsTheGame_Exits0_WithItsWindow()
        {
            var pids = new List<int>();
            // Collects the pid from each game-start log line so the finally block can kill those
            // processes.
            Action<string> onLog = l =>
            {
                Match m = Regex.Match(l, "Ragnarok\\.exe запущен: pid (\\d+)");
                if (m.Success) lock (pids) pids.Add(int.Parse(m.Groups[1].Value));
            };
            // The handler is removed in finally, so later tests do not feed this list.
            Log.Line += onLog;
            try
            {
                string line;
                // --no-gfx-fix and a 20 second launch timeout are passed along with --install and
                // --skip-scan.
                int code = HeadlessRunner.Run(Opt(null, "--install", "--skip-scan", "--launch-timeout", "20", "--no-gfx-fix"), out line);
                Assert.True(File.Exists(At("Ragnarok.exe")));
                Assert.Equal(ServedClientSha(), Installer.ManifestClientSha(Installer.LoadManifest(dir)));
                // Exactly one game start must have been logged.
                lock (pids) Assert.Single(pids);
                // The game's window is found through user32 (stubs/user32 on X11 here).
                Assert.Equal(0, code);
                Assert.Contains("игра запущена", line);
                Assert.Contains("окно \"Ragnarok\"", line);
            }
            finally
            {
                Log.Line -= onLog;
                // Every game process seen in the log is killed, whatever the asserts did.
                lock (pids) foreach (int pid in pids) { try { Process.GetProcessById(pid).Kill(); } catch { } }
            }
        }

        [Fact]
        public void HeadlessInstall_FreeBytesTooSmall_Exits1_WithDiskError_AndDownloadsNothing()
        {
            string line;
            // --free-bytes overrides the measured free space with 1048576 bytes, so the space
            // check fails before anything is downloaded.
            int code = HeadlessRunner.Run(Opt(null, "--install", "--skip-scan", "--free-bytes", "1048576"), out line);
            Assert.Equal(1, code);
            Assert.Contains("Мало места на диске", line);
            Assert.False(File.Exists(At("Ragnarok.exe")));
            // Neither the game nor an archive in the shared cache may exist after the refusal.
            Assert.False(File.Exists(Path.Combine(AppConfig.CacheDir, "client.7z")));
        }

        [Fact]
        public void HeadlessInstall_DiskFullWhileUnpacking_Exits1_WithDiskError()
        {
            // data.grf leads to /dev/full, where every write fails as on a full disk.
            Directory.CreateDirectory(dir);
            // The link is made with ln, so this test needs a Unix system that has /dev/full.
            Process.Start("ln", "-s /dev/full \"" + At("data.grf") + "\"").WaitForExit();
            string line;
            // A large free-bytes override lets the space check pass, so the failure comes from the
            // write itself.
            int code = HeadlessRunner.Run(Opt(null, "--install", "--skip-scan", "--free-bytes", "100000000000"), out line);
            Assert.Equal(1, code);
            Assert.Contains("Мало места на диске", line);
        }
    }
}
