using System;
using System.Collections.Generic;
using System.IO;

namespace PelnoVio.Launcher4
{
    /// <summary>Итог EnsureAll: пути созданных ярлыков и тексты неудач.</summary>
    public class ShortcutResult
    {
        public readonly List<string> Created = new List<string>();
        public readonly List<string> Failed = new List<string>();
    }

    /// <summary>
    /// Ярлыки лаунчера на рабочем столе и в меню «Пуск» (файл .lnk пишет ShellLink, без COM).
    /// </summary>
    public static class Shortcut
    {
        public const string Name = "Своя Культура";

        /// <summary>Полный путь exe лаунчера, на который ведут ярлыки.</summary>
        public static string LauncherExe
        {
            get { return Path.GetFullPath(typeof(Shortcut).Assembly.Location); }
        }

        /// <summary>
        /// Пишет ярлыки заново при каждом вызове, так что ярлык всегда ведёт на текущее место exe.
        /// A failure of one shortcut does not stop the other.
        /// </summary>
        public static ShortcutResult EnsureAll(bool desktop, bool startMenu)
        {
            var r = new ShortcutResult();
            if (desktop) One(r, "рабочий стол", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            if (startMenu) One(r, "меню «Пуск»", Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            return r;
        }

        static void One(ShortcutResult r, string where, string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                r.Failed.Add(where + ": папка не найдена");
                Log.Warn("ярлык: " + where + " — папка не найдена");
                return;
            }
            string lnk = Path.Combine(dir, Name + ".lnk");
            try
            {
                string exe = LauncherExe;
                Directory.CreateDirectory(dir);
                ShellLink.Write(lnk, exe, Path.GetDirectoryName(exe), exe, Name + " — лаунчер");
                r.Created.Add(lnk);
                Log.Info("ярлык: " + lnk + " → " + exe);
            }
            catch (Exception ex)
            {
                r.Failed.Add(lnk + ": " + ex.Message);
                Log.Warn("ярлык " + lnk + ": " + ex.Message);
            }
        }
    }
}
