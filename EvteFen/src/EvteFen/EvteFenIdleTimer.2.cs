/*
 * Turns a one-second tick into idle notifications. The first tick after Start or Reset raises
 * IdleStart and marks the timer idle, and later ticks raise Idle. Reset raises IdleEnd and
 * restarts the count. Callers report activity by calling Reset, which also restarts the tick
 * interval. Tick handling and Reset share IsIdle and the start timestamp under one lock.
 */
namespace EvteFen
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    public class EvteFenIdleTimer : EvteFenManagerBase
    {
        private readonly Object _syncRoot = new Object();
        /// <summary>
        /// The timer ticks every 1000 ms, so idleness starts a second after the last activity.
        /// </summary>
        private readonly System.Timers.Timer _timer = new System.Timers.Timer(1000.0);

        /// <summary>
        /// Set on Start and on each Reset, so reported idle time counts from the last activity, not
        /// from when IdleStart fired.
        /// </summary>
        private DateTime _timestampIdleStart;

        public event EventHandler<EvteFenIdleEventArgs> IdleStart;

        public event EventHandler<EvteFenIdleEventArgs> Idle;

        public event EventHandler<EvteFenIdleEventArgs> IdleEnd;

        public Boolean IsIdle { get; private set; }

        public EvteFenIdleTimer(EvteFen evteFen)
            : base(evteFen)
        { }

        internal Boolean Start()
        {
            this.IsIdle = false;
            this._timestampIdleStart = DateTime.Now;
            this._timer.Elapsed += this.OnTimerElapsed;
            this._timer.Start();

            return true;
        }

        internal Boolean Stop()
        {
            this._timer.Stop();
            this._timer.Elapsed -= this.OnTimerElapsed;

            return true;
        }

        public Int64 GetIdleTimeInSeconds()
        {
            // Outside the idle state the result is 0, so the IdleStart event always carries 0
            // seconds.
            if (!this.IsIdle)
            {
                return 0;
            }

            TimeSpan elapsed = DateTime.Now - this._timestampIdleStart;
            // Convert.ToInt64 rounds to the nearest even value on ties, so 2.5 seconds becomes 2
            // and 3.5 becomes 4.
            return Convert.ToInt64(elapsed.TotalSeconds);
        }

        public void Reset()
        {
            lock (this._syncRoot)
            {
                this._timer.Stop();

                if (this.IsIdle)
                {
                    // The arguments are built while IsIdle is still true; clearing it first would
                    // make the reported idle time 0.
                    EvteFenIdleEventArgs idleEndEventArgs = new EvteFenIdleEventArgs(this.GetIdleTimeInSeconds(),
                                                                                                       this.EvteFen.GetUptimeInSeconds());
                    Tracer.Trace($"{nameof(EvteFenIdleTimer)} 🏁 Idle: {idleEndEventArgs.IdleTimeInSeconds}s, Uptime: {idleEndEventArgs.UptimeInSeconds}s");
                    this.IdleEnd.BeginSafeInvoke(this, idleEndEventArgs);
                    this.IsIdle = false;
                }

                this._timestampIdleStart = DateTime.Now;
                this._timer.Start();
            }
        }

        private void OnTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            lock (this._syncRoot)
            {
                // Example: Reset at t=0, the first tick at t=1 raises IdleStart with 0, and a tick
                // at t=5 raises Idle with 5.
                EvteFenIdleEventArgs idleEventArgs = new EvteFenIdleEventArgs(this.GetIdleTimeInSeconds(),
                                                                                                this.EvteFen.GetUptimeInSeconds());

                if (this.IsIdle)
                {
                    Tracer.Trace($"{nameof(EvteFenIdleTimer)} 🟡 Idle: {idleEventArgs.IdleTimeInSeconds}s, Uptime: {idleEventArgs.UptimeInSeconds}s");
                    this.Idle.BeginSafeInvoke(this, idleEventArgs);

                    return;
                }

                Tracer.Trace($"{nameof(EvteFenIdleTimer)} 🟢 Idle: {idleEventArgs.IdleTimeInSeconds}s, Uptime: {idleEventArgs.UptimeInSeconds}s");
                this.IdleStart.BeginSafeInvoke(this, idleEventArgs);

                this.IsIdle = true;

                // Freeing process memory runs on a separate long-running task, so the tick handler
                // leaves the lock without waiting for it.
                _ = Helpers.StartNewTask(() =>
                {
                    this.EvteFen.NativeApi.GetNativeMethods().FreeUnusedProcessMemory();
                }, TaskCreationOptions.LongRunning);
            }
        }
    }
}
