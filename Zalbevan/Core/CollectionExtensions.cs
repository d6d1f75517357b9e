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
        /// <summary>A copy that shares nothing with the source, made by a JSON round trip; keepTypes keeps the derived types of members.</summary>
        public static T CreateDeepCopy<T>(this T source, Boolean keepTypes = false)
        {
            if (source == null)
            {
                return default;
            }

            var settings = keepTypes ? (JsonSerializerSettings)new ZalbevanJsonSerializerSettings() : new ZalbevanJsonSettings();
            settings.ObjectCreationHandling = ObjectCreationHandling.Replace;
            var json = JsonConvert.SerializeObject(source, source.GetType(), settings);
            return (T)JsonConvert.DeserializeObject(json, source.GetType(), settings);
        }
    }

    public static class JsonUtil
    {
        public static String SerializeToJsonString(Object value) => JsonConvert.SerializeObject(value);
    }
}
