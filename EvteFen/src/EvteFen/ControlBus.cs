namespace EvteFen
{
    using System;

    /// <summary>
    /// The control bus: a message server of its own, separate from the service's message server, on
    /// which the installer, the tools and the host stop, ping and steer the service.
    /// </summary>
    public static class ControlBus
    {
        /// <summary>The channel of the control bus that the service serves.</summary>
        public const String CoreChannelId = "ControlBus";

        /// <summary>The name the control bus server listens under; one per user and per build.</summary>
        public static String GetServerName() => ServiceStrings.MessageServerName + CoreChannelId;
    }
}
