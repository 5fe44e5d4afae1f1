/*
 * Covers the launcher's start-up: option parsing, the saved settings file, the payload unpacking,
 * and the built exe run as a separate process. RunExe starts the launcher assembly with
 * SK_LEGACY_UI=1, reads standard output on its own thread, and kills the process if it has not
 * exited within the given time, returning -1 in that case. The exe tests then check the exit code,
 * the printed text, or the log file named by --log. The settings test restores whatever was saved
 * before it in finally, since AppConfig writes a shared file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using PelnoVio.Launcher;
using Xunit;

namespace PelnoVio.Launcher.Tests
{
    /// <summary>
    /// The launcher's start: the merged options of both Program versions, the settings file, and
    /// the exe itself run as a user runs it (--help, --diag-only, the WinForms window's boot).
    /// </summary>
    [Collection("launcher cache")]
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance, deleted on Dispose.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "prog-tests-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch { }
        }

        [Fact]
        public void Options_KeepWhatEachVersionDid()
        {
            Options o = Options.Parse(new[] { "--auto", "--check", "--status-only", "--scale", "1.25", "--screen", "1280x800+45", "--free-bytes", "1024" });
            // --auto sets both Auto and AutoInstall, and none of these switches sets Install.
            Assert.True(o.Auto && o.AutoInstall && o.Check && o.StatusOnly);
            Assert.False(o.Install);
            Assert.Equal(1.25f, o.UiScale);
            Assert.Equal("1280x800+45", o.ScreenText);
            // Width and height are parsed out of the --screen text, and the text itself is also
            // kept as given.
            Assert.Equal(1280, o.ScreenW);
            Assert.Equal(800, o.ScreenH);
            // The unit of --free-bytes is AppWindow.cs's: bytes.
            Assert.Equal(1024, o.FreeBytesOverride);

            // --install-auto sets Install but not Auto, the opposite of --auto above.
            Assert.True(Options.Parse(new[] { "--install-auto" }).Install);
            Assert.False(Options.Parse(new[] { "--install-auto" }).Auto);
            // A value-taking switch given last is ignored.
            Assert.Null(Options.Parse(new[] { "--dir" }).InstallDir);
        }

        [Fact]
        public void AppConfig_SaveAndLoad_RoundTrip()
        {
            // The settings as they were are saved back in finally, since Save writes the file
            // every launcher run reads.
            AppConfig saved = AppConfig.Load();
            try
            {
                AppConfig c = AppConfig.Load();
                // A folder name with Cyrillic letters and a space checks that such paths survive
                // the round trip.
                c.InstallDir = Path.Combine(root, "Своя Культура");
                c.Tray = false;
                c.ScreenW = 1366;
                c.GfxVariant = null;
                c.Save();

                AppConfig back = AppConfig.Load();
                Assert.Equal(c.InstallDir, back.InstallDir);
                Assert.False(back.Tray);
                Assert.Equal(1366, back.ScreenW);
                // Null strings come back as empty ones.
                Assert.Equal("", back.GfxVariant);
            }
            finally { saved.Save(); }
        }

        [Fact]
        public void Help_PrintsTheKeys_AndExits0()
        {
            string output;
            // Up to 30 seconds; a run ended by the timeout returns -1 and fails the exit-code
            // assert.
            int code = RunExe(out output, 30000, "--help");
            Assert.Equal(0, code);
            Assert.Contains("--check", output);
            Assert.Contains("--diag-only", output);
        }

        [Fact]
        public void DiagOnly_PacksTheDiagnosticsInto7z_AndLogsItsPath()
        {
            string game = Path.Combine(root, "game");
            Directory.CreateDirectory(game);
            string log = Path.Combine(root, "launcher.log");
            string output;
            // Up to 60 seconds; the archive path is then read from the log file given with --log.
            int code = RunExe(out output, 60000, "--diag-only", "--dir", game, "--log", log);
            Assert.Equal(0, code);
            // Captures the archive path that comes before " (" on the log line; it must contain
            // sk-diag- and end in .7z.
            Match m = Regex.Match(File.ReadAllText(log), "диагностика собрана: (.*sk-diag-[^ ]*\\.7z) \\(");
            Assert.True(m.Success);
            // "7z l" lists the archive, and system.txt must be among its entries.
            var psi = new ProcessStartInfo("7z", "l \"" + m.Groups[1].Value + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi)) { output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
            Assert.Contains("system.txt", output);
        }

        [Fact]
        public void Window_BootsToNotInstalled_OnAnEmptyFolder()
        {
            string site = Path.Combine(root, "site");
            Directory.CreateDirectory(site);
            File.WriteAllText(Path.Combine(site, "download.json"),
                "{\"files\":[{\"name\":\"pelnovio-client.7z\",\"href\":\"http://127.0.0.1:1/c.7z\",\"bytes\":1048576,\"sha256\":\"00ff\"}]}");
            File.WriteAllText(Path.Combine(site, "manifest.json"), "{\"components\":[]}");
            string game = Path.Combine(root, "game");
            Directory.CreateDirectory(game);
            string log = Path.Combine(root, "window.log");

            string output;
            // The exit code is not checked: a window still open after 8000 ms is ended, and only
            // the log's text is asserted.
            RunExe(out output, 8000, "--offline", "--skip-scan", "--dir", game, "--log", log,
                "--source", Path.Combine(site, "download.json"), "--manifest", Path.Combine(site, "manifest.json"));
            Assert.Contains("клиент не установлен", File.ReadAllText(log));
        }

        [Fact]
        public void Payload_UnpacksThePageAndTheLoader_WithItsMarker()
        {
            string marker = Path.Combine(Payload.Root, ".ok");
            // Deleting the marker first means the assert below proves Ensure wrote it in this run.
            if (File.Exists(marker)) File.Delete(marker);
            Payload.Ensure(s => { });
            Assert.True(File.Exists(marker));
            Assert.Contains("chrome.webview", File.ReadAllText(Path.Combine(Payload.WebDir, "index.html")));
            Assert.True(new FileInfo(Path.Combine(Payload.BinDir, "WebView2Loader.dll")).Length > 0);
        }

        /// <summary>
        /// Runs the built launcher with the WinForms window (SK_LEGACY_UI=1); one still running after
        /// waitMs is ended. Returns the exit code (-1 when ended).
        /// </summary>
        static int RunExe(out string output, int waitMs, params string[] args)
        {
            // Starts the launcher assembly the tests reference, with each argument wrapped in
            // quotes by Quote.
            var psi = new ProcessStartInfo(typeof(Options).Assembly.Location, Quote(args));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["SK_LEGACY_UI"] = "1";
            using (Process p = Process.Start(psi))
            {
                string text = null;
                // Output is drained on a separate thread while the caller waits, so a full pipe
                // cannot stall the child; the reader gets up to 5 seconds to finish.
                var reader = new Thread(() => text = p.StandardOutput.ReadToEnd());
                reader.Start();
                bool done = p.WaitForExit(waitMs);
                // Errors from Kill are ignored, for example when the process exited just before;
                // up to 5 more seconds are allowed for it to go.
                if (!done) { try { p.Kill(); } catch { } p.WaitForExit(5000); }
                reader.Join(5000);
                output = text ?? "";
                // A process that had to be ended reports -1 instead of an exit code.
                return done ? p.ExitCode : -1;
            }
        }

        static string Quote(string[] args)
        {
            string s = "";
            // Each argument is wrapped in double quotes and joined with single spaces, so {
            // "--dir", "a b" } becomes "--dir" "a b".
            foreach (string a in args) s += (s.Length > 0 ? " " : "") + "\"" + a + "\"";
            return s;
        }
    }
}
