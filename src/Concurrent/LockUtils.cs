using System.Threading;

namespace TORDAFEN.NET.Concurrent
{
    /// <summary>
    /// Pauses of the calling thread; Thread.Interrupt ends them with ThreadInterruptedException.
    /// </summary>
    public static class LockUtils
    {
        public static void Wait(int ms) { Thread.Sleep(ms); }
        public static void WaitK(int seconds) { Wait(seconds * 1000); }
        public static void Wait100(int n) { Wait(n * 100); }
    }
}
