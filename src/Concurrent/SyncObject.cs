using System.Threading;

namespace TORDAFEN.NET.Concurrent
{
    /// <summary>
    /// Lock arms it, Notify releases the one waiting in Await, and Expect carries the answer.
    /// </summary>
    public class SyncObject
    {
        readonly ManualResetEvent ev = new ManualResetEvent(true);

        public object Expect { get; set; }

        public void Lock() { ev.Reset(); }
        public void Notify() { ev.Set(); }

        /// <summary>
        /// True when Notify came within ms.
        /// </summary>
        public bool Await(int ms) { return ev.WaitOne(ms); }
    }
}
