/*
 * Start event data that adds nothing to the base client identifier and state.
 */
namespace Zalbevan
{
    using System;

    public class HttpDownloaderStartedEventArgs : HttpDownloaderEventArgs
    {
        public HttpDownloaderStartedEventArgs(String clientId, Object userState) : base(clientId, userState)
        {
        }
    }
}
