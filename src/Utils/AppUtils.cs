/*
 * Process-level helpers for a Windows Forms program. Two mode flags are read from the environment
 * and the debugger, and one hook logs exceptions raised on UI threads. The rest are Interop32
 * wrappers that find a top-level window by title, or a process's main window, and show, hide or
 * close it. The show, hide and close helpers look up the handle first, and do nothing or return
 * false when the lookup yields IntPtr.Zero.
 */
using TORDAFEN.NET.Concurrent;
using TORDAFEN.NET.Logging;
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;

namespace TORDAFEN.NET.Utils
{
    /// <summary>
    /// 1. Copy this source
    /// 2. Make standalone
    /// 
    /// DevSvcMode : true
    /// 1. F5 (dotnet build -> start exe)
    /// 2. Project Properties > Debug > Start Action > Project
    ///    1) Start external program `$(TargetPath)`
    /// 
    /// DevSvcMode : false
    /// 1. Ctrl+F5 (start exe without build)
    /// </summary>
    public class AppUtils
    {
        /// <summary>
        /// Reads Environment.UserInteractive, which a process started as a Windows service normally
        /// reports as false.
        /// </summary>
        public static bool DevSvcMode { get { return Environment.UserInteractive; } }
        /// <summary>
        /// True only while a managed debugger is attached, so a Ctrl+F5 run reports false.
        /// </summary>
        public static bool DevMode { get { return Debugger.IsAttached; } }

        /// <summary>
        /// Log global exception
        /// </summary>
        public static void LogGlobalException()
        {
            // Each call adds one more handler, so calling this twice logs every exception twice.
            // Only exceptions reaching a Windows Forms message loop arrive here, not those on
            // worker threads.
            Application.ThreadException += delegate (object sender, ThreadExceptionEventArgs e)
            {
                logger.E(e.Exception);
            };
        }

        private const int SW_HIDE = 0;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOW = 5; // 화면에 등장

        public static bool IsFindWindow(string windowName)
        {
            IntPtr hWnd = Interop32.FindWindow(null, windowName);
            return hWnd != IntPtr.Zero;
        }

        public static void ShowWindow(string windowName)
        {
            IntPtr hWnd = Interop32.FindWindow(null, windowName);
            if (hWnd == IntPtr.Zero) return;
            Interop32.ShowWindow(hWnd, SW_SHOWNORMAL);
        }

        public static void HideWindow(string windowName)
        {
            IntPtr hWnd = Interop32.FindWindow(null, windowName);
            if (hWnd == IntPtr.Zero) return;
            Interop32.ShowWindow(hWnd, SW_HIDE);
        }

        public static bool SendCloseMessageByTitle(string windowTitle)
        {
            IntPtr hWnd = Interop32.FindWindow(null, windowTitle);
            return SendCloseMessage(hWnd);
        }

        public static bool SendCloseMessage(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
                return false;
            // True means only that a window handle existed when the message was sent; the window
            // may still refuse to close.
            Interop32.SendMessage(handle, Interop32.WM_CLOSE, 0, 0);
            return true;
        }

        public static bool SendCloseMessage(string procName)
        {
            Process proc = ProcessUtils.GetProcess(procName);
            // Only the process's main window is asked to close; a process without one has a zero
            // handle and yields false.
            return SendCloseMessage(proc.MainWindowHandle);
        }

        private const int MF_BYPOSITION = 0x400;

        [Obsolete("Use protected override CreateParams CreateParams")]
        public static void DisableCloseButton(Form form)
        {
            IntPtr hMenu = Interop32.GetSystemMenu(form.Handle, false);
            int menuItemCount = Interop32.GetMenuItemCount(hMenu);
            // Removes the last entry of the window's system menu. MF_BYPOSITION makes the
            // count-based index a position rather than a command ID, so each further call removes
            // one more entry.
            Interop32.RemoveMenu(hMenu, menuItemCount - 1, MF_BYPOSITION);
        }
        private static Logger logger = Logger.GetLogger();
    }
}
