namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Serialization;

    /// <summary>The program's JSON settings for objects of known types.</summary>
    public class ZalbevanJsonSettings : JsonSerializerSettings
    {
        public ZalbevanJsonSettings()
        {
            this.NullValueHandling = NullValueHandling.Ignore;
        }
    }

    /// <summary>The program's JSON settings that keep .NET type names where the declared type does not fix the type.</summary>
    public class ZalbevanJsonSerializerSettings : JsonSerializerSettings
    {
        public ZalbevanJsonSerializerSettings()
        {
            this.TypeNameHandling = TypeNameHandling.Auto;
            this.NullValueHandling = NullValueHandling.Ignore;
            this.ContractResolver = EnumKeyResolver.Instance;
        }

        /// <summary>
        /// Enum keys of dictionaries by their .NET names: Json.NET names a flags value with every zero-valued
        /// alias too (DeviceType's None, Unknown, Undefined, Unsupported), "Unknown, Undefined, Unsupported, ZalbevanCt".
        /// </summary>
        private sealed class EnumKeyResolver : DefaultContractResolver
        {
            // One for all settings: Json.NET keeps the contracts it resolves in the resolver (deep copies make new settings).
            public static readonly EnumKeyResolver Instance = new EnumKeyResolver();

            protected override JsonDictionaryContract CreateDictionaryContract(Type objectType)
            {
                var contract = base.CreateDictionaryContract(objectType);
                var keyType = contract.DictionaryKeyType;
                if (keyType?.IsEnum == true)
                {
                    contract.DictionaryKeyResolver = key => Enum.TryParse(keyType, key, out var value) ? value.ToString() : key;
                }

                return contract;
            }
        }
    }

    /// <summary>
    /// JSON text and files. "Object" methods use ZalbevanJsonSettings; "AnyObject" methods use the settings of
    /// message data (AnyObjectJsonSerializerSettings), so that what one writes the other reads. Files are
    /// indented UTF-8. The Try and file methods log failures instead of throwing.
    /// </summary>
    public static class JsonHelpers
    {
        private static readonly ZalbevanJsonSettings ObjectSettings = new ZalbevanJsonSettings();

        public static String SerializeObject(Object value) => JsonConvert.SerializeObject(value, ObjectSettings);

        public static T DeserializeObject<T>(String json) => JsonConvert.DeserializeObject<T>(json, ObjectSettings);

        public static Boolean SerializeObjectToFile(Object value, String filePath) => WriteFile(value, filePath, ObjectSettings);

        public static String SerializeAnyObject(Object value) => JsonConvert.SerializeObject(value, AnyObjectJsonSerializerSettings.This);

        public static Boolean TrySerializeAnyObject(Object value, ref String json)
        {
            try
            {
                json = SerializeAnyObject(value);
                return true;
            }
            catch (JsonException ex)
            {
                Tracer.Warning(ex, $"Cannot serialize {value?.GetType().Name} to JSON");
                return false;
            }
        }

        public static T DeserializeAnyObject<T>(String json) => JsonConvert.DeserializeObject<T>(json, AnyObjectJsonSerializerSettings.This);

        public static Boolean TryDeserializeAnyObject<T>(this String json, out T value)
        {
            value = default;
            if (String.IsNullOrEmpty(json))
            {
                return false;
            }

            try
            {
                value = DeserializeAnyObject<T>(json);
                return true;
            }
            catch (JsonException ex)
            {
                Tracer.Warning(ex, $"Cannot deserialize {typeof(T).Name} from JSON");
                return false;
            }
        }

        public static Boolean SerializeAnyObjectToFile(Object value, String filePath) => WriteFile(value, filePath, AnyObjectJsonSerializerSettings.This);

        public static T DeserializeAnyObjectFromFile<T>(String filePath) => DeserializeAnyObject<T>(File.ReadAllText(filePath));

        public static Boolean TryDeserializeAnyObjectFromFile<T>(this String filePath, out T value)
        {
            value = default;
            return IoHelpers.TryReadTextFile(filePath, out var json) && TryDeserializeAnyObject(json, out value);
        }

        private static Boolean WriteFile(Object value, String filePath, JsonSerializerSettings settings)
        {
            String json;
            try
            {
                json = JsonConvert.SerializeObject(value, Formatting.Indented, settings);
            }
            catch (JsonException ex)
            {
                Tracer.Warning(ex, $"Cannot serialize {value?.GetType().Name} to '{filePath}'");
                return false;
            }

            return IoHelpers.WriteTextFile(filePath, json);
        }
    }

    /// <summary>Writes a flags enum as the list of its flag names, and reads such a list (or a name or number) back.</summary>
    public class FlagsEnumToStringListConverter<T> : JsonConverter
        where T : struct, Enum
    {
        public override Boolean CanConvert(Type objectType) => objectType == typeof(T);

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            var flags = (T)value;
            writer.WriteStartArray();
            foreach (var flag in Enum.GetValues(typeof(T)).Cast<T>().Distinct())
            {
                if (Convert.ToUInt64(flag) != 0 && flags.HasFlag(flag))
                {
                    writer.WriteValue(flag.ToString());
                }
            }

            writer.WriteEndArray();
        }

        public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            var names = token.Type == JTokenType.Array ? token.Values<String>() : new[] { token.ToString() };
            UInt64 result = 0;
            foreach (var name in names)
            {
                if (Enum.TryParse<T>(name, true, out var flag))
                {
                    result |= Convert.ToUInt64(flag);
                }
            }

            return (T)Enum.ToObject(typeof(T), result);
        }
    }
}
