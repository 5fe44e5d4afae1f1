// Stand-in for 7-Zip's 7zr.exe (the real one is a Windows binary and cannot run here).
// Understands what the launcher's SevenZip.cs passes:
//   7zr                                   -> usage text, exit 0
//   7zr x <archive> -o<dir> -y -bsp1 -bso1 -bse2
//                                         -> extracts via SharpCompress, prints "N% - name" lines,
//                                            "Everything is Ok", exit 0; on failure "ERROR: ..." and exit 2
//   7zr a <args...>                       -> SharpCompress writes no 7z: handed on with its arguments to
//                                            Debian's p7zip `7z`, whose output and exit code pass through
// -bse1 sends errors to stdout (as 7-Zip does), otherwise they go to stderr. Exit 7 = bad command line.
using System;
using System.Diagnostics;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace SevenZipStandIn
{
    public static class Program
    {
        const string Banner = "7-Zip (r) stand-in (SharpCompress) : extracts .7z archives";

        public static int Main(string[] args)
        {
            Console.WriteLine();
            Console.WriteLine(Banner);
            if (args.Length == 0)
            {
                Console.WriteLine();
                Console.WriteLine("Usage: 7zr x <archive_name> [-o{Output_directory}] [-y] [-bsp1] [-bso1] [-bse1]");
                return 0;
            }
            if (args[0] == "a") return Add(args);

            string archive = null, outDir = ".";
            bool errToOut = false;
            for (int i = 1; i < args.Length; i++)
            {
                string a = args[i];
                if (a.StartsWith("-o")) outDir = a.Substring(2);
                else if (a == "-bse1") errToOut = true;
                else if (a.StartsWith("-")) continue; // -y, -bsp1, -bso1: what this stand-in always does
                else if (archive == null) archive = a;
            }
            TextWriter err = errToOut ? Console.Out : Console.Error;
            if (args[0] != "x" || archive == null)
            {
                err.WriteLine("Command Line Error: only \"x <archive> -o<dir>\" and \"a ...\" are supported");
                return 7;
            }
            // 7-Zip on Windows takes either separator; here the launcher may hand over '\' joined paths.
            if (Path.DirectorySeparatorChar == '/') { archive = archive.Replace('\\', '/'); outDir = outDir.Replace('\\', '/'); }

            try
            {
                if (!File.Exists(archive)) throw new FileNotFoundException("The system cannot find the file specified: " + archive);
                Console.WriteLine();
                Console.WriteLine("Extracting archive: " + archive);
                Directory.CreateDirectory(outDir);
                using (SevenZipArchive arc = SevenZipArchive.Open(archive))
                {
                    long total = 0, done = 0;
                    int files = 0;
                    foreach (SevenZipArchiveEntry e in arc.Entries) if (!e.IsDirectory) total += e.Size;
                    Console.WriteLine("0%");
                    byte[] buf = new byte[81920];
                    int lastPct = 0;
                    using (IReader reader = arc.ExtractAllEntries())
                    {
                        while (reader.MoveToNextEntry())
                        {
                            IEntry e = reader.Entry;
                            if (e.IsDirectory) { Directory.CreateDirectory(Path.Combine(outDir, e.Key)); continue; }
                            string name = e.Key.Replace('/', '\\');
                            string dst = Path.Combine(outDir, e.Key);
                            Directory.CreateDirectory(Path.GetDirectoryName(dst));
                            // Copied in chunks so a big file reports its progress as it goes.
                            using (Stream src = reader.OpenEntryStream())
                            using (FileStream f = File.Create(dst))
                            {
                                int n;
                                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                                {
                                    f.Write(buf, 0, n);
                                    done += n;
                                    int pct = total > 0 ? (int)(done * 100 / total) : 100;
                                    if (pct != lastPct) { lastPct = pct; Console.WriteLine(pct + "% - " + name); Console.Out.Flush(); }
                                }
                            }
                            if (e.LastModifiedTime.HasValue) File.SetLastWriteTime(dst, e.LastModifiedTime.Value);
                            files++;
                        }
                    }
                    Console.WriteLine();
                    Console.WriteLine("Everything is Ok");
                    Console.WriteLine();
                    Console.WriteLine("Files: " + files);
                    Console.WriteLine("Size:       " + total);
                }
                return 0;
            }
            catch (Exception e)
            {
                string msg = e.Message;
                // 7-Zip's own wording for a full disk, which SevenZip.cs looks for.
                if (e is IOException && (msg.IndexOf("space", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("disk full", StringComparison.OrdinalIgnoreCase) >= 0))
                    msg = "Not enough space on the disk";
                err.WriteLine("ERROR: " + msg);
                return 2;
            }
        }

        // The diagnostics' `a -mx=3 -y <archive> <folder>\*`: p7zip makes the archive.
        static int Add(string[] args)
        {
            string line = "";
            foreach (string a in args) line += (line.Length > 0 ? " " : "") + "\"" + (Path.DirectorySeparatorChar == '/' ? a.Replace('\\', '/') : a) + "\"";
            var psi = new ProcessStartInfo("7z", line);
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
        }
    }
}
