namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    // Also compiled by link into 002 (net48): depends on no other shared type.

    /// <summary>A dictionary with String keys compared ignoring case.</summary>
    public class DictionaryNoCase<T> : Dictionary<String, T>
    {
        public DictionaryNoCase()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public DictionaryNoCase(IDictionary<String, T> dictionary)
            : base(dictionary, StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    /// <summary>A set of Strings compared ignoring case.</summary>
    public class HashSetNoCase : HashSet<String>
    {
        public HashSetNoCase()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public static class DictionaryExtensions
    {
        /// <summary>Like TryGetValue, but a null key or dictionary is simply not found.</summary>
        public static Boolean TryGetValueSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, out TValue value)
        {
            if (dictionary != null && key != null)
            {
                return dictionary.TryGetValue(key, out value);
            }

            value = default;
            return false;
        }

        public static TValue GetValueSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
            => dictionary.TryGetValueSafe(key, out var value) ? value : defaultValue;

        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue) => dictionary.GetValueSafe(key, defaultValue);
    }
}
