/*
 * Connects a device adapter to a WebSocket server at the IP endpoint passed as connection data,
 * forwards binary messages to the base class as received data, and tries to restore the link when
 * the socket closes. DoConnect opens a socket, and only when it reports Open does it store the
 * socket and attach the message, error and close handlers. DoDisconnect detaches those handlers
 * before closing, so a deliberate close does not enter the reconnect logic. The close handler runs
 * up to 19 disconnect/connect cycles, gated by a check for a local IPv4 interface on a matching
 * address prefix. It raises the disconnected event when every cycle fails or the check fails.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Threading;

    using WebSocketSharp;

    public class WebSocketAdapter : DeviceAdapter
    {
        /// <summary>
        /// Holds the socket only while it is connected: DoConnect sets it on success, DoDisconnect
        /// clears it, and DoSend reads it once into a local.
        /// </summary>
        private WebSocket _webSocket;

        private readonly IPEndPoint _endpoint;

        public WebSocketAdapter(DeviceType deviceType, String deviceId, Object connectionData, INativeApi nativeApi)
            : base(deviceType, deviceId, nativeApi)
        {
            // The as-cast leaves the endpoint null when connection data is not an IPEndPoint, and
            // the other members use it without a null check, so callers must pass an IPEndPoint.
            this._endpoint = connectionData as IPEndPoint;
        }


        ////
        // Implementation
        //


        protected override Boolean DoConnect()
        {
            var endpoint = $"ws://{this._endpoint}";

            Tracer.Trace($"Trying to connect to '{this._endpoint}'");

            // The ping's outcome is not used, and the connection attempt follows regardless.
            NetworkHelpers.Ping(this._endpoint.Address, 500);

            var webSocket = new WebSocket(endpoint);
            webSocket.Log.EnableTraces();

            webSocket.Connect();
            // Connect is synchronous in WebSocketSharp, so ReadyState can be read right away; a
            // socket that did not reach Open is neither stored nor subscribed to.
            var isConnected = webSocket.ReadyState == WebSocketState.Open;

            Tracer.Trace($"Connected to '{this._endpoint}': {isConnected}");

            if (isConnected)
            {
                this._webSocket = webSocket;
                this._webSocket.OnMessage += this.OnWebSocketMessage;
                this._webSocket.OnError += this.OnWebSocketError;
                this._webSocket.OnClose += this.OnWebSocketClose;
            }
            return isConnected;
        }

        protected override Boolean DoDisconnect()
        {
            Tracer.Trace($"Trying to disconnect from '{this._endpoint}'");

            // Disconnecting with no socket counts as success, which lets the reconnect loop call
            // this before every attempt.
            if (this._webSocket == null)
            {
                Tracer.Warning("webSocket was null");
                return true;
            }

            try
            {
                Tracer.Trace($"closing webSocket to '{this._endpoint}'");
                // Handlers are removed before Close so that the close event from this deliberate
                // close does not run OnWebSocketClose and start another reconnect loop.
                this._webSocket.OnMessage -= this.OnWebSocketMessage;
                this._webSocket.OnError -= this.OnWebSocketError;
                this._webSocket.OnClose -= this.OnWebSocketClose;
                this._webSocket.Close(CloseStatusCode.Normal);
                this._webSocket = null;
            }
            catch (Exception ex)
            {
                // If Close throws, the field keeps the old socket, but the method still reports
                // success.
                Tracer.Warning(ex, $"Closing webSocket to '{this._endpoint}' failed, stop virtual connectivity.");
            }

            Tracer.Trace($"webSocket disconnected from '{this._endpoint}'");
            return true;
        }

        protected override Boolean DoSend(Byte[] data)
        {
            // Reading the field once into a local keeps the check and the send on the same
            // instance, even if a disconnect nulls the field in between.
            var webSocket = this._webSocket;
            if (webSocket == null || webSocket.ReadyState != WebSocketState.Open)
            {
                return false;
            }

            webSocket.Send(data);
            return true;
        }

        private void OnWebSocketMessage(Object sender, MessageEventArgs e)
        {
            // Text frames are ignored. A 4-byte binary message starting 04 00 00 is dropped
            // whatever its last byte is, the same pattern the framer's Receive skips.
            if (e.IsBinary)
            {
                // Workaround for the handshake messages
                if (e.RawData.Length == 4 && e.RawData[0] == 4 && e.RawData[1] == 0x00 && e.RawData[2] == 0x00)
                {
                    return;
                }

                Tracer.Verbose($"'{this._endpoint}' => [{e.RawData.Length}] bytes");

                this.SendDataReceivedEvent(e.RawData);
            }
        }

        private void OnWebSocketError(Object sender, ErrorEventArgs e)
        {
            Tracer.Warning($"'{this._endpoint}' => Message: '{e.Message}'. Exception: '{e.Exception?.Message}'");
        }

        private void OnWebSocketClose(Object sender, CloseEventArgs e)
        {
            // IsConnected comes from the base class; when it is false, the close leads to neither
            // a reconnect nor a disconnected event.
            Tracer.Warning($"'{this._endpoint}' => Code: '{e.Code}'. Reason: '{e.Reason}'. WasClean: '{e.WasClean}'");

            // Try to reconnect
            if (!this.IsConnected)
            {
                Tracer.Trace("Device is still not connected.");
                return;
            }
            // Up to 19 attempts, logged as attempt 0 to 18; each one pings, checks availability,
            // then waits one second. A failed availability check leaves the loop at once.
            for (var i = 0; i < 19; i++)
            {
                NetworkHelpers.Ping(this._endpoint.Address, 500);
                if (!this.IsEndpointAvailable())
                {
                    Tracer.Trace($"{this._endpoint} still not available.");
                    break;
                }

                Thread.Sleep(1000);
                Tracer.Trace($"Re-trying to connect to {this._endpoint}, attempt {i}");
                // The old socket is detached and closed first so that its handlers cannot fire
                // alongside those of the new socket.
                this.DoDisconnect();
                if (!this.DoConnect())
                {
                    continue;
                }
                Tracer.Trace("Device reconnected");
                return;
            }

            Tracer.Trace($"Failed to reconnect to '{this._endpoint}'");
            // Reached after 19 failed connects or after the availability check fails.
            this.SendDeviceDisconnectedEvent();
        }

        private Boolean IsEndpointAvailable()
        {
            // Get network address without digits in last octet
            var address = this._endpoint.Address.ToString();
            var lastDot = address.LastIndexOf(".");
            address = address.Substring(0, lastDot);

            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                for (var i = 0; i < networkInterface.GetIPProperties().UnicastAddresses.Count; i++)
                {
                    var ipAddress = networkInterface.GetIPProperties().UnicastAddresses[i];
                    // Look only for IPv4 addresses
                    if (ipAddress.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    if (!ipAddress.Address.ToString().StartsWith(address))
                    {
                        continue;
                    }

                    // The ping of the matching local address does not affect the result.
                    NetworkHelpers.Ping(ipAddress.Address, 500);
                    return true;
                }
            }

            return false;
        }
    }
}
