namespace Zalbevan
{
    using System;
    using System.Text;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The one message format of the message server and its clients: a UTF-8 JSON object per frame
    /// (Type, Name, ChannelName, ClientId, ClientType, SequenceNumber, Parameters, Data, and ErrorCode/ErrorMessage
    /// on responses). Type picks the class; a message without Type is a request.
    /// </summary>
    public static class ZalbevanMessageSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        internal static readonly JsonSerializer DataSerializer = JsonSerializer.Create(Settings);

        public static Byte[] Serialize(ZalbevanMessageBase message)
            => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, Settings));

        public static Boolean TryDeserialize(Byte[] bytes, out ZalbevanMessageBase message)
            => TryDeserialize(bytes, typeof(ZalbevanMessageRequest), typeof(ZalbevanMessageEvent), out message);

        /// <summary>Reads a message into the given request or event class (a response is always a ZalbevanMessageResponse); false for anything else.</summary>
        internal static Boolean TryDeserialize(Byte[] bytes, Type requestType, Type eventType, out ZalbevanMessageBase message)
        {
            message = null;
            try
            {
                var json = JObject.Parse(Encoding.UTF8.GetString(bytes));
                var type = json.Value<String>(nameof(ZalbevanMessageBase.Type));
                var messageType = ZalbevanMessageType.Request;
                if (type != null && !Enum.TryParse(type, true, out messageType))
                {
                    return false;
                }

                var messageClass = messageType == ZalbevanMessageType.Response ? typeof(ZalbevanMessageResponse) : messageType == ZalbevanMessageType.Event ? eventType : requestType;
                message = (ZalbevanMessageBase)json.ToObject(messageClass, DataSerializer);
                message.Type = messageType;
                return message.Name != null || messageType == ZalbevanMessageType.Response;
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is DecoderFallbackException || ex is InvalidCastException)
            {
                Tracer.Warning($"ZalbevanMessageSerializer: invalid message of {bytes?.Length ?? 0} bytes: {ex.Message}");
                return false;
            }
        }
    }
}
