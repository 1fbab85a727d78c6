/*
 * Wraps a handful of Windows API calls through P/Invoke: registering and releasing global hotkeys,
 * listing the on-screen rectangles of visible, non-minimised top-level windows, and three one-shot
 * process settings (working-set trim, DPI awareness, taskbar app ID).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace RensaTia
{
    // Windows の呼び出し（Windows のない機械では stubs/ の代わりが答える）
    static class Native
    {
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc f, IntPtr l);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SetCurrentProcessExplicitAppUserModelID(string id);

        /// <summary>
        /// Callback shape for EnumWindows; returning false would stop the enumeration early.
        /// </summary>
        delegate bool EnumProc(IntPtr h, IntPtr l);
        /// <summary>
        /// Field order matches the Win32 RECT layout (left, top, right, bottom), which is what lets
        /// GetWindowRect fill it directly.
        /// </summary>
        struct RECT { public int L, T, R, B; }

        // 見えている窓の四角（上の窓から順）
        public static List<Rectangle> Windows()
        {
            var list = new List<Rectangle>();
            EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                RECT r;
                // Windows with zero or negative width or height are skipped; FromLTRB turns edges
                // into a size, so L=10, R=60 gives width 50.
                if (IsWindowVisible(h) && !IsIconic(h) && GetWindowRect(h, out r) && r.R > r.L && r.B > r.T) list.Add(Rectangle.FromLTRB(r.L, r.T, r.R, r.B));
                // Always true, so every top-level window is visited.
                return true;
            }, IntPtr.Zero);
            return list;
        }

        /// <summary>
        /// Passing -1 for both the minimum and the maximum asks Windows to trim the process working
        /// set as far as it can.
        /// </summary>
        public static void Trim() { SetProcessWorkingSetSize(GetCurrentProcess(), (IntPtr)(-1), (IntPtr)(-1)); }
        public static void DpiAware() { SetProcessDPIAware(); }
        public static void AppId() { SetCurrentProcessExplicitAppUserModelID("RensaTia"); }
    }
}
