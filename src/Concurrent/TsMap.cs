/*
 * Wraps a Dictionary so each call takes a lock on it. A check and a later call, such as
 * ContainsKey and then Add, are two separate locked steps. Add throws on a duplicate key, and the
 * getter throws on a missing one.
 */
using System.Collections.Generic;

namespace TORDAFEN.NET.Concurrent
{
    /// <summary>
    /// A thread-safe map.
    /// </summary>
    public class TsMap<K, V>
    {
        readonly Dictionary<K, V> dd = new Dictionary<K, V>();

        public void Add(K key, V value) { lock (dd) dd.Add(key, value); }
        public bool Remove(K key) { lock (dd) return dd.Remove(key); }
        public bool ContainsKey(K key) { lock (dd) return dd.ContainsKey(key); }

        public V this[K key]
        {
            get { lock (dd) return dd[key]; }
            set { lock (dd) dd[key] = value; }
        }
    }
}
