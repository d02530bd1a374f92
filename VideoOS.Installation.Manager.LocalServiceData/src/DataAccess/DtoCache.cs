/*
 * Keeps one ConcurrentDictionary per (key type, value type) pair in a static map, so all callers
 * in the process share the caches. A cache is created lazily by the Set overloads, and each lookup
 * casts the map's stored object back to its concrete dictionary type. TryGet, GetAll and Remove
 * never create a cache, so they report nothing found until a Set has run for that pair. DataStore
 * reads sites both by Guid and by lowercased hostname, and removes both entries one by one.
 */
using System.Collections.Concurrent;

using VideoOS.Installation.Manager.Core;


namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess
{
    // Generic DTO cache keyed by (TKey, TValue) so multiple caches can exist concurrently.
    public static class DtoCache
    {
        // Static storage keyed by (KeyType, ValueType)
        public static ConcurrentDictionary<(Type key, Type value), object> Caches { get => _caches; }
        private static readonly ConcurrentDictionary<(Type, Type), object> _caches = [];

        public static TValue Set<TKey, TValue>(TKey key, Func<TKey, TValue> factory)
        {
            var cacheType = (typeof(TKey), typeof(TValue));
            // The cast holds because each slot is only filled with a dictionary built from the
            // same generic arguments that form its tuple key.
            var cache = (ConcurrentDictionary<TKey, TValue>)_caches.GetOrAdd(cacheType, _ => new ConcurrentDictionary<TKey, TValue>());
            // An existing entry is kept and its value returned; the factory runs only when the key
            // is absent.
            return cache.GetOrAdd(key, factory);
        }

        public static TValue Set<TKey, TValue>(TKey key, TValue value)
        {
            var cacheType = (typeof(TKey), typeof(TValue));
            var cache = (ConcurrentDictionary<TKey, TValue>)_caches.GetOrAdd(cacheType, _ => new ConcurrentDictionary<TKey, TValue>());
            // Unlike the factory overload, this overwrites any existing value for the key.
            cache[key] = value;
            return value;
        }

        public static TValue Set<TKeyOne, TKeyTwo, TValue>(TKeyOne key, TKeyTwo keyAlt, TValue value)
        {
            var cacheTypeOne = (typeof(TKeyOne), typeof(TValue));
            var cacheTypeTwo = (typeof(TKeyTwo), typeof(TValue));
            var cacheOne = (ConcurrentDictionary<TKeyOne, TValue>)_caches.GetOrAdd(cacheTypeOne, _ => new ConcurrentDictionary<TKeyOne, TValue>());
            var cacheTwo = (ConcurrentDictionary<TKeyTwo, TValue>)_caches.GetOrAdd(cacheTypeTwo, _ => new ConcurrentDictionary<TKeyTwo, TValue>());

            cacheOne[key] = value;
            // If both key types are the same, both entries land in one dictionary, e.g. two
            // strings keyed to one value.
            cacheTwo[keyAlt] = value;
            return value;
        }

        public static IEnumerable<TValue> GetAll<TKey, TValue>()
        {
            var cacheType = (typeof(TKey), typeof(TValue));
            if (_caches.TryGetValue(cacheType, out var cacheObj))
            {
                var cache = (ConcurrentDictionary<TKey, TValue>)cacheObj;
                // ConcurrentDictionary.Values returns a point-in-time snapshot, so later changes
                // do not show up in it.
                return cache.Values;
            }

            return Array.Empty<TValue>();
        }

        public static bool TryGet<TKey, TValue>(TKey key, out TValue value)
        {
            var cacheType = (typeof(TKey), typeof(TValue));
            if (_caches.TryGetValue(cacheType, out var cacheObj))
            {
                var cache = (ConcurrentDictionary<TKey, TValue>)cacheObj;
                return cache.TryGetValue(key, out value);
            }

            // A pair with no cache yet reports not found, with a default out value.
            value = default!;
            return false;
        }

        public static bool Remove<TKey, TValue>(TKey key)
        {
            var cacheType = (typeof(TKey), typeof(TValue));
            if (_caches.TryGetValue(cacheType, out var cacheObj))
            {
                var cache = (ConcurrentDictionary<TKey, TValue>)cacheObj;
                return cache.TryRemove(key, out _);
            }

            return false;
        }

        public static void Clear<TValue>()
        {
            foreach (var kv in _caches)
            {
                // Matching is by value type alone, so the caches under every key type for that
                // value are dropped.
                if (kv.Key.Item2 == typeof(TValue))
                {
                    // Remove and dispose if applicable
                    if (_caches.TryRemove(kv.Key, out var cacheObjToDispose))
                    {
                        if (cacheObjToDispose is IDisposable d)
                            d.Dispose();
                    }
                }
            }
        }
    }
}
