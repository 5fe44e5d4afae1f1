using System;
using System.Windows.Forms;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Точка входа. Режимы:
    ///   (без ключей) — интерактивный лаунчер;
    ///   --check      — проверка сервера без интерфейса, код выхода 0/1 (для техработ);
    ///   --auto       — тихая установка (для Установка.cmd и админов);
    ///   --install    — то же, что --auto.
    /// </summary>
    static partial class Program
    {
        /// <summary>В консольном режиме (--check/--auto) выводим перевод строки Windows.</summary>
        internal static void PrepareConsole()
        {
            try
            {
                // A redirected stream (a pipe or a file) keeps its default line ending. Only a
                // real console gets CRLF.
                if (!Console.IsOutputRedirected)
                    Console.Out.NewLine = "\r\n";
            }
            catch { }
        }

        /// <summary>
        /// Фатальную ошибку показываем окном, только если формы нет и режим интерактивный.
        /// </summary>
        static void ShowFatal(string text, Options opt)
        {
            // Headless modes must never block on a modal dialog, because nobody is there to close
            // it.
            if (opt != null && (opt.Check || opt.Auto || opt.Install)) return;
            // If a form is still open it has already shown the error itself, so a second dialog
            // would be a duplicate.
            if (Application.OpenForms.Count > 0) return;
            try
            {
                MessageBox.Show("Что-то пошло не так.\r\n\r\nЛоги: " + Log.Dir + "\r\n\r\n" + text,
                    "Своя Культура — ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }
    }
}
