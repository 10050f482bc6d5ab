using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace ShowMe
{
    /// <summary>
    /// The few window facts the guide needs from Windows (user32, dwmapi).
    /// </summary>
    static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
        [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextLengthW(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextW(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int what, out RECT r, int size);

        /// <summary>The window the person is working in.</summary>
        public static IntPtr Front()
        {
            return GetForegroundWindow();
        }

        /// <summary>0 when the window has no process that can be told.</summary>
        public static int ProcessId(IntPtr hwnd)
        {
            uint pid;
            return GetWindowThreadProcessId(hwnd, out pid) == 0 ? 0 : (int)pid;
        }

        /// <summary>The program's name without ".exe"; empty when it can't be told.</summary>
        public static string ProcessName(IntPtr hwnd)
        {
            int pid = ProcessId(hwnd);
            if (pid == 0) return "";
            try
            {
                using (var p = Process.GetProcessById(pid)) return p.ProcessName;
            }
            catch (Exception) { return ""; }
        }

        /// <summary>What is seen of the window on screen, without the invisible resize border.</summary>
        public static Rectangle Bounds(IntPtr hwnd)
        {
            RECT r;
            if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(RECT))) != 0)
                return WindowRect(hwnd);
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }

        /// <summary>The whole window as PrintWindow draws it; empty when there is no such window.</summary>
        public static Rectangle WindowRect(IntPtr hwnd)
        {
            RECT r;
            return GetWindowRect(hwnd, out r) ? Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) : Rectangle.Empty;
        }

        public static string Title(IntPtr hwnd)
        {
            var sb = new StringBuilder(GetWindowTextLengthW(hwnd) + 1);
            GetWindowTextW(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }
    }
}
