/*
 * Groups byte-array messages into lists and passes each list to the BatchReady subscribers.
 * Callers write into a bounded channel, and one background loop reads it and appends to a shared
 * list under a lock. The loop flushes the list when it reaches the size limit, and a periodic
 * timer flushes whatever has gathered in the meantime. Both flush paths, and Dispose, go through a
 * one-slot semaphore, so two flushes never run their handlers at the same time. Once the writer is
 * completed, a new message skips the queue and is handed to the handlers in a list of its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace EvteFen
{
    /// <summary>
    /// Message batcher that groups messages into batches by size and time.
    /// </summary>
    public class MessageBatcher : IDisposable
    {
        private readonly Channel<BatchedMessage> _messageChannel;
        private readonly ChannelWriter<BatchedMessage> _writer;
        private readonly ChannelReader<BatchedMessage> _reader;
        private readonly Timer _flushTimer;
        /// <summary>
        /// Has one slot, so flushes from the reader loop, the timer and Dispose run one at a time
        /// and batches reach the handler in the order they were flushed.
        /// </summary>
        private readonly SemaphoreSlim _processingGate;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Int32 _maxBatchSize;
        private readonly TimeSpan _maxBatchDelay;
        private readonly Int32 _maxQueueSize;
        /// <summary>
        /// Shared by the reader loop and the timer callback; every read or change of it happens
        /// under _batchLock.
        /// </summary>
        private readonly List<BatchedMessage> _currentBatch;
        private readonly Object _batchLock = new Object();
        /// <summary>
        /// Holds the combined invocation list of BatchReady subscribers; while it is null, flushed
        /// batches are dropped without any call.
        /// </summary>
        private Func<IReadOnlyList<BatchedMessage>, Task> _batchHandler;
        private volatile Boolean _disposed;

        /// <summary>
        /// Event triggered when a batch is ready for processing.
        /// </summary>
        public event Func<IReadOnlyList<BatchedMessage>, Task> BatchReady
        {
            add
            {
                // Subscribes without a lock by building a combined delegate from a snapshot and
                // retrying until CompareExchange confirms no other thread replaced the field in
                // between, so concurrent adds are never lost.
                var currentHandler = this._batchHandler;
                Func<IReadOnlyList<BatchedMessage>, Task> previousHandler;
                Func<IReadOnlyList<BatchedMessage>, Task> newHandler;
                do
                {
                    previousHandler = currentHandler;
                    newHandler = (Func<IReadOnlyList<BatchedMessage>, Task>)Delegate.Combine(previousHandler, value);
                    currentHandler = Interlocked.CompareExchange(ref this._batchHandler, newHandler, previousHandler);
                }
                while ((object)currentHandler != previousHandler);
            }

            remove
            {
                var currentHandler = this._batchHandler;
                Func<IReadOnlyList<BatchedMessage>, Task> newHandler;
                do
                {
                    // Removing a delegate that was never added leaves the list unchanged, and
                    // removing the last one sets the field back to null.
                    newHandler = (Func<IReadOnlyList<BatchedMessage>, Task>)Delegate.Remove(currentHandler, value);
                }
                while ((object)(currentHandler = Interlocked.CompareExchange(ref this._batchHandler, newHandler, currentHandler)) != currentHandler);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageBatcher"/> class.
        /// </summary>
        /// <param name="maxBatchSize">Maximum messages per batch</param>
        /// <param name="maxBatchDelay">Maximum time to wait before flushing a batch</param>
        /// <param name="maxQueueSize">Maximum queue size before the oldest messages are dropped</param>
        public MessageBatcher(Int32 maxBatchSize = 10, TimeSpan? maxBatchDelay = null, Int32 maxQueueSize = 1000)
        {
            // Clamps the limits: a batch size of 0 or less becomes 1, and a queue size below 100
            // becomes 100, so new MessageBatcher(0, null, 50) sends one message per batch and
            // queues up to 100.
            this._maxBatchSize = Math.Max(1, maxBatchSize);
            this._maxBatchDelay = maxBatchDelay ?? TimeSpan.FromMilliseconds(100);
            this._maxQueueSize = Math.Max(100, maxQueueSize);

            this._currentBatch = new List<BatchedMessage>(this._maxBatchSize);
            this._cancellationTokenSource = new CancellationTokenSource();
            this._processingGate = new SemaphoreSlim(1, 1);

            // Create bounded channel that drops the oldest messages when full
            var channelOptions = new BoundedChannelOptions(this._maxQueueSize)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            };

            this._messageChannel = Channel.CreateBounded<BatchedMessage>(channelOptions);
            this._writer = this._messageChannel.Writer;
            this._reader = this._messageChannel.Reader;

            // Initialize flush timer
            this._flushTimer = new Timer(this.OnFlushTimer, null, this._maxBatchDelay, this._maxBatchDelay);

            // Start processing task
            _ = Task.Run(this.ProcessMessagesAsync, this._cancellationTokenSource.Token);
        }

        /// <summary>
        /// Adds a message to be batched and sent.
        /// </summary>
        /// <param name="message">Message to be batched</param>
        /// <param name="priority">Message priority for queue management</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task that completes when message is queued</returns>
        public async Task AddMessageAsync(Byte[] message, MessagePriority priority = MessagePriority.Normal, CancellationToken cancellationToken = default)
        {
            var batchedMessage = new BatchedMessage(message, priority);

            try
            {
                // In DropOldest mode this never waits for space, because a full queue discards its
                // oldest item to fit this one. Once the writer is completed, the write throws
                // ChannelClosedException, which is an InvalidOperationException, so the message
                // takes the direct path below.
                await this._writer.WriteAsync(batchedMessage, cancellationToken);
            }
            catch (InvalidOperationException)
            {
                // Writer is completed, dispose is called
                await this.ProcessSingleMessageAsync(batchedMessage, cancellationToken);
            }
        }

        /// <summary>
        /// Processes messages from the channel and creates batches.
        /// </summary>
        private async Task ProcessMessagesAsync()
        {
            try
            {
                // Runs until the channel is completed and drained or the token is cancelled; with
                // a single reader, messages join the batch in channel order.
                await foreach (var message in this._reader.ReadAllAsync(this._cancellationTokenSource.Token))
                {
                    await this.AddToBatchAsync(message);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when cancellation is requested
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error processing messages in MessageBatcher");
            }
            finally
            {
                // Flush any remaining messages
                await this.FlushCurrentBatchAsync(CancellationToken.None);
            }
        }

        /// <summary>
        /// Adds a message to the current batch.
        /// </summary>
        /// <param name="message">Message to add to batch</param>
        private async Task AddToBatchAsync(BatchedMessage message)
        {
            // The size check is made under the lock, but the flush runs outside it, because the
            // flush awaits the semaphore and the handler and an await cannot sit inside a lock.
            // With a batch size of 10, the tenth message triggers the flush.
            var shouldFlush = false;

            lock (this._batchLock)
            {
                this._currentBatch.Add(message);
                shouldFlush = this._currentBatch.Count >= this._maxBatchSize;
            }

            if (shouldFlush)
            {
                await this.FlushCurrentBatchAsync(this._cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Flushes the current batch if it has any messages.
        /// </summary>
        private async Task FlushCurrentBatchAsync(CancellationToken cancellationToken)
        {
            if (this._disposed)
            {
                return;
            }

            // Waits for any flush already running; the token lets a loop or timer flush give up
            // waiting once cancellation is requested.
            await this._processingGate.WaitAsync(cancellationToken);

            try
            {
                List<BatchedMessage> batchToProcess = null;

                lock (this._batchLock)
                {
                    if (this._currentBatch.Count > 0)
                    {
                        // Copies and then clears, so the handler owns its own list while new
                        // messages start a fresh batch. A timer tick that finds nothing queued
                        // never calls the handler.
                        batchToProcess = new List<BatchedMessage>(this._currentBatch);
                        this._currentBatch.Clear();
                    }
                }

                if (batchToProcess?.Count > 0)
                {
                    var stopwatch = Stopwatch.StartNew();

                    try
                    {
                        var handler = this._batchHandler;
                        if (handler != null)
                        {
                            // Runs every subscriber and awaits the Tasks returned by all of them.
                            // Exceptions are logged and swallowed so a failed batch does not end
                            // the reader loop.
                            var tasks = new List<Task>();
                            foreach (Func<IReadOnlyList<BatchedMessage>, Task> subscriber in handler.GetInvocationList())
                            {
                                tasks.Add(subscriber(batchToProcess));
                            }

                            await Task.WhenAll(tasks);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, $"Error processing batch with {batchToProcess.Count} messages");
                    }
                    finally
                    {
                        stopwatch.Stop();
                    }
                }
            }
            finally
            {
                // Released in finally so that no exception can leave the gate held, which would
                // block every later flush.
                this._processingGate.Release();
            }
        }

        /// <summary>
        /// Processes a single message immediately (bypasses batching).
        /// </summary>
        /// <param name="message">Message to process</param>
        /// <param name="cancellationToken">Cancellation token</param>
        private async Task ProcessSingleMessageAsync(BatchedMessage message, CancellationToken cancellationToken)
        {
            // Uses neither the gate nor the shared list, so it can run at the same time as a batch
            // flush.
            var singleMessageBatch = new List<BatchedMessage> { message };
            var stopwatch = Stopwatch.StartNew();

            try
            {
                if (this._batchHandler != null)
                {
                    await this._batchHandler(singleMessageBatch);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error processing single message");
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Timer callback to flush the current batch.
        /// </summary>
        /// <param name="state">Timer state (unused)</param>
        private async void OnFlushTimer(Object state)
        {
            // The timer fires on thread-pool threads every delay period whether or not earlier
            // ticks have finished, and the gate makes overlapping ticks take turns. The catch is
            // needed because this method is async void, where an escaping exception would crash
            // the process.
            try
            {
                await this.FlushCurrentBatchAsync(this._cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during timer flush");
            }
        }

        public void Dispose()
        {
            if (this._disposed)
            {
                return;
            }

            try
            {
                // Stops the timer first, then completes the writer so that later AddMessageAsync
                // calls take the single-message path, then cancels the reader loop.
                this._flushTimer?.Dispose();
                this._writer?.Complete();
                this._cancellationTokenSource?.Cancel();

                this.FlushCurrentBatchAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(1));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during MessageBatcher disposal");
            }
            finally
            {
                // Set once the final flush has run so that repeated Dispose calls return at once.
                this._disposed = true;

                // Disposed in finally so that both are released even when the flush above throws
                // or times out.
                this._processingGate?.Dispose();
                this._cancellationTokenSource?.Dispose();
            }
        }
    }
}
