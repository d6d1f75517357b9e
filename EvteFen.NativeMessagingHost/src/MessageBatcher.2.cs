/*
 * Gathers byte-array messages, each with a priority, into one shared batch list and hands each
 * batch to the subscribers of BatchReady. A batch is flushed when an add brings it to
 * maxBatchSize, on every tick of a timer that fires at maxBatchDelay, and once more during
 * Dispose. The list is guarded by batchLock, while processingLock lets only one flush at a time
 * run its handlers. A single background loop reads the bounded channel and feeds each item into
 * the same add-and-flush path. Disposal cancels one shared token, which ends that loop and makes
 * timer and size-triggered flushes return early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;

namespace EvteFen
{
    public class MessageBatcher : IDisposable
    {
        private readonly Channel<BatchedMessage> messageChannel;
        private readonly ChannelWriter<BatchedMessage> messageWriter;
        private readonly ChannelReader<BatchedMessage> messageReader;
        private readonly Timer batchTimer;
        private readonly SemaphoreSlim processingLock;
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly int maxBatchSize;
        private readonly TimeSpan maxBatchDelay;
        private readonly int maxQueueSize;
        
        /// <summary>
        /// A flush copies this list under batchLock and clears it, so adds can continue while the
        /// handlers run.
        /// </summary>
        private readonly List<BatchedMessage> currentBatch;
        private readonly object batchLock = new object();
        /// <summary>
        /// Backing field for BatchReady. The accessors change it without locks, and a flush reads
        /// it once into a local variable.
        /// </summary>
        private Func<IReadOnlyList<BatchedMessage>, Task> batchReady;
        /// <summary>
        /// This field is volatile so that timer callbacks and flushes on other threads see Dispose
        /// set it.
        /// </summary>
        private volatile bool disposed;

        public event Func<IReadOnlyList<BatchedMessage>, Task> BatchReady
        {
            // Compare-and-swap loop: it combines the new handler with a snapshot of the field and
            // retries if another thread replaced the field in between, so concurrent subscriptions
            // are not lost.
            add
            {
                var current = this.batchReady;
                Func<IReadOnlyList<BatchedMessage>, Task> original;
                do
                {
                    original = current;
                    var combined = (Func<IReadOnlyList<BatchedMessage>, Task>)Delegate.Combine(original, value);
                    current = Interlocked.CompareExchange(ref this.batchReady, combined, original);
                }
                while (current != original);
            }
            // Works the same way as add. Removing a handler that was never subscribed leaves the
            // delegate unchanged, so the loop ends after one pass, and removing the last handler
            // leaves null.
            remove
            {
                var current = this.batchReady;
                Func<IReadOnlyList<BatchedMessage>, Task> original;
                do
                {
                    original = current;
                    var remaining = (Func<IReadOnlyList<BatchedMessage>, Task>)Delegate.Remove(original, value);
                    current = Interlocked.CompareExchange(ref this.batchReady, remaining, original);
                }
                while (current != original);
            }
        }

        /// <summary>
        /// Inputs are clamped. For example, maxBatchSize 0 becomes 1, so every add flushes at once,
        /// and maxQueueSize 5 becomes 10. A null delay defaults to 10 ms.
        /// </summary>
        public MessageBatcher(int maxBatchSize = 10, TimeSpan? maxBatchDelay = null, int maxQueueSize = 1000)
        {
            this.maxBatchSize = Math.Max(1, maxBatchSize);
            this.maxBatchDelay = maxBatchDelay ?? TimeSpan.FromMilliseconds(10);
            this.maxQueueSize = Math.Max(10, maxQueueSize);
            
            // Create bounded channel for message queue
            var channelOptions = new BoundedChannelOptions(this.maxQueueSize)
            {
                FullMode = BoundedChannelFullMode.DropOldest, // Drop the oldest message when queue is full
                SingleReader = true,  // Single consumer for message processing
                SingleWriter = false, // Multiple producers can add messages
                AllowSynchronousContinuations = false
            };
            
            // With DropOldest, a full channel discards its oldest item instead of making writers
            // wait for space.
            this.messageChannel = Channel.CreateBounded<BatchedMessage>(channelOptions);
            this.messageWriter = this.messageChannel.Writer;
            this.messageReader = this.messageChannel.Reader;
            // The semaphore has a count of 1, so timer and size-triggered flushes queue behind
            // each other and handler calls never overlap.
            this.processingLock = new SemaphoreSlim(1, 1);
            // Cancelled in Dispose, which ends the reader loop and makes cancellable flushes skip.
            this.cancellationTokenSource = new CancellationTokenSource();
            
            this.currentBatch = new List<BatchedMessage>(this.maxBatchSize);
            
            // Start background message processor
            _ = Task.Run(this.ProcessMessagesAsync, this.cancellationTokenSource.Token);
            
            // Start batch flush timer
            this.batchTimer = new Timer(this.OnFlushTimer, null, this.maxBatchDelay, this.maxBatchDelay);
        }

        /// <summary>
        /// Waits until the channel accepts writes, then appends the message directly to the current
        /// batch. A false result means the writer was completed by Dispose. Cancellation is
        /// rethrown without logging, and any other error is logged and rethrown.
        /// </summary>
        public async Task AddMessageAsync(
            byte[] message, 
            MessagePriority priority = MessagePriority.Normal,
            CancellationToken cancellationToken = default)
        {
            var batchedMessage = new BatchedMessage
            {
                Message = message,
                Priority = priority
            };

            try
            {
                // Wait for space in channel or timeout
                var success = await this.messageWriter
                    .WaitToWriteAsync(cancellationToken).ConfigureAwait(false);
                
                if (success)
                {
                    // Queue message for processing
                    await this.AddToBatchAsync(batchedMessage).ConfigureAwait(false);
                }
                else
                {
                    throw new InvalidOperationException("Message queue is closed");
                }
            }
            catch (OperationCanceledException)
            {
                throw; // Re-throw cancellation exceptions
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to add message to queue");
                throw;
            }
        }

        /// <summary>
        /// Single-consumer loop over the channel. It ends when the token is cancelled or the
        /// completed channel is drained. The finally block flushes with an uncancellable token, so
        /// a leftover batch is still delivered after disposal.
        /// </summary>
        private async Task ProcessMessagesAsync()
        {
            try
            {
                await foreach (var message in this.messageReader.ReadAllAsync(this.cancellationTokenSource.Token).ConfigureAwait(false))
                {
                    await this.AddToBatchAsync(message).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in message processor");
            }
            finally
            {
                // Process any remaining messages
                await this.FlushCurrentBatchAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The flush decision is made under batchLock, but the flush runs outside it because the
        /// flush takes that lock itself and an await cannot occur inside a lock. With maxBatchSize
        /// 10, the tenth add sees Count 10 and flushes. A flush takes everything present, so adds
        /// made while it waits for processingLock can make the batch larger than maxBatchSize.
        /// </summary>
        private async Task AddToBatchAsync(BatchedMessage message)
        {
            bool shouldFlush = false;
            
            lock (this.batchLock)
            {
                this.currentBatch.Add(message);
                shouldFlush = this.currentBatch.Count >= this.maxBatchSize;
            }

            if (shouldFlush)
            {
                await this.FlushCurrentBatchAsync(this.cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        private async Task FlushCurrentBatchAsync(CancellationToken cancellationToken)
        {
            // Final flushes at shutdown pass a token that cannot be cancelled, so they still run
            // once disposal has started.
            if (this.disposed && cancellationToken.CanBeCanceled)
            {
                // Once disposed, timer and size-triggered flushes are skipped, because they pass
                // the cancellable shared token.
                return;
            }

            // If the shared token is already cancelled, this throws OperationCanceledException to
            // the caller instead of flushing.
            await this.processingLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            
            try
            {
                List<BatchedMessage> messagesToProcess = null;
                
                // Get current batch and clear it
                lock (this.batchLock)
                {
                    if (this.currentBatch.Count > 0)
                    {
                        // The handlers get a copy, so later adds and the Clear below never change
                        // the list they are processing.
                        messagesToProcess = new List<BatchedMessage>(this.currentBatch);
                        this.currentBatch.Clear();
                    }
                }

                if (messagesToProcess?.Count > 0)
                {
                    var stopwatch = Stopwatch.StartNew();
                    
                    try
                    {
                        // Call the event handler
                        var handler = this.batchReady;
                        // Invoking a multicast Func returns the Task of the last subscriber only,
                        // so only that Task is awaited here. With no subscribers, the batch is
                        // dropped.
                        await (handler?.Invoke(messagesToProcess) ?? Task.CompletedTask).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Handler failures are logged and swallowed, and the removed batch is not
                        // put back.
                        Logger.Error(ex, $"Error processing batch of {messagesToProcess.Count} messages");
                    }
                    finally
                    {
                        stopwatch.Stop();
                    }
                }
            }
            finally
            {
                this.processingLock.Release();
            }
        }

        /// <summary>
        /// Sends one message as a one-item list straight to the handlers, without taking
        /// processingLock or touching the current batch.
        /// </summary>
        private async Task ProcessSingleMessageAsync(BatchedMessage message, CancellationToken cancellationToken)
        {
            var messages = new List<BatchedMessage> { message };
            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                var handler = this.batchReady;
                await (handler?.Invoke(messages) ?? Task.CompletedTask).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error processing single message");
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// The timer calls this async void callback on every tick. It catches every exception so
        /// that none escapes the async void method.
        /// </summary>
        private async void OnFlushTimer(object state)
        {
            try
            {
                await this.FlushCurrentBatchAsync(this.cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during timer flush");
            }
        }

        /// <summary>
        /// Order matters: the timer stops first, then completing the writer makes AddMessageAsync
        /// reject new messages, and cancelling ends the reader loop. The final flush uses an
        /// uncancellable token to get past the disposed check and waits at most one second.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            // Set before cleanup, so a second call to Dispose returns at once.
            this.disposed = true;

            try
            {
                // Stop timer
                this.batchTimer?.Dispose();
                
                // Complete the channel (signal no more messages)
                this.messageWriter?.Complete();
                
                // Cancel background processing
                this.cancellationTokenSource?.Cancel();
                
                // Final flush
                this.FlushCurrentBatchAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(1));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception during MessageBatcher dispose");
            }
            finally
            {
                // The semaphore and token source are disposed even if the final flush throws or
                // times out.
                this.processingLock?.Dispose();
                this.cancellationTokenSource?.Dispose();
            }
        }
    }
}
