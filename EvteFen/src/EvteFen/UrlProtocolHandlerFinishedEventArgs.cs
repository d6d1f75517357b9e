/*
 * Event arguments reporting that URL protocol handling finished for a client. The constructor
 * stores the ZalbevanErrorCodes value as a plain Int32, so handlers read a number instead of the
 * enum.
 */
namespace EvteFen
{
    using System;

    public class UrlProtocolHandlerFinishedEventArgs : EventArgs
    {
        public string ClientId { get; }

        public string Url { get; }

        public Int32 ErrorCode { get; }

        public string ErrorMessage { get; }

        public UrlProtocolHandlerFinishedEventArgs(String clientId, String url, ZalbevanErrorCodes errorCode, String errorMessage)
        {
            this.ClientId = clientId;
            this.ErrorCode = (Int32)errorCode;
            this.ErrorMessage = errorMessage;
            this.Url = url;
        }
    }
}
