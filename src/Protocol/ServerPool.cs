namespace Protocol
{
    using System;
    using System.Collections.Concurrent;

    /// <summary>
    /// Thread-safe pools of reusable objects, one pool per type; the object given back longest ago
    /// is handed out first.
    /// </summary>
    public static class ServerPool
    {
        private static class Pool<T>
        {
            public static readonly ConcurrentQueue<T> Items = new ConcurrentQueue<T>();
        }

        /// <summary>
        /// Returns a pooled object, else a new one.
        /// </summary>
        public static T Acquire<T>() where T : class, IReference, new()
        {
            T item;
            return Pool<T>.Items.TryDequeue(out item) ? item : new T();
        }

        /// <summary>
        /// Clears the object and pools it; null is ignored.
        /// </summary>
        public static void Release<T>(T item) where T : class, IReference
        {
            if (item == null)
                return;
            item.Clear();
            Pool<T>.Items.Enqueue(item);
        }

        /// <summary>
        /// Pools that many new objects.
        /// </summary>
        public static void Add<T>(int count) where T : class, IReference, new()
        {
            for (int i = 0; i < count; i++)
            {
                Pool<T>.Items.Enqueue(new T());
            }
        }

        /// <summary>
        /// Drops the type's pooled objects, disposing those that are IDisposable.
        /// </summary>
        public static void RemoveAll<T>() where T : class, IReference
        {
            T item;
            while (Pool<T>.Items.TryDequeue(out item))
            {
                (item as IDisposable)?.Dispose();
            }
        }
    }
}
