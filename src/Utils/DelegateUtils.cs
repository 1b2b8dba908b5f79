using System;
using System.ComponentModel;

namespace TORDAFEN.NET.Utils
{
    public static class DelegateUtils
    {
        /// <summary>
        /// Calls every handler of d, which may be null, with args. A handler whose target is a
        /// control owned by another thread runs on that control's thread.
        /// </summary>
        public static void Invoke(Delegate d, params object[] args)
        {
            if (d == null) return;
            foreach (Delegate h in d.GetInvocationList())
            {
                ISynchronizeInvoke si = h.Target as ISynchronizeInvoke;
                if (si != null && si.InvokeRequired) si.Invoke(h, args);
                else h.DynamicInvoke(args);
            }
        }

        public static void Invoke<T>(Action<T> d, T arg)
        {
            Invoke((Delegate)d, arg);
        }
    }
}
