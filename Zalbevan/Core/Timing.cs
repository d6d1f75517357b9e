namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text;
    using System.Timers;

    /// <summary>A timer that carries a tag to its Elapsed handler (the sender).</summary>
    public class TaggedTimer : Timer
    {
        public TaggedTimer(Double interval)
            : base(interval)
        {
        }

        public Object Tag { get; set; }
    }

    /// <summary>Time since creation, with named steps for tracing where the time went.</summary>
    public class TimeElapsed
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        private readonly List<KeyValuePair<String, TimeSpan>> _steps = new List<KeyValuePair<String, TimeSpan>>();

        private TimeSpan _lastStep;

        public Double TotalMilliseconds => this._stopwatch.Elapsed.TotalMilliseconds;

        public Double TotalSeconds => this._stopwatch.Elapsed.TotalSeconds;

        /// <summary>Starts counting again from zero (the steps stay).</summary>
        public void Start()
        {
            lock (this._steps)
            {
                this._stopwatch.Restart();
                this._lastStep = TimeSpan.Zero;
            }
        }

        /// <summary>Records the time since the previous step under the name.</summary>
        public void AddStep(String name)
        {
            lock (this._steps)
            {
                var now = this._stopwatch.Elapsed;
                this._steps.Add(new KeyValuePair<String, TimeSpan>(name, now - this._lastStep));
                this._lastStep = now;
            }
        }

        public void TraceSteps()
        {
            var text = new StringBuilder();
            lock (this._steps)
            {
                foreach (var step in this._steps)
                {
                    text.Append($"{step.Key}: {step.Value.TotalMilliseconds:0} ms; ");
                }
            }

            Tracer.Trace($"Steps ({this.TotalMilliseconds:0} ms): {text}");
        }
    }
}
