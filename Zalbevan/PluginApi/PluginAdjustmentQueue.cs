/*
 * Collects adjustment turns for one plugin and hands them to a single background worker.
 * EnqueueOrUpdate merges a turn into a waiting item of the same action, or appends a new item, and
 * then sets an auto-reset event. The worker wakes on that event, calls the process callback and
 * then sleeps for the minimum lag. Several Set calls before one wake produce only that one wake,
 * so the callback has to drain the items with TryDequeue. One lock guards the item list and the
 * thread field, and Stop clears the items and lets the worker leave its loop.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// The adjustment turns waiting for a plugin. Turns of the same action add up while they
    /// wait, and the worker calls the process callback at most once per minimum lag
    /// (milliseconds), so a fast dial does not flood the plugin.
    /// </summary>
    public class PluginAdjustmentQueue
    {
        /// <summary>
        /// Guards _items and _thread; EnsureStarted does not take it itself and relies on being
        /// called while it is held.
        /// </summary>
        private readonly Object _lock = new Object();

        private readonly List<Item> _items = new List<Item>();

        private readonly String _pluginName;

        private readonly Action _process;

        /// <summary>
        /// The size check counts items, not turns, so merged turns never count against it.
        /// </summary>
        private readonly Int32 _maxSize;

        private readonly Int32 _minLag;

        /// <summary>
        /// Auto-reset: each WaitOne consumes one signal, however many Set calls came before it.
        /// </summary>
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);

        private Thread _thread;

        /// <summary>
        /// Volatile because Run reads it on the worker thread without taking the lock.
        /// </summary>
        private volatile Boolean _stopping;

        public PluginAdjustmentQueue(String pluginName, Action process, Int32 maxSize, Int32 minLag)
        {
            this._pluginName = pluginName;
            this._process = process ?? throw new ArgumentNullException(nameof(process));
            // A maxSize of 0 or less acts as 1, so the list always has room for the newest item.
            this._maxSize = Math.Max(1, maxSize);
            // A negative lag becomes 0, which skips the sleep in Run.
            this._minLag = Math.Max(0, minLag);
        }

        /// <summary>
        /// Adds the turn to a waiting turn of the same action (name, parameter and editor
        /// parameters), or queues it.
        /// </summary>
        public void EnqueueOrUpdate(ActionString actionString, ActionEditorActionParameters actionParameters, Int32 diff)
        {
            lock (this._lock)
            {
                // The parameters must be the same object, not merely equal contents, so two
                // parameter objects for one action stay as separate items.
                var item = this._items.FirstOrDefault(i => i.ActionString.Equals(actionString) && ReferenceEquals(i.Parameters, actionParameters));
                if (item != null)
                {
                    // Merging does not grow the list and never drops anything; e.g. turns of +3
                    // and then -1 leave one item with a diff of 2.
                    item.Diff += diff;
                }
                else
                {
                    // When the list is full, the oldest item at the front is dropped, so the
                    // newest turn is always kept.
                    if (this._items.Count >= this._maxSize)
                    {
                        Tracer.Warning($"Plugin {this._pluginName}: adjustment queue full, dropped {this._items[0].ActionString}");
                        this._items.RemoveAt(0);
                    }

                    this._items.Add(new Item(actionString, actionParameters, diff));
                }

                this.EnsureStarted();
            }

            // Set outside the lock, so the woken worker can take the lock without waiting for this
            // call to release it.
            this._signal.Set();
        }

        public Boolean TryDequeue(ref ActionString actionString, ref Int32 diff)
        {
            ActionEditorActionParameters actionParameters = null;
            return this.TryDequeue(ref actionString, ref actionParameters, ref diff);
        }

        public Boolean TryDequeue(ref ActionString actionString, ref ActionEditorActionParameters actionParameters, ref Int32 diff)
        {
            lock (this._lock)
            {
                while (this._items.Count > 0)
                {
                    var item = this._items[0];
                    this._items.RemoveAt(0);
                    // e.g. turns of +2 and -2 merged to 0; the loop moves on to the next item
                    // instead of returning false.
                    if (item.Diff == 0)
                    {
                        // Turns that cancelled each other out are not sent.
                        continue;
                    }

                    actionString = item.ActionString;
                    actionParameters = item.Parameters;
                    diff = item.Diff;
                    return true;
                }

                return false;
            }
        }

        public void Start()
        {
            lock (this._lock)
            {
                this._stopping = false;
                this.EnsureStarted();
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (this._lock)
            {
                this._stopping = true;
                this._items.Clear();
                // The field is cleared under the lock, so a later EnqueueOrUpdate or Start creates
                // a fresh worker.
                thread = this._thread;
                this._thread = null;
            }

            this._signal.Set();
            // Joining the current thread would only wait out the timeout; the 1000 ms cap keeps
            // Stop from blocking on a callback that does not return.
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
            this._thread = new Thread(this.Run) { IsBackground = true, Name = $"{this._pluginName} adjustments" };
            this._thread.Start();
        }

        private void Run()
        {
            while (!this._stopping)
            {
                // Blocks until a turn is queued or Stop sets the event.
                this._signal.WaitOne();
                if (this._stopping)
                {
                    break;
                }

                try
                {
                    this._process();
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, $"Plugin {this._pluginName}: adjustment failed");
                }

                // Turns queued during the sleep set the event and merge into waiting items, so the
                // first call after the sleep sees their sum.
                if (this._minLag > 0)
                {
                    Thread.Sleep(this._minLag);
                }
            }
        }

        private sealed class Item
        {
            public Item(ActionString actionString, ActionEditorActionParameters parameters, Int32 diff)
            {
                this.ActionString = actionString;
                this.Parameters = parameters;
                this.Diff = diff;
            }

            public ActionString ActionString { get; }

            public ActionEditorActionParameters Parameters { get; }

            public Int32 Diff { get; set; }
        }
    }
}
