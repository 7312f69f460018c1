/*
 * Keeps one multicast callback per integer code in a shared dictionary. Subscribe and Unsubscribe
 * combine or remove callbacks for a code, and Fire invokes all callbacks stored under it with one
 * argument.
 */
namespace NetServer
{
    using System;
    using System.Collections.Concurrent;

    public static class EventManager
    {
        /// <summary>
        /// Each value is a multicast delegate; several callbacks for one code are combined into it.
        /// </summary>
        static ConcurrentDictionary<int, Action<object>> dictHandlers = new ConcurrentDictionary<int, Action<object>>();
        public static void Subscribe(int code, Action<object> callBack)
        {
            // The read and write of a code's handlers are one step under the lock, so no callback
            // is lost when two threads subscribe at once.
            lock (dictHandlers)
            {
                if (dictHandlers.ContainsKey(code))
                {
                    dictHandlers[code] += callBack;
                }
                else
                {
                    dictHandlers.TryAdd(code, callBack);
                }
            }
        }
        public static void Unsubscribe(int code, Action<object> callBack)
        {
            lock (dictHandlers)
            {
                if (dictHandlers.ContainsKey(code))
                {
                    // Removing the last callback can leave the code mapped to null, which Fire
                    // allows for.
                    dictHandlers[code] -= callBack;
                }
            }
        }
        public static void Remove(int code)
        {
            Action<object> t;
            // Drops every callback for the code at once.
            dictHandlers.TryRemove(code, out t);
        }
        public static void Clear()
        {
            dictHandlers.Clear();
        }
        /// <summary>
        /// An unknown code, or one with no callbacks left, does nothing.
        /// </summary>
        public static void Fire(int code, Object arg)
        {
            Action<object> t;
            if (dictHandlers.TryGetValue(code, out t))
            {
                t?.Invoke(arg);
            }
        }
    }
}
