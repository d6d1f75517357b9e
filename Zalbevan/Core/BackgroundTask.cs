/*
 * Runs one action repeatedly on a dedicated background thread, once per batch of signals. Signal
 * and SignalDelayed set one shared flag under _syncObject and wake the worker. Run clears the flag
 * before each call to the action, so a signal that arrives during a run causes exactly one more
 * run. Start must come before any run happens. Stop ends the loop without running any signal still
 * pending.
 */
namespace Zalbevan
{
    using System;
    using System.Threading;

    /// <summary>
    /// A worker thread that runs its action once each time it is signalled; signals that come while the action
    /// runs or waits to run are merged into one run. Signals are numbered 0 to maxSignal (the callers give each
    /// source of work its own number).
    /// </summary>
    public class BackgroundTask : IDisposable
    {
        private readonly Action _action;

        /// <summary>
        /// Signal only checks the number against this bound; every valid number sets the same flag,
        /// so all numbers lead to the same action.
        /// </summary>
        private readonly Int32 _maxSignal;

        private readonly Object _syncObject = new Object();

        private Thread _thread;

        private Boolean _signalled;

        private Boolean _stopRequested;

        /// <summary>
        /// Non-null only while a delayed signal is pending; SignalDelayed and OnDelayElapsed use it
        /// to let only one delay run at a time.
        /// </summary>
        private Timer _delayTimer;

        public BackgroundTask(Action action, String name, Int32 maxSignal = 0)
        {
            this._action = action.CheckNullArgument(nameof(action));
            this.Name = name;
            this._maxSignal = maxSignal;
        }

        public String Name { get; }

        public Boolean IsRunning => this._thread != null;

        public void Start()
        {
            lock (this._syncObject)
            {
                if (this._thread != null)
                {
                    return;
                }

                // Start does not clear _signalled, so a signal left pending from before a Stop
                // causes a run right after the restart.
                this._stopRequested = false;
                this._thread = new Thread(this.Run) { IsBackground = true, Name = this.Name };
                this._thread.Start();
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (this._syncObject)
            {
                thread = this._thread;
                this._stopRequested = true;
                this._delayTimer?.Dispose();
                this._delayTimer = null;
                Monitor.PulseAll(this._syncObject);
            }

            // The worker can call Stop from inside its own action; joining its own thread would
            // block forever, so in that case Stop only sets the flag and the loop exits after the
            // action returns.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }

            lock (this._syncObject)
            {
                // Clears the field only if it still holds the thread this call stopped, so it
                // never drops a thread that another Start created meanwhile.
                if (this._thread == thread)
                {
                    this._thread = null;
                }
            }
        }

        public void Signal(Int32 signal = 0)
        {
            if (signal < 0 || signal > this._maxSignal)
            {
                throw new ArgumentOutOfRangeException(nameof(signal), $"Background task '{this.Name}' has signals 0 to {this._maxSignal}");
            }

            lock (this._syncObject)
            {
                this._signalled = true;
                Monitor.PulseAll(this._syncObject);
            }
        }

        /// <summary>Signals after the delay; further delayed signals before then join the same run.</summary>
        public void SignalDelayed(Int32 milliseconds)
        {
            lock (this._syncObject)
            {
                // While a delay is pending, further calls are ignored rather than restarting the
                // timer. For example, 500 ms and then 2000 ms a moment later still give one signal
                // after about 500 ms. A negative delay fires at once.
                if (this._delayTimer == null && !this._stopRequested)
                {
                    this._delayTimer = new Timer(this.OnDelayElapsed, null, Math.Max(0, milliseconds), Timeout.Infinite);
                }
            }
        }

        public void Dispose() => this.Stop();

        private void OnDelayElapsed(Object state)
        {
            lock (this._syncObject)
            {
                // The timer is cleared before signalling, so a SignalDelayed call during the
                // coming run can start a new delay.
                this._delayTimer?.Dispose();
                this._delayTimer = null;
            }

            this.Signal();
        }

        private void Run()
        {
            while (true)
            {
                lock (this._syncObject)
                {
                    while (!this._stopRequested && !this._signalled)
                    {
                        Monitor.Wait(this._syncObject);
                    }

                    // The stop check comes before the signal check, so a pending signal is dropped
                    // once Stop has been called.
                    if (this._stopRequested)
                    {
                        return;
                    }

                    this._signalled = false;
                }

                try
                {
                    this._action();
                }
                catch (Exception ex)
                {
                    // The error is logged and the loop continues, so one failing run does not end
                    // the worker.
                    Tracer.Error(ex, $"Background task '{this.Name}' failed");
                }
            }
        }
    }
}
