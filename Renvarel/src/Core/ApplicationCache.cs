/*
 * Wraps IMemoryCache with its own expiry: each entry stores the value, the time it was added and a
 * lifetime. The indexer drops an entry on the first read after that lifetime has passed. Set
 * replaces any entry under the same key and restarts its lifetime.
 */
using System;
using Microsoft.Extensions.Caching.Memory;

namespace Renvarel.Core
{
    public class ApplicationCache
    {
        readonly IMemoryCache cache;

        public ApplicationCache(IMemoryCache cache)
        {
            this.cache = cache;
        }

        public object this[object key]
        {
            get
            {
                var value = cache.Get<ApplicationCacheItem>(key);
                if (value != null)
                {
                    // An entry set at 12:00:00 with 30 seconds is removed on the first read after
                    // 12:00:30.
                    if (value.AddDate.AddSeconds(value.Expiration.TotalSeconds) < DateTime.Now)
                    {
                        cache.Remove(key);
                        value = null;
                    }
                }

                return value?.Value;
            }
        }

        public void Set(object key, object value, TimeSpan expiration)
        {
            var item = new ApplicationCacheItem
            {
                Value = value,
                AddDate = DateTime.Now,
                Expiration = expiration
            };

            cache.Set(key, item);
        }

        public void Remove(object key) { cache.Remove(key); }
    }

    class ApplicationCacheItem
    {
        public object Value { get; set; }
        public DateTime AddDate { get; set; }
        public TimeSpan Expiration { get; set; }
    }
}
