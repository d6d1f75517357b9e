namespace Zalbevan
{
    using System;
    using System.Net.Http;
    using System.Threading;

    /// <summary>
    /// The process-wide downloader and the downloads that answer with success instead of throwing.
    /// </summary>
    public partial class HttpDownloader
    {
        private static readonly Lazy<HttpDownloader> LazyInstance = new Lazy<HttpDownloader>(() => new HttpDownloader());

        /// <summary>The downloader shared by the whole process; the configuration UI follows its events.</summary>
        public static HttpDownloader Instance => LazyInstance.Value;

        public Boolean TryGetFile(String clientId, String downloadUrl, String localFilePath, Object userState, Boolean sendEvents, Func<Int32, Boolean> progressCallback)
            => this.GetFile(clientId, downloadUrl, localFilePath, userState, sendEvents, progressCallback);

        /// <summary>With addPlatformVariable the address gets the query variable "platform" (win or mac).</summary>
        public Boolean GetFile(String clientId, String downloadUrl, String localFilePath, Boolean addPlatformVariable)
        {
            if (addPlatformVariable)
            {
                downloadUrl += (downloadUrl.Contains('?') ? "&" : "?") + "platform=" + (Helpers.IsWindows() ? "win" : "mac");
            }

            return this.GetFile(clientId, downloadUrl, localFilePath, null, false, null);
        }

        public Boolean TryGetByteArray(String downloadUrl, out Byte[] bytes)
            => this.TryGetByteArray(downloadUrl, 0, out bytes);

        /// <summary>
        /// True with the body of a successful answer; false on an error status, a failure or when the answer
        /// takes longer than timeoutSeconds (0: no limit of its own).
        /// </summary>
        public Boolean TryGetByteArray(String downloadUrl, Int32 timeoutSeconds, out Byte[] bytes)
        {
            bytes = null;
            try
            {
                using (var cancellation = timeoutSeconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)) : new CancellationTokenSource())
                using (var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
                {
                    this.SetAuthorizationHeader(request);
                    using (var response = this._httpClient.Value.SendAsync(request, cancellation.Token).Result)
                    {
                        response.EnsureSuccessStatusCode();
                        bytes = response.Content.ReadAsByteArrayAsync(cancellation.Token).Result;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Error getting array from: {downloadUrl}");
                return false;
            }
        }
    }
}
