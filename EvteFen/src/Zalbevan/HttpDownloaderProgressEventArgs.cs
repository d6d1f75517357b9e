/*
 * Progress event data that carries received and expected byte counts plus a percentage, all
 * supplied by whoever raises the event and stored unchanged rather than computed here.
 */
namespace Zalbevan
{
    using System;

    public class HttpDownloaderProgressEventArgs : HttpDownloaderEventArgs
    {
        /// <summary>
        /// Int64 counts allow sizes beyond Int32's range of about 2 GB.
        /// </summary>
        private readonly Int64 bytesReceived;
        private readonly Int64 totalBytesToReceive;
        /// <summary>
        /// Held separately from the byte counts; nothing here checks that it matches their ratio or
        /// lies within 0 to 100.
        /// </summary>
        private readonly Int32 progressPercentage;

        public Int64 BytesReceived
        {
            get
            {
                return this.bytesReceived;
            }
        }

        public Int64 TotalBytesToReceive
        {
            get
            {
                return this.totalBytesToReceive;
            }
        }

        public Int32 ProgressPercentage
        {
            get
            {
                return this.progressPercentage;
            }
        }

        public HttpDownloaderProgressEventArgs(String clientId, Int64 bytesReceived, Int64 totalBytesToReceive, Int32 progressPercentage, Object userState) : base(clientId, userState)
        {
            this.bytesReceived = bytesReceived;
            this.totalBytesToReceive = totalBytesToReceive;
            this.progressPercentage = progressPercentage;
        }
    }
}
