/*
 * Polls a started process every 250 ms until it shows a main window, then sets that window's title
 * and icons through user32 calls, blocking the calling thread meanwhile. Once a handle appears,
 * title and icons are reapplied twelve times at 500 ms intervals, rereading the handle each time,
 * so a replacement window also gets them. Failures are logged as warnings and swallowed; the
 * process exiting ends the work silently.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PelnoVio.Launcher4
{
    // Ставит заголовок окна WebView2-хоста и иконку (.ico) напрямую через WinAPI.
    public static class WindowTitle
    {
        const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 16, LR_DEFAULTSIZE = 64;
        const uint WM_SETICON = 0x0080;
        /// <summary>
        /// WM_SETICON takes the slot as wParam: 0 for the small icon, 1 for the big one.
        /// </summary>
        static readonly IntPtr ICON_SMALL = IntPtr.Zero, ICON_BIG = new IntPtr(1);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetWindowTextW(IntPtr hWnd, string text);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadImageW(IntPtr hInst, string name, uint type, int cx, int cy, uint load);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessageW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        // Ждём main-окно процесса, ставим заголовок.
        public static void Apply(Process p, string title, string iconPath, int timeoutMs)
        {
            try
            {
                // Each try sleeps 250 ms, so 3000 ms gives 12 tries; any timeout below 500 ms
                // still gets one try.
                int tries = Math.Max(1, timeoutMs / 250);
                for (int i = 0; i < tries; i++)
                {
                    try
                    {
                        p.Refresh();
                        if (p.HasExited) return;
                        IntPtr h = p.MainWindowHandle;
                        if (h != IntPtr.Zero)
                        {
                            // WebView2 мог пересоздать top-level окно после создания:
                            // переставляем title/icon 12 раз в течение 6 сек.
                            for (int k = 0; k < 12; k++)
                            {
                                // A refresh can leave the handle zero; reapplying then stops, yet
                                // success is still logged.
                                if (h == IntPtr.Zero) break;
                                SetWindowTextW(h, title);
                                ApplyIcon(h, iconPath);
                                Thread.Sleep(500);
                                // An exception while refreshing ends the call without any log
                                // entry.
                                try { p.Refresh(); if (p.HasExited) return; h = p.MainWindowHandle; }
                                catch { return; }
                            }
                            Log.Info("брендинг окна: \"" + title + "\" (pid " + p.Id + ")");
                            return;
                        }
                    }
                    catch (Exception e) { Log.Warn("брендинг окна: " + e.Message); return; }
                    Thread.Sleep(250);
                }
                Log.Warn("брендинг окна: окно не найдено за " + timeoutMs + " мс");
            }
            catch (Exception e) { Log.Warn("брендинг окна: " + e.Message); }
        }

        static void ApplyIcon(IntPtr h, string iconPath)
        {
            try
            {
                // A missing icon file only skips the icons; the title is still set.
                if (string.IsNullOrEmpty(iconPath) || !File.Exists(iconPath)) return;
                IntPtr hBig = LoadImageW(IntPtr.Zero, iconPath, IMAGE_ICON, 0, 0,
                    LR_DEFAULTSIZE | LR_LOADFROMFILE);
                // The big icon takes the system default size (0x0 with LR_DEFAULTSIZE), the small
                // one is loaded at 16x16 from the same file.
                IntPtr hSmall = LoadImageW(IntPtr.Zero, iconPath, IMAGE_ICON, 16, 16, LR_LOADFROMFILE);
                if (hBig != IntPtr.Zero) SendMessageW(h, WM_SETICON, ICON_BIG, hBig);
                if (hSmall != IntPtr.Zero) SendMessageW(h, WM_SETICON, ICON_SMALL, hSmall);
                Log.Info("иконка окна: " + iconPath);
            }
            catch (Exception e) { Log.Warn("иконка окна: " + e.Message); }
        }
    }
}
