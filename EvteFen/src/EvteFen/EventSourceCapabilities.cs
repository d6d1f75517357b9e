namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>What an event source can do beyond sending its declared events.</summary>
    [Flags]
    public enum EventSourceCapabilities
    {
        None = 0,

        /// <summary>The source adds events while it runs.</summary>
        DynamicEvents = 1,

        /// <summary>The source's events come from the cloud.</summary>
        Cloud = 2,
    }

    /// <summary>
    /// Writes a flags enum as the list of the names of its set flags (["DynamicEvents", "Cloud"]) and
    /// reads such a list, or a single name or number, back.
    /// </summary>
    public class FlagsEnumToStringListConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer)
        {
            var number = Convert.ToInt64(value);
            var names = Enum.GetValues(typeof(T)).Cast<T>()
                .Where(flag => Convert.ToInt64(flag) != 0 && (number & Convert.ToInt64(flag)) == Convert.ToInt64(flag))
                .Select(flag => flag.ToString());
            serializer.Serialize(writer, names.ToList());
        }

        public override T ReadJson(JsonReader reader, Type objectType, T existingValue, Boolean hasExistingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            IEnumerable<String> names = token.Type switch
            {
                JTokenType.Array => token.Values<String>(),
                JTokenType.Null => Array.Empty<String>(),
                _ => new[] { token.ToString() },
            };

            Int64 number = 0;
            foreach (var name in names.Where(name => !String.IsNullOrWhiteSpace(name)))
            {
                number |= Convert.ToInt64(Enum.Parse<T>(name.Trim(), ignoreCase: true));
            }

            return (T)Enum.ToObject(typeof(T), number);
        }
    }
}
