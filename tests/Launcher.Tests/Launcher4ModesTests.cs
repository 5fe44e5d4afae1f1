/*
 * Tests launcher 4's repair, bot start, the exe's exit code, the UI bridge, the unpacked page
 * payload, the news feed, the self-update version check and game option edits. These tests share
 * the Sample4Site server, and each test instance gets its own temp client folder. Cfg builds a
 * config for that folder from any base URL, which lets the news test use an unreachable server.
 */
extern alias L4;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using L4::PelnoVio.Launcher4;
using Xunit;

namespace PelnoVio.Launcher4.Tests
{
    /// <summary>Repair, bot-start, News, SelfUpdate and GameOptions of launcher 4 (site: Sample4Site).</summary>
    public class Launcher4ModesTests : IClassFixture<Sample4Site>, IDisposable
    {
        readonly Sample4Site site;
        readonly string dir = Path.Combine(Path.GetTempPath(), "l4-modes-" + Guid.NewGuid().ToString("N"));

        public Launcher4ModesTests(Sample4Site site)
        {
            this.site = site;
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        Config Cfg(string baseUrl)
        {
            return Config.FromOptions(CliOptions.Parse(new[] { "--dir", dir, "--base-url", baseUrl, "--profile", "staging" }));
        }

        string At(string rel) { return Path.Combine(dir, rel.Replace('\\', Path.DirectorySeparatorChar)); }

        [Fact]
        public void Repair_RefetchesChangedFile_QuarantinesExtra_KeepsProtected()
        {
            Config cfg = Cfg(site.BaseUrl);
            // Apply installs the full release. The test then changes one listed file, adds an
            // unlisted file, and adds bot and log files that repair must keep.
            new Updater(cfg, new UpdateStatus()).Apply(false);
            File.WriteAllText(At("data\\msgstringtable.txt"), "changed");
            Directory.CreateDirectory(At("data\\extra"));
            File.WriteAllText(At("data\\extra\\old.txt"), "extra");
            Directory.CreateDirectory(At("bot"));
            File.WriteAllText(At("bot\\accounts.json"), "[]");
            // The default client folder is the launchers' own folder too.
            Directory.CreateDirectory(At("logs"));
            File.WriteAllText(At("logs\\launcher.log"), "log");

            // Expected: 9 files checked and 1 downloaded (the changed text file). Only the extra
            // file is deleted, and it is moved into the quarantine folder under its relative path.
            // The bot and log files stay where they are.
            RepairResult r = Repair.Run(cfg, new UpdateStatus(), delegate { });

            Assert.True(r.Ok, string.Join("; ", r.Errors));
            Assert.True(r.VerifiedClean);
            Assert.Equal(9, r.Checked);
            Assert.Equal(1, r.Downloaded);
            Assert.Equal(new[] { "data\\extra\\old.txt" }, r.DeletedFiles.ToArray());
            Assert.False(File.Exists(At("data\\extra\\old.txt")));
            Assert.Equal("extra", File.ReadAllText(Path.Combine(r.QuarantineDir, "data", "extra", "old.txt")));
            Assert.True(File.Exists(At("bot\\accounts.json")));
            Assert.True(File.Exists(At("logs\\launcher.log")));
        }

        [Fact]
        public void BotStart_RefusedWithoutRules_StartsWithThem()
        {
            string[] args = { "bot-start", "--dir", dir, "--base-url", site.BaseUrl, "--profile", "staging", "--bot-login", "tester", "--bot-pass", "secret" };
            // Without --bot-rules, bot-start refuses and exits 1.
            Assert.Equal(1, Cli.Run(CliOptions.Parse(args)));
            // Nothing is downloaded before the rules check.
            Assert.False(Directory.Exists(At("bot")));
            try
            {
                // With --bot-rules the bot package is downloaded and started. The finally block
                // stops that process, which keeps running after Cli.Run returns.
                Assert.Equal(0, Cli.Run(CliOptions.Parse(args.Concat(new[] { "--bot-rules" }).ToArray())));
                Assert.True(File.Exists(At("bot\\python\\python.exe")));
                Assert.True(File.Exists(At("bot\\lightbot.py")));
            }
            finally { BotManager.Stop(Cfg(site.BaseUrl)); }
        }

        [Fact]
        public void Exe_RunsTheModeAndReturnsItsExitCode()
        {
            // Runs the launcher assembly as a separate process, so the check mode's result must
            // arrive as the process exit code.
            var psi = new System.Diagnostics.ProcessStartInfo(typeof(Cli).Assembly.Location,
                "check --quiet --dir \"" + dir + "\" --base-url " + site.BaseUrl + " --profile staging");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // All output is read before WaitForExit, so a full output pipe cannot hold up the
                // child process.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                // An empty folder: the plan has work, so check gives 2.
                Assert.Equal(2, p.ExitCode);
                Assert.Contains("Раздача: " + site.BaseUrl, output);
            }
        }

