namespace EvteFen
{
    using System;

    using Zalbevan;

    /// <summary>
    /// A message of the duplex websocket server: the message server's format (name, string parameters, data) in a
    /// text frame; ClientId is the websocket session it came from or goes to.
    /// </summary>
    public class DuplexWebSocketMessageBase : ZalbevanMessageBase
    {
        public DuplexWebSocketMessageBase()
        {
        }

        public DuplexWebSocketMessageBase(String clientId, String name) : base(name)
        {
            this.ClientId = clientId;
        }
    }

    /// <summary>A call of a method on the other end; answered by one response.</summary>
    public class DuplexWebSocketRequest : DuplexWebSocketMessageBase
    {
        public DuplexWebSocketRequest()
        {
            this.Type = ZalbevanMessageType.Request;
        }

        public DuplexWebSocketRequest(String name) : this(null, name)
        {
        }

        /// <param name="timeout">Milliseconds to wait for the answer; -1 for the handler's RequestTimeout.</param>
        public DuplexWebSocketRequest(String clientId, String name, Int32 timeout = -1) : base(clientId, name)
        {
            this.Type = ZalbevanMessageType.Request;
            this.Timeout = timeout;
        }

        [Newtonsoft.Json.JsonIgnore]
        public Int32 Timeout { get; set; } = -1;
    }

    /// <summary>A notification; no answer.</summary>
    public class DuplexWebSocketEvent : DuplexWebSocketMessageBase
    {
        public DuplexWebSocketEvent()
        {
            this.Type = ZalbevanMessageType.Event;
        }

        public DuplexWebSocketEvent(String clientId, String name, Object data) : base(clientId, name)
        {
            this.Type = ZalbevanMessageType.Event;
            this.Data = data;
        }
    }

    /// <summary>Parameter names of the duplex websocket requests.</summary>
    public static class DuplexWebSocketParameters
    {
        /// <summary>Keyboard parameters of the requests from the native helper service.</summary>
        public static class Request
        {
            public const String KeyCode = "keyCode";

            public const String ModifierFlags = "modifierFlags";

            public const String Characters = "characters";

            public const String CharactersWithoutModifiers = "charactersWithoutModifiers";

            public const String KeyboardLayoutId = "keyboardLayoutId";

            public const String KeyboardLayoutName = "keyboardLayoutName";
        }
    }
}
