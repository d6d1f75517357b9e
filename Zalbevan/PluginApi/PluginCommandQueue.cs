/*
 * Runs a plugin's commands one at a time on a background worker, in the order they arrived.
 * Enqueue appends under a lock, starts the worker if none is recorded, and then sets an auto-reset
 * event. The woken worker calls the process callback, which takes the commands out with
 * TryDequeue. One wake can follow several enqueues, so a callback that takes only one command
 * leaves the others waiting until the next Enqueue. No commands are merged and there is no pause
 * between callbacks.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// The commands waiting to run on a plugin, run one after another on a worker thread: each
    /// Enqueue wakes the worker, which calls the process callback; the callback takes the
    /// commands out with TryDequeue. When the queue is full the oldest command is dropped.
    /// </summary>
    public class PluginCommandQueue
    {
        private readonly Object _lock = new Object();

        /// <summary>
        /// Each entry keeps the action string together with its editor parameters, so they come out
        /// as the same pair.
        /// </summary>
        private readonly Queue<(ActionString ActionString, ActionEditorActionParameters Parameters)> _queue = new Queue<(ActionString, ActionEditorActionParameters)>();

        private readonly String _pluginName;

        private readonly Action _process;

        private readonly Int32 _maxSize;

        private readonly AutoResetEvent _signal = new AutoResetEvent(false);

        private Thread _thread;

        private volatile Boolean _stopping;

        public PluginCommandQueue(String pluginName, Action process, Int32 maxSize)
        {
            this._pluginName = pluginName;
            this._process = process ?? throw new ArgumentNullException(nameof(process));
            // A maxSize below 1 is raised to 1, so the queue can always hold the latest command.
            this._maxSize = Math.Max(1, maxSize);
        }

        public void Enqueue(ActionString actionString, ActionEditorActionParameters actionParameters)
        {
            lock (this._lock)
            {
                // The oldest command is removed before the new one is added, so the count never
                // exceeds maxSize.
                if (this._queue.Count >= this._maxSize)
                {
                    var dropped = this._queue.Dequeue();
                    Tracer.Warning($"Plugin {this._pluginName}: command queue full, dropped {dropped.ActionString}");
                }

                this._queue.Enqueue((actionString, actionParameters));
                this.EnsureStarted();
            }

            // Set outside the lock, so the woken worker can take the lock at once.
            this._signal.Set();
        }

        public Boolean TryDequeue(ref ActionString actionString)
        {
            ActionEditorActionParameters actionParameters = null;
            // The parameters of the dequeued command are discarded by this overload.
            return this.TryDequeue(ref actionString, ref actionParameters);
        }

        public Boolean TryDequeue(ref ActionString actionString, ref ActionEditorActionParameters actionParameters)
        {
            lock (this._lock)
            {
                if (this._queue.Count == 0)
                {
                    return false;
                }

                var item = this._queue.Dequeue();
                actionString = item.ActionString;
                actionParameters = item.Parameters;
                return true;
            }
        }

        public void Start()
        {
            lock (this._lock)
            {
                // Clears a stop flag left by an earlier Stop; EnsureStarted creates a thread only
                // when none is recorded.
                this._stopping = false;
                this.EnsureStarted();
            }
        }

        /// <summary>
        /// Drops the waiting commands and ends the worker.
        /// </summary>
        public void Stop()
        {
            Thread thread;
            lock (this._lock)
            {
                this._stopping = true;
                this._queue.Clear();
                thread = this._thread;
                // Cleared under the lock, so a later Enqueue or Start creates a new worker.
                this._thread = null;
            }

            // Wakes a worker waiting in Run so that it sees the flag and leaves the loop.
            this._signal.Set();
            // A Stop called from within the callback would join its own thread, so that join is
            // skipped; other joins wait at most 1000 ms.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(1000);
            }
        }

        private void EnsureStarted()
        {
            if (this._thread != null)
            {
                return;
            }

            this._stopping = false;
            this._thread = new Thread(this.Run) { IsBackground = true, Name = $"{this._pluginName} commands" };
            this._thread.Start();
        }

        private void Run()
        {
            while (!this._stopping)
            {
                this._signal.WaitOne();
                if (this._stopping)
                {
                    break;
                }

                // The exception is logged, so one failing command does not end the worker.
                try
                {
                    this._process();
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, $"Plugin {this._pluginName}: command failed");
                }
            }
        }
    }
}
