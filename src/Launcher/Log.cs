using System;
using System.IO;
using System.Text;

namespace PelnoVio
{
    /// <summary>
    /// Журнал лаунчера: строки «[время] [уровень] текст» в файл и подписчикам Line.
    /// </summary>
    public static class Log
    {
        static readonly object Sync = new object();

        /// <summary>Каждая записанная строка, для окна журнала.</summary>
        public static event Action<string> Line;

        /// <summary>Файл журнала; до Init — %LOCALAPPDATA%\PelnoVio\logs\launcher.log.</summary>
        public static string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoVio", "logs", "launcher.log");

        public static string Dir { get { return System.IO.Path.GetDirectoryName(Path); } }

        /// <summary>Журнал в папке по умолчанию.</summary>
        public static void Open() { Init(Path); }

        /// <summary>Журнал в указанном файле; папка создаётся.</summary>
        public static void Init(string path)
        {
            lock (Sync)
            {
                Path = System.IO.Path.GetFullPath(path);
                try { Directory.CreateDirectory(Dir); } catch { }
            }
        }

        public static void Info(string msg) { Write("info", msg); }
        public static void Warn(string msg) { Write("warn", msg); }
        public static void Error(string msg) { Write("error", msg); }
        public static void Debug(string msg) { Write("debug", msg); }

        static void Write(string tag, string msg)
        {
            string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] [" + tag + "] " + msg;
            lock (Sync)
            {
                try { File.AppendAllText(Path, line + Environment.NewLine, new UTF8Encoding(false)); } catch { }
            }
            var h = Line;
            if (h != null) try { h(line); } catch { }
        }
    }
}
