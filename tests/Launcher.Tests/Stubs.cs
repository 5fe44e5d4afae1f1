using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace PelnoVio.Tests
{
    /// <summary>The stand-ins of stubs/ as the test fixtures start them.</summary>
    static class Stubs
    {
        /// <summary>Runs a python3 script; with wait, to its end (non-zero exit throws).</summary>
        public static Process Python(string script, string args, bool wait)
        {
            var psi = new ProcessStartInfo("python3", "\"" + script + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = wait;
            Process p = Process.Start(psi);
            if (wait)
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(script + " exit " + p.ExitCode);
            }
            return p;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The stubs folder, found above the test folder.</summary>
        public static string Dir()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !File.Exists(Path.Combine(d, "stubs", "site", "serve.py"))) d = Path.GetDirectoryName(d);
            if (d == null) throw new InvalidOperationException("stubs/site not found above the test folder");
            return Path.Combine(d, "stubs");
        }
    }
}
