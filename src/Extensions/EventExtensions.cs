/*
 * Raises an EventHandler by calling BeginInvoke on each subscriber separately, so every handler
 * runs asynchronously and the caller returns without waiting; ar and userObject are passed to
 * every call.
 */
using System;

namespace TORDAFEN.NET.Extensions
{
    static class EventExtensions
    {
        public static void InvokeAsync<TEventArgs>(this EventHandler<TEventArgs> @event,
                                                            object sender,
                                                            TEventArgs args,
                                                            AsyncCallback ar,
                                                            object userObject = null)
                                                            where TEventArgs : class
        {
            // The event must have at least one subscriber; a null delegate fails here.
            Delegate[] dele = @event.GetInvocationList();
            foreach (Delegate d in dele)
            {
                EventHandler<TEventArgs> sub = (EventHandler<TEventArgs>)d;
                sub.BeginInvoke(sender, args, ar, userObject);
            }
        }
    }

}
