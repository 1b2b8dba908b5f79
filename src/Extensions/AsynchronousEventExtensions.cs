using System;
using System.Threading.Tasks;

namespace TORDAFEN.NET.Extensions
{
    public static class AsynchronousEventExtensions
    {
        /* Type TSource derive from System.Object
               it can't type-constraint TSource into EventArgs or underlives On, Handler */

        public async static Task Raise<TSource, TEventArgs>(
            this Func<TSource, TEventArgs, Task> handlers,
            TSource source,
            TEventArgs args) where TEventArgs : EventArgs
        {
            if (handlers is null)
                return;
            // Handlers run one after another, each awaited before the next starts. The first
            // exception stops the rest from running.
            foreach (var handler in handlers.GetInvocationList())
            {
                await ((Func<TSource, TEventArgs, Task>)handler)(source, args);
            }
        }
    }

}
