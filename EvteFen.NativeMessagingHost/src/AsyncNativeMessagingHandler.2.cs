namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Channels;
    using System.Threading.Tasks;

    /// <summary>
    /// Async native messaging handler that enables parallel Chrome↔Plugin message flow
    /// using async/await patterns and message batching.
    /// </summary>
    public class AsyncNativeMessagingHandler : IDisposable
    {
        /// <summary>
        /// This is 1 MiB, or 1,048,576 bytes, and it applies to frames in both directions.
        /// </summary>
        private const Int32 MESSAGE_SIZE_LIMIT = 1024 * 1024;
        private const Int32 DEFAULT_QUEUE_SIZE = 1000;
        private const Int32 DEFAULT_BATCH_SIZE = 10;
        private const Int32 DEFAULT_BATCH_DELAY_MS = 50;

        private static readonly Boolean IsMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        private readonly Stream _inputStream;
        private readonly Stream _outputStream;
        private readonly MessageBatcher _messageBatcher;
        private readonly SemaphoreSlim _writeSemaphore = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Channel<Byte[]> _incomingMessageChannel;
        private readonly ChannelWriter<Byte[]> _incomingWriter;
        private readonly ChannelReader<Byte[]> _incomingReader;

        private Task _processingTask;
        private Task _readingTask;
        private Task _batchProcessingTask;
        private readonly DateTime _startTime;

        // Set by ReadSingleMessageAsync when the input can no longer supply a frame.
        private Boolean _inputEnded;

        // Volatile ensures visibility of flags written under lock by background threads
        private volatile Boolean _disposed;
        private volatile Boolean _started;
        /// <summary>
        /// Starts true so that the first disconnect, from the read loop or from Dispose, raises
        /// ChromeDisconnected.
        /// </summary>
        private volatile Boolean _isChromeConnected = true;
        private readonly Object _connectionStateLock = new Object();

        /// <summary>
        /// Event fired when the handler receives a message from Chrome
        /// </summary>
        public event Func<Byte[], Task> MessageReceived;

        public event Action ChromeDisconnected;

        /// <summary>
        /// Initializes a new instance of the AsyncNativeMessagingHandler class with message batching.
        /// </summary>
        public AsyncNativeMessagingHandler(
            GarlanixLocalClient client,
            Stream inputStream,
            Stream outputStream,
            Int32 maxQueueSize = DEFAULT_QUEUE_SIZE,
            Int32 batchSize = DEFAULT_BATCH_SIZE,
            Int32 batchDelayMs = DEFAULT_BATCH_DELAY_MS)
        {
            this._inputStream = inputStream ?? throw new ArgumentNullException(nameof(inputStream));
            this._outputStream = outputStream ?? throw new ArgumentNullException(nameof(outputStream));
            this._startTime = DateTime.UtcNow;
            this._cancellationTokenSource = new CancellationTokenSource();

            // Create bounded channel for messages read from Chrome; the oldest are dropped when full
            var ChannelOptions = new BoundedChannelOptions(maxQueueSize)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true,
                AllowSynchronousContinuations = false
            };
            // Only ReadMessagesAsync writes to this channel and only ProcessIncomingMessagesAsync
            // reads it, which keeps the SingleReader and SingleWriter options valid. A
            // maxQueueSize below 1 makes BoundedChannelOptions throw.
            this._incomingMessageChannel = Channel.CreateBounded<Byte[]>(ChannelOptions);
            this._incomingWriter = this._incomingMessageChannel.Writer;
            this._incomingReader = this._incomingMessageChannel.Reader;

            // Initialize message batcher
            this._messageBatcher = new MessageBatcher(batchSize, TimeSpan.FromMilliseconds(batchDelayMs), maxQueueSize);
            this._messageBatcher.BatchReady += this.OnBatchReadyAsync;

            // Subscribe to GarlanixLocalClient messages if provided
            if (client != null)
            {
                client.MessageReceived += OnClientMessageReceived;
            }
        }

        /// <summary>
        /// Starts async message processing.
        /// </summary>
        public void Start(CancellationToken cancellationToken = default)
        {
            if (this._disposed)
            {
                throw new ObjectDisposedException(nameof(AsyncNativeMessagingHandler));
            }

            // A second call returns without starting another set of loops.
            if (this._started)
            {
                return;
            }

            this._started = true;

            // Mark Chrome as connected when handler starts
            lock (this._connectionStateLock)
            {
                this._isChromeConnected = true;
            }

            // Start concurrent processing tasks
            // Frames already waiting are read synchronously, so the read loop starts on the thread
            // pool and Start returns at once.
            this._readingTask = Task.Run(() => this.ReadMessagesAsync(this._cancellationTokenSource.Token));
            this._processingTask = this.ProcessIncomingMessagesAsync(this._cancellationTokenSource.Token);
            this._batchProcessingTask = Task.CompletedTask; // No additional batch processing needed
            _ = Task.Run(() => this.MonitorPerformanceAsync(this._cancellationTokenSource.Token), this._cancellationTokenSource.Token);
        }

        /// <summary>
        /// Stops async processing and waits for the processing tasks to finish.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            // Calling this before Start, a second time, or after Dispose does nothing.
            if (!this._started || this._disposed)
            {
                return;
            }

            this._started = false;
            this._cancellationTokenSource.Cancel();

            // Complete the channel to stop accepting new messages
            this._incomingWriter.TryComplete();

            // Wait for active tasks to complete with timeout
            try
            {
                // Task.WhenAll rejects a null element, so tasks that were never assigned are
                // filtered out.
                var ActiveTasks = new[] { this._readingTask, this._processingTask, this._batchProcessingTask }
                    .Where(t => t != null);

                // On timeout the loops keep running in the background. Cancelling the caller's
                // token surfaces as an OperationCanceledException, which the general catch logs.
                await Task.WhenAll(ActiveTasks).WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch (TimeoutException)
            {
                // Tasks did not finish in time; shutdown continues
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AsyncNativeMessagingHandler: Error during task shutdown");
            }
        }

        /// <summary>
        /// Sends a message to Chrome with async queuing and backpressure
        /// </summary>
        public async Task SendMessageAsync(Byte[] message, CancellationToken cancellationToken = default)
        {
            if (this._disposed)
            {
                throw new ObjectDisposedException(nameof(AsyncNativeMessagingHandler));
            }

            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Route through MessageBatcher for optimized throughput
            await this._messageBatcher.AddMessageAsync(message, MessagePriority.Normal, cancellationToken);
        }

        /// <summary>
        /// Reads messages from Chrome and queues them for processing
        /// </summary>
        private async Task ReadMessagesAsync(CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var Message in this.ReadMessageStreamAsync(cancellationToken))
                {
                    // WaitToWriteAsync returns false once StopAsync or Dispose has completed the
                    // channel. With DropOldest a full channel never blocks WriteAsync; the oldest
                    // unprocessed message is discarded instead.
                    if (!await this._incomingWriter.WaitToWriteAsync(cancellationToken))
                    {
                        break;
                    }

                    await this._incomingWriter.WriteAsync(Message, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AsyncNativeMessagingHandler: Error in message reading loop");
            }
            finally
            {
                this._incomingWriter.TryComplete();
            }
        }

        /// <summary>
        /// Async stream that yields messages as they arrive from Chrome
        /// </summary>
        private async IAsyncEnumerable<Byte[]> ReadMessageStreamAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                Byte[] Message = null;
                Exception ReadException = null;

                try
                {
                    // A null result skips a rejected frame; only the end of input stops reading,
                    // and ReadMessagesAsync then completes the channel.
                    Message = await this.ReadSingleMessageAsync(cancellationToken);
                    if (Message == null)
                    {
                        if (this._inputEnded)
                        {
                            yield break;
                        }
                        continue;
                    }
                }
                catch (OperationCanceledException)
                {
                    yield break;
                }
                catch (Exception ex)
                {
                    ReadException = ex;
                }

                // Handle exceptions AFTER try/catch
                if (ReadException != null)
                {
                    // Only on macOS does a disconnection-shaped exception end reading and raise
                    // ChromeDisconnected. Every other exception is logged and the read is retried
                    // after 100 ms.
                    if (IsMacOS && IsDisconnectionException(ReadException))
                    {
                        Log.Error("AsyncNativeMessagingHandler: Chrome disconnected (macOS) — firing event for restart loop");
                        this.FireChromeDisconnectedEvent();
                        yield break;
                    }

                    Log.Error(ReadException, "AsyncNativeMessagingHandler: Error reading from Chrome stream");
                    try
                    {
                        await Task.Delay(ConnectionResilienceConstants.RetryIntervals.RetryDelayMs, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        yield break;
                    }
                    continue;
                }

                // Yield OUTSIDE try/catch (allowed in C#)
                yield return Message;
            }
        }

        /// <summary>
        /// Reads a single message asynchronously
        /// </summary>
        private async Task<Byte[]> ReadSingleMessageAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Read 4-byte length header
                var HeaderBuffer = new Byte[4];
                // A partial header at the end of input also counts as end of input.
                if (!await this.TryReadBytesAsync(this._inputStream, HeaderBuffer, 4, cancellationToken))
                {
                    this._inputEnded = true;
                    return null; // Stream ended normally
                }

                // The header is read in this machine's byte order, matching the framing that
                // WriteMessageDirectAsync writes. On a little-endian machine the bytes 10 00 00 00
                // give a length of 16.
                var MessageLength = BitConverter.ToInt32(HeaderBuffer, 0);

                // Validate message size
                if (MessageLength <= 0)
                {
                    Log.Error($"AsyncNativeMessagingHandler: Received invalid message length: {MessageLength}");
                    await this.AttemptStreamRecoveryAsync(cancellationToken);
                    return null;
                }

                if (MessageLength > MESSAGE_SIZE_LIMIT)
                {
                    Log.Error($"AsyncNativeMessagingHandler: Received message-length from Chrome {MessageLength} exceeding limit {MESSAGE_SIZE_LIMIT} bytes");
                    await this.AttemptStreamRecoveryAsync(cancellationToken);
                    return null;
                }

                // Only a length of 1 reaches this check, since zero and negatives were rejected
                // above. The shortest shape IsValidJsonStructure accepts, such as {} or [], is two
                // bytes.
                if (MessageLength < 2)
                {
                    Log.Error($"AsyncNativeMessagingHandler: Received message-length too small for JSON: {MessageLength} bytes");
                    await this.AttemptStreamRecoveryAsync(cancellationToken);
                    return null;
                }

                // Read message content
                var MessageBuffer = new Byte[MessageLength];
                // A body cut short is dropped without recovery, since the input has ended, failed
                // or been cancelled.
                if (!await this.TryReadBytesAsync(this._inputStream, MessageBuffer, MessageLength, cancellationToken))
                {
                    Log.Error($"AsyncNativeMessagingHandler: Failed to read complete message of length {MessageLength}");
                    this._inputEnded = true;
                    return null;
                }

                // Validate message content
                try
                {
                    // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of
                    // throwing, so malformed UTF-8 is left to the structure check.
                    var JsonString = System.Text.Encoding.UTF8.GetString(MessageBuffer);
                    if (String.IsNullOrEmpty(JsonString))
                    {
                        Log.Error("AsyncNativeMessagingHandler: Received empty JSON message");
                        return null;
                    }

                    if (!IsValidJsonStructure(JsonString))
                    {
                        // Only the first 50 characters are logged.
                        Log.Error("AsyncNativeMessagingHandler: Received malformed JSON: " + JsonString.Substring(0, Math.Min(50, JsonString.Length)) + "...");
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"AsyncNativeMessagingHandler: Error validating message of length {MessageLength}");
                    return null;
                }

                return MessageBuffer;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AsyncNativeMessagingHandler: Error reading single message");
                return null;
            }
        }

        /// <summary>
        /// Safely dispose resource, ignoring any exceptions. Disconnection-related
        /// exceptions on macOS are logged without stack trace to keep pipe cleanup logs short.
        /// </summary>
        private static void SafeDispose(IDisposable resource, String name)
        {
            try
            {
                resource?.Dispose();
            }
            catch (Exception ex)
            {
                // On macOS a disconnection-shaped failure is logged without the exception, so pipe
                // teardown stays short in the log.
                if (IsMacOS && IsDisconnectionException(ex))
                {
                    Log.Error($"AsyncNativeMessagingHandler: Error disposing {name}: pipe already disconnected");
                }
                else
                {
                    Log.Error(ex, $"AsyncNativeMessagingHandler: Error disposing {name}");
                }
            }
        }

        /// <summary>
        /// Gets whether Chrome is connected.
        /// Used to check if Chrome is still running.
        /// </summary>
        public Boolean IsChromeConnected
        {
            get
            {
                lock (this._connectionStateLock)
                {
                    return this._isChromeConnected;
                }
            }
        }

        /// <summary>
        /// Determines if an exception indicates Chrome disconnected from the pipe.
        /// Checks the entire inner exception chain for disconnection indicators.
        /// </summary>
        private static Boolean IsDisconnectionException(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            // IOException covers BrokenPipe, IOMessageTooLarge (EMSGSIZE 40), OperationAborted
            if (ex is IOException)
            {
                return true;
            }

            if (ex is InvalidOperationException)
            {
                return true;
            }

            if (ex is OperationCanceledException)
            {
                return true;
            }

            if (ex is ObjectDisposedException)
            {
                return true;
            }

            if (ex is SocketException)
            {
                return true;
            }

            // Check the entire inner exception chain recursively
            if (ex.InnerException != null && IsDisconnectionException(ex.InnerException))
            {
                return true;
            }

            // Check error messages for disconnection indicators
            if (ex.Message.Contains("Broken pipe", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (ex.Message.Contains("Message too long", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (ex.Message.Contains("not connected", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (ex.Message.Contains("operation was aborted", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Validates that a string has basic JSON structure (balanced braces and brackets)
        /// </summary>
        private static Boolean IsValidJsonStructure(String json)
        {
            if (String.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            // Only the outer shape and bracket balance are checked; the content is not parsed.
            // Braces inside strings are ignored, so {"a":"}"} passes.
            var Trimmed = json.Trim();

            // Must be an object, an array or a string
            if (!(Trimmed.StartsWith('{') && Trimmed.EndsWith('}')) &&
                !(Trimmed.StartsWith('[') && Trimmed.EndsWith(']')) &&
                !(Trimmed.StartsWith('"') && Trimmed.EndsWith('"')))
            {
                return false;
            }

            // Basic brace/bracket balance check
            var BraceCount = 0;
            var BracketCount = 0;
            var InString = false;
            var IsEscaped = false;

            foreach (var Ch in Trimmed)
            {
                if (IsEscaped)
                {
                    IsEscaped = false;
                    continue;
                }

                switch (Ch)
                {
                    // A backslash skips the next character even outside a string, so in "a\"b" the
                    // escaped quote leaves InString set.
                    case '\\':
                        IsEscaped = true;
                        break;
                    case '"':
                        InString = !InString;
                        break;
                    case '{' when !InString:
                        BraceCount++;
                        break;
                    case '}' when !InString:
                        BraceCount--;
                        break;
                    case '[' when !InString:
                        BracketCount++;
                        break;
                    case ']' when !InString:
                        BracketCount--;
                        break;
                }

                // Early exit if we find unbalanced closing braces
                if ((BraceCount < 0) || (BracketCount < 0))
                {
                    return false;
                }
            }

            // Input must end at depth zero and outside a string; {"a":{} fails here with one brace
            // still open.
            return (BraceCount == 0 && BracketCount == 0 && !InString);
        }

        /// <summary>
        /// Attempts to read bytes from stream
        /// </summary>
        private async Task<Boolean> TryReadBytesAsync(Stream stream, Byte[] buffer, Int32 count, CancellationToken cancellationToken)
        {
            // ReadAsync may return fewer bytes than asked for, especially on pipes, so reading
            // loops until count bytes arrive. A return of 0 means end of input. A cancellation
            // that stops the loop early yields false unless ReadAsync itself throws.
            var TotalRead = 0;

            while (TotalRead < count && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var BytesRead = await stream.ReadAsync(buffer.AsMemory(TotalRead, count - TotalRead), cancellationToken);
                    if (BytesRead == 0)
                    {
                        // Stream closed
                        return false;
                    }
                    TotalRead += BytesRead;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "AsyncNativeMessagingHandler: Error during stream read operation");
                    return false;
                }
            }

            return TotalRead == count;
        }

        /// <summary>
        /// Attempts to recover from stream communication issues
        /// </summary>
        private async Task AttemptStreamRecoveryAsync(CancellationToken cancellationToken)
        {
            try
            {
                Log.Error("AsyncNativeMessagingHandler: Attempting stream recovery");

                // Discard pending input to resynchronize with the message framing
                var DiscardBuffer = new Byte[1024];
                // This is one read of at most 1024 bytes. It waits until some input arrives or the
                // stream ends, and whatever it returns is thrown away.
                var BytesRead = await this._inputStream.ReadAsync(DiscardBuffer.AsMemory(), cancellationToken);
                Log.Error($"AsyncNativeMessagingHandler: Discarded {BytesRead} bytes during stream recovery");

                // Wait briefly to allow any pending operations to complete
                await Task.Delay(50, cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AsyncNativeMessagingHandler: Error during stream recovery");
            }
        }

        /// <summary>
        /// Fires the ChromeDisconnected event exactly once, thread-safe.
        /// Consumes _isChromeConnected under lock so only one caller fires the event.
        /// </summary>
        private void FireChromeDisconnectedEvent()
        {
            // Start sets the flag back to true, so the event fires at most once per connected
            // period. Handlers run while the lock is held, so a handler must not wait on another
            // thread that reads IsChromeConnected.
            lock (this._connectionStateLock)
            {
                if (this._isChromeConnected)
                {
                    this._isChromeConnected = false;
                    try
                    {
                        this.ChromeDisconnected?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "AsyncNativeMessagingHandler: Error invoking ChromeDisconnected handler");
                    }
                }
            }
        }

        /// <summary>
        /// Processes queued messages received from Chrome
        /// </summary>
        private async Task ProcessIncomingMessagesAsync(CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var Message in this._incomingReader.ReadAllAsync(cancellationToken))
                {
                    var HandlingStopwatch = Stopwatch.StartNew();

                    try
                    {
                        // Invoke message received event
                        if (this.MessageReceived != null)
                        {
                            await this.MessageReceived(Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "AsyncNativeMessagingHandler: Error handling received message");
                    }
                    finally
                    {
                        HandlingStopwatch.Stop();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AsyncNativeMessagingHandler: Error in incoming message processing loop");
            }
        }

        /// <summary>
        /// Called when a batch is ready to be sent to Chrome
        /// </summary>
        private async Task OnBatchReadyAsync(IReadOnlyList<BatchedMessage> messages)
        {
            // Acquire semaphore to ensure thread-safe writes to stdout
            await this._writeSemaphore.WaitAsync(this._cancellationTokenSource.Token);
            // The wait sits outside the try, so Release runs only after the semaphore was
            // acquired. Once the handler is cancelled, the wait throws back to the batcher.
            // Holding the semaphore for the whole batch keeps frames from different batches from
            // interleaving on the output.
            try
            {
                // WriteMessageDirectAsync logs and swallows its own failures, so one bad message
                // does not stop the rest of the batch.
                foreach (var Message in messages)
                {
                    await this.WriteMessageDirectAsync(Message.Data, this._cancellationTokenSource.Token);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AsyncNativeMessagingHandler: Error during batch processing");
            }
            finally
            {
                this._writeSemaphore.Release();
            }
        }

        /// <summary>
        /// Writes a message directly to Chrome's stdin
        /// </summary>
        private async Task WriteMessageDirectAsync(Byte[] message, CancellationToken cancellationToken)
        {
            // After Dispose, any messages still in a batch are dropped without logging.
            if ((message == null) || this._disposed)
            {
                return;
            }

            try
            {
                // Empty and oversized messages are dropped with a log entry; the failure stays
                // inside this method and does not reach the sender.
                if (message.Length == 0)
                {
                    Log.Error("AsyncNativeMessagingHandler: Attempted to send empty message");
                    return;
                }

                // Validate message size
                if (message.Length > MESSAGE_SIZE_LIMIT)
                {
                    Log.Error($"AsyncNativeMessagingHandler: Message size {message.Length} exceeds limit");
                    return;
                }

                // Validate message content is not empty text
                try
                {
                    var jsonString = System.Text.Encoding.UTF8.GetString(message);
                    if (String.IsNullOrEmpty(jsonString))
                    {
                        Log.Error("AsyncNativeMessagingHandler: Attempted to send empty JSON message");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "AsyncNativeMessagingHandler: Error validating message before sending");
                    return;
                }

                // Prepend length header
                var FramedMessage = new Byte[4 + message.Length];
                // A 300-byte message becomes a 304-byte frame. On a little-endian machine its
                // header is 2C 01 00 00.
                Array.Copy(BitConverter.GetBytes(message.Length), 0, FramedMessage, 0, 4);
                Array.Copy(message, 0, FramedMessage, 4, message.Length);

                await this._outputStream.WriteAsync(FramedMessage, cancellationToken);

                // Flush managed stream buffer — plugin data must reach the OS pipe
                await this._outputStream.FlushAsync(cancellationToken);

                // Flush again when the output is a file stream
                if (this._outputStream is FileStream OutputFileStream)
                {
                    await OutputFileStream.FlushAsync(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AsyncNativeMessagingHandler: Error writing message directly to Chrome");
            }
        }

        /// <summary>
        /// Handle message received from GarlanixLocalClient and forward to Chrome
        /// </summary>
        private async Task OnClientMessageReceivedAsync(Object sender, MessageReceivedEventArgs e)
        {
            try
            {
                // Messages arriving after Dispose are ignored instead of throwing
                // ObjectDisposedException from SendMessageAsync.
                if (!this._disposed && e?.Message != null)
                {
                    await this.SendMessageAsync(e.Message, this._cancellationTokenSource.Token);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AsyncNativeMessagingHandler: Error handling GarlanixLocalClient message");
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper for OnClientMessageReceivedAsync.
        /// Avoids async void which causes unobserved exceptions.
        /// </summary>
        private void OnClientMessageReceived(Object sender, MessageReceivedEventArgs e)
        {
            // Each client message runs on its own task, so two messages arriving close together
            // can reach the batcher in either order.
            _ = Task.Run(async () =>
            {
                try
                {
                    await this.OnClientMessageReceivedAsync(sender, e);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "AsyncNativeMessagingHandler: Unhandled error in message received task");
                }
            });
        }

        /// <summary>
        /// Monitors performance metrics
        /// </summary>
        private async Task MonitorPerformanceAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AsyncNativeMessagingHandler: Error in performance monitoring");
            }
        }

        #region IDisposable

        /// <summary>
        /// Disposes resources and stops async processing.
        /// </summary>
        public void Dispose()
        {
            // Because the flag starts as true, disposing a handler that was never started still
            // raises ChromeDisconnected once.
            if (!this._disposed)
            {
                // Fire disconnect event BEFORE cancelling tasks — ensures ChromeDisconnected
                // fires even if the read loop hasn't exited yet (common Windows timing gap)
                this.FireChromeDisconnectedEvent();

                this._disposed = true;
                this._isChromeConnected = false;

                this._cancellationTokenSource.Cancel();
                this._incomingWriter.TryComplete();

                // Don't wait for completion in dispose to avoid deadlocks
                // Just cleanup streams and resources

                SafeDispose(this._inputStream, "InputStream");
                // The handler owns both streams passed to the constructor and disposes them here.
                // A read or write still pending on them may then fail, and its own loop logs that.
                SafeDispose(this._outputStream, nameof(this._outputStream));
            }
        }
        #endregion
    }
}
