using System;
using System.Runtime.InteropServices;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Настройки процесса, которые задаются вызовом системы до создания первой формы.
    /// </summary>
    public static class RuntimeConfig
    {
        /// <summary>DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.</summary>
        static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

        [DllImport("user32.dll", SetLastError = true)] static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        /// <summary>
        /// Включает масштабирование PerMonitorV2 для процесса. Вызов есть с Windows 10 1703;
        /// на старых системах, при уже заданном режиме (манифест) и там, где user32 нет, вернёт
        /// false без исключения.
        /// </summary>
        public static bool TrySetProcessPerMonitorDpiAwareV2()
        {
            try { return SetProcessDpiAwarenessContext(PerMonitorAwareV2); }
            catch { return false; }
        }
    }
}
