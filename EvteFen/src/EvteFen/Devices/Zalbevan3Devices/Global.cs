namespace EvteFen.Devices.Zalbevan3Devices
{
    using System;

    /// <summary>
    /// Values the Block devices' messages leave open.
    /// </summary>
    internal static class Global
    {
        /// <summary>
        /// No time stamp from the sender: the event is stamped when it is made.
        /// </summary>
        public const Int64 UserIdUnknown = -1;
    }
}
