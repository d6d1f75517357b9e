namespace Zalbevan
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Newtonsoft.Json;

    /// <summary>Helpers on lists, dictionaries, arrays and bits.</summary>
    public static class GenericCollectionExtensions
    {
        /// <summary>The key of an entry that holds for any language.</summary>
        public const String NoLanguageId = "*";

        public static Boolean IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        /// <summary>Sets each entry into the dictionary (replacing one with the same key).</summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> entries)
        {
            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    dictionary[entry.Key] = entry.Value;
                }
            }
        }

        public static Boolean AddUnique<T>(this ICollection<T> items, T item)
        {
            if (items.Contains(item))
            {
                return false;
            }

            items.Add(item);
            return true;
        }

        public static void AddRangeUnique<T>(this ICollection<T> items, IEnumerable<T> newItems)
        {
            if (newItems != null)
            {
                foreach (var item in newItems)
                {
                    items.AddUnique(item);
                }
            }
        }

        /// <summary>Inserts at the index if it is within the list, else adds at the end.</summary>
        public static void InsertOrAdd<T>(this IList<T> items, Int32 index, T item)
        {
            if (index >= 0 && index <= items.Count)
            {
                items.Insert(index, item);
            }
            else
            {
                items.Add(item);
            }
        }

        /// <summary>Both hold the same items as often, in any order.</summary>
        public static Boolean SequenceEqualInAnyOrder<T>(this IEnumerable<T> first, IEnumerable<T> second, IEqualityComparer<T> comparer = null)
        {
            if (first == null || second == null)
            {
                return first == null && second == null;
            }

            var remaining = second.ToList();
            foreach (var item in first)
            {
                var index = remaining.FindIndex(other => (comparer ?? EqualityComparer<T>.Default).Equals(item, other));
                if (index < 0)
                {
                    return false;
                }

                remaining.RemoveAt(index);
            }

            return remaining.Count == 0;
        }

        public static Boolean ContainsKeySafe<TValue>(this IDictionary<String, TValue> dictionary, String key) => dictionary != null && key != null && dictionary.ContainsKey(key);

        /// <summary>The value of some entry (the first one met); false if there is none.</summary>
        public static Boolean TryGetAnyValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, out TValue value)
        {
            if (dictionary != null && dictionary.Count > 0)
            {
                value = dictionary.Values.First();
                return true;
            }

            value = default;
            return false;
        }

        public static Boolean TryGetItem<T>(this IList<T> items, Int32 index, out T item)
        {
            if (items != null && index >= 0 && index < items.Count)
            {
                item = items[index];
                return true;
            }

            item = default;
            return false;
        }

        /// <summary>The item at the index; default when the index is outside the list.</summary>
        public static T GetItem<T>(this IList<T> items, Int32 index) => items.TryGetItem(index, out var item) ? item : default;

        public static Boolean TryGetValue<T>(this List<T> items, Int32 index, out T item) => items.TryGetItem(index, out item);

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        public static void ForEach<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Action<TKey, TValue> action)
        {
            foreach (var pair in dictionary.ToArray())
            {
                action(pair.Key, pair.Value);
            }
        }

        /// <summary>Removes the entries that match; returns how many.</summary>
        public static Int32 RemoveAll<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Func<KeyValuePair<TKey, TValue>, Boolean> match)
        {
            var keys = dictionary.Where(match).Select(pair => pair.Key).ToArray();
            return keys.Count(dictionary.Remove);
        }

        /// <summary>
        /// Makes the dictionary hold exactly the given values (by key): new ones are added and reported through
        /// added, missing ones are removed and reported through removed, the others take the new value.
        /// </summary>
        public static void UpdateValues<TValue>(this IDictionary<String, TValue> dictionary, IEnumerable<TValue> values, Func<TValue, String> getKey, Action<TValue> added, Action<TValue> removed)
        {
            var newValues = new DictionaryNoCase<TValue>();
            foreach (var value in values)
            {
                newValues[getKey(value)] = value;
            }

            foreach (var pair in dictionary.ToArray())
            {
                if (!newValues.ContainsKey(pair.Key))
                {
                    dictionary.Remove(pair.Key);
                    removed?.Invoke(pair.Value);
                }
            }

            foreach (var pair in newValues)
            {
                var isNew = !dictionary.ContainsKey(pair.Key);
                dictionary[pair.Key] = pair.Value;
                if (isNew)
                {
                    added?.Invoke(pair.Value);
                }
            }
        }

        public static void Swap<T>(this T[] items, Int32 index1, Int32 index2) => (items[index1], items[index2]) = (items[index2], items[index1]);

        /// <summary>The bits as "0" and "1", the first bit first.</summary>
        public static String ToBitString(this BitArray bits)
        {
            if (bits == null)
            {
                return "";
            }

            var text = new StringBuilder(bits.Length);
            foreach (Boolean bit in bits)
            {
                text.Append(bit ? '1' : '0');
            }

            return text.ToString();
        }

        public static Int64 GetTotalMilliseconds(this DateTime dateTime) => dateTime.Ticks / TimeSpan.TicksPerMillisecond;
    }

    public static class TypeExtensions
    {
        public static Object CreateInstance(this Type type, params Object[] args) => Activator.CreateInstance(type, args);
    }

    public static class ZalbevanErrorCodesExtensions
    {
        /// <summary>True for success; any other code is thrown as a ZalbevanException.</summary>
        public static Boolean RaiseExceptionOnError(this ZalbevanErrorCodes errorCode)
            => errorCode == ZalbevanErrorCodes.Success ? true : throw new ZalbevanException($"Operation failed: {errorCode}", errorCode);
    }

    public static class NumericExtensions
    {
        /// <summary>The smallest power of two not below the value (1 for 0 or less).</summary>
        public static Int32 NextPowerOf2(Int32 value)
        {
            var power = 1;
            while (power < value)
            {
                power <<= 1;
            }

            return power;
        }
    }

    public static class DeepCopyExtensions
    {
        /// <summary>
        /// A copy that shares nothing with the source, made by a JSON round trip that keeps the derived types of
        /// members; tracked also keeps an object that the source holds twice as one object in the copy.
        /// </summary>
        public static T CreateDeepCopy<T>(this T source, Boolean tracked = false)
        {
            if (source == null)
            {
                return default;
            }

            var settings = new ZalbevanJsonSerializerSettings
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                PreserveReferencesHandling = tracked ? PreserveReferencesHandling.Objects : PreserveReferencesHandling.None
            };
            var json = JsonConvert.SerializeObject(source, source.GetType(), settings);
            return (T)JsonConvert.DeserializeObject(json, source.GetType(), settings);
        }
    }

    public static class JsonUtil
    {
        public static String SerializeToJsonString(Object value) => JsonConvert.SerializeObject(value);
    }
}
