/*
 * Bridges a browser extension and a local client over a pair of streams, using frames made of a
 * 4-byte length followed by a UTF-8 JSON payload. A read loop takes frames from the input stream,
 * checks their length, text and bracket balance, and writes accepted payloads into a bounded
 * channel. A separate process loop drains that channel and awaits the MessageReceived subscribers
 * for one message at a time. Outgoing data, whether passed to SendMessageAsync or forwarded from
 * the client's event, goes through the MessageBatcher, whose BatchReady callback writes each
 * framed message while holding a one-slot semaphore. All loops share one cancellation source, so
 * StopAsync ends them together, and on macOS a read failure classed as a disconnection raises
 * ChromeDisconnected once per connected-to-disconnected transition.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace EvteFen
{
    // Async native messaging handler with automatic batching
    public partial class AsyncNativeMessagingHandler : IDisposable
    {
        // Constants
        private const int MAX_MESSAGE_SIZE = 1024 * 1024; // 1MB
        /// <summary>
        /// Bounds the incoming channel and is also passed to the batcher as its maxQueueSize, so
        /// both queues use the same limit unless the caller gives another value.
        /// </summary>
        private const int DEFAULT_MAX_QUEUE_SIZE = 1000;
        /// <summary>
        /// Passed unchanged to MessageBatcher as maxBatchSize.
        /// </summary>
        private const int DEFAULT_BATCH_SIZE = 10;
        /// <summary>
        /// Converted to a TimeSpan and passed to MessageBatcher as batchDelay.
        /// </summary>
        private const int DEFAULT_BATCH_DELAY_MS = 50;
        
        // Platform detection
        private static readonly Boolean IsMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        
        // Core streams
        private readonly Stream _inputStream;
        /// <summary>
        /// Receives every outgoing frame, but only from WriteMessageDirectAsync, and only while
        /// _writeSemaphore is held.
        /// </summary>
        private readonly Stream _outputStream;
        
        // Message batching
        private readonly MessageBatcher _messageBatcher;
        
        // Synchronization
        private readonly SemaphoreSlim _writeSemaphore;
        /// <summary>
        /// Cancelled only by StopAsync; every loop started by Start, and every outgoing write, uses
        /// this token rather than the one passed to Start.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        
        // State
        private Task _readTask;
        /// <summary>
        /// Awaited by StopAsync together with _readTask, so shutdown waits for the channel to be
        /// drained or cancelled.
        /// </summary>
        private Task _processTask;
        /// <summary>
        /// Set to an already completed task by Start, so including it in StopAsync's wait adds no
        /// delay.
        /// </summary>
        private Task _writeTask;
        private readonly DateTime _startTime;
        /// <summary>
        /// Set by ReadSingleMessageAsync when the input stream can no longer supply a frame.
        /// </summary>
        private Boolean _inputEnded;
        /// <summary>
        /// Volatile because it is read from the read loop, client callbacks and write paths on
        /// other threads without a lock.
        /// </summary>
        private volatile Boolean _disposed;
        /// <summary>
        /// Guards Start against starting the loops twice and lets StopAsync return at once when
        /// nothing was started.
        /// </summary>
        private volatile Boolean _isRunning;
        
        // Events
        public event Func<byte[], Task> MessageReceived;
        
        // Channel for incoming message queuing
        private readonly Channel<Byte[]> _messageQueue;
        /// <summary>
        /// Written only by the read loop and completed by either the read loop or StopAsync, which
        /// matches SingleWriter = true as long as StopAsync runs after the loop has stopped
        /// writing.
        /// </summary>
        private readonly ChannelWriter<Byte[]> _messageWriter;
        /// <summary>
        /// Consumed only by ProcessIncomingMessagesAsync, which matches SingleReader = true.
        /// </summary>
        private readonly ChannelReader<Byte[]> _messageReader;

        /// <summary>
        /// Reads the flag under the same lock that FireChromeDisconnectedEvent holds while it
        /// invokes handlers, so callers wait until a disconnection notice has finished.
        /// </summary>
        public Boolean IsChromeConnected { 
            get { 
                lock (this._chromeConnectionLock) {
                    return this._isChromeConnected;
                }
            }
        }

        /// <summary>
        /// Invoked on the read loop's thread while _chromeConnectionLock is held, so a handler that
        /// blocks also blocks IsChromeConnected callers.
        /// </summary>
        public event Action ChromeDisconnected;
        
        /// <summary>
        /// Starts true in both the constructor and Start; only FireChromeDisconnectedEvent sets it
        /// to false.
        /// </summary>
        private volatile Boolean _isChromeConnected;
        /// <summary>
        /// Private lock object, so outside code cannot take this lock and stall the disconnection
        /// path.
        /// </summary>
        private readonly Object _chromeConnectionLock = new Object();

        /// <summary>
        /// Creates the semaphore, the batcher and the channel, but starts no loops; nothing is read
        /// or sent until Start runs. A null client is allowed, and then outgoing messages come only
        /// from SendMessageAsync.
        /// </summary>
        public AsyncNativeMessagingHandler(
            LogiLocalClient client,
            Stream inputStream, 
            Stream outputStream,
            Int32 maxQueueSize = DEFAULT_MAX_QUEUE_SIZE,
            Int32 batchSize = DEFAULT_BATCH_SIZE,
            Int32 batchDelayMs = DEFAULT_BATCH_DELAY_MS)
        {
            // Both streams are required; a null stream throws here rather than failing later
            // inside a background loop.
            this._inputStream = inputStream ?? throw new ArgumentNullException(nameof(inputStream));
            this._outputStream = outputStream ?? throw new ArgumentNullException(nameof(outputStream));
            
            // Records the construction time in UTC.
            this._startTime = DateTime.UtcNow;
            // Without this, a disconnection seen before Start would find the flag false and never
            // raise ChromeDisconnected.
            this._isChromeConnected = true; // Assume connected initially
            
            // Initialize synchronization
            this._writeSemaphore = new SemaphoreSlim(1, 1);
            // One token source for the whole handler; once cancelled it is never recreated, so
            // Start after StopAsync gets an already cancelled token.
            this._cancellationTokenSource = new CancellationTokenSource();
            
            // Initialize message batcher
            this._messageBatcher = new MessageBatcher(
                maxBatchSize: batchSize,
                batchDelay: TimeSpan.FromMilliseconds(batchDelayMs),
                maxQueueSize: maxQueueSize
            );
            
            // Subscribe to batch ready event
            this._messageBatcher.BatchReady += this.OnBatchReadyAsync;
            
            // Initialize message queue with backpressure handling
            var channelOptions = new BoundedChannelOptions(maxQueueSize) 
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true,
                AllowSynchronousContinuations = false
            };
            
            // With DropOldest, writing while maxQueueSize payloads are still unread evicts the
            // oldest unread one instead of waiting, so a slow subscriber loses old messages rather
            // than stalling input. With the default of 1000, message 1001 pushes out message 1.
            // AllowSynchronousContinuations = false keeps the reader's continuation off the
            // writer's thread.
            this._messageQueue = Channel.CreateBounded<Byte[]>(channelOptions);
            this._messageWriter = this._messageQueue.Writer;
            this._messageReader = this._messageQueue.Reader;
            
            // Subscribe to client events
            if (client != null)
            {
                // The handler hands each client message to a thread-pool task, so the thread that
                // raises the client's event returns at once.
                client.MessageReceived += this.OnClientMessageReceived;
            }
        }
        
        /// <summary>
        /// Starts the async message processing
        /// </summary>
        public void Start(CancellationToken cancellationToken = default)
        {
            // Start on a disposed handler throws instead of starting loops over disposed streams.
            if (this._disposed)
                throw new ObjectDisposedException(nameof(AsyncNativeMessagingHandler));
            
            // A second call while running returns without creating a second set of loops.
            if (this._isRunning)
                return;
                
            // Set before the loops start, so StopAsync called right after Start sees the handler
            // as running.
            this._isRunning = true;
            
            // Mark as connected to enable event firing on disconnection
            lock (this._chromeConnectionLock) {
                // Re-arms the one-time disconnection notice.
                this._isChromeConnected = true;
            }
            
            // Start async tasks
            this._readTask = this.ReadMessagesAsync(this._cancellationTokenSource.Token);
            // The read and process loops run at the same time and meet only through the channel,
            // so input reading is never held up by a subscriber.
            this._processTask = this.ProcessIncomingMessagesAsync(this._cancellationTokenSource.Token);
            // Don't start a separate write task - OnBatchReadyAsync handles direct writes
            this._writeTask = Task.CompletedTask;
            // Fire-and-forget; this loop only waits in 30-second steps until the shared token is
            // cancelled, and StopAsync does not await it.
            _ = Task.Run(() => this.MonitorPerformanceAsync(this._cancellationTokenSource.Token), this._cancellationTokenSource.Token);
        }
        
        /// <summary>
        /// Stops the async message processing
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            // Returns at once if the handler was never started, was already stopped, or is
            // disposed, so repeated calls do nothing.
            if (!this._isRunning || this._disposed)
                return;
                
            this._isRunning = false;
            // Cancelling first wakes any pending stream read or channel read; a cancelled
            // ReadAllAsync throws, so payloads still queued at this point are dropped rather than
            // dispatched.
            this._cancellationTokenSource.Cancel();
            
            // Complete the message queue
            this._messageWriter.TryComplete();
            
            // Wait for tasks to complete with timeout
            try
            {
                // Nulls are filtered out because a task field is null if Start never assigned it.
                var tasks = new[] { this._readTask, this._processTask, this._writeTask }
                    .Where(t => t != null)
                    .ToArray();
                    
                // Waits at most 5 seconds; on timeout WaitAsync throws TimeoutException, which is
                // swallowed, while cancellation of the caller's token arrives as
                // OperationCanceledException and is logged by the general catch.
                await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch (TimeoutException)
            {
                // Tasks didn't complete gracefully, continue cleanup
            }
            catch (Exception ex)
            {
                // Logged only; StopAsync never rethrows, so callers cannot tell a clean stop from
                // a failed one.
                Logger.Error(ex, "[ERROR] Exception during StopAsync: ");
            }
        }
        
        /// <summary>
        /// Queues a message to Chrome through the message batcher
        /// </summary>
        public async Task SendMessageAsync(Byte[] message, CancellationToken cancellationToken = default)
        {
            // Checked before the null check, so a disposed handler reports ObjectDisposedException
            // even when message is null.
            if (this._disposed)
                throw new ObjectDisposedException(nameof(AsyncNativeMessagingHandler));
                
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            
            // Completes when the batcher accepts the message, not when it reaches the output
            // stream; a write failure later is only logged by WriteMessageDirectAsync.
            await this._messageBatcher.AddMessageAsync(message, MessagePriority.Normal, cancellationToken);
        }

        /// <summary>
        /// Async task that continuously reads messages from the input stream and queues them for processing
        /// </summary>
        private async Task ReadMessagesAsync(CancellationToken cancellationToken)
        {
            // Moves validated frames from the stream enumerator into the channel until the stream
            // ends, the writer is completed or the token is cancelled.
            try
            {
                await foreach (var message in this.ReadMessageStreamAsync(cancellationToken))
                {
                    // Returns false only after the writer is completed, for example by StopAsync,
                    // so the loop then stops without writing.
                    if (!await this._messageWriter.WaitToWriteAsync(cancellationToken))
                    {
                        break;
                    }
                    
                    // With DropOldest this write does not wait for space; it can still throw if
                    // cancellation or completion happens between the two calls.
                    await this._messageWriter.WriteAsync(message, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ERROR] Fatal error in ReadMessagesAsync: ");
            }
            finally
            {
                // Completing the writer lets the process loop's ReadAllAsync finish after the last
                // queued payload; TryComplete does nothing if StopAsync already completed it.
                this._messageWriter.TryComplete();
            }
        }
        
        /// <summary>
        /// IAsyncEnumerable implementation for reading message stream
        /// </summary>
        private async IAsyncEnumerable<Byte[]> ReadMessageStreamAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Yields one validated payload per frame and stops for good once the input stream has
            // ended; rejected frames are skipped.
            Byte[] message = null;
            var shouldContinue = true;
            
            // The token is checked before every read, so cancellation ends the enumeration even
            // between frames.
            while (shouldContinue && !cancellationToken.IsCancellationRequested)
            {
                message = null;
                
                try
                {
                    // ReadSingleMessageAsync returns null for end of stream and for every rejected
                    // frame; only the end of stream ends the enumeration and the read loop.
                    message = await this.ReadSingleMessageAsync(cancellationToken);
                    
                    if (message == null && this._inputEnded)
                    {
                        shouldContinue = false;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the enumeration quietly instead of being treated as a read
                    // error.
                    shouldContinue = false;
                }
                catch (Exception ex)
                {
                    // Handle Chrome disconnect gracefully
                    if (IsMacOS && IsDisconnectionException(ex))
                    {
                        // Disconnection is classified only on macOS; on other platforms the same
                        // exception goes to the retry branch.
                        Logger.Error("[ERROR] Chrome disconnected from native messaging stream");
                        // Raised before leaving the loop, so subscribers learn of the
                        // disconnection before the channel is completed in ReadMessagesAsync.
                        this.FireChromeDisconnectedEvent();
                        shouldContinue = false;
                    }
                    else
                    {
                        // A non-disconnection error is logged and the loop tries again instead of
                        // ending the stream.
                        Logger.Error(ex, "[ERROR] Error reading message in stream: ");
                        
                        // Attempt recovery for non-fatal errors
                        try
                        {
                            // Pauses 100 ms before the next read attempt; cancellation during the
                            // pause ends the loop.
                            await Task.Delay(100, cancellationToken);
                            shouldContinue = true;
                        }
                        catch (OperationCanceledException)
                        {
                            shouldContinue = false;
                        }
                    }
                }
                
                // Yield sits outside the try because C# does not allow yield return inside a try
                // block that has a catch clause.
                if (message != null && shouldContinue)
                {
                    yield return message;
                }
            }
        }
        
        /// <summary>
        /// Reads a single message from the native messaging pipe
        /// </summary>
        private async Task<Byte[]> ReadSingleMessageAsync(CancellationToken cancellationToken)
        {
            // Allocate the 4-byte length header
            var header = new Byte[4];
            
            // Every failure below is logged and turned into null, so this method does not throw to
            // its caller.
            try
            {
                // Read the 4-byte length header
                if (!await this.TryReadBytesAsync(this._inputStream, header, 4, cancellationToken))
                {
                    // Covers both a clean end of stream and a header cut short, because
                    // TryReadBytesAsync returns false in both cases.
                    this._inputEnded = true;
                    return null; // End of stream
                }
                
                // Parse message length (little-endian, Chrome standard)
                var messageLength = BitConverter.ToInt32(header, 0);
                
                // The checks run in this order: non-positive, above MAX_MESSAGE_SIZE, then below
                // 2. A header that decodes to 0 hits the first, 2,000,000 hits the second, and 1
                // hits the third. Each one logs, runs recovery and returns null.
                if (messageLength <= 0)
                {
                    Logger.Error($"[ERROR] Invalid message length: {messageLength}");
                    // Attempt to recover the stream before the next read
                    await this.AttemptStreamRecoveryAsync(cancellationToken);
                    return null;
                }
                
                // The same limit is applied to outgoing frames in WriteMessageDirectAsync, so both
                // directions accept at most 1,048,576 payload bytes.
                if (messageLength > MAX_MESSAGE_SIZE)
                {
                    Logger.Error($"[ERROR] Message too large: {messageLength} bytes (max: {MAX_MESSAGE_SIZE})");
                    // Skip this message and attempt to recover the stream
                    await this.AttemptStreamRecoveryAsync(cancellationToken);
                    return null;
                }
                
                // Any payload that passes IsValidJsonStructure needs at least two characters, such
                // as {} or "", so a 1-byte body could never be accepted.
                if (messageLength < 2)
                {
                    Logger.Error($"[ERROR] Message too short: {messageLength} bytes");
                    await this.AttemptStreamRecoveryAsync(cancellationToken);
                    return null;
                }
                
                // Read the message body
                var messageBuffer = new Byte[messageLength];
                // The buffer is exactly the announced length, so a stream that ends partway
                // through a body gives false and the frame is dropped.
                if (!await this.TryReadBytesAsync(this._inputStream, messageBuffer, messageLength, cancellationToken))
                {
                    Logger.Error($@"[ERROR] Failed to read message body: expected {messageLength} bytes");
                    this._inputEnded = true;
                    return null;
                }
                
                // VALIDATE JSON: Ensure we received valid JSON before processing
                try
                {
                    // The standard UTF8 decoder replaces invalid byte sequences with replacement
                    // characters instead of throwing, so garbled bytes reach the structure check
                    // as text.
                    var decodedString = Encoding.UTF8.GetString(messageBuffer);
                    
                    // Validate that we have non-empty string
                    if (String.IsNullOrEmpty(decodedString))
                    {
                        Logger.Error($"[ERROR] Empty message received - filtering out empty message");
                        return null;
                    }
                    
                    // Validate JSON structure
                    if (!IsValidJsonStructure(decodedString))
                    {
                        // The preview is capped at 40 characters, so a short payload is logged
                        // whole and a long one is cut.
                        Logger.Error($@"[ERROR] Invalid JSON structure detected - filtering out corrupted message. Content preview: {decodedString.Substring(0, Math.Min(40, decodedString.Length))}...");
                        return null;
                    }
                    
                    // Subscribers receive the original bytes, not the decoded or trimmed string.
                    return messageBuffer;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"[ERROR] UTF-8 decoding failed for {messageBuffer.Length} bytes: ");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ERROR] Error reading single message: ");
                return null;
            }
        }
        
        /// <summary>
        /// Lightweight JSON validation to detect corrupted messages
        /// </summary>
        private static Boolean IsValidJsonStructure(String json)
        {
            // Null, empty or whitespace-only text is rejected before trimming.
            if (String.IsNullOrWhiteSpace(json))
                return false;
            
            // Surrounding whitespace is ignored, so " {} " followed by a newline still passes the
            // shape test.
            var trimmed = json.Trim();
            
            // Basic JSON structure checks: object, array or string
            if (!(trimmed.StartsWith('{') && trimmed.EndsWith('}'))
                && !(trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                && !(trimmed.StartsWith('"') && trimmed.EndsWith('"')))
                return false;
            
            // Simple brace/bracket balance check
            var braceCount = 0;
            var bracketCount = 0;
            var inString = false;
            var escaped = false;
            
            // Single pass that tracks braces and brackets outside strings; the two counts are kept
            // apart, so the order between braces and brackets is not checked.
            foreach (var c in trimmed)
            {
                // The character after a backslash is skipped, so an escaped quote such as \" does
                // not toggle string state.
                if (escaped)
                {
                    escaped = false;
                    continue;
                }
                
                // Backslashes are treated as escapes even outside strings.
                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }
                
                // Every unescaped quote flips string state, and bracket characters inside strings
                // are ignored.
                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }
                
                if (inString)
                    continue;
                    
                switch (c)
                {
                    case '{': braceCount++; break;
                    case '}': braceCount--; break;
                    case '[': bracketCount++; break;
                    case ']': bracketCount--; break;
                }
                
                // Fails as soon as a closer outnumbers its openers; for {}}{} the brace count goes
                // 1, 0, -1 and the check stops there.
                if (braceCount < 0 || bracketCount < 0)
                    return false;
            }
            
            // For {"a":"}"} the } inside the string is skipped, the outer pair takes the count
            // from 1 back to 0, no string is open, so the result is true.
            return braceCount == 0 && bracketCount == 0 && !inString;
        }
        
        /// <summary>
        /// Helper method to read exact number of bytes from stream asynchronously
        /// </summary>
        private async Task<Boolean> TryReadBytesAsync(Stream stream, Byte[] buffer, Int32 count, CancellationToken cancellationToken)
        {
            // Counts bytes across calls, since a single ReadAsync may return fewer bytes than
            // asked for.
            var totalBytesRead = 0;

            try
            {
                // If the token is cancelled partway, the loop exits with fewer than count bytes
                // and the method returns false.
                while (totalBytesRead < count && !cancellationToken.IsCancellationRequested)
                {
                    // stdin pipes block naturally until messages arrive
                    var bytesRead = await stream.ReadAsync(buffer.AsMemory(totalBytesRead, count - totalBytesRead), cancellationToken);
                    
                    // Zero bytes means the stream has ended, so a partly filled buffer is never
                    // returned as complete.
                    if (bytesRead == 0)
                    {
                        return false; // Stream ended unexpectedly
                    }
                    
                    totalBytesRead += bytesRead;
                }
                
                return totalBytesRead == count;
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, becomes false, so callers see it the
                // same way as an end of stream.
                Logger.Error(ex, "[ERROR] Error reading specific bytes: ");
                return false;
            }
        }
        
        /// <summary>
        /// Fires Chrome disconnection event if this is the first detection
        /// </summary>
        private void FireChromeDisconnectedEvent()
        {
            // The lock makes checking and clearing the flag one step, so two threads that detect a
            // disconnection at once raise the event only once.
            lock (this._chromeConnectionLock)
            {
                if (this._isChromeConnected)
                {
                    // Chrome was connected, now fire disconnection event once
                    this._isChromeConnected = false;
                    
                    try
                    {
                        // Handlers run inside the lock; a handler that throws is logged, and the
                        // flag stays false.
                        this.ChromeDisconnected?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "[ERROR] Error in ChromeDisconnected event handler: ");
                    }
                }
                // If already disconnected, silently continue monitoring
            }
        }
        
        /// <summary>
        /// Dispatches queued incoming messages from Chrome to MessageReceived subscribers
        /// </summary>
        private async Task ProcessIncomingMessagesAsync(CancellationToken cancellationToken)
        {
            // Dispatches payloads one at a time in channel order, so a slow subscriber lets the
            // channel fill, where DropOldest discards the oldest entries.
            try
            {
                // Ends normally once the writer is completed and every queued payload has been
                // read, or throws when the token is cancelled.
                await foreach (var message in this._messageReader.ReadAllAsync(cancellationToken))
                {
                    var handlingStopwatch = Stopwatch.StartNew();
                    
                    try
                    {
                        // With several subscribers, invoking the multicast delegate runs them all
                        // but returns only the last one's task, so only that one is awaited.
                        if (this.MessageReceived != null)
                        {
                            await this.MessageReceived(message);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing subscriber is logged and the loop goes on to the next message.
                        Logger.Error(ex, "[ERROR] Error processing message: ");
                    }
                    finally
                    {
                        handlingStopwatch.Stop();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation during shutdown
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ERROR] Fatal error in ProcessIncomingMessagesAsync: ");
            }
        }
        
        /// <summary>
        /// Handles batch ready events from MessageBatcher and sends messages directly
        /// </summary>
        private async Task OnBatchReadyAsync(IReadOnlyList<BatchedMessage> messages)
        {
            // Acquire send lock to ensure batch messages are sent atomically
            await this._writeSemaphore.WaitAsync(this._cancellationTokenSource.Token);
            // The wait above can throw once the token is cancelled; it does so before this try, so
            // no Release is owed.
            try
            {
                // Send each message in the batch
                foreach (var batchedMessage in messages)
                {
                    // Messages are written in batch order; WriteMessageDirectAsync catches its own
                    // failures, so one bad message does not stop the rest of the batch.
                    await this.WriteMessageDirectAsync(batchedMessage.Data, this._cancellationTokenSource.Token);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ERROR] Error sending batch: ");
            }
            finally
            {
                this._writeSemaphore.Release();
            }
        }
        
        /// <summary>
        /// Writes a message directly to the output stream without batching
        /// </summary>
        private async Task WriteMessageDirectAsync(Byte[] message, CancellationToken cancellationToken)
        {
            try
            {
                // Null messages, and any message that arrives after disposal, are dropped without
                // logging.
                if (message == null || this._disposed)
                    return;
                    
                // Validate message is non-empty
                if (message.Length == 0)
                {
                    Logger.Error("[ERROR] Empty message - skipping send");
                    return;
                }
                
                // SECURITY: Message size validation with safe handling of large messages
                if (message.Length > MAX_MESSAGE_SIZE)
                {
                    Logger.Error($"[ERROR] Message exceeds protocol limit: {message.Length} bytes (max: {MAX_MESSAGE_SIZE})");
                    return;
                }
                // SECURITY: Validate message is valid UTF-8 before sending
                try 
                {
                    // Only emptiness is checked; because the standard decoder replaces invalid
                    // bytes, malformed UTF-8 still reaches the stream.
                    var decodedContent = Encoding.UTF8.GetString(message);
                    if (String.IsNullOrEmpty(decodedContent))
                    {
                        Logger.Error($"[ERROR] Empty message content - ABORTING SEND (v3.9.31 FIX)");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[ERROR] Message contains invalid UTF-8: ");
                    return;
                }
                
                // SECURITY: Encode message length as 4-byte little-endian integer
                var lengthBytes = BitConverter.GetBytes(message.Length);
                
                // Combine length header with message for single write operation
                var fullMessage = new Byte[4 + message.Length];
                Array.Copy(lengthBytes, 0, fullMessage, 0, 4);
                Array.Copy(message, 0, fullMessage, 4, message.Length);
                
                // Write directly to the output stream
                await this._outputStream.WriteAsync(fullMessage, cancellationToken);
                // Flushed after every frame, so the reader on the other end gets it without
                // waiting for a buffer to fill.
                await this._outputStream.FlushAsync(cancellationToken);
                
                // When the stream is a FileStream, it is flushed once more through the FileStream
                // reference.
                if (this._outputStream is FileStream fileStream)
                {
                    // Flush to ensure immediate write to Chrome
                    await fileStream.FlushAsync(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // ALWAYS log write failures regardless of debug mode
                Logger.Error(ex, "[ERROR] Write operation failed: ");
            }
        }
        
        /// <summary>
        /// Determines if an exception likely indicates Chrome disconnection
        /// </summary>
        private static Boolean IsDisconnectionException(Exception ex)
        {
            // A null exception counts as no disconnection, and this also ends the recursion
            // through InnerException.
            if (ex == null)
                return false;

            // Chrome disconnection on macOS manifests as these exceptions
            return ex switch
            {
                // Direct pipe/stream exceptions
                IOException => true,
                ObjectDisposedException => true,
                InvalidOperationException => true,
                OperationCanceledException => true,
                SocketException => true,

                // Check for specific error messages
                _ when ex.Message.Contains("broken pipe", StringComparison.OrdinalIgnoreCase) => true,
                _ when ex.Message.Contains("pipe has been ended", StringComparison.OrdinalIgnoreCase) => true,
                _ when ex.Message.Contains("cannot access a closed pipe", StringComparison.OrdinalIgnoreCase) => true,
                _ when ex.Message.Contains("The handle is invalid", StringComparison.OrdinalIgnoreCase) => true,
                _ when ex.Message.Contains("no longer available", StringComparison.OrdinalIgnoreCase) => true,
                _ when ex.Message.Contains("handle is invalid", StringComparison.OrdinalIgnoreCase) => true,

                // Recursive check for inner exceptions
                _ when ex.InnerException is not null => IsDisconnectionException(ex.InnerException),

                _ => false
            };
        }
        
        /// <summary>
        /// Forwards a message received from the Zalbevan client to the Chrome extension.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data, containing the message to be forwarded to Chrome.</param>
        private async Task OnClientMessageReceivedAsync(Object sender, MessageReceivedEventArgs e)
        {
            // Events with no event data or no message are ignored, as are those arriving after
            // disposal.
            if (this._disposed || e?.Message == null)
                return;
            
            try
            {
                // If disposal happens between the check above and this call, SendMessageAsync
                // throws ObjectDisposedException, which the catch below logs.
                await this.SendMessageAsync(e.Message, this._cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ERROR] Failed to forward Zalbevan client message to Chrome: ");
            }
        }
        
        /// <summary>
        /// Handles message reception from the Zalbevan client on a background task.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data, containing the message to be forwarded to Chrome.</param>
        private void OnClientMessageReceived(Object sender, MessageReceivedEventArgs e)
        {
            // Fire-and-forget, so messages forwarded this way may reach the batcher in a different
            // order than the client raised them.
            _ = Task.Run(async () => {
                try
                {
                    await this.OnClientMessageReceivedAsync(sender, e);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[ERROR] Error handling client message: ");
                }
            });
        }
        
        
        /// <summary>
        /// Periodic monitoring loop
        /// </summary>
        private async Task MonitorPerformanceAsync(CancellationToken cancellationToken)
        {
            // Its only work is to wait 30 seconds at a time until the shared token is cancelled.
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ERROR] Performance monitoring error: ");
            }
        }
        
        /// <summary>
        /// Attempts to recover after a bad frame by discarding pending input
        /// and pausing briefly before the next read.
        /// </summary>
        private async Task AttemptStreamRecoveryAsync(CancellationToken cancellationToken)
        {
            // Reads a single chunk of at most 16 bytes, which may be fewer, and waits until at
            // least one byte is available; the discarded bytes are not tied to frame boundaries.
            try
            {
                Logger.Error("[RECOVERY] Attempting native messaging stream recovery");
                var scan = new Byte[16];
                var discarded = await this._inputStream.ReadAsync(scan, cancellationToken);
                Logger.Error($"[RECOVERY] Discarded {discarded} bytes from input stream");
                // Short pause before the caller returns null; cancellation here is logged by the
                // catch below.
                await Task.Delay(40, cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ERROR] Exception in AttemptStreamRecoveryAsync: ");
            }
        }
        
        /// <summary>
        /// Safely disposes resources with error handling
        /// </summary>
        private static void SafeDispose(IDisposable disposable, String resourceName)
        {
            // Swallows every disposal exception, so one failing resource does not stop the
            // disposal of the others.
            try
            {
                disposable?.Dispose();
            }
            catch (Exception ex)
            {
                // On macOS, Chrome disconnection errors are expected and logged without the exception
                if (IsMacOS && IsDisconnectionException(ex))
                {
                    // On macOS, a disposal failure classed as a disconnection is logged without
                    // its exception details.
                    Logger.Error($"[ERROR] Chrome already disconnected while disposing {resourceName}");
                }
                else
                {
                    Logger.Error(ex, $@"[ERROR] Error disposing {resourceName}: ");
                }
            }
        }
    }
}
