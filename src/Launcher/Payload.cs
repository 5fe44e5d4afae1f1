/*
 * Unpacks the assembly's embedded "web/" and "bin/" resources, plus app.ico, into a folder named
 * after the launcher version, and loads the icon from there. Ensure returns at once when the .ok
 * marker, index.html and WebView2Loader.dll all exist. Otherwise it copies every matching
 * resource, then the icon, and writes the marker last. LoadIcon depends on Ensure having written
 * app.ico and returns null until it has.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PelnoVio.Launcher
{
    /// <summary>Рантайм интерфейса (встроенные веб-файлы и служебные библиотеки).</summary>
    public static class Payload
    {
        public static string Root
        {
            // Putting Program.Version in the path gives each launcher version its own folder, so a
            // new version unpacks fresh files instead of reusing old ones.
            get { return Path.Combine(AppConfig.LocalAppDir, "v2", Program.Version); }
        }

        public static string WebDir
        {
            get { return Path.Combine(Root, "web"); }
        }

        public static string BinDir
        {
            get { return Path.Combine(Root, "bin"); }
        }

        public static void Ensure(Action<string> log)
        {
            string marker = Path.Combine(Root, ".ok");
            // All three must exist. Deleting the marker or either key file forces a full
            // re-extraction on the next call.
            if (File.Exists(marker)
                && File.Exists(Path.Combine(WebDir, "index.html"))
                && File.Exists(Path.Combine(BinDir, "WebView2Loader.dll")))
                return;

            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(WebDir);
            Directory.CreateDirectory(Path.Combine(WebDir, "fonts"));
            Directory.CreateDirectory(Path.Combine(WebDir, "img"));
            Directory.CreateDirectory(BinDir);

            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string res in asm.GetManifestResourceNames())
            {
                string target = null;
                // The four-character prefix is stripped and slashes become backslashes. For
                // example, "web/img/logo.png" goes to WebDir\img\logo.png. Names with neither
                // prefix, including app.ico, are skipped here.
                if (res.StartsWith("web/", StringComparison.OrdinalIgnoreCase))
                    target = Path.Combine(WebDir, res.Substring(4).Replace('/', '\\'));
                else if (res.StartsWith("bin/", StringComparison.OrdinalIgnoreCase))
                    target = Path.Combine(BinDir, res.Substring(4).Replace('/', '\\'));
                if (target == null) continue;
                string dir = Path.GetDirectoryName(target);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                using (Stream s = asm.GetManifestResourceStream(res))
                using (FileStream f = new FileStream(target, FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) f.Write(buf, 0, n);
                }
            }

            try
            {
                using (Stream ico = asm.GetManifestResourceStream("app.ico"))
                {
                    if (ico != null)
                    {
                        using (FileStream f = new FileStream(Path.Combine(Root, "app.ico"), FileMode.Create, FileAccess.Write))
                        {
                            byte[] buf = new byte[8192]; int n;
                            while ((n = ico.Read(buf, 0, buf.Length)) > 0) f.Write(buf, 0, n);
                        }
                    }
                }
            }
            catch { }

            // Written after every file is copied. An exception while copying leaves no marker, so
            // the next Ensure call retries. Only its existence is checked, not the timestamp
            // inside.
            File.WriteAllText(marker, DateTime.Now.ToString("s"));
            log("интерфейс распакован: " + WebDir);
        }

        public static Icon LoadIcon()
        {
            try
            {
                string path = Path.Combine(Root, "app.ico");
                if (File.Exists(path)) return new Icon(path);
            }
            catch { }
            return null;
        }
    }
}
