/*
 * Immutable event data for the idle timer, with idle time and uptime both in seconds. The values
 * are fixed at construction and exposed read-only.
 */
namespace EvteFen
{
    using System;

    public class EvteFenIdleEventArgs : EventArgs
    {
        private readonly Int64 _idleTimeInSeconds;
        private readonly Int64 _uptimeInSeconds;

        public Int64 IdleTimeInSeconds => this._idleTimeInSeconds;

        public Int64 UptimeInSeconds => this._uptimeInSeconds;

        public EvteFenIdleEventArgs(Int64 idleTimeInSeconds, Int64 uptimeInSeconds)
        {
            this._idleTimeInSeconds = idleTimeInSeconds;
            this._uptimeInSeconds = uptimeInSeconds;
        }
    }
}
