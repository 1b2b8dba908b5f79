using System;
using System.Threading;

namespace TORDAFEN.NET.Concurrent
{
    /// <summary>
    /// Runs the action on a new background thread, so a loop that never ends does not keep the
    /// process alive.
    /// </summary>
    public static class ThreadUtils
    {
        public static Thread Invoke(Action action)
        {
            Thread th = new Thread(() => action()) { IsBackground = true };
            th.Start();
            return th;
        }

        public static Thread Invoke<T>(Action<T> action, T arg)
        {
            return Invoke(() => action(arg));
        }
    }
}
