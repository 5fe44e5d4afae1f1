/*
 * Drives LauncherCore the way the web window does: commands go in as JSON strings through Command,
 * and every message the core emits is parsed into a dictionary and appended to sent. NewCore
 * passes an inline dispatcher, so work handed to the dispatcher runs on the calling thread.
 * Offline writes the three site files as local paths and points Options at a game folder that does
 * not exist. Last reads the newest message of a type back out of sent. The boot tests wait for the
 * first status message as the sign that boot has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PelnoVio.Launcher;
using Xunit;

namespace PelnoVio.Launcher.Tests
{
    /// <summary>
    /// LauncherCore as the web window drives it: commands in, JSON messages out through the
    /// emit callback, with a dispatch that runs inline.
    /// </summary>
    [Collection("launcher cache")]
    public class LauncherCoreTests : IDisposable
    {
        /// <summary>
        /// A fresh folder name per instance; xUnit builds a new instance for each test, so each
        /// test gets its own folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "lc-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every read and write of this list takes a lock on it, since the tests poll it while the
        /// core may still be emitting.
        /// </summary>
        readonly List<Dictionary<string, object>> sent = new List<Dictionary<string, object>>();

        public LauncherCoreTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // Cleanup is best effort: a failed delete is swallowed so it can never fail a test.
            try { Directory.Delete(root, true); } catch { }
        }

        LauncherCore NewCore(Options opt)
        {
            // The emit callback always reports success, and the third argument runs each
            // dispatched action at once, so the asserts right after a Command call already see its
            // messages.
            return new LauncherCore(opt, json =>
            {
                lock (sent) sent.Add(J.Obj(J.Parse(json)));
                return true;
            }, a => a());
        }

        Options Offline()
        {
            // Site, manifest and status are plain file paths, not URLs; Options takes them in
            // Source, ManifestUrl and StatusUrl below.
            File.WriteAllText(Path.Combine(root, "download.json"),
                "{\"updated\":\"2026-11-25T10:00:00Z\",\"files\":[{\"name\":\"pelnovio-client.7z\",\"href\":\"http://127.0.0.1:1/pelnovio-client.7z\",\"bytes\":1048576,\"sha256\":\"00ff\"}]}");
            File.WriteAllText(Path.Combine(root, "manifest.json"), "{\"launcher\":{\"version\":\"0.0.1\"},\"components\":[]}");
            // players_online 7 and status "online" are what the first test reads back as players
            // and online.
            File.WriteAllText(Path.Combine(root, "status.json"),
                "{\"status\":\"online\",\"players_online\":7,\"login\":true,\"char\":true,\"map\":true,\"updated\":\"2026-11-25T10:00:00Z\"}");
            Options opt = new Options();
            opt.Source = Path.Combine(root, "download.json");
            opt.ManifestUrl = Path.Combine(root, "manifest.json");
            opt.StatusUrl = Path.Combine(root, "status.json");
            // The game folder is never created, which is why boot ends in notInstalled.
            opt.InstallDir = Path.Combine(root, "game");
            opt.Offline = true;
            opt.SkipScan = true;
            return opt;
        }

        /// <summary>Data of the last message of the given type, or null.</summary>
        Dictionary<string, object> Last(string type)
        {
            lock (sent)
            {
                // Searching from the end makes the most recent message of that type win; only its
                // "data" object is returned.
                for (int i = sent.Count - 1; i >= 0; i--)
                    if (J.Str(sent[i], "type", "") == type) return J.ObjOrNull(sent[i], "data");
            }
            return null;
        }

        [Fact]
        public void Boot_OnEmptyFolder_EndsNotInstalled_AndReadyResendsStateAndStatus()
        {
            LauncherCore core = NewCore(Offline());
            core.Boot();
            // A 20 second bound: if no status arrives, the asserts below fail on a null state
            // instead of the test hanging.
            DateTime until = DateTime.Now.AddSeconds(20);
            // Boot sends its first status message after the final state of its screen.
            while (DateTime.Now < until && Last("status") == null) Thread.Sleep(50);
            Dictionary<string, object> state = Last("state");
            Assert.Equal("notInstalled", J.Str(state, "phase", ""));
            Assert.Equal("УСТАНОВИТЬ ИГРУ", J.Str(J.ObjOrNull(state, "primary"), "label", ""));
            Assert.Equal("install", J.Str(J.ObjOrNull(state, "primary"), "mode", ""));

            // Clearing first means the asserts below see only what the "ready" command emits.
            lock (sent) sent.Clear();
            core.Command("{\"cmd\":\"ready\"}");
            Assert.Equal("notInstalled", J.Str(Last("state"), "phase", ""));
            Dictionary<string, object> status = Last("status");
            // The file's players_online value comes back under the key "players".
            Assert.Equal(7, J.Int(status, "players", 0));
            Assert.True(J.Bool(status, "online", false));
        }

        [Fact]
        public void Retry_AfterTheSiteWasUnreachable_BootsAgain()
        {
            Options opt = Offline();
            // With download.json moved aside, boot cannot read the site and shows the site error
            // checked below; the file is moved back before retry.
            File.Move(opt.Source, opt.Source + ".later");
            LauncherCore core = NewCore(opt);
            core.Boot();
            DateTime until = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < until && Last("status") == null) Thread.Sleep(50);
            Assert.Contains("сайтом игры", J.Str(J.ObjOrNull(Last("state"), "error"), "text", ""));

            File.Move(opt.Source + ".later", opt.Source);
            lock (sent) sent.Clear();
            // Retry runs boot again, so the wait once more ends on the first status message.
            core.Command("{\"cmd\":\"retry\"}");
            until = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < until && Last("status") == null) Thread.Sleep(50);
            Assert.Null(J.ObjOrNull(Last("state"), "error"));
            Assert.Equal("install", J.Str(J.ObjOrNull(Last("state"), "primary"), "mode", ""));
        }

        [Fact]
        public void ToggleOpt_FlipsTheOptionInStateAndConfig()
        {
            LauncherCore core = NewCore(Offline());
            // Push emits the current state without booting, which gives the tray option's starting
            // value.
            core.Push();
            bool before = J.Bool(J.ObjOrNull(Last("state"), "options"), "tray", false);

            core.Command("{\"cmd\":\"toggleOpt\",\"key\":\"tray\"}");
            Assert.Equal(!before, J.Bool(J.ObjOrNull(Last("state"), "options"), "tray", before));
            // AppConfig.Load reads the saved settings, showing the toggle is persisted and not
            // only shown.
            Assert.Equal(!before, AppConfig.Load().Tray);

            core.Command("{\"cmd\":\"toggleOpt\",\"key\":\"tray\"}");
            // The second toggle restores the starting value, so the saved settings end as they
            // began.
            Assert.Equal(before, J.Bool(J.ObjOrNull(Last("state"), "options"), "tray", !before));
        }

        [Fact]
        public void WindowCommands_MapToNumbers_AndBadJsonIsIgnored()
        {
            LauncherCore core = NewCore(Offline());
            List<int> window = new List<int>();
            // WindowCommand receives one number per window command.
            core.WindowCommand = n => window.Add(n);
            foreach (string cmd in new[] { "minimize", "maximize", "close", "drag" })
                core.Command("{\"cmd\":\"" + cmd + "\"}");
            // minimize, maximize, close and drag map to 1, 2, 3 and 4, in that order.
            Assert.Equal(new[] { 1, 2, 3, 4 }, window.ToArray());

            lock (sent) sent.Clear();
            // Malformed JSON must raise nothing and emit no state.
            core.Command("{not json");
            Assert.Null(Last("state"));
        }

        [Fact]
        public void LogLines_GoOutAsLogMessages_WithTheirLevel()
        {
            // The core is built only so it picks up log output; the instance is not kept.
            NewCore(Offline());
            // A unique mark picks this test's line out of anything else being logged.
            string mark = Guid.NewGuid().ToString("N");
            Log.Error("сбой " + mark);
            Dictionary<string, object> log = null;
            lock (sent)
                foreach (Dictionary<string, object> m in sent)
                    if (J.Str(m, "type", "") == "log" && J.Str(J.ObjOrNull(m, "data"), "msg", "") == "сбой " + mark)
                        log = J.ObjOrNull(m, "data");
            Assert.NotNull(log);
            // A line logged through Log.Error arrives with level "err".
            Assert.Equal("err", J.Str(log, "level", ""));
        }
    }
}
