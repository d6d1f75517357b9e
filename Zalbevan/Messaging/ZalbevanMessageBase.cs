/*
 * Defines the message shape shared by the message server and the duplex websocket endpoints. It
 * holds a type, a name, routing fields, a sequence number, string parameters and a free-form data
 * object. The getters read parameters leniently with a default or strictly with the
 * InvalidParameter exception. The data getters accept either an object placed there by the sender
 * or the JSON token left by deserialization. The type converter keeps a message readable when its
 * type field is unknown.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// With no explicit values these are 0, 1 and 2, so Request is the default of the enum.
    /// </summary>
    public enum ZalbevanMessageType
    {
        Request,
        Response,
        Event
    }

    /// <summary>
    /// Writes the message type by name; reads it by name (any case) or number. A type this side does not know (the
    /// browser extension's "plugin_action", say) is read as the message class's own type, not refused.
    /// </summary>
    public class ZalbevanMessageTypeConverter : Newtonsoft.Json.Converters.StringEnumConverter
    {
        /// <summary>
        /// The base converter throws JsonSerializationException for an unknown name; with no
        /// existing value the result falls back to Request.
        /// </summary>
        public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            try
            {
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
            catch (JsonSerializationException)
            {
                return existingValue ?? default(ZalbevanMessageType);
            }
        }
    }

    /// <summary>
    /// One message of the message server: a name (the method or event), string parameters and an optional
    /// data object. Every parameter travels as a string; the typed getters parse it with the invariant culture.
    /// A missing or unparsable required parameter throws the parameter exception (InvalidParameter).
    /// </summary>
    public class ZalbevanMessageBase
    {
        public ZalbevanMessageBase()
        {
        }

        public ZalbevanMessageBase(String name)
        {
            this.Name = name;
        }

        [JsonConverter(typeof(ZalbevanMessageTypeConverter))]
        public ZalbevanMessageType Type { get; set; }

        public String Name { get; set; }

        public String ChannelName { get; set; }

        public String ClientId { get; set; }

        public String ClientType { get; set; }

        /// <summary>
        /// ZalbevanMessageConnection gives each sent request a fresh number and matches the
        /// response back to it by this number.
        /// </summary>
        public Int64 SequenceNumber { get; set; }

        /// <summary>
        /// Keys are case-insensitive, so "Port" and "port" are the same parameter.
        /// </summary>
        public Dictionary<String, String> Parameters { get; set; } = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Any object when sent; a JSON token when received.</summary>
        public Object Data { get; set; }

        /// <summary>
        /// This only builds the exception; the required getters throw it.
        /// </summary>
        public ZalbevanException GetParameterException(String parameterName)
            => new ZalbevanException($"Missing or invalid parameter '{parameterName}' in message '{this.Name}'", ZalbevanErrorCodes.InvalidParameter, null);

        private Boolean TryGetParameter(String parameterName, out String value)
        {
            value = null;
            // A null name, a null table, a missing key and a null value all count as absent.
            return parameterName != null && this.Parameters != null && this.Parameters.TryGetValue(parameterName, out value) && value != null;
        }

        public String GetParameterString(String parameterName, String defaultValue = null)
            => this.TryGetParameter(parameterName, out var value) ? value : defaultValue;

        public String GetRequiredParameterString(String parameterName)
            => this.TryGetParameter(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);

        /// <summary>
        /// Trim lets " true " parse; "1" or "yes" fails Boolean.TryParse and gives the default.
        /// </summary>
        public Boolean GetParameterBoolean(String parameterName, Boolean defaultValue)
            => this.TryGetParameter(parameterName, out var value) && Boolean.TryParse(value.Trim(), out var result) ? result : defaultValue;

        public Boolean GetRequiredParameterBoolean(String parameterName)
            => Boolean.TryParse(this.GetRequiredParameterString(parameterName).Trim(), out var result) ? result : throw this.GetParameterException(parameterName);

        /// <summary>
        /// NumberStyles.Integer allows surrounding spaces and a sign, so " -5 " gives -5, while
        /// "1,000", "1.5" or "3000000000" (overflow) give the default.
        /// </summary>
        public Int32 GetParameterInt32(String parameterName, Int32 defaultValue)
            => this.TryGetParameter(parameterName, out var value) && Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;

        /// <summary>
        /// A missing value and one that does not parse throw the same exception.
        /// </summary>
        public Int32 GetRequiredParameterInt32(String parameterName)
            => Int32.TryParse(this.GetRequiredParameterString(parameterName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : throw this.GetParameterException(parameterName);

        /// <summary>Enum values are matched by name (any case) or by number; a number must name a defined value.</summary>
        public T GetRequiredParameterEnum<T>(String parameterName) where T : struct, Enum
            => TryParseEnum<T>(this.GetRequiredParameterString(parameterName), out var result) ? result : throw this.GetParameterException(parameterName);

        public T GetParameterEnum<T>(String parameterName, T defaultValue) where T : struct, Enum
            => this.TryGetParameter(parameterName, out var value) && TryParseEnum<T>(value, out var result) ? result : defaultValue;

        /// <summary>
        /// Enum.TryParse also accepts any number, so Enum.IsDefined rejects numbers that name no
        /// value: for ZalbevanMessageType, "event" and "2" give Event, but "5" fails.
        /// </summary>
        private static Boolean TryParseEnum<T>(String value, out T result) where T : struct, Enum
            => Enum.TryParse(value?.Trim(), true, out result) && Enum.IsDefined(typeof(T), result);

        /// <summary>
        /// Null data gives default(T), and a sent object that is already a T is returned as is. A
        /// received JToken is converted with the data serializer, a JSON null giving default(T).
        /// Any other object goes through a JToken round trip, so a sent anonymous object can be
        /// read back as a Dictionary&lt;String, String&gt;.
        /// </summary>
        public T GetDataAsObject<T>()
        {
            switch (this.Data)
            {
                case null:
                    return default;
                case T value:
                    return value;
                case JToken token:
                    return token.Type == JTokenType.Null ? default : token.ToObject<T>(ZalbevanMessageSerializer.DataSerializer);
                default:
                    return JToken.FromObject(this.Data, ZalbevanMessageSerializer.DataSerializer).ToObject<T>(ZalbevanMessageSerializer.DataSerializer);
            }
        }

        public Boolean TryGetDataAsObject<T>(out T value)
        {
            try
            {
                value = this.GetDataAsObject<T>();
                // False also when the result is null; a value type is never null, so with no data
                // and T = Int32 this returns true with 0.
                return value != null;
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is FormatException || ex is InvalidCastException)
            {
                Tracer.Warning($"{this.Name}: data is not a {typeof(T).Name}: {ex.Message}");
                value = default;
                return false;
            }
        }

        /// <summary>
        /// The data must be a JSON array, or an object convertible to one; missing data gives null.
        /// </summary>
        public T[] GetDataAsArray<T>() => this.GetDataAsObject<T[]>();

        public String[] GetDataAsStringArray() => this.GetDataAsArray<String>();

        public Dictionary<String, String> GetDataAsStringDictionary() => this.GetDataAsObject<Dictionary<String, String>>();

        /// <summary>
        /// Parameter names are listed but not their values; null Parameters gives an empty list.
        /// </summary>
        public override String ToString() => $"{this.Type} '{this.Name}' #{this.SequenceNumber} channel '{this.ChannelName}' client '{this.ClientId}' ({String.Join(", ", this.Parameters?.Select(p => p.Key) ?? Enumerable.Empty<String>())})";
    }
}
