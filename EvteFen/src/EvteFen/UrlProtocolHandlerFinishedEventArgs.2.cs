/*
 * Immutable event data holding a client id, URL, numeric error code and message, all set once in
 * the constructor and exposed through read-only properties.
 */
namespace EvteFen
{
    using System;

    public class UrlProtocolHandlerFinishedEventArgs : System.EventArgs
    {
        private readonly System.String clientId;
        private readonly System.String url;
        private readonly System.Int32 errorCode;
        private readonly String errorMessage;

        public System.String ClientId => this.clientId;
        public System.String Url => this.url;
        /// <summary>
        /// Returns the stored number, not the enum, so callers compare against integer values.
        /// </summary>
        public System.Int32 ErrorCode => this.errorCode;
        public String ErrorMessage => this.errorMessage;

        /// <summary>
        /// Stores each argument unchecked, so ClientId, Url and ErrorMessage may be null.
        /// </summary>
        public UrlProtocolHandlerFinishedEventArgs(System.String clientId, System.String url, ZalbevanErrorCodes errorCode, System.String errorMessage)
        {
            this.clientId = clientId;
            // The enum is cast to its integer value, so ErrorCode exposes a plain int rather than
            // ZalbevanErrorCodes.
            this.errorCode = (System.Int32)errorCode;
            this.url = url;
            this.errorMessage = errorMessage;
        }
    }
}
