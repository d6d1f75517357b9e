/*
 * Exposes one shared NativeBlock, created on first read of Instance, and three adjustment events.
 * Each event's add and remove accessors update that event's own delegate field with a lock-free
 * compare-and-swap retry loop. Threads can attach or detach handlers at the same time without
 * losing each other's changes, and no locks are taken.
 */
namespace Zalbevan
{
    using System;

    public partial class NativeBlock : INativeBlock
    {
        /// <summary>
        /// A null field means the event has no subscribers. The accessors never change a list in
        /// place; they swap in a whole new delegate.
        /// </summary>
        private EventHandler<NativeBlockAdjustmentStartedEventArgs>? _adjustmentStarted;
        private EventHandler<NativeBlockAdjustmentChangedEventArgs>? _adjustmentChanged;
        private EventHandler<NativeBlockAdjustmentStoppedEventArgs>? _adjustmentStopped;

        public static NativeBlock Instance => _instance.Value;

        /// <summary>
        /// Private so outside code cannot create instances; the object comes from the lazy
        /// initializer below.
        /// </summary>
        private NativeBlock() { }

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the factory at most once, even when several
        /// threads read Instance together.
        /// </summary>
        static readonly Lazy<NativeBlock> _instance = new (() => new NativeBlock ());

        public event EventHandler<NativeBlockAdjustmentStartedEventArgs> AdjustmentStarted
        {
            add
            {
                EventHandler<NativeBlockAdjustmentStartedEventArgs>? handler;
                EventHandler<NativeBlockAdjustmentStartedEventArgs> handler2;

                // Snapshot the field, build a new list, and publish it only if the field still
                // equals the snapshot. CompareExchange returns the value it found, so a mismatch
                // means another thread got in first and the loop retries. Example: threads A and B
                // both read null. A stores its handler, B's exchange fails, and B rereads and
                // stores A+B.
                do
                {
                    handler = _adjustmentStarted;
                    handler2 = (EventHandler<NativeBlockAdjustmentStartedEventArgs>)Delegate.Combine (handler, value);
                } while (System.Threading.Interlocked.CompareExchange (ref _adjustmentStarted, handler2, handler) != handler);
            }
            remove
            {
                EventHandler<NativeBlockAdjustmentStartedEventArgs>? handler;
                EventHandler<NativeBlockAdjustmentStartedEventArgs> handler2;

                // Delegate.Remove drops the last occurrence of value and returns the list
                // unchanged if value is absent. Removing the final handler gives null, which puts
                // the field back in its empty state.
                do
                {
                    handler = _adjustmentStarted;
                    handler2 = (EventHandler<NativeBlockAdjustmentStartedEventArgs>)Delegate.Remove (handler, value);
                } while (System.Threading.Interlocked.CompareExchange (ref _adjustmentStarted, handler2, handler) != handler);
            }
        }

        public event EventHandler<NativeBlockAdjustmentChangedEventArgs> AdjustmentChanged
        {
            add
            {
                EventHandler<NativeBlockAdjustmentChangedEventArgs>? handler;
                EventHandler<NativeBlockAdjustmentChangedEventArgs> handler2;

                // Same retry loop on a separate field, so contention on one event never delays
                // another.
                do
                {
                    handler = _adjustmentChanged;
                    handler2 = (EventHandler<NativeBlockAdjustmentChangedEventArgs>)Delegate.Combine (handler, value);
                } while (System.Threading.Interlocked.CompareExchange (ref _adjustmentChanged, handler2, handler) != handler);
            }
            remove
            {
                EventHandler<NativeBlockAdjustmentChangedEventArgs>? handler;
                EventHandler<NativeBlockAdjustmentChangedEventArgs> handler2;

                do
                {
                    handler = _adjustmentChanged;
                    handler2 = (EventHandler<NativeBlockAdjustmentChangedEventArgs>)Delegate.Remove (handler, value);
                } while (System.Threading.Interlocked.CompareExchange (ref _adjustmentChanged, handler2, handler) != handler);
            }
        }

        public event EventHandler<NativeBlockAdjustmentStoppedEventArgs> AdjustmentStopped
        {
            add
            {
                EventHandler<NativeBlockAdjustmentStoppedEventArgs>? handler;
                EventHandler<NativeBlockAdjustmentStoppedEventArgs> handler2;

                do
                {
                    handler = _adjustmentStopped;
                    handler2 = (EventHandler<NativeBlockAdjustmentStoppedEventArgs>)Delegate.Combine (handler, value);
                } while (System.Threading.Interlocked.CompareExchange (ref _adjustmentStopped, handler2, handler) != handler);
            }
            remove
            {
                EventHandler<NativeBlockAdjustmentStoppedEventArgs>? handler;
                EventHandler<NativeBlockAdjustmentStoppedEventArgs> handler2;

                // Retries until the removal is applied to an unchanged snapshot.
                do
                {
                    handler = _adjustmentStopped;
                    handler2 = (EventHandler<NativeBlockAdjustmentStoppedEventArgs>)Delegate.Remove (handler, value);
                } while (System.Threading.Interlocked.CompareExchange (ref _adjustmentStopped, handler2, handler) != handler);
            }
        }
    }
}
