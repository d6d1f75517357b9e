namespace EvteFen.Devices
{
    using WebSocketSharp;

    /// <summary>
    /// Sends a device websocket's own log to the service log.
    /// </summary>
    public static class WebSocketLoggerExtensions
    {
        /// <summary>Logs everything the websocket reports, as trace lines of the service log.</summary>
        public static void EnableTraces(this Logger log)
        {
            log.Level = LogLevel.Trace;
            log.Output = (data, path) => Tracer.Trace($"websocket: {data.Message}");
        }
    }
}
