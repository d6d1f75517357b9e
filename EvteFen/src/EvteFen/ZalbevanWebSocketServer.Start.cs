namespace EvteFen
{
    using System;

    using WebSocketSharp;

    /// <summary>
    /// How each session of the /api/v1 endpoint is joined to the server when the server starts: the
    /// session's requests go to the server's request processing (each handler gets the request), and
    /// a closed session ends the action editor it had started.
    /// </summary>
    public partial class ZalbevanWebSocketServer
    {
        /// <summary>The server sets no limit to the number of sessions (reported as 0).</summary>
        private const Int32 ConnectionLimit = 0;

        /// <summary>The arguments of a request handler: the request itself for its one parameter.</summary>
        private Object[] GetMethodParameterValues(WebSocketRequest request, System.Reflection.MethodInfo method)
        {
            var parameters = method.GetParameters();
            var values = new Object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                values[i] = parameters[i].ParameterType.IsInstanceOfType(request)
                    ? request
                    : throw new ZalbevanException($"Method '{request.Name}' takes a parameter the API cannot give", ZalbevanErrorCodes.UnknownMethod, null);
            }

            return values;
        }

        private void OnApiClientClosed()
        {
            var actionName = this.editedActionName;
            if (!String.IsNullOrEmpty(actionName))
            {
                this.editedActionName = null;
                this.evteFen.PluginManager.InvokeActionEditorFinishedEvent(actionName, false);
            }
        }

        /// <summary>Gives each new session of the endpoint the server's callbacks; holds the port the server listens on.</summary>
        private sealed class CallbackSetter
        {
            public ZalbevanWebSocketServer server;

            public Int32 port;

            public void ConfigureCallbacks(ApiBehavior behavior)
                => behavior.SetCallbacks(this.server.ProcessMessage, this.server.OnApiClientClosed, ConnectionLimit);
        }
    }

    /// <summary>The websocket library's log as the service uses it.</summary>
    internal static class WebSocketLoggerExtensions
    {
        /// <summary>Sends the library's messages, down to trace level, to the service's log.</summary>
        public static void EnableTraces(this Logger logger)
        {
            logger.Level = LogLevel.Trace;
            logger.Output = (data, path) => Tracer.Verbose($"WebSocket: {data.Level} {data.Message}");
        }
    }
}
