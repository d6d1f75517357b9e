namespace EvteFen
{
    using System;

    public partial class UrlProtocolHandler
    {
        /// <summary>
        /// The form that callers use when they say whether the address came from outside the service (a deep
        /// link); every address is handled the same way.
        /// </summary>
        public Boolean ExecuteUrl(String url, String clientId, Boolean isExternalSource) => this.ExecuteUrl(url, clientId);
    }
}
