namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Turns a held button into timed ticks. <see cref="Start"/> on press, <see cref="Stop"/> on
    /// release. While the button is held, the callback gets (id, true, false, 1, state) once the
    /// long-press time has passed, then (id, true, true, n, state) every repeat interval;
    /// <see cref="Stop"/> answers the number of ticks the hold made (0 for a short press).
    /// </summary>
    public class DevicePressEventRepeater
    {
        public delegate void PressEventCallback(UInt64 id, Boolean isHeld, Boolean isRepeating, Int32 tickCount, Object state);

        public const Int32 LongPressMilliseconds = 500;

        public const Int32 RepeatIntervalMilliseconds = 100;

        private readonly PressEventCallback _callback;

        private readonly Dictionary<UInt64, Hold> _holds = new Dictionary<UInt64, Hold>();

        public DevicePressEventRepeater(PressEventCallback callback)
        {
            this._callback = callback ?? throw new ArgumentNullException(nameof(callback));
        }

        /// <summary>Starts timing the hold of <paramref name="id"/>; a hold of the same id already running starts over.</summary>
        public void Start(Int64 timeStamp, UInt64 id, Object state)
        {
            lock (this._holds)
            {
                this.StopHold(id);
                var hold = new Hold(id, state);
                hold.Timer = new Timer(this.OnTimer, hold, LongPressMilliseconds, RepeatIntervalMilliseconds);
                this._holds[id] = hold;
            }
        }

        /// <summary>Ends the hold of <paramref name="id"/> and answers how many ticks it made.</summary>
        public Int32 Stop(UInt64 id)
        {
            lock (this._holds)
            {
                return this.StopHold(id);
            }
        }

        /// <summary>Ends every hold without a tick more.</summary>
        public void Clear()
        {
            lock (this._holds)
            {
                foreach (var hold in this._holds.Values)
                {
                    hold.Timer.Dispose();
                }

                this._holds.Clear();
            }
        }

        private Int32 StopHold(UInt64 id)
        {
            if (!this._holds.Remove(id, out var hold))
            {
                return 0;
            }

            hold.Timer.Dispose();
            return hold.TickCount;
        }

        private void OnTimer(Object timerState)
        {
            var hold = (Hold)timerState;
            Int32 tickCount;
            lock (this._holds)
            {
                // A tick that raced with Stop belongs to a hold that is over.
                if (!this._holds.TryGetValue(hold.Id, out var current) || current != hold)
                {
                    return;
                }

                tickCount = ++hold.TickCount;
            }

            try
            {
                this._callback(hold.Id, true, tickCount > 1, tickCount, hold.State);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"DevicePressEventRepeater: callback failed for id {hold.Id}");
            }
        }

        private sealed class Hold
        {
            public Hold(UInt64 id, Object state)
            {
                this.Id = id;
                this.State = state;
            }

            public UInt64 Id { get; }

            public Object State { get; }

            public Timer Timer { get; set; }

            public Int32 TickCount { get; set; }
        }
    }
}
