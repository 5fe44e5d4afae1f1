/*
 * Runs launcher 4's command modes end to end against a local HTTP server that serves a generated
 * sample release. Sample4Site is an xUnit class fixture. It builds the sample with one Python
 * script, starts a second script to serve it on a free loopback port, and polls until
 * components.json answers, so one server serves every test in the class. Each test instance gets
 * its own empty client folder. Run adds that folder, the site URL and the staging profile to the
 * mode and returns Cli.Run's exit code. In these tests 0 means nothing left to do and 2 means work
 * found or files that differ.
 */
extern alias L4;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using L4::PelnoVio.Launcher4;
using PelnoVio.Tests;
using Xunit;

namespace PelnoVio.Launcher4.Tests
{
    /// <summary>
    /// The update server stand-in for launcher 4: stubs/site/make_sample4.py writes the sample
    /// (any existing file stands in for the game and bot exe bytes) and stubs/site/serve.py serves
    /// it on a free loopback port for the whole test class.
    /// </summary>
    public sealed class Sample4Site : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps the sample tree of one test run apart from any other.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "l4-site-" + Guid.NewGuid().ToString("N"));
        public readonly string BaseUrl;
        readonly Process server;

        public Sample4Site()
        {
            string stubs = Stubs.Dir();
            int port = Stubs.FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            string exe = typeof(Cli).Assembly.Location;
            Stubs.Python(Path.Combine(stubs, "site", "make_sample4.py"),
                "\"" + Root + "\" --base " + BaseUrl + " --game \"" + exe + "\" --bot \"" + exe + "\"", true);
            server = Stubs.Python(Path.Combine(stubs, "site", "serve.py"), "--root \"" + Root + "\" --port " + port, false);
            // Polls up to 50 times, 100 ms apart. The first 200 response ends the constructor;
            // otherwise the fixture throws, so no test runs against a server that is not
            // answering.
            for (int i = 0; i < 50; i++)
            {
                if (Http.Get(BaseUrl + "components.json", null, 1000, 1).Status == 200) return;
                System.Threading.Thread.Sleep(100);
            }
            throw new InvalidOperationException("serve.py did not start");
        }

        public void Dispose()
        {
            // Kill, then wait up to 3 s so the server lets go of Root before it is deleted. Both
            // steps ignore errors.
            try { server.Kill(); server.WaitForExit(3000); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>Launcher 4's command modes through Cli.Run against the served sample.</summary>
    public class Launcher4CliTests : IClassFixture<Sample4Site>, IDisposable
    {
        readonly Sample4Site site;
        readonly string dir = Path.Combine(Path.GetTempPath(), "l4-client-" + Guid.NewGuid().ToString("N"));

        public Launcher4CliTests(Sample4Site site)
        {
            this.site = site;
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// The mode and its own options come first, followed by the shared folder, URL, profile and
        /// flags, so tests differ only in what they pass.
        /// </summary>
        int Run(params string[] extra)
        {
            var args = new List<string>(extra);
            args.AddRange(new[] { "--dir", dir, "--base-url", site.BaseUrl, "--profile", "staging", "--no-shortcuts", "--quiet" });
            return Cli.Run(CliOptions.Parse(args.ToArray()));
        }

        /// <summary>
        /// Tests write release paths with backslashes, and this converts them to the platform
        /// separator.
        /// </summary>
        string At(string rel) { return Path.Combine(dir, rel.Replace('\\', Path.DirectorySeparatorChar)); }

        static Dictionary<string, object> ReadJson(string path)
        {
            // JavaScriptSerializer returns dictionaries for JSON objects and object[] for arrays,
            // which is why the tests cast to those types.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
        }

        [Fact]
        public void Check_EmptyFolder_Exits2_AndReportListsThePlan()
        {
            string report = Path.Combine(dir, "out", "check.json");
            // Check on an empty folder finds work and exits 2. The report's plan lists 9 files to
            // download, 0 ok files and 3 components.
            Assert.Equal(2, Run("check", "--report", report));
            var r = ReadJson(report);
            var plan = (Dictionary<string, object>)r["plan"];
            Assert.Equal("check", r["mode"]);
            Assert.Equal(9, plan["download"]);
            Assert.Equal(0, plan["ok"]);
            Assert.Equal(3, ((object[])plan["components"]).Length);
        }

        [Fact]
        public void Install_ThenCheck_Exits0_WithExeAndClientinfoInPlace()
        {
            Assert.Equal(0, Run("install"));
            Assert.True(File.Exists(At("Ragexe.exe")));
            Assert.True(File.Exists(At("data\\clientinfo.xml")));
            // No .part file may remain after install, so each download was completed into its
            // final file.
            Assert.Empty(Directory.GetFiles(dir, "*.part", SearchOption.AllDirectories));
            Assert.Equal(0, Run("check"));
        }

        [Fact]
        public void Verify_FindsSameSizeChange_ThatCheckTrustsByState()
        {
            Assert.Equal(0, Run("install"));
            string grf = At("data.grf");
            // Two bytes at offset 100 are overwritten in place. The size stays the same while the
            // content and the write time change.
            using (var fs = new FileStream(grf, FileMode.Open, FileAccess.Write)) { fs.Position = 100; fs.WriteByte(0x42); fs.WriteByte(0x43); }
            // The state records the changed file's mtime as the release's: check trusts the state,
            // verify hashes every file.
            Release rel = Release.Parse(File.ReadAllText(Path.Combine(site.Root, "components.json")));
            // Writing the state file through LocalState gives the next CLI run the same state it
            // would read after its own install.
            LocalState st = LocalState.Load(At(".launcher-state.json"));
            st.Put(rel.Components[0].Files.Find(f => f.Path == "data.grf"), dir);
            st.Save(At(".launcher-state.json"));
            Assert.Equal(0, Run("check"));
            Assert.Equal(2, Run("verify"));
            // A new mtime makes check hash the file too.
            File.SetLastWriteTimeUtc(grf, DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(2, Run("check"));
            // Update downloads data.grf again, so a full hash check by verify then passes with 0.
            Assert.Equal(0, Run("update"));
            Assert.Equal(0, Run("verify"));
        }

        [Fact]
        public void Update_RemovesFilesThatTheNewListDrops_WithWorkAndWithout()
        {
            Assert.Equal(0, Run("install"));
            // An Updater built directly lets the test change the release in memory before applying
            // it.
            var u = new Updater(Config.FromOptions(CliOptions.Parse(new[] { "--dir", dir, "--base-url", site.BaseUrl, "--profile", "staging" })), new UpdateStatus());
            u.Release = Release.Parse(File.ReadAllText(Path.Combine(site.Root, "components.json")));
            List<FileItem> data = u.Release.Components.Find(c => c.Id == "data").Files;
            // Dropping msgstringtable.txt from the list and deleting data.grf makes one Apply both
            // download a file and remove one.
            data.RemoveAll(f => f.Path == "data\\msgstringtable.txt");
            File.Delete(At("data.grf"));
            u.Apply(false);
            Assert.True(File.Exists(At("data.grf")));
            Assert.False(File.Exists(At("data\\msgstringtable.txt")));

            // Nothing to fetch: the mode still finishes the update through Apply.
            Dictionary<string, object> list = ReadJson(Path.Combine(site.Root, "components.json"));
            // Empties the data component's file list in a copy of the served components.json.
            foreach (Dictionary<string, object> c in (object[])list["components"]) if ((string)c["id"] == "data") c["files"] = new object[0];
            // The trimmed list goes into a subfolder of the served root. The same server then
            // offers it at the base URL plus the subfolder name.
            string trimmed = Path.Combine(site.Root, "trim-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(trimmed);
            File.WriteAllText(Path.Combine(trimmed, "components.json"), new JavaScriptSerializer().Serialize(list));
            Assert.Equal(0, Cli.Run(CliOptions.Parse(new[] { "update", "--dir", dir, "--base-url", site.BaseUrl + Path.GetFileName(trimmed) + "/", "--profile", "staging", "--no-shortcuts", "--quiet" })));
            // jobname.lub is gone after this update, even though the trimmed list left nothing to
            // download.
            Assert.False(File.Exists(At("data\\luafiles514\\lua files\\datainfo\\jobname.lub")));
        }

        [Fact]
        public void Config_FontIsSaved_RunOnlyDirUrlAndResolutionAreNot()
        {
            try
            {
                // Only --font normal is kept, as FontChosen. The folder, URL and resolution given
                // on the command line must not reach the saved config. The finally block deletes
                // the saved config so later tests start without it.
                Config.FromOptions(CliOptions.Parse(new[] { "check", "--dir", dir, "--base-url", site.BaseUrl, "--resolution", "800x600", "--font", "normal" }));
                Config saved = Config.Load();
                Assert.True(saved.FontChosen);
                Assert.NotEqual(Path.GetFullPath(dir), saved.InstallDir);
                Assert.NotEqual(site.BaseUrl, saved.BaseUrl);
                Assert.NotEqual("800x600", saved.Resolution);
            }
            finally { File.Delete(Config.ConfigPath); }
        }

        [Fact]
        public void UserAiLua_KeptWhenEdited_FetchedWhenMissing()
        {
            Assert.Equal(0, Run("install"));
            // An edited USER_AI\AI.lua does not make verify fail, but deleting it makes check find
            // work (2).
            File.WriteAllText(At("AI\\USER_AI\\AI.lua"), "-- my own AI\n");
            Assert.Equal(0, Run("verify"));
            File.Delete(At("AI\\USER_AI\\AI.lua"));
            Assert.Equal(2, Run("check"));
        }

        [Fact]
        public void Check_UsesCachedList_On304WithoutCache_AndWhenServerIsDown()
        {
            Assert.Equal(0, Run("install"));
            // ETag saved, cache gone: the 304 drops the ETag and fetches the list again.
            File.Delete(At(".launcher-release.json"));
            Assert.Equal(0, Run("check"));
            // The list was downloaded again, so the release cache file exists once more.
            Assert.True(File.Exists(At(".launcher-release.json")));

            string report = Path.Combine(dir, "down.json");
            // Nothing answers on loopback port 9, so check uses the cached list. It still exits 0,
            // because the install is complete, and the report marks offline as true.
            var o = CliOptions.Parse(new[] { "check", "--dir", dir, "--base-url", "http://127.0.0.1:9/", "--profile", "staging", "--quiet", "--report", report });
            Assert.Equal(0, Cli.Run(o));
            Assert.Equal(true, ReadJson(report)["offline"]);
        }

        [Fact]
        public void Check_WithoutServerOrCache_Throws()
        {
            // A fresh folder has no cached list, so an unreachable server leaves nothing to plan
            // with. Run throws LauncherException instead of returning a code.
            var o = CliOptions.Parse(new[] { "check", "--dir", dir, "--base-url", "http://127.0.0.1:9/", "--profile", "staging", "--quiet" });
            Assert.Throws<LauncherException>(() => Cli.Run(o));
        }

        [Fact]
        public void HttpGet_AnswersNotModified_ForTheSameEtag()
        {
            // Sending back the ETag from the first response must give 304, and an unknown path
            // must give 404.
            HttpResult first = Http.Get(site.BaseUrl + "components.json", null, 5000, 1);
            Assert.Equal(200, first.Status);
            Assert.False(string.IsNullOrEmpty(first.Etag));
            HttpResult again = Http.Get(site.BaseUrl + "components.json", first.Etag, 5000, 1);
            Assert.Equal(304, again.Status);
            Assert.Equal(404, Http.Get(site.BaseUrl + "nothing.json", null, 5000, 3).Status);
        }

        [Fact]
        public void DownloadFile_ResumesPart_AndRefetchesABadOne()
        {
            Release rel = Release.Parse(File.ReadAllText(Path.Combine(site.Root, "components.json")));
            FileItem grf = rel.Components[0].Files.Find(f => f.Path == "data.grf");
            string served = Path.Combine(site.Root, "files", "data.grf");
            string local = grf.LocalPath(dir);
            string url = site.BaseUrl + "files/data.grf";

            // The first half of the served file is written as the .part (grf.Size / 2 bytes).
            // After the download the file must match the release's sha256 and no .part may remain.
            byte[] head = new byte[grf.Size / 2];
            using (var fs = File.OpenRead(served)) fs.Read(head, 0, head.Length);
            File.WriteAllBytes(local + ".part", head);
            Http.DownloadFile(url, local, grf, new UpdateStatus(), rel.Components[0], 1, 1, 0);
            Assert.Equal(grf.Sha, Http.HashFile(local));
            Assert.False(File.Exists(local + ".part"));

            // A full-size .part with wrong bytes fails the sha256 and is dropped; the next run fetches it anew.
            File.WriteAllBytes(local + ".part", new byte[grf.Size]);
            File.Delete(local);
            // The first call throws and leaves no .part behind, so the second call starts at byte
            // 0 and ends with the right hash.
            Assert.Throws<LauncherException>(() => Http.DownloadFile(url, local, grf, new UpdateStatus(), rel.Components[0], 1, 1, 0));
            Assert.False(File.Exists(local + ".part"));
            Http.DownloadFile(url, local, grf, new UpdateStatus(), rel.Components[0], 1, 1, 0);
            Assert.Equal(grf.Sha, Http.HashFile(local));
        }

        [Fact]
        public void Config_ProfileThenServer_ExplicitAddressWins()
        {
            // An explicit --server address replaces the one from the staging profile, and both are
            // marked as coming from the command line.
            Config c = Config.FromOptions(CliOptions.Parse(new[] { "check", "--profile", "staging", "--server", "127.0.0.1:7000", "--dir", dir }));
            Assert.Equal("staging", c.ActiveProfile);
            Assert.Equal("127.0.0.1:7000", c.ServerAddress);
            Assert.True(c.ServerFromCli && c.ProfileFromCli);

            // A port that is not a number gives an address that keeps the host with port 26900. An
            // unknown profile name throws.
            Config bad = Config.FromOptions(CliOptions.Parse(new[] { "--profile", "staging", "--server", "gamehost:abc" }));
            Assert.Equal("gamehost:26900", bad.ServerAddress);
            Assert.Throws<LauncherException>(() => Config.FromOptions(CliOptions.Parse(new[] { "--profile", "nosuch" })));
        }

        [Fact]
        public void Plan_CountsProtectedAsPresent_SkipsManaged_ListsMissing()
        {
            var u = new Updater(Config.FromOptions(CliOptions.Parse(new[] { "--dir", dir, "--profile", "staging" })), new UpdateStatus());
            // No file exists on disk, yet only data\a.txt becomes a plan item. Of the other two
            // files, one under savedata and one matching the managed entry despite its forward
            // slash, one counts as ok and neither is planned.
            u.Release = Release.Parse("{\"managed\":[\"data\\\\clientinfo.xml\"],\"components\":[{\"id\":\"c\",\"files\":["
                + "{\"path\":\"savedata/OptionInfo.lua\",\"size\":5,\"sha256\":\"aa\"},"
                + "{\"path\":\"data/clientinfo.xml\",\"size\":5,\"sha256\":\"bb\"},"
                + "{\"path\":\"data\\\\a.txt\",\"size\":5,\"sha256\":\"cc\"}]}]}");
            Plan p = u.ComputePlan(false);
            Assert.Equal(1, p.OkCount);
            PlanItem only = Assert.Single(p.Items);
            Assert.Equal("data\\a.txt", only.File.Path);
            Assert.Equal("нет файла", only.Why);
            Assert.Single(p.Touched);
        }
    }
}
