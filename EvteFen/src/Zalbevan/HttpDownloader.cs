/*
 * Wraps one shared HttpClient for authorized GET and POST calls and for streaming file downloads.
 * Each request first passes through SetAuthorizationHeader, which reads the credentials stored by
 * SetAccessToken or SetStorageKey. GetFileAsync streams the body to disk and raises started,
 * progress and finished events. It keeps a cancellation source per non-null userState so that
 * CancelAsync can stop the download while it runs. The synchronous methods block on their async
 * counterparts and turn failures into null or false.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public partial class HttpDownloader
    {
        private const String LogPrefix = "LogiPluginService";

        /// <summary>
        /// Built on first use and then shared by every call on this instance. The one-day timeout
        /// replaces HttpClient's default of 100 seconds so that large downloads are not cut off;
        /// cancellation comes from CancelAsync instead.
        /// </summary>
        private readonly Lazy<HttpClient> _httpClient =
            new Lazy<HttpClient>(() =>
        {
            var httpClient = new HttpClient { Timeout = TimeSpan.FromDays(1) };
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"{Product.Name} {Helpers.ZalbevanSoftwareVersion}");

            return httpClient;
        });

        /// <summary>
        /// Maps a download's userState to its cancellation source; every read and write locks on
        /// this dictionary because CancelAsync runs on other threads than GetFileAsync.
        /// </summary>
        private readonly Dictionary<Object, CancellationTokenSource> _cancellationTokenSources = new Dictionary<Object, CancellationTokenSource>();

        private String _accessToken;

        private String _storageAccountName;

        private String _storageKey;

        public event EventHandler<HttpDownloaderStartedEventArgs> DownloadStarted;

        public event EventHandler<HttpDownloaderProgressEventArgs> ProgressChanged;

        public event EventHandler<HttpDownloaderFinishedEventArgs> DownloadFinished;

        /// <summary>
        /// A non-empty token takes precedence over any storage key in SetAuthorizationHeader.
        /// </summary>
        public void SetAccessToken(String accessToken)
        {
            Tracer.Trace($"Setting access_token: {accessToken != null}");
            this._accessToken = accessToken;
        }

        public void SetStorageKey(String storageAccountName, String storageKey)
        {
            Tracer.Trace($"Setting storage key. Storage account: {storageAccountName}, storage key set: {storageKey != null}");
            this._storageAccountName = storageAccountName;
            this._storageKey = storageKey;
        }

        /// <summary>
        /// Runs before each send, so credentials changed between calls apply to the next request.
        /// With neither a token nor a storage account name set, the request goes out without an
        /// Authorization header.
        /// </summary>
        private void SetAuthorizationHeader(HttpRequestMessage request)
        {
            if (request.Headers.Contains("Authorization"))
            {
                request.Headers.Remove("Authorization");
            }

            if (!String.IsNullOrEmpty(this._accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this._accessToken);
            }
            else if (!String.IsNullOrEmpty(this._storageAccountName))
            {
                // For Azure Storage
                if (request.Headers.Contains("x-ms-date"))
                {
                    request.Headers.Remove("x-ms-date");
                }

                // The same RFC 1123 timestamp goes into both the x-ms-date header and the signed
                // string, so the two match.
                var timestamp = DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture);
                request.Headers.Add("x-ms-date", timestamp);
                // AbsolutePath leaves out the query string; for account "acct" and path
                // "/c/file.bin" the signed string is the timestamp, a newline, then
                // "/acct/c/file.bin".
                var uri = request.RequestUri.AbsolutePath.TrimStart('/');
                var stringToSign = $"{timestamp}\n/{this._storageAccountName}/{uri}";
                // The storage key must be Base64; a null or malformed key makes
                // Convert.FromBase64String throw, which fails the calling request.
                using (var hmac = new HMACSHA256(Convert.FromBase64String(this._storageKey)))
                {
                    var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
                    var authHeader = $"{this._storageAccountName}:{signature}";
                    request.Headers.Authorization = new AuthenticationHeaderValue("SharedKeyLite", authHeader);
                }
            }

            Tracer.Trace($"Authorization header type: {request.Headers.Authorization?.Scheme}"); // Don't log the key, just the type
        }

        /// <summary>
        /// The status code is not examined, so the body of any response, including an error
        /// response, is returned as text.
        /// </summary>
        public async Task<String> GetStringAsync(String downloadUrl)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
            {
                this.SetAuthorizationHeader(request);
                using (var response = await this._httpClient.Value.SendAsync(request))
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }

        public async Task<Byte[]> GetByteArrayAsync(String downloadUrl)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
            {
                this.SetAuthorizationHeader(request);
                using (var response = await this._httpClient.Value.SendAsync(request))
                {
                    return await response.Content.ReadAsByteArrayAsync();
                }
            }
        }

        /// <summary>
        /// The caller receives the response and must dispose it; the body is left off when content
        /// is null or empty.
        /// </summary>
        public async Task<HttpResponseMessage> PostAsync(String requestUrl, String content, String mediaType)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, requestUrl))
            {
                this.SetAuthorizationHeader(request);
                if (!String.IsNullOrEmpty(content))
                {
                    request.Content = new StringContent(content, Encoding.UTF8, mediaType);
                }

                return await this._httpClient.Value.SendAsync(request);
            }
        }

        /// <summary>
        /// Does nothing when no download is registered under userState, for example after the
        /// download has ended or when it was started with a null userState.
        /// </summary>
        public void CancelAsync(Object userState)
        {
            lock (this._cancellationTokenSources)
            {
                if (this._cancellationTokenSources.TryGetValueSafe(userState, out var cancellationTokenSource))
                {
                    cancellationTokenSource?.Cancel();
                }
            }
        }

        /// <summary>
        /// The rethrow in the catch block means callers see failures, including cancellation, as
        /// exceptions, after the finished event has already been raised with the error.
        /// </summary>
        public async Task GetFileAsync(String clientId, String downloadUrl, String localFilePath, Object userState, Boolean sendEvents, Func<Int32, Boolean> progressCallback)
        {
            try
            {
                Tracer.Trace($"HTTP {userState}: Downloading {downloadUrl} to {localFilePath}. Authorization: {this._httpClient.Value.DefaultRequestHeaders.Authorization?.Scheme}"); // Don't log the key/token, just the type

                if (sendEvents)
                {
                    var downloadStarted = this.DownloadStarted;
                    if (downloadStarted != null)
                    {
                        Helpers.BeginInvoke(downloadStarted, this, new HttpDownloaderStartedEventArgs(clientId, userState));
                    }
                }

                // The callback's Boolean return value is ignored here and in every other call in
                // this method.
                progressCallback?.Invoke(0);

                using (var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
                {
                    this.SetAuthorizationHeader(request);

                    var cancellationTokenSource = new CancellationTokenSource();
                    // A second download started with an equal userState replaces the earlier
                    // entry, so CancelAsync then reaches only the newer one.
                    if (userState != null)
                    {
                        lock (this._cancellationTokenSources)
                        {
                            this._cancellationTokenSources[userState] = cancellationTokenSource;
                        }
                    }

                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // in chunks instead of being buffered in memory; the token cancels both this
                    // wait and each later read or write.
                    using (var response = await this._httpClient.Value.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource.Token))
                    {
                        // A non-success status throws HttpRequestException here, before any file
                        // is created.
                        response.EnsureSuccessStatusCode();

                        // A missing Content-Length becomes 0, which selects the unknown-size
                        // progress branch below.
                        var totalBytes = response.Content.Headers.ContentLength ?? 0L;
                        Tracer.Trace($"HTTP {userState}: HTTP response OK, content length {totalBytes}");

                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            var totalBytesRead = 0L;
                            var lastReportedPercent = 0;
                            // Starting the clock now means the first progress report needs at
                            // least 15 ms of elapsed download time.
                            var lastEventSentTime = DateTime.Now.Ticks;
                            var buffer = new Byte[64 * 1024];
                            IoHelpers.EnsureFileDirectoryExists(localFilePath);
                            // FileMode.Create truncates an existing file at this path; the 64 KB
                            // buffer size is reused for the file stream, which is opened for
                            // asynchronous I/O.
                            using (var fileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, true))
                            {
                                while (true)
                                {
                                    var bytesReadCount = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationTokenSource.Token);
                                    if (bytesReadCount == 0)
                                    {
                                        break;
                                    }

                                    await fileStream.WriteAsync(buffer, 0, bytesReadCount, cancellationTokenSource.Token);
                                    var currentTime = DateTime.Now.Ticks;
                                    totalBytesRead += bytesReadCount;

                                    if (totalBytes > 0L)
                                    {
                                        // Integer division rounds down: 65,536 bytes read of
                                        // 1,000,000 gives 6553600 / 1000000 = 6.
                                        var percentage = Convert.ToInt32(totalBytesRead * 100 / totalBytes);
                                        // Reports only when the percentage has risen, stays below
                                        // 100 and more than 15 ms (150,000 ticks) have passed; 100
                                        // is reserved for the completion call after the loop.
                                        if (percentage > lastReportedPercent && percentage < 100 && currentTime - lastEventSentTime > 15 * TimeSpan.TicksPerMillisecond) // Send if 15 ms passed
                                        {
                                            Tracer.Trace($"HTTP {userState}: {percentage}%");
                                            lastReportedPercent = percentage;
                                            lastEventSentTime = currentTime;
                                            if (sendEvents)
                                            {
                                                var progressChanged = this.ProgressChanged;
                                                if (progressChanged != null)
                                                {
                                                    Helpers.BeginInvoke(progressChanged, this, new HttpDownloaderProgressEventArgs(clientId, totalBytesRead, totalBytes, percentage, userState));
                                                }
                                            }

                                            progressCallback?.Invoke(percentage);
                                        }
                                    }
                                    else if (currentTime - lastEventSentTime > 500 * TimeSpan.TicksPerMillisecond) // Content length not available, send progress if 500 ms passed
                                    {
                                        // With no known length, a progress event is raised at most
                                        // every 500 ms, with a total of -1 and a fixed 50 percent;
                                        // progressCallback is not called in this branch.
                                        lastEventSentTime = currentTime;
                                        if (sendEvents)
                                        {
                                            var progressChanged = this.ProgressChanged;
                                            if (progressChanged != null)
                                            {
                                                Helpers.BeginInvoke(progressChanged, this, new HttpDownloaderProgressEventArgs(clientId, totalBytesRead, -1L, 50, userState));
                                            }
                                        }
                                    }
                                }
                            }

                            // The file stream has been closed by this point, so the file is
                            // complete on disk before the finished event and the final callback.
                            Tracer.Trace($"HTTP {userState}: Downloaded {downloadUrl} to {localFilePath}");
                            if (sendEvents)
                            {
                                var downloadFinished = this.DownloadFinished;
                                if (downloadFinished != null)
                                {
                                    // Result code 0 with no exception marks success; the catch
                                    // block sends -1 with the exception.
                                    Helpers.BeginInvoke(downloadFinished, this, new HttpDownloaderFinishedEventArgs(clientId, 0, null, userState));
                                }
                            }

                            progressCallback?.Invoke(100);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation arrives here as an OperationCanceledException and is reported the
                // same way as any other failure.
                Tracer.Error(ex, $"HTTP {userState}: Error downloading {downloadUrl} to {localFilePath}");
                if (sendEvents)
                {
                    var downloadFinished = this.DownloadFinished;
                    if (downloadFinished != null)
                    {
                        Helpers.BeginInvoke(downloadFinished, this, new HttpDownloaderFinishedEventArgs(clientId, -1, ex, userState));
                    }
                }

                throw;
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so a finished download no
                // longer answers CancelAsync.
                if (userState != null)
                {
                    lock (this._cancellationTokenSources)
                    {
                        this._cancellationTokenSources.Remove(userState);
                    }
                }
            }
        }

        public String GetString(String downloadUrl)
        {
            try
            {
                // Blocks until the request completes; an exception, wrapped by Result in an
                // AggregateException, is logged and null is returned.
                return this.GetStringAsync(downloadUrl).Result;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Error getting string from: {downloadUrl}");
            }

            return null;
        }

        public Byte[] GetByteArray(String downloadUrl)
        {
            try
            {
                // Same blocking pattern as GetString: failures are logged and reported as null.
                return this.GetByteArrayAsync(downloadUrl).Result;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Error getting array from: {downloadUrl}");
            }

            return null;
        }

        /// <summary>
        /// Failures were already logged, and the finished event already raised, inside
        /// GetFileAsync, so this wrapper only maps them to false.
        /// </summary>
        public Boolean GetFile(String clientId, String downloadUrl, String localFilePath, Object userState, Boolean sendEvents, Func<Int32, Boolean> progressCallback)
        {
            try
            {
                this.GetFileAsync(clientId, downloadUrl, localFilePath, userState, sendEvents, progressCallback).Wait();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a POST without a body.
        /// </summary>
        public Boolean Post(String requestUrl)
        {
            return this.Post(requestUrl, null, null);
        }

        public Boolean Post(String requestUrl, String content, String mediaType)
        {
            try
            {
                var response = this.PostAsync(requestUrl, content, mediaType).Result;
                // Turns a non-success status into an exception, so it is logged and reported as
                // false together with network errors.
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Error posting to: {requestUrl}");
                return false;
            }
        }
    }
}
