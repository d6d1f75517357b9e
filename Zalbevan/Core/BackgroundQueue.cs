namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// A queue with one worker thread that takes the items in the order they came and hands each to the
    /// process action. Items enqueued before Start wait for it; Stop ends the worker after the item in hand
    /// and keeps the rest. A failing item is logged and the worker goes on.
    /// </summary>
    public class BackgroundQueue<T> : IDisposable
    {
        private readonly Action<T> _process;

        private Thread _thread;

        private Boolean _stopRequested;

        public BackgroundQueue(Action<T> process, String name)
        {
            this._process = process.CheckNullArgument(nameof(process));
            this.Name = name;
        }

        public String Name { get; }

        protected Object SyncObject { get; } = new Object();

        /// <summary>Items waiting to be processed, oldest first; used under SyncObject.</summary>
        protected List<T> Items { get; } = new List<T>();

        public void Start()
        {
            lock (this.SyncObject)
            {
                if (this._thread != null)
                {
                    return;
                }

                this._stopRequested = false;
                this._thread = new Thread(this.Run) { IsBackground = true, Name = this.Name };
                this._thread.Start();
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (this.SyncObject)
            {
                thread = this._thread;
                this._stopRequested = true;
                Monitor.PulseAll(this.SyncObject);
            }

            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }

            lock (this.SyncObject)
            {
                if (this._thread == thread)
                {
                    this._thread = null;
                }
            }
        }

        public virtual void Enqueue(T item) => this.Modify(items =>
        {
            items.Add(item);
            return true;
        });

        public void Clear() => this.Modify(items =>
        {
            items.Clear();
            return false;
        });

        public void Dispose() => this.Stop();

        /// <summary>Changes the waiting items under the lock; wakes the worker if the change returns true.</summary>
        protected void Modify(Func<List<T>, Boolean> change)
        {
            lock (this.SyncObject)
            {
                if (change(this.Items))
                {
                    Monitor.PulseAll(this.SyncObject);
                }
            }
        }

        private void Run()
        {
            while (true)
            {
                T item;
                lock (this.SyncObject)
                {
                    while (!this._stopRequested && this.Items.Count == 0)
                    {
                        Monitor.Wait(this.SyncObject);
                    }

                    if (this._stopRequested)
                    {
                        return;
                    }

                    item = this.Items[0];
                    this.Items.RemoveAt(0);
                }

                try
                {
                    this._process(item);
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, $"Background queue '{this.Name}' failed to process an item");
                }
            }
        }
    }

    /// <summary>A background queue whose waiting items can be merged or replaced when enqueuing.</summary>
    public class BackgroundQueueEx<T> : BackgroundQueue<T>
    {
        public BackgroundQueueEx(Action<T> process, String name)
            : base(process, name)
        {
        }

        /// <summary>Lets the enqueue function change the waiting items for the new one; the worker wakes if it returns true.</summary>
        public void EnqueueEx(T item, Func<List<T>, T, Boolean> enqueue) => this.Modify(items => enqueue(items, item));

        /// <summary>Drops the waiting items that match, then enqueues the item.</summary>
        public void RemoveAndEnqueue(T item, Predicate<T> match) => this.Modify(items =>
        {
            items.RemoveAll(match);
            items.Add(item);
            return true;
        });
    }

    /// <summary>A background queue that does not take an item while the same one is waiting.</summary>
    public class BackgroundQueueUnique<T> : BackgroundQueue<T>
    {
        private readonly Func<T, T, Boolean> _isSame;

        public BackgroundQueueUnique(Action<T> process, String name, Func<T, T, Boolean> isSame)
            : base(process, name)
            => this._isSame = isSame.CheckNullArgument(nameof(isSame));

        public override void Enqueue(T item) => this.Modify(items =>
        {
            if (items.Exists(waiting => this._isSame(waiting, item)))
            {
                return false;
            }

            items.Add(item);
            return true;
        });

        /// <summary>Removes the waiting items that match; returns how many.</summary>
        public Int32 Remove(Predicate<T> match)
        {
            var count = 0;
            this.Modify(items =>
            {
                count = items.RemoveAll(match);
                return false;
            });
            return count;
        }
    }
}
