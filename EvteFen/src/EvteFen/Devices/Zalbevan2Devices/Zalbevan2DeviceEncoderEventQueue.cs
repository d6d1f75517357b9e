/*
 * Collects rotary encoder clicks per control until a consumer drains them, keeping at most one
 * pending item per control id so that rapid turns merge into a running total. EnqueueOrUpdate and
 * Dequeue share a lock on the item list. When the cumulative option for a control is on,
 * EnqueueOrUpdate first scales the clicks by how soon they follow the previous event on the same
 * control. The options are read at construction and again whenever a setting whose key ends in
 * cumulativeEncoders changes, and Dispose removes that subscription.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;

    public class Zalbevan2DeviceEncoderEventQueueItem
    {
        public Int64 TimeStamp { get; private set; } = 0;

        private readonly Int32 _controlId = 0;

        public Int32 ControlId => this._controlId;

        public Int32 Clicks { get; private set; } = 0;

        public Zalbevan2DeviceEncoderEventQueueItem(Int64 timeStamp, Int32 controlId, Int32 clicks)
        {
            this.TimeStamp = timeStamp;
            this._controlId = controlId;
            this.Clicks = clicks;
        }

        /// <summary>
        /// Keeps the control id, replaces the time stamp and adds the clicks, so an item holding 3
        /// clicks updated with -1 holds 2.
        /// </summary>
        public void Update(Int64 timeStamp, Int32 clicks)
        {
            this.TimeStamp = timeStamp;
            this.Clicks += clicks;
        }
    }

    public class Zalbevan2DeviceEncoderEventQueue : IDisposable
    {
        private Boolean _cumulativeKnob = false;
        private Boolean _cumulativeWheel = false;
        /// <summary>
        /// Wall-clock ticks of the last cumulative event, kept apart from the caller's timeStamp
        /// argument, which plays no part in the scaling.
        /// </summary>
        private Int64 _lastTimeStamp = 0;
        /// <summary>
        /// Starts at 0, so the first event on control 0 is compared against a _lastTimeStamp of 0
        /// and is not scaled.
        /// </summary>
        private Int32 _lastControlId = 0;

        private readonly List<Zalbevan2DeviceEncoderEventQueueItem> _events = new List<Zalbevan2DeviceEncoderEventQueueItem>();

        private Boolean _disposed = false;

        public Zalbevan2DeviceEncoderEventQueue()
        {
            this.ReadOptions();
            ZalbevanSettings.Instance.SettingChanged += this.OnSettingChanged;
        }

        private void OnSettingChanged(Object sender, ZalbevanSettingsChangedEventArgs args)
        {
            if (args.Key.EndsWithNoCase("cumulativeEncoders"))
            {
                this.ReadOptions();
            }
        }

        public void ReadOptions()
        {
            // Both options default to true when no value is set.
            this._cumulativeKnob = ZalbevanSettings.Instance.Get("knob", true, "cumulativeEncoders");
            Tracer.Trace($"cumulativeEncoders.knob: {this._cumulativeKnob}");

            this._cumulativeWheel = ZalbevanSettings.Instance.Get("wheel", true, "cumulativeEncoders");
            Tracer.Trace($"cumulativeEncoders.wheel: {this._cumulativeWheel}");
        }

        public Boolean IsEmpty()
        {
            lock (this._events)
            {
                return this._events.Count == 0;
            }
        }

        public void EnqueueOrUpdate(Int64 timeStamp, Int32 controlId, Int32 clicks)
        {
            lock (this._events)
            {
                // Control id 0 follows the wheel option; every other id follows the knob option.
                var cumulative = controlId == 0 ? this._cumulativeWheel : this._cumulativeKnob;
                if (cumulative)
                {
                    var now = DateTime.Now;
                    var time = now.Ticks;
                    if (this._lastControlId == controlId)
                    {
                        // Example: two 1-click events on the same control 100 ms apart make the
                        // second one count 19; 200 ms apart make it count 2; 300 ms or more leaves
                        // it at 1.
                        var deltaT = (time - this._lastTimeStamp) / TimeSpan.TicksPerMillisecond;
                        if (deltaT < 150)
                        {
                            clicks *= 19;
                        }
                        else if (deltaT < 300)
                        {
                            clicks *= 2;
                        }
                    }
                    else
                    {
                        // A switch to another control only records the new id, so the first event
                        // after a switch is never scaled, though its time is still stored below.
                        this._lastControlId = controlId;
                    }

                    this._lastTimeStamp = time;
                }

                // Merging into the existing item for this control keeps that item's place in the
                // queue while its click total grows.
                foreach (var item in this._events)
                {
                    if (item.ControlId == controlId)
                    {
                        item.Update(timeStamp, clicks);
                        Tracer.Verbose($"Encoder event updated for control {controlId} by {clicks}");
                        return;
                    }
                }

                var newItem = new Zalbevan2DeviceEncoderEventQueueItem(timeStamp, controlId, clicks);
                this._events.Add(newItem);
                Tracer.Verbose($"Encoder event enqueued for control {controlId} by {clicks}");
            }
        }

        public Zalbevan2DeviceEncoderEventQueueItem Dequeue()
        {
            lock (this._events)
            {
                Zalbevan2DeviceEncoderEventQueueItem newItem = null;

                // IsEmpty takes the same lock again, which Monitor allows on the owning thread.
                // The loop runs at most once and returns the oldest item, or null when the queue
                // is empty.
                while (!this.IsEmpty())
                {
                    var item = this._events[0];
                    this._events.RemoveAt(0);
                    Tracer.Verbose($"Encoder event dequeued for control {item.ControlId}, clicks {item.Clicks}");
                    newItem = item;
                    break;
                }

                return newItem;
            }
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Detaches from the settings singleton, which would otherwise go on calling
                    // OnSettingChanged on this instance.
                    ZalbevanSettings.Instance.SettingChanged -= this.OnSettingChanged;
                }

                this._disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
