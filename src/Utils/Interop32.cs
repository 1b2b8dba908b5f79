/*
 * Declares P/Invoke entry points into user32.dll for finding a window by class or title, showing
 * it, sending it a message such as WM_CLOSE, and reading and removing entries of its system menu.
 * These calls can only run where user32.dll exists, which means Windows.
 */
using System;
using System.Runtime.InteropServices;

namespace TORDAFEN.NET.Utils
{
    /// <summary>
    /// The user32 calls that AppUtils makes.
    /// </summary>
    public static class Interop32
    {
        /// <summary>
        /// 0x0010 is the standard Win32 message code that asks a window to close.
        /// </summary>
        public const int WM_CLOSE = 0x0010;

        /// <summary>
        /// CharSet.Unicode marshals both strings as UTF-16 and binds to the wide FindWindow export.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        public static extern int GetMenuItemCount(IntPtr hMenu);

        [DllImport("user32.dll")]
        public static extern bool RemoveMenu(IntPtr hMenu, int uPosition, int uFlags);
    }
}