        [Fact]
        public void UiBridge4_ChecksOnBoot_UpdatesOnCommand_AndPassesWindowCommands()
        {
            var sent = new System.Collections.Generic.List<string>();
            var window = new System.Collections.Generic.List<string>();
            // Send collects every JSON message, Ui runs actions inline instead of on a UI thread,
            // and Window records window commands. The until helper polls up to 300 times, 100 ms
            // apart.
            var bridge = new UiBridge4(Cfg(site.BaseUrl), CliOptions.Parse(new[] { "--no-shortcuts" }));
            bridge.Send = json => { lock (sent) sent.Add(json); return true; };
            bridge.Ui = a => a();
            bridge.Window = cmd => window.Add(cmd);
            Func<string, bool> seen = text => { lock (sent) return sent.Any(s => s.Contains(text)); };
            Func<Func<bool>, bool> until = cond =>
            {
                for (int i = 0; i < 300 && !cond(); i++) System.Threading.Thread.Sleep(100);
                return cond();
            };
            Func<string, bool> wait = text => until(() => seen(text));
            // The last state sent says no operation runs, so the next command is taken.
            Func<bool> idle = () => until(() => { lock (sent) return sent.Last(s => s.Contains("\"type\":\"state\"")).Contains("\"busy\":\"\""); });

            // Boot checks the still-empty folder, so the messages must report the client as not
            // installed.
            bridge.Boot();
            Assert.True(wait("Клиент не установлен") && idle());
            // The client completed since boot: "update" plans afresh and downloads nothing.
            new Updater(Cfg(site.BaseUrl), new UpdateStatus()).Apply(false);
            bridge.Command("{\"cmd\":\"update\"}");
            Assert.True(wait("качать нечего") && idle());
            // Deleting data.grf gives the next update command a real download to do.
            File.Delete(At("data.grf"));
            bridge.Command("{\"cmd\":\"update\"}");
            Assert.True(wait("Клиент обновлён"));
            Assert.True(File.Exists(At("data.grf")));
            bridge.Command("{\"cmd\":\"min\"}");
            bridge.Command("{\"cmd\":\"drag\"}");
            bridge.Command("{\"cmd\":\"show\"}");
            // Window commands go straight to Window in the order they were sent.
            Assert.Equal(new[] { "min", "drag", "show" }, window.ToArray());
            string why;
            // No update is prepared on exit here.
            Assert.False(bridge.PrepareUpdateOnExit(out why));
        }

        [Fact]
        public void Payload4_UnpacksThePageAndTheLoader_WithItsMarker()
        {
            // Deleting the marker forces Ensure to unpack again. It must then recreate the marker,
            // the page containing botTopBtn, and a non-empty loader dll.
            string marker = Path.Combine(Payload4.Root, ".ok");
            if (File.Exists(marker)) File.Delete(marker);
            Payload4.Ensure();
            Assert.True(File.Exists(marker));
            Assert.Contains("botTopBtn", File.ReadAllText(Path.Combine(Payload4.WebDir, "index.html")));
            Assert.True(new FileInfo(Path.Combine(Payload4.BinDir, "WebView2Loader.dll")).Length > 0);
        }

        [Fact]
        public void NewsLoad_ReadsFeed_AndReportsAnUnreachableServer()
        {
            // The sample site's feed loads with no error, two items, and the first item's date and
            // the feed link as the sample writes them.
            NewsFeed feed = News.Load(Cfg(site.BaseUrl));
            Assert.Null(feed.Error);
            Assert.Equal(2, feed.Items.Count);
            Assert.Equal("2026-01-15", feed.Items[0].Date);
            Assert.Equal("https://portal.example/news", feed.Link);

            // An unreachable server yields an empty item list and an error text rather than an
            // exception.
            NewsFeed down = News.Load(Cfg("http://127.0.0.1:9/"));
            Assert.Empty(down.Items);
            Assert.False(string.IsNullOrEmpty(down.Error));
        }

        [Fact]
        public void SelfUpdateIsNewer_ComparesNumbersPartByPart()
        {
            // Parts compare as numbers, so 10 beats 9. "4.0" is not newer than "4.0.0", and a
            // version that is not a number is never newer.
            Assert.True(SelfUpdate.IsNewer("4.0.1", "4.0.0"));
            Assert.True(SelfUpdate.IsNewer("4.0.10", "4.0.9"));
            Assert.False(SelfUpdate.IsNewer("4.0", "4.0.0"));
            Assert.False(SelfUpdate.IsNewer("3.9.9", "4.0.0"));
            Assert.False(SelfUpdate.IsNewer("новая", "4.0.0"));
        }

        [Fact]
        public void GameOptions_RewritesOwnKeys_KeepsOtherLines()
        {
            Directory.CreateDirectory(At("savedata"));
            string lua = At("savedata\\OptionInfo.lua");
            // The file has one key that the graphics settings leave alone (BGM_Volume) and one
            // they set (WIDTH).
            File.WriteAllText(lua, "OptionInfoList = {}\nOptionInfoList[\"BGM_Volume\"] = 80\nOptionInfoList[\"WIDTH\"] = 1024\n");
            Config cfg = Cfg(site.BaseUrl);
            cfg.Resolution = "1280x720";
            cfg.Windowed = true;
            cfg.RenderScale = "off";

            // The 1280x720 resolution becomes WIDTH 1280 and HEIGHT 720, and Windowed true becomes
            // ISFULLSCREENMODE 0. WIDTH must appear only once, so its old line is replaced, not
            // duplicated.
            GameOptions.ApplyGraphics(cfg);
            string txt = File.ReadAllText(lua);
            Assert.Contains("OptionInfoList[\"BGM_Volume\"] = 80\n", txt);
            Assert.Single(Regex.Matches(txt, "\"WIDTH\""));
            Assert.Contains("OptionInfoList[\"WIDTH\"] = 1280\n", txt);
            Assert.Contains("OptionInfoList[\"HEIGHT\"] = 720\n", txt);
            Assert.Contains("OptionInfoList[\"ISFULLSCREENMODE\"] = 0\n", txt);
            // Without RenderScale "auto" the launch-time fit leaves the size alone.
            Assert.Null(GameOptions.ApplyAutoScaleOnly(cfg));
        }
    }
}
