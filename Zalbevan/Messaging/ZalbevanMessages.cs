namespace Zalbevan
{
    using System;

    /// <summary>A call of the method named <see cref="ZalbevanMessageBase.Name"/> on the other end; answered by one response.</summary>
    public class ZalbevanMessageRequest : ZalbevanMessageBase
    {
        public ZalbevanMessageRequest()
        {
            this.Type = ZalbevanMessageType.Request;
        }

        public ZalbevanMessageRequest(String name) : base(name)
        {
            this.Type = ZalbevanMessageType.Request;
        }
    }

    /// <summary>A notification; no answer.</summary>
    public class ZalbevanMessageEvent : ZalbevanMessageBase
    {
        public ZalbevanMessageEvent()
        {
            this.Type = ZalbevanMessageType.Event;
        }

        public ZalbevanMessageEvent(String name, Object data = null) : base(name)
        {
            this.Type = ZalbevanMessageType.Event;
            this.Data = data;
        }
    }

    /// <summary>The answer to a request: same name and sequence number, the method's result as data, or an error.</summary>
    public class ZalbevanMessageResponse : ZalbevanMessageBase
    {
        public ZalbevanMessageResponse()
        {
            this.Type = ZalbevanMessageType.Response;
        }

        public ZalbevanMessageResponse(ZalbevanMessageBase request, Object data) : base(request.Name)
        {
            this.Type = ZalbevanMessageType.Response;
            this.ChannelName = request.ChannelName;
            this.ClientId = request.ClientId;
            this.SequenceNumber = request.SequenceNumber;
            this.Data = data;
        }

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ZalbevanErrorCodes ErrorCode { get; set; } = ZalbevanErrorCodes.Success;

        public String ErrorMessage { get; set; }

        public Boolean IsSuccess => this.ErrorCode == ZalbevanErrorCodes.Success;

        /// <summary>The answer to a request: a response made by the answering code itself as it is, anything else as the answer's data.</summary>
        public static ZalbevanMessageResponse FromAnswer(ZalbevanMessageBase request, Object answer)
            => answer as ZalbevanMessageResponse ?? new ZalbevanMessageResponse(request, answer);

        public static ZalbevanMessageResponse FromError(ZalbevanMessageBase request, ZalbevanErrorCodes errorCode, String errorMessage)
            => new ZalbevanMessageResponse(request, null) { ErrorCode = errorCode, ErrorMessage = errorMessage };
    }
}
