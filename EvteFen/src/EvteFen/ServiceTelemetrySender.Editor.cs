namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public static partial class ServiceTelemetrySender
    {
        /// <summary>
        /// The connections of the configuration window's server against its limit, in the error
        /// reports' context beside the device server's connection.
        /// </summary>
        public static void UpdateEditorConnectionContext(Int32 clientCount, Int32 connectionLimit)
        {
            SentryErrorMonitoring.UpdateContext("zalbevanEditorConnection", new Dictionary<String, Object>
            {
                { "connectedClientCount", clientCount },
                { "connectionLimit", connectionLimit },
            });
        }
    }
}
