/*
 * Wraps user32 and shell32 calls that a WPF Window needs through its native handle: extended style
 * bits, topmost order, focus, global hotkeys and the process app user model id.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Aim
{
    internal static class Native
    {
        /// <summary>
        /// WS_EX_TRANSPARENT lets mouse input pass through the window, and WS_EX_TOOLWINDOW keeps
        /// it off the taskbar and Alt+Tab.
        /// </summary>
        public const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80;
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")] public static extern int  GetWindowLong(
            IntPtr hwnd, int index);
        [DllImport("user32.dll")] public static extern int  SetWindowLong(
            IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(
            IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(
            IntPtr hwnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(
            IntPtr hwnd, int id);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SetCurrentProcessExplicitAppUserModelID(string id);

        public static IntPtr Handle(Window w)
        {
            // Returns IntPtr.Zero until the window's native source exists.
            return new WindowInteropHelper(w).Handle;
        }

        // Adds extended style bits to the window.
        public static void AddExStyle(Window w, int bits)
        {
            IntPtr h = Handle(w);
            // The read-then-OR only adds bits and never clears any.
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | bits);
        }

        // Re-asserts "always on top".
        public static void RaiseTopmost(Window w)
        {
            // -1 is HWND_TOPMOST. The flags ignore the zero position and size and leave focus
            // where it is.
            SetWindowPos(Handle(w), new IntPtr(-1), 0, 0, 0, 0,
                SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        }
    }
}
