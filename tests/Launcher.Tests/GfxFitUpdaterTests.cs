/*
 * Tests four things: graphics-variant parsing and ordering, edits to the wrapper's conf file,
 * version comparison, and the headless status check. Each test uses files in its own temp folder.
 * xUnit creates a new instance per test, so the constructor makes a fresh folder every time and
 * Dispose deletes it. CheckWith writes a status file into that folder, runs the check mode on it
 * and returns the exit code together with the summary line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelnoVio.Launcher;
using Xunit;

namespace PelnoVio.Launcher.Tests
{
    /// <summary>GfxFit's variants and dgVoodoo.conf edits, Updater.IsNewer, HeadlessRunner --check.</summary>
    public class GfxFitUpdaterTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance stops repeated or parallel runs from sharing files. Dispose
        /// ignores delete errors, so a file that is still locked cannot fail a test that passed.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "h2-tests-" + Guid.NewGuid().ToString("N"));

        public GfxFitUpdaterTests() { Directory.CreateDirectory(root); }

        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        [Fact]
        public void Variant_keys_round_trip_and_chain_tries_each_once_starting_as_is()
        {
            // Each enum member must parse back from its key and also from its upper-cased name, so
            // ParseVariant is expected to ignore case.
            foreach (GfxVariant v in Enum.GetValues(typeof(GfxVariant)))
            {
                GfxVariant back;
                Assert.True(GfxFit.ParseVariant(GfxFit.VariantKey(v), out back));
                Assert.Equal(v, back);
                Assert.True(GfxFit.ParseVariant(v.ToString().ToUpperInvariant(), out back));
                Assert.Equal(v, back);
            }
            GfxVariant none;
            Assert.False(GfxFit.ParseVariant("", out none));     // config.json keeps "" when nothing worked yet
            Assert.False(GfxFit.ParseVariant("7", out none));    // a number is not a variant name

            // The distinct count equals the enum's member count, which shows that every variant
            // appears in the chain.
            List<GfxVariant> chain = GfxFit.Chain();
            Assert.Equal(GfxVariant.D3D11, chain[0]);
            Assert.Equal(GfxVariant.Native, chain[chain.Count - 1]);
            Assert.Equal(Enum.GetValues(typeof(GfxVariant)).Length, new HashSet<GfxVariant>(chain).Count);
        }

        [Fact]
        public void DgVoodoo_conf_edit_keeps_other_lines_and_backs_up_once()
        {
            string conf = Path.Combine(root, "dgVoodoo.conf");
            // The original mixes aligned and unaligned "key = value" lines, a comment that names
            // OutputAPI, and blank lines. The asserts then show that only the values change while
            // spacing, comments and other keys stay exactly as written.
            string original = "Version = 0x281\r\n\r\n[General]\r\n; OutputAPI: \"d3d11warp\", \"bestavailable\"\r\nOutputAPI                = bestavailable\r\nAdapters = all\r\n\r\n[DirectX]\r\nDisableAndPassThru       = true\r\nVRAM = 256\r\n";
            File.WriteAllText(conf, original);
            var log = new List<string>();

            GfxFit.EnableWrappers(root, true, log.Add);
            string note;
            GfxFit.EnsureDgVoodoo(root, GfxVariant.FullscreenExclusive, log.Add, out note);

            string txt = File.ReadAllText(conf);
            Assert.Contains("; OutputAPI: \"d3d11warp\", \"bestavailable\"\r\n", txt);
            Assert.Contains("OutputAPI                = d3d11_fl10_1\r\n", txt);
            Assert.Contains("Adapters = all\r\n", txt);
            // FullScreenMode was not in the file, so it is expected right after the [General]
            // header line.
            Assert.Contains("[General]\r\nFullScreenMode = true\r\n", txt);
            Assert.Contains("DisableAndPassThru       = false\r\n", txt);
            Assert.Contains("VRAM = 256\r\n", txt);
            // The backup must equal the untouched original even though two edits ran, so the
            // second edit must not back up the already-changed file.
            Assert.Equal(original, File.ReadAllText(conf + ".bak-launcher"));
        }

        [Fact]
        public void IsNewer_compares_numeric_parts_and_ignores_build_tail()
        {
            // Parts compare as numbers: 10 beats 9 here, though "10" sorts before "9" as text. A
            // "+..." tail is ignored, so equal cores are not newer. "3.0" is not newer than
            // "3.0.0", a leading "v" is accepted, and null is never newer.
            Assert.True(Updater.IsNewer("3.0.10", "3.0.9"));
            Assert.False(Updater.IsNewer("3.0.0", "3.0.0+53a982a"));
            Assert.False(Updater.IsNewer("3.0", "3.0.0"));
            Assert.True(Updater.IsNewer("v3.1", "3.0.0"));
            Assert.False(Updater.IsNewer("2.9.9", "3.0.0"));
            Assert.False(Updater.IsNewer(null, "3.0.0"));
        }

        /// <summary>
        /// Uses --status-only with --status pointing at the temp file, so only that file decides
        /// the result.
        /// </summary>
        int CheckWith(string statusJson, out string line)
        {
            string path = Path.Combine(root, "status.json");
            File.WriteAllText(path, statusJson);
            var opt = Options.Parse(new[] { "--check", "--status-only", "--status", path });
            return HeadlessRunner.Run(opt, out line);
        }

        [Fact]
        public void Check_exits_0_when_status_says_online()
        {
            string line;
            Assert.Equal(0, CheckWith("{\"status\":\"online\",\"login\":true,\"char\":true,\"map\":true,\"players_online\":12}", out line));
            Assert.Contains("12", line);
        }

        [Fact]
        public void Check_exits_1_when_status_says_down()
        {
            string line;
            // An offline status with all three servers false gives exit code 1, and the line
            // carries the offline wording.
            Assert.Equal(1, CheckWith("{\"status\":\"offline\",\"login\":false,\"char\":false,\"map\":false,\"players_online\":0}", out line));
            Assert.Contains("офлайн", line);
        }
    }
}
