using System;
using System.IO;
using System.Reflection;

namespace PelnoVio.Launcher4
{
    /// <summary>Рантайм окна лаунчера 4: встроенная страница (web/) и WebView2Loader.dll (bin/).</summary>
    public static class Payload4
    {
        /// <summary>
        /// The path contains the launcher version, so a new launcher unpacks a fresh copy.
        /// </summary>
        public static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoVio", "launcher4", Program.Version); }
        }

        public static string WebDir { get { return Path.Combine(Root, "web"); } }

        public static string BinDir { get { return Path.Combine(Root, "bin"); } }

        /// <summary>
        /// Unpacks the resources named "web/..." and "bin/..." into WebDir and BinDir. The marker is
        /// written last, so an interrupted run unpacks everything again next time.
        /// </summary>
        public static void Ensure()
        {
            string marker = Path.Combine(Root, ".ok");
            if (File.Exists(marker)
                && File.Exists(Path.Combine(WebDir, "index.html"))
                && File.Exists(Path.Combine(BinDir, "WebView2Loader.dll")))
                return;

            Directory.CreateDirectory(WebDir);
            Directory.CreateDirectory(BinDir);
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string res in asm.GetManifestResourceNames())
            {
                string target = null;
                if (res.StartsWith("web/", StringComparison.OrdinalIgnoreCase))
                    target = Path.Combine(WebDir, res.Substring(4).Replace('/', Path.DirectorySeparatorChar));
                else if (res.StartsWith("bin/", StringComparison.OrdinalIgnoreCase))
                    target = Path.Combine(BinDir, res.Substring(4).Replace('/', Path.DirectorySeparatorChar));
                if (target == null) continue;
                string dir = Path.GetDirectoryName(target);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                using (Stream s = asm.GetManifestResourceStream(res))
                using (FileStream f = new FileStream(target, FileMode.Create, FileAccess.Write))
                    s.CopyTo(f);
            }
            File.WriteAllText(marker, DateTime.Now.ToString("s"));
            Log.Info("интерфейс распакован: " + WebDir);
        }
    }
}
