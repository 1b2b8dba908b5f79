/*
 * Creates one instance of T lazily on first access to Instance; Lazy's default mode makes this
 * creation thread-safe.
 */
using System;

namespace TORDAFEN.NET.ObjectBase
{
    public abstract class SingletonBase<T> where T : class
    {
        private static readonly Lazy<T> sInstance =
            new Lazy<T>(() => CreateInstanceOfT());

        public static T Instance { get { return sInstance.Value; } }

        protected SingletonBase()
        {
        }

        private static T CreateInstanceOfT()
        {
            // Passing true lets a non-public constructor be used.
            return Activator.CreateInstance(typeof(T), true) as T;
        }
    }
}
