/*
 * Tests four areas: manifest bookkeeping, judging an existing client folder against expected
 * files, planning a copy out of such a folder, and size checks of core files. Every fixture folder
 * sits under one temp root that is removed after the test. Dir fills each folder with zero-filled
 * files, so the code under test only ever sees file names and lengths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelnoVio.Launcher;
using Xunit;

namespace PelnoVio.Launcher.Tests
{
    public class InstallerTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "h1-installer-" + Guid.NewGuid().ToString("N"));

        public InstallerTests() { Directory.CreateDirectory(root); }

        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        /// <summary>
        /// The files argument alternates name and size. For example, ("data.grf", 300) writes 300
        /// zero bytes to data.grf inside the new folder.
        /// </summary>
        string Dir(string name, params object[] files)
        {
            string d = Path.Combine(root, name);
            Directory.CreateDirectory(d);
            for (int i = 0; i < files.Length; i += 2)
                File.WriteAllBytes(Path.Combine(d, (string)files[i]), new byte[(int)files[i + 1]]);
            return d;
        }

        [Fact]
        public void ManifestAndClientInfo_RoundTrip()
        {
            string d = Dir("game");
            // A new folder has no manifest file yet, and the loaded result must still give a null
            // client hash.
            Assert.Null(Installer.ManifestClientSha(Installer.LoadManifest(d)));

            // Each setter takes only the folder, and a final load reads all the values back. This
            // shows that later calls keep what earlier calls stored.
            Installer.SetManifestClient(d, "pelnovio-client.7z", "abc123", 4096);
            Installer.SetManifestComponent(d, "DDraw.dll", "dd01", 10);
            Installer.SetManifestValue(d, "adoptedFrom", @"C:\Games\RO");
            Installer.WriteClientInfo(d);
            Installer.SetManifestServer(d);

            Dictionary<string, object> mf = Installer.LoadManifest(d);
            Assert.Equal("abc123", Installer.ManifestClientSha(mf));
            Assert.Equal("dd01", Installer.ManifestComponentSha(mf, "DDraw.dll"));
            Assert.Null(Installer.ManifestComponentSha(mf, "ru.grf"));
            Assert.Equal(@"C:\Games\RO", mf["adoptedFrom"]);
            // ReadClientInfoHost must read back the host that WriteClientInfo put into the folder.
            Assert.Equal("play.example", Installer.ReadClientInfoHost(d));
        }

        [Fact]
        public void LoadManifest_DamagedFile_GivesEmpty()
        {
            string d = Dir("broken");
            // A manifest that is not JSON must load as an empty map rather than throw.
            File.WriteAllText(Path.Combine(d, "launcher-manifest.json"), "{ не json");
            Assert.Empty(Installer.LoadManifest(d));
        }

        [Fact]
        public void ClientFinder_Verdicts()
        {
            // The manifest expects data.grf at 300 bytes and rdata.grf at 200 bytes. The test
            // folders are judged against these numbers.
            var man = new LauncherManifest();
            man.ExpectedFiles.Add(new ExpectedFile { Name = "data.grf", Bytes = 300 });
            man.ExpectedFiles.Add(new ExpectedFile { Name = "rdata.grf", Bytes = 200 });

            string full = Dir("full", "Ragnarok.exe", 50, "data.grf", 300, "rdata.grf", 200, "prerenewal.grf", 100);
            string part = Dir("part", "Ragnarok.exe", 50, "data.grf", 300, "rdata.grf", 150);
            string none = Dir("none", "Ragnarok.exe", 50, "rdata.grf", 200);

            // Verdict 2 means both expected files are present at their listed sizes. AdoptBytes
            // 650 is the sum of all four files (50+300+200+100). SavingsBytes 900 equals 1000
            // minus 100, the call's last two arguments.
            ClientCandidate c2 = ClientFinder.Evaluate(full, ClientFinder.FindExe(full), man, 1000, 100);
            Assert.Equal(2, c2.Verdict);
            Assert.Equal(650, c2.AdoptBytes);
            Assert.Equal(900, c2.SavingsBytes);

            // Verdict 1: rdata.grf is present at 150 of 200 bytes, so it shows as existing with a
            // size mismatch. prerenewal.grf is still listed, marked as absent.
            ClientCandidate c1 = ClientFinder.Evaluate(part, ClientFinder.FindExe(part), man, 1000, 100);
            Assert.Equal(1, c1.Verdict);
            ClientKeyFile rdata = c1.Files.Find(f => f.Name == "rdata.grf");
            Assert.True(rdata.Exists);
            Assert.False(rdata.SizeMatches);
            Assert.False(c1.Files.Find(f => f.Name == "prerenewal.grf").Exists);

            // Verdict 0: data.grf is missing, even though rdata.grf matches its size.
            Assert.Equal(0, ClientFinder.Evaluate(none, ClientFinder.FindExe(none), man, 1000, 100).Verdict);
        }

        [Fact]
        public void PlanCopy_SkipsTargetInsideSource()
        {
            string src = Dir("src", "Ragnarok.exe", 10, "data.grf", 20);
            // The target folder lies inside the source, so the plan must not copy the target's own
            // files back into itself.
            string dst = Dir(Path.Combine("src", "ours"), "Ragnarok.exe", 10);
            Dir(Path.Combine("src", "data"), "clientinfo.xml", 3);

            long total;
            List<string> files = ClientFinder.PlanCopy(src, dst, out total);
            files.Sort(StringComparer.Ordinal);
            // Only source files are planned, none from src\ours. The total is 33 = 10 + 20 + 3
            // bytes.
            Assert.Equal(new[] { "Ragnarok.exe", "data.grf", Path.Combine("data", "clientinfo.xml") }, files.ToArray());
            Assert.Equal(33, total);
        }

        [Fact]
        public void CheckCoreFiles_FindsMissingAndShort()
        {
            // DDraw.dll is written at 8 bytes while the manifest below records 10, and
            // prerenewal.grf is left out of the folder.
            string d = Dir("check", "Ragnarok.exe", 50, "data.grf", 300, "rdata.grf", 200,
                "DDraw.dll", 8, "D3DImm.dll", 10, "dgVoodoo.conf", 10);
            Installer.SetManifestComponent(d, "DDraw.dll", "x", 10);

            List<FileCheck> checks = Installer.CheckCoreFiles(d);
            var bad = checks.FindAll(c => !c.SizeOk).ConvertAll(c => c.RelPath);
            // These two are the only entries with a bad size, in the order CheckCoreFiles reports
            // them.
            Assert.Equal(new[] { "prerenewal.grf", "DDraw.dll" }, bad.ToArray());
            FileCheck ddraw = checks.Find(c => c.RelPath == "DDraw.dll");
            Assert.Equal(8, ddraw.Size);
            Assert.Contains("короче", ddraw.Problem);
            // The wrapper check expects nothing missing even though DDraw.dll is too short, so it
            // counts presence only.
            Assert.Empty(Installer.MissingDgVoodoo(d));
        }
    }
}
