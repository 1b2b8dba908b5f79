using System;
using System.Collections.Generic;
using System.ComponentModel;

using TORDAFEN.NET.Logging;

namespace TORDAFEN.NET.Utils
{
    public static class DelegateUtils
    {
        static Logger logger = Logger.GetLogger();
        // Calls waiting for each control's thread, in the order they were made.
        static readonly Dictionary<ISynchronizeInvoke, Queue<Action>> posted = new Dictionary<ISynchronizeInvoke, Queue<Action>>();

        /// <summary>
        /// Calls every handler of d, which may be null, with args. A handler whose target is a
        /// control owned by another thread is queued for that control's thread, and the caller
        /// does not wait for it. Queued handlers run in the order they were queued, and one that
        /// throws is logged.
        /// </summary>
        public static void Invoke(Delegate d, params object[] args)
        {
            if (d == null) return;
            foreach (Delegate h in d.GetInvocationList())
            {
                ISynchronizeInvoke si = h.Target as ISynchronizeInvoke;
                if (si != null && si.InvokeRequired) Post(si, h, args);
                else h.DynamicInvoke(args);
            }
        }

        public static void Invoke<T>(Action<T> d, T arg)
        {
            Invoke((Delegate)d, arg);
        }

        // One drain is posted per batch, so the order holds even where BeginInvoke does not keep it.
        static void Post(ISynchronizeInvoke si, Delegate h, object[] args)
        {
            lock (posted)
            {
                Queue<Action> q;
                bool first = !posted.TryGetValue(si, out q);
                if (first) posted[si] = q = new Queue<Action>();
                q.Enqueue(() => h.DynamicInvoke(args));
                if (!first) return;
            }
            si.BeginInvoke(new Action(() => Drain(si)), null);
        }

        static void Drain(ISynchronizeInvoke si)
        {
            Queue<Action> q;
            lock (posted)
            {
                q = posted[si];
                posted.Remove(si);
            }
            foreach (Action call in q)
            {
                try { call(); }
                catch (Exception e) { logger.E(e); }
            }
        }
    }
}
