/*
 * Generates the client's server-connection XML from the config and keeps identical copies of it at
 * every path in Files. Build produces the exact text, and Write compares each file with it and
 * replaces only those that differ. Matches checks whether the first path already holds that text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PelnoVio.Launcher4 {
    // Адрес сервера для клиента пишет лаунчер: в data\ и в корень клиента.
    public static class ClientInfo {
        public static readonly string[] Files = new string[] {
            "data\\clientinfo.xml", "data\\sclientinfo.xml",
            "data\\myinfo.xml", "data\\sclientinfo.xm", "clientinfo.xml"
        };

        public static string Build(Config cfg) {
            // The prod profile always shows a fixed display name; other profiles show the
            // configured server name, escaped.
            string disp = cfg.ActiveProfile == "prod" ? "Своя Культура" : Escape(cfg.ServerName);
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
            sb.Append("<clientinfo>\n");
            sb.Append("\t<servicetype>korea</servicetype>\n");
            sb.Append("\t<servertype>primary</servertype>\n");
            sb.Append("\t<connection>\n");
            sb.Append("\t\t<display>").Append(disp).Append("</display>\n");
            sb.Append("\t\t<address>").Append(Escape(cfg.ServerHost)).Append("</address>\n");
            sb.Append("\t\t<port>").Append(cfg.ServerPort.ToString(CultureInfo.InvariantCulture)).Append("</port>\n");
            sb.Append("\t\t<version>55</version>\n");
            sb.Append("\t\t<langtype>1</langtype>\n");
            sb.Append("\t</connection>\n");
            sb.Append("\t<registrationweb>https://portal.example/cabinet/register</registrationweb>\n");
            // The text ends without a trailing newline and uses \n line breaks. Write and Matches
            // compare it exactly, so any change here makes every existing file count as different.
            sb.Append("</clientinfo>");
            return sb.ToString();
        }

        static string Escape(string s) {
            if (s == null) return "";
            // Ampersand is replaced first so the entities added afterwards are not escaped again:
            // A&B<C becomes A&amp;B&lt;C.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        public static int Write(Config cfg) {
            string content = Build(cfg);
            byte[] data = Encoding.UTF8.GetBytes(content);
            int done = 0;
            foreach (string rel in Files) {
                string path = Path.Combine(cfg.InstallDir, rel);
                try {
                    string dir = Path.GetDirectoryName(path);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // An identical file is skipped and not counted; a read error just forces a
                    // rewrite.
                    if (File.Exists(path)) {
                        try {
                            if (File.ReadAllText(path, Encoding.UTF8) == content) continue;
                        } catch { }
                    }
                    // Content goes to a sibling temp file first, which then replaces or becomes
                    // the target. Attributes are reset before Replace so a read-only target does
                    // not block it.
                    string tmp = path + ".launcher-tmp";
                    File.WriteAllBytes(tmp, data);
                    if (File.Exists(path)) {
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Replace(tmp, path, null);
                    } else {
                        File.Move(tmp, path);
                    }
                    // Counts only files actually written, so with four copies already current and
                    // one rewritten, Write returns 1. A failure on one path is logged and the
                    // remaining paths still proceed.
                    done++;
                } catch (Exception ex) {
                    Log.Warn("clientinfo " + rel + ": " + ex.Message);
                }
            }
            Log.Info("clientinfo: " + cfg.ServerAddress + " → " + done + " файл(ов)");
            return done;
        }

        public static bool Matches(Config cfg) {
            string content = Build(cfg);
            try {
                // Only the first path is checked, and any read error counts as a mismatch.
                string path = Path.Combine(cfg.InstallDir, Files[0]);
                return File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == content;
            } catch {
                return false;
            }
        }
    }
}
