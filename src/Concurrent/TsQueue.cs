/*
 * A blocking FIFO. Enqueue adds an item under the queue's lock and pulses one waiter, and Dequeue
 * sleeps on that lock until an item is there. The capacity only sets the initial size, so Enqueue
 * never blocks.
 */
using System.Collections.Generic;
using System.Threading;

namespace TORDAFEN.NET.Concurrent
{
    /// <summary>
    /// A thread-safe FIFO; Dequeue waits until there is an item.
    /// </summary>
    public class TsQueue<T>
    {
        readonly Queue<T> q;

        public TsQueue(int capacity) { q = new Queue<T>(capacity); }

        public void Enqueue(T item)
        {
            lock (q)
            {
                q.Enqueue(item);
                // Pulsing while the lock is held wakes one waiting Dequeue, which runs once
                // Enqueue releases the lock.
                Monitor.Pulse(q);
            }
        }

        public T Dequeue()
        {
            lock (q)
            {
                while (q.Count == 0) Monitor.Wait(q);
                return q.Dequeue();
            }
        }
    }
}
