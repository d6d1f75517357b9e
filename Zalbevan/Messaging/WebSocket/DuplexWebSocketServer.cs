/*
 * Hosts a websocket server on the loopback address and keeps a table of named endpoints, each a
 * message handler served under its own path. Endpoints may be added or removed before or after
 * Start: while the server is stopped they are only recorded, and Start registers them all with the
 * new server before starting their handlers. A running server gets each change at once. One lock
 * guards the endpoint table, the server field and the port file path, so Start, Stop and the
 * endpoint calls never interleave. Stop undoes Start: handlers stop first, then the server, then
 * any port file is deleted.
 */
namespace EvteFen
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    using WebSocketSharp.Server;

    using Zalbevan;

    /// <summary>
    /// A websocket server on this machine (the loopback address) with named endpoints, each a message handler
    /// under its own path. Port 0 lets the server pick a free port, which it writes to the port file in the
    /// temporary directory for its clients to find; a given port is known to the clients already.
    /// </summary>
    public class DuplexWebSocketServer
    {
        /// <summary>
        /// Endpoint name maps to its handler and its slash-prefixed path; RemoveEndpoint needs the
        /// path again to unregister the service.
        /// </summary>
        private readonly DictionaryNoCase<(DuplexWebSocketServerMessageHandler Handler, String Path)> _endpoints = new DictionaryNoCase<(DuplexWebSocketServerMessageHandler, String)>();
        private readonly Object _lock = new Object();
        /// <summary>
        /// Null while stopped; Start and Stop use it to tell whether the server is running.
        /// </summary>
        private WebSocketServer _server;
        /// <summary>
        /// Set only when Start picked the port itself and a file name was given, so Stop deletes
        /// only a file that Start wrote.
        /// </summary>
        private String _portFilePath;

        public Int32 Port { get; private set; }

        public Boolean AddEndpoint(DuplexWebSocketServerMessageHandler handler, String name, String path)
        {
            // A path without a leading slash gets one, so "echo" is served as "/echo".
            path = path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
            lock (this._lock)
            {
                // A duplicate name is refused and the existing endpoint is kept.
                if (this._endpoints.ContainsKey(name))
                {
                    Tracer.Error($"DuplexWebSocketServer: endpoint '{name}' already exists");
                    return false;
                }

                this._endpoints[name] = (handler, path);
                // On a running server the endpoint goes live now; otherwise Start registers and
                // starts it later.
                if (this._server != null)
                {
                    this._server.AddWebSocketService(path, handler.CreateBehavior);
                    handler.Start();
                }
            }

            return true;
        }

        public Boolean RemoveEndpoint(String name)
        {
            lock (this._lock)
            {
                // An unknown name returns false and changes nothing.
                if (!this._endpoints.TryGetValue(name, out var endpoint))
                {
                    return false;
                }

                this._endpoints.Remove(name);
                // The handler is stopped only if it was started, which happens only while a server
                // runs.
                if (this._server != null)
                {
                    this._server.RemoveWebSocketService(endpoint.Path);
                    endpoint.Handler.Stop();
                }
            }

            return true;
        }

        public Boolean Start(Int32 port, String portFileName)
        {
            lock (this._lock)
            {
                // A second Start on a running server fails and keeps the current port.
                if (this._server != null)
                {
                    return false;
                }

                try
                {
                    // A port of 0 or below means a free port is chosen here; for example, Start(0,
                    // "ws.port") might listen on 51234 and write "51234" to the file.
                    this.Port = port > 0 ? port : GetFreePort();
                    this._portFilePath = port > 0 || String.IsNullOrEmpty(portFileName) ? null : Path.Combine(Helpers.GetZalbevanTempDirectory(), portFileName);
                    var server = new WebSocketServer(IPAddress.Loopback, this.Port, false);
                    foreach (var endpoint in this._endpoints.Values)
                    {
                        server.AddWebSocketService(endpoint.Path, endpoint.Handler.CreateBehavior);
                    }

                    server.Start();
                    // The field is assigned only after server.Start succeeds, so a failed start
                    // leaves the object stopped and Start can be called again.
                    this._server = server;
                }
                catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException || ex is ArgumentException)
                {
                    Tracer.Error(ex, $"DuplexWebSocketServer: cannot start on port {port}");
                    return false;
                }

                if (this._portFilePath != null)
                {
                    // The port is written with the invariant culture, giving plain digits with no
                    // group separators.
                    File.WriteAllText(this._portFilePath, this.Port.ToString(CultureInfo.InvariantCulture));
                }

                // Handlers start only after the server is listening and the port file exists.
                foreach (var endpoint in this._endpoints.Values)
                {
                    endpoint.Handler.Start();
                }
            }

            Tracer.Trace($"DuplexWebSocketServer: listening on port {this.Port} with endpoints {String.Join(", ", this._endpoints.Keys)}");
            return true;
        }

        public Boolean Stop()
        {
            lock (this._lock)
            {
                if (this._server == null)
                {
                    return false;
                }

                // Handlers stop before the server closes its connections.
                foreach (var endpoint in this._endpoints.Values)
                {
                    endpoint.Handler.Stop();
                }

                this._server.Stop();
                this._server = null;
                if (this._portFilePath != null)
                {
                    IoHelpers.DeleteFile(this._portFilePath);
                    this._portFilePath = null;
                }
            }

            return true;
        }

        /// <summary>
        /// Binding to port 0 makes the OS assign a free loopback port, which is read back and then
        /// released for the websocket server to bind.
        /// </summary>
        private static Int32 GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
