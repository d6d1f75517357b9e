namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    /// <summary>A thread-safe dictionary with String keys compared ignoring case.</summary>
    public class ConcurrentDictionaryNoCase<T> : ConcurrentDictionary<String, T>
    {
        public ConcurrentDictionaryNoCase()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public Boolean Remove(String key) => key != null && this.TryRemove(key, out _);
    }

    /// <summary>String to String, keys compared ignoring case.</summary>
    public class StringDictionaryNoCase : DictionaryNoCase<String>
    {
        public StringDictionaryNoCase()
        {
        }
    }
}
