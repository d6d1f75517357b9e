/*
 * Merges encoder rotation events into one pending entry per control and hands those entries out
 * first in, first out. EnqueueOrUpdate may first scale the click count up when the same control
 * turns again quickly. It then either adds the clicks to that control's waiting item or appends a
 * new one, and Dequeue removes the oldest item. Two settings switch the scaling, one for control 0
 * and one for other controls; they are read at construction and again when a matching setting
 * changes, until Dispose detaches the handler. Access to the item list happens under a lock on
 * that list.
 */
using System;
using System.Collections.Generic;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public class Zalbevan2DeviceEncoderEventQueueItem
    {
        private readonly Int32 controlId;

        public Int64 TimeStamp
        {
            get;
            private set;
        }

        public Int32 ControlId
            => this.controlId;

        public Int32 Clicks {
            get;
            private set;
        }

        public Zalbevan2DeviceEncoderEventQueueItem(Int64 timeStamp, Int32 controlId, Int32 clicks)
        {
            this.TimeStamp = timeStamp;
            this.controlId = controlId;
            this.Clicks = clicks;
        }

        /// <summary>
        /// Keeps the item at its place in the queue, replaces its time stamp and adds to its
        /// running click total.
        /// </summary>
        public void Update(Int64 timeStamp, Int32 clicks)
        {
            this.TimeStamp = timeStamp;
            this.Clicks += clicks;
        }
    }

    public class Zalbevan2DeviceEncoderEventQueue : IDisposable
    {
        private Boolean disposed = false;
        private Boolean encoderKeystepNormal;
        private Boolean touchEncoderKeystepNormal;
        /// <summary>
        /// Wall-clock ticks of the last event that passed through the scaling step; the timeStamp
        /// argument plays no part in this timing.
        /// </summary>
        private Int64 LastItemTimeStamp;
        private Int32 LastEncoderControlId;

        private readonly List<Zalbevan2DeviceEncoderEventQueueItem> items = new List<Zalbevan2DeviceEncoderEventQueueItem>();

        public Zalbevan2DeviceEncoderEventQueue()
        {
            this.ReadOptions();
            ZalbevanSettings.Instance.SettingChanged += this.OnSettingChanged;
        }

        private void OnSettingChanged(Object sender, ZalbevanSettingsChangedEventArgs e)
        {
            // Any key ending in .EncoderKeystepNormal, with case ignored, causes both options to
            // be read again.
            if (e.Key.EndsWithNoCase(".EncoderKeystepNormal"))
            {
                this.ReadOptions();
            }
        }
        public void ReadOptions()
        {
            this.encoderKeystepNormal = ZalbevanSettings.Instance.Get("Development.EncoderKeystepNormal", true, "Parsing.Options");
            Tracer.Trace($"EncoderKeystepNormal={this.encoderKeystepNormal}");
            this.touchEncoderKeystepNormal = ZalbevanSettings.Instance.Get("Development.TouchEncoderKeystepNormal", true, "Parsing.Options");
            Tracer.Trace($"TouchEncoderKeystepNormal={this.touchEncoderKeystepNormal}");
        }

        public Boolean IsEmpty()
        {
            lock (this.items)
            {
                return this.items.Count == 0;
            }
        }

        public void EnqueueOrUpdate(Int64 timeStamp, Int32 controlId, Int32 clicks)
        {
            lock (this.items)
            {
                var encoderEvent = controlId == 0;
                // Control 0 follows the touch option and every other control the regular one; when
                // the matching option is off, the clicks pass unscaled and neither last-control
                // field changes.
                if (encoderEvent && this.touchEncoderKeystepNormal || !encoderEvent && this.encoderKeystepNormal)
                {
                    var now = DateTime.Now.Ticks;
                    // The first event after a switch of control is never scaled and only records
                    // the new control. Both fields start at zero, so a first event on control 0 is
                    // measured from tick zero and stays unscaled.
                    if (this.LastEncoderControlId != controlId)
                    {
                        this.LastEncoderControlId = controlId;
                    }
                    else
                    {
                        // Ticks are 100 ns, so dividing by 10000 gives milliseconds. Example: 1
                        // click arriving 100 ms after the last one becomes 4, at 200 ms it becomes
                        // 2, and at 300 ms it stays 1.
                        var timedifference = (now - this.LastItemTimeStamp) / 10000; // ms
                        if (timedifference < 150)
                        {
                            clicks *= 4;
                        }
                        else if (timedifference < 230)
                        {
                            clicks *= 2;
                        }
                    }
                    this.LastItemTimeStamp = now;
                }

                // An item already waiting for this control absorbs the scaled clicks, so a slow
                // consumer sees one summed count rather than many small ones.
                foreach (var item in this.items)
                {
                    if (item.ControlId == controlId)
                    {
                        item.Update(timeStamp, clicks);

                        Tracer.Verbose($"controlId {controlId} clicks {clicks}");
                        return;
                    }
                }

                var newItem = new Zalbevan2DeviceEncoderEventQueueItem(timeStamp, controlId, clicks);

                this.items.Add(newItem);
                Tracer.Verbose($"controlId {controlId} clicks {clicks}");
            }
        }

        public Zalbevan2DeviceEncoderEventQueueItem Dequeue()
        {
            lock (this.items)
            {
                // IsEmpty takes the same lock again, and C# lock is reentrant for the owning
                // thread, so this does not block. Returns null when nothing is waiting.
                if (this.IsEmpty())
                {
                    return null;
                }

                // Index 0 is the control that queued first, even if other controls were updated
                // more recently.
                var item = this.items[0];

                this.items.RemoveAt(0);
                Tracer.Verbose($"controlId {item.ControlId} clicks {item.Clicks}");
                return item;
            }
        }

        /// <summary>
        /// Unsubscribing matters because the settings singleton's event otherwise keeps holding a
        /// reference to this queue through the handler.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    ZalbevanSettings.Instance.SettingChanged -= this.OnSettingChanged;
                }

                this.disposed = true;
            }
        }

        public void Dispose()
            => this.Dispose(true);
    }
}
