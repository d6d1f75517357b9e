/*
 * Completion event data that adds an integer error code and an optional exception to the base
 * client identifier and state, all fixed when constructed.
 */
namespace Zalbevan
{
    using System;

    public class HttpDownloaderFinishedEventArgs : HttpDownloaderEventArgs
    {
        private readonly Int32 errorCode;
        private readonly Exception error;

        public Int32 ErrorCode
        {
            get
            {
                return this.errorCode;
            }
        }

        public Exception Error
        {
            get
            {
                return this.error;
            }
        }

        /// <summary>
        /// Stores the error values unchecked, so Error may be null.
        /// </summary>
        public HttpDownloaderFinishedEventArgs(String clientId, Int32 errorCode, Exception error, Object userState) : base(clientId, userState)
        {
            this.errorCode = errorCode;
            this.error = error;
        }
    }
}
