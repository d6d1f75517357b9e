/*
 * Immutable base event data, extended by the started, progress and finished argument types, that
 * holds a client identifier and a caller state object, both set once at construction.
 */
namespace Zalbevan
{
    using System;

    public abstract class HttpDownloaderEventArgs : EventArgs
    {
        private readonly String clientId;
        private readonly Object userState;

        public String ClientId
        {
            get
            {
                return this.clientId;
            }
        }

        public Object UserState
        {
            get
            {
                return this.userState;
            }
        }

        /// <summary>
        /// Stores both values as given, with no null check.
        /// </summary>
        public HttpDownloaderEventArgs(String clientId, Object userState)
        {
            this.clientId = clientId;
            this.userState = userState;
        }
    }
}
