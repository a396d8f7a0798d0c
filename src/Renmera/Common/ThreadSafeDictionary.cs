using System.Collections.Generic;

namespace Renmera.Common
{
    /// <summary>
    /// A dictionary guarded by a lock; reading a missing key gives the default value (null).
    /// </summary>
    public class ThreadSafeDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();

        public TValue this[TKey key]
        {
            get
            {
                lock (items)
                {
                    TValue value;
                    return items.TryGetValue(key, out value) ? value : default(TValue);
                }
            }
            set
            {
                lock (items)
                {
                    items[key] = value;
                }
            }
        }

        public bool Remove(TKey key)
        {
            lock (items)
            {
                return items.Remove(key);
            }
        }

        /// <summary>
        /// A copy of the keys taken under the lock.
        /// </summary>
        public List<TKey> Keys
        {
            get
            {
                lock (items)
                {
                    return new List<TKey>(items.Keys);
                }
            }
        }
    }
}
