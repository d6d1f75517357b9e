/*
 * Serves as the base for named in-memory caches keyed by string, built on
 * System.Runtime.Caching.MemoryCache. It passes the limit as a cacheMemoryLimit setting and shares
 * one sliding expiration, so an entry untouched for 72 hours is dropped.
 */
namespace EvteFen.PluginHost
{
    using System.Collections.Specialized;
    using System.Runtime.Caching;

    public abstract class RemoteItemCache<T> where T : class
    {
        private readonly MemoryCache cache;

        private readonly CacheItemPolicy cachePolicy;

        protected RemoteItemCache(string name, long cacheMemoryLimit = 5000000)
        {
            var config = new NameValueCollection { { "cacheMemoryLimit", cacheMemoryLimit.ToString() } };
            this.cache = new MemoryCache(name, config);

            this.cachePolicy = new CacheItemPolicy();
            this.cachePolicy.SlidingExpiration = new System.TimeSpan(72, 0, 0);
        }

        protected void Add(string key, T value)
        {
            // MemoryCache.Add keeps an existing entry when the key is already present rather than
            // replacing it.
            this.cache.Add(key, value, this.cachePolicy);
        }

        protected void Remove(string key)
        {
            this.cache.Remove(key);
        }

        protected bool TryGet(string actionName, out T value)
        {
            // A missing entry, or one not of type T, yields null and false.
            value = this.cache.Get(actionName) as T;
            return value != null;
        }
    }
}
