/*
 * Two thread-safe caches with case-insensitive String keys and a size limit. FastMemoryCacheNoCase
 * stamps each entry from a shared counter on every read and write, and after each add drops the
 * entries with the lowest stamps beyond the capacity. IndexedCacheNoCase keeps a list of keys in
 * insertion order beside its dictionary, both under one lock, and drops keys from the front of
 * that list. A capacity of 0 or less turns trimming off in both.
 */
namespace Zalbevan
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// A thread-safe cache with String keys compared ignoring case. Past its capacity, the entries used
    /// least recently are dropped. A capacity of 0 or less means no limit.
    /// </summary>
    public class FastMemoryCacheNoCase<T> : IEnumerable<KeyValuePair<String, T>>
    {
        private readonly ConcurrentDictionary<String, Entry> _entries = new ConcurrentDictionary<String, Entry>(StringComparer.OrdinalIgnoreCase);

        private readonly Int32 _capacity;

        private Int64 _clock;

        public FastMemoryCacheNoCase(Int32 capacity) => this._capacity = capacity;

        public Boolean TryGetValue(String key, ref T value)
        {
            if (key != null && this._entries.TryGetValue(key, out var entry))
            {
                // Interlocked.Increment gives each use a distinct, rising stamp, even under
                // concurrent reads, so ordering by LastUse ranks entries from least to most
                // recently used.
                entry.LastUse = Interlocked.Increment(ref this._clock);
                value = entry.Value;
                return true;
            }

            return false;
        }

        public void AddOrUpdate(String key, T value)
        {
            this._entries[key] = new Entry(value, Interlocked.Increment(ref this._clock));

            // Excess is negative while under capacity. Example: capacity 3 and 5 entries after
            // this add gives excess 2, so the two entries with the lowest stamps are removed.
            var excess = this._entries.Count - this._capacity;
            if (this._capacity > 0 && excess > 0)
            {
                foreach (var oldest in this._entries.OrderBy(pair => pair.Value.LastUse).Take(excess).ToArray())
                {
                    this._entries.TryRemove(oldest.Key, out _);
                }
            }
        }

        public Boolean Remove(String key) => key != null && this._entries.TryRemove(key, out _);

        public IEnumerator<KeyValuePair<String, T>> GetEnumerator()
            => this._entries.Select(pair => new KeyValuePair<String, T>(pair.Key, pair.Value.Value)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        private sealed class Entry
        {
            public Entry(T value, Int64 lastUse)
            {
                this.Value = value;
                this.LastUse = lastUse;
            }

            public T Value { get; }

            public Int64 LastUse { get; set; }
        }
    }

    /// <summary>
    /// A thread-safe cache with String keys compared ignoring case that keeps the entries added last: past its
    /// capacity, the oldest added is dropped. A capacity of 0 or less means no limit.
    /// </summary>
    public class IndexedCacheNoCase<T>
    {
        private readonly DictionaryNoCase<T> _values = new DictionaryNoCase<T>();

        /// <summary>
        /// Holds each key once, oldest first; guarded by the lock on _values.
        /// </summary>
        private readonly List<String> _order = new List<String>();

        private readonly Int32 _capacity;

        public IndexedCacheNoCase(Int32 capacity) => this._capacity = capacity;

        public void Add(String key, T value)
        {
            lock (this._values)
            {
                // A re-added key is first removed from the order so it appears once and moves to
                // the end as newest: order [a, b] with Add("A") becomes [b, A].
                if (this._values.ContainsKey(key))
                {
                    this._order.RemoveAll(k => k.EqualsNoCase(key));
                }

                this._values[key] = value;
                this._order.Add(key);

                // Example: capacity 2 and order [a, b, c] removes a, both from the dictionary and
                // from the list.
                while (this._capacity > 0 && this._order.Count > this._capacity)
                {
                    this._values.Remove(this._order[0]);
                    this._order.RemoveAt(0);
                }
            }
        }

        public Boolean TryGetValue(String key, out T value)
        {
            lock (this._values)
            {
                return this._values.TryGetValueSafe(key, out value);
            }
        }
    }
}
