/*
 * Event payload giving how many seconds the idle period has lasted and the program's uptime when
 * raised.
 */
namespace EvteFen
{
    using System;

    public class EvteFenIdleEventArgs : EventArgs
    {
        public Int64 IdleTimeInSeconds { get; }

        public Int64 UptimeInSeconds { get; }

        public EvteFenIdleEventArgs(Int64 idleTimeInSeconds, Int64 uptimeInSeconds)
        {
            this.IdleTimeInSeconds = idleTimeInSeconds;
            this.UptimeInSeconds = uptimeInSeconds;
        }
    }
}
