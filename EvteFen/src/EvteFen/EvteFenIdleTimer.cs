/*
 * Detects inactivity with a one-second System.Timers.Timer. The first tick after Start or Reset
 * switches to idle and raises IdleStart, and every later tick raises Idle. Reset raises IdleEnd if
 * the timer is idle, clears the state and restarts the one-second countdown. Ticks and Reset share
 * _lock, so a state change cannot interleave with the events it raises. On entering idle, a
 * long-running task also asks the native API to free unused process memory. Start attaches the
 * tick handler, so a Reset before Start runs the timer with nothing listening.
 */
namespace EvteFen
{
    using System;
    using System.Threading.Tasks;
    using System.Timers;
    using EvteFen = global::Zalbevan.EvteFen;

    public class EvteFenIdleTimer : EvteFenManagerBase
    {
        private readonly System.Timers.Timer _timer = new System.Timers.Timer(1000.0);
        private readonly Object _lock = new Object();
        /// <summary>
        /// Set at Start and at each Reset, so measured idle time includes the second that passes
        /// before the idle state begins.
        /// </summary>
        private DateTime _enterIdleTime;
        private Boolean _isIdle;

        public event EventHandler<EvteFenIdleEventArgs> IdleStart;

        public event EventHandler<EvteFenIdleEventArgs> Idle;

        public event EventHandler<EvteFenIdleEventArgs> IdleEnd;

        public Boolean IsIdle
        {
            get => this._isIdle;
            private set => this._isIdle = value;
        }

        public EvteFenIdleTimer(EvteFen evteFen) : base(evteFen) { }

        internal Boolean Start()
        {
            this.IsIdle = false;
            this._enterIdleTime = DateTime.Now;
            // Each Start call adds one more subscription, and a matching Stop removes only one.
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
            if (!this.IsIdle)
            {
                return 0L;
            }
            // For example, a reset at 10:00:00 read at 10:00:07.6 gives 7.6 seconds, which
            // Convert.ToInt64 rounds to 8.
            return Convert.ToInt64((DateTime.Now - this._enterIdleTime).TotalSeconds);
        }

        public void Reset()
        {
            lock (this._lock)
            {
                // The timer is stopped here and started again at the end, so the next tick is a
                // full second after this reset.
                this._timer.Stop();
                if (this.IsIdle)
                {
                    EvteFenIdleEventArgs args = new EvteFenIdleEventArgs(this.GetIdleTimeInSeconds(), this.EvteFen.GetUptimeInSeconds());
                    Tracer.Trace($"{"EvteFenIdleTimer"} - Exit idle - Idletimesec {args.IdleTimeInSeconds} - Uptimesec {args.UptimeInSeconds}");
                    var idleExit = this.IdleEnd;
                    EventHandler<EvteFenIdleEventArgs> handler = idleExit;
                    if (handler != null)
                    {
                        Helpers.BeginInvoke(handler, this, args);
                    }
                    // The state is cleared only after the args are built, because
                    // GetIdleTimeInSeconds returns 0 once IsIdle is false.
                    this.IsIdle = false;
                }
                this._enterIdleTime = DateTime.Now;
                this._timer.Start();
            }
        }

        private void OnTimerElapsed(Object sender, ElapsedEventArgs args)
        {
            lock (this._lock)
            {
                if (this.IsIdle)
                {
                    EvteFenIdleEventArgs idleArgs = new EvteFenIdleEventArgs(this.GetIdleTimeInSeconds(), this.EvteFen.GetUptimeInSeconds());
                    Tracer.Trace($"{"EvteFenIdleTimer"} - Idle Elapsed - Idletimesec {idleArgs.IdleTimeInSeconds} - Uptimesec {idleArgs.UptimeInSeconds}");
                    var idle = this.Idle;
                    if (idle == null)
                    {
                        return;
                    }
                    Helpers.BeginInvoke(idle, this, idleArgs);
                    return;
                }
                // IsIdle is still false here, so the IdleStart args always report an idle time of
                // 0.
                EvteFenIdleEventArgs startArgs = new EvteFenIdleEventArgs(this.GetIdleTimeInSeconds(), this.EvteFen.GetUptimeInSeconds());
                Tracer.Trace($"{"EvteFenIdleTimer"} - Enter idle - Idletimesec {startArgs.IdleTimeInSeconds} - Uptimesec {startArgs.UptimeInSeconds}");
                var idleStart = this.IdleStart;
                if (idleStart != null)
                {
                    Helpers.BeginInvoke(idleStart, this, startArgs);
                }
                // Every later tick takes the Idle branch above until Reset clears this flag.
                this.IsIdle = true;
                Helpers.StartNewTask(delegate
                {
                    this.EvteFen.NativeApi.GetNativeMethods().FreeUnusedProcessMemory();
                }, TaskCreationOptions.LongRunning);
            }
        }
    }
}
