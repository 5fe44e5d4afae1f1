using System;
using System.Collections.Generic;
using System.IO;

namespace PelnoVio.Launcher4
{
    /// <summary>Итог восстановления клиента.</summary>
    public class RepairResult
    {
        /// <summary>Файлов раздачи, сверенных по sha256.</summary>
        public int Checked;
        public int Downloaded;
        public long DownloadedBytes;
        /// <summary>Лишних файлов, убранных в карантин.</summary>
        public int Deleted;
        /// <summary>Их пути относительно папки клиента.</summary>
        public readonly List<string> DeletedFiles = new List<string>();
        /// <summary>Null when nothing was moved.</summary>
        public string QuarantineDir;
        public readonly List<string> Errors = new List<string>();
        /// <summary>Повторная полная проверка не нашла расхождений.</summary>
        public bool VerifiedClean;
        public string Summary = "";
        public bool Ok { get { return Errors.Count == 0; } }
    }

    /// <summary>
    /// Восстановление клиента по канону раздачи: sha256 всех файлов, докачка плохих, лишние
    /// файлы — в карантин (.quarantine\дата-время\, не удаляются), затем повторная полная проверка.
    /// </summary>
    public static class Repair
    {
        public const string QuarantineName = ".quarantine";

        /// <summary>Never throws: failures go to RepairResult.Errors.</summary>
        public static RepairResult Run(Config cfg, UpdateStatus st, Action<string> say)
        {
            var r = new RepairResult();
            try
            {
                var u = new Updater(cfg, st);
                u.FetchRelease();
                say("Релиз: " + u.Release.Name + " " + u.Release.Version + " · файлов " + u.Release.FileCount);
                say("Проверяем sha256 всех файлов…");
                Plan plan = u.ComputePlan(true);
                r.Checked = plan.OkCount + plan.Items.Count;
                foreach (PlanItem it in plan.Items) say("  " + it.Why + ": " + it.File.Path);
                if (plan.HasWork) say("Докачиваем " + plan.Items.Count + " файл(ов), " + Fmt.Size(plan.DownloadBytes));
                // Apply also rewrites clientinfo and Ragexe.exe, so the launcher's own files exist
                // before the search for extra files below.
                u.Apply(true);
                r.Downloaded = plan.Items.Count;
                r.DownloadedBytes = plan.DownloadBytes;
                Quarantine(cfg, u.Release, r, say);
            }
            catch (LauncherException ex)
            {
                r.Errors.Add(ex.Message + (string.IsNullOrEmpty(ex.Hint) ? "" : " " + ex.Hint));
            }
            catch (Exception ex)
            {
                r.Errors.Add(ex.Message);
            }

            try
            {
                say("Повторная проверка sha256…");
                var v = new Updater(cfg, new UpdateStatus());
                Plan again = v.ComputePlan(true);
                r.VerifiedClean = !again.HasWork;
                foreach (PlanItem it in again.Items) say("  осталось: " + it.Why + ": " + it.File.Path);
            }
            catch (Exception ex)
            {
                r.Errors.Add("повторная проверка: " + ex.Message);
            }

            r.Summary = "проверено " + r.Checked + ", докачано " + r.Downloaded + " (" + Fmt.Size(r.DownloadedBytes) + "), в карантин " + r.Deleted
                + (r.VerifiedClean ? ", расхождений нет" : ", расхождения остались") + (r.Ok ? "" : ", ошибок " + r.Errors.Count);
            Log.Info("восстановление: " + r.Summary);
            return r;
        }

        /// <summary>
        /// Moves every file the release does not list into .quarantine\yyyyMMdd-HHmmss\ under the same
        /// relative path. Kept in place: release files, managed paths, the clientinfo files the
        /// launcher writes, protected paths (Protection: Ragexe.exe, .launcher-*.json, bot\, ...) and
        /// the quarantine itself.
        /// </summary>
        static void Quarantine(Config cfg, Release rel, RepairResult r, Action<string> say)
        {
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Component c in rel.Components) foreach (FileItem f in c.Files) keep.Add(Release.Norm(f.Path));
            foreach (string m in rel.Managed) keep.Add(Release.Norm(m));
            foreach (string f in ClientInfo.Files) keep.Add(Release.Norm(f));

            string root = Path.GetFullPath(cfg.InstallDir).TrimEnd(Path.DirectorySeparatorChar, '\\');
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string qdir = Path.Combine(root, QuarantineName, stamp);
            foreach (string full in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // The file's own form of the path is kept for the move; the normalized one is compared.
                string own = full.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, '\\');
                string relPath = Release.Norm(own);
                if (keep.Contains(relPath)) continue;
                if (relPath.StartsWith(QuarantineName + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                if (Protection.IsProtected(relPath)) continue;
                try
                {
                    string target = Path.Combine(qdir, own);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.SetAttributes(full, FileAttributes.Normal);
                    File.Move(full, target);
                    r.Deleted++;
                    r.DeletedFiles.Add(relPath);
                    r.QuarantineDir = qdir;
                    say("  в карантин: " + relPath);
                }
                catch (Exception ex)
                {
                    r.Errors.Add("не перенесён в карантин " + relPath + ": " + ex.Message);
                }
            }
            if (r.Deleted > 0) Log.Info("карантин: " + r.Deleted + " файл(ов) → " + qdir);
        }
    }
}
