/*
 * Connects to a device through a websocket-sharp WebSocket at the IPEndPoint given as connection
 * data and passes its binary messages to the base DeviceAdapter as received data. DoConnect stores
 * the socket and hooks the message, error and close handlers only once the handshake leaves it
 * Open, and DoDisconnect unhooks them before closing. When the socket closes while the device
 * counts as connected, the close handler retries DoDisconnect then DoConnect up to five times. It
 * raises the disconnected event only if every attempt fails or no local IPv4 interface shares the
 * endpoint's prefix.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;

    using WebSocketSharp;

    public class WebSocketAdapter : DeviceAdapter
    {
        /// <summary>
        /// Set only after a successful connect, and set back to null when a disconnect closes it
        /// without throwing.
        /// </summary>
        private WebSocket webSocket;
        private readonly IPEndPoint endPoint;

        public WebSocketAdapter(DeviceType deviceType, String deviceId, Object connectionData, INativeApi nativeApi) 
            : base(deviceType, deviceId, nativeApi)
        {
            // Stays null when connectionData is not an IPEndPoint, while every other member reads
            // its Address or formats it.
            this.endPoint = connectionData as IPEndPoint;
        }

        protected override Boolean DoConnect()
        {
            var url = $"ws://{this.endPoint}";

            Tracer.Trace($"Trying to connect to {this.endPoint} at {url}...");

            NetworkHelpers.Ping(this.endPoint.Address, EmbeddedData.GetIntValue(55));

            var socket = new WebSocket(url);
            socket.Log.EnableTraces();
            socket.Connect();

            // Connect blocks through the handshake, and only a state of Open counts as success. A
            // failed socket is neither stored nor given handlers.
            var connected = socket.ReadyState == WebSocketState.Open;

            Tracer.Trace($"Connected to {this.endPoint}: {connected}.");

            if (!connected)
            {
                return connected;
            }

            this.webSocket = socket;
            this.webSocket.OnMessage += this.OnWebSocketMessage;
            this.webSocket.OnError += this.OnWebSocketError;
            this.webSocket.OnClose += this.OnWebSocketClose;

            return connected;
        }

        protected override Boolean DoDisconnect()
        {
            Tracer.Trace($"Trying to disconnect from {this.endPoint}...");

            if (this.webSocket == null)
            {
                Tracer.Warning("WebSocket is already closed.");
                return true;
            }

            try
            {
                Tracer.Trace($"Trying to disconnect from {this.endPoint}...");

                // Handlers come off before Close so that closing does not run OnWebSocketClose and
                // start the reconnect loop. If Close throws, the field keeps the old socket and
                // the method still returns true.
                this.webSocket.OnMessage -= this.OnWebSocketMessage;
                this.webSocket.OnClose -= this.OnWebSocketClose;
                this.webSocket.OnError -= this.OnWebSocketError;
                this.webSocket.Close(CloseStatusCode.Normal);
                this.webSocket = null;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Exception disconnecting from {this.endPoint}");
            }

            Tracer.Trace($"Disconnected from {this.endPoint}: True.");

            return true;
        }

        private void OnWebSocketMessage(Object sender, MessageEventArgs e)
        {
            if (!e.IsBinary)
            {
                return;
            }

            // Four-byte messages starting 4, 0, 0 are dropped here, the same pattern
            // WebSocketFramer consumes without an event.
            if (e.RawData.Length == 4
                && e.RawData[0] == 4
                && e.RawData[1] == 0
                && e.RawData[2] == 0)
            {
                return;
            }

            Tracer.Verbose($"Task OnWebSocketMessage from {this.endPoint}: Rcvd {e.RawData.Length} bytes");
            this.SendDataReceivedEvent(e.RawData);
        }

        private void OnWebSocketError(Object sender, ErrorEventArgs e)
        {
            Tracer.Warning($"OnWebSocketError Exception Detected from [{this.endPoint}]: [{e.Message}]:[{e.Exception?.Message}].");
        }

        private void OnWebSocketClose(Object sender, CloseEventArgs e)
        {
            Tracer.Warning($"OnWebSocketClose from {this.endPoint}: code=[{e.Code}], Reason=[{e.Reason}], wasClean=[{e.WasClean}]");

            // When IsConnected is false the close is only logged, with no reconnect and no
            // disconnected event.
            if (!IsConnected)
            {
                Tracer.Trace("OnWebSocketClose ignored, device is not connected");
                return;
            }

            // Attempts are one second apart, and a successful DoConnect hooks the handlers onto
            // the new socket and returns without raising the event.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                NetworkHelpers.Ping(this.endPoint.Address, EmbeddedData.GetIntValue(55));

                if (!IsEndpointAvailable())
                {
                    Tracer.Trace($"Endpoint {this.endPoint} is not available.");
                    break;
                }

                Thread.Sleep(1000);
                Tracer.Trace($"Trying to reconnect to [{this.endPoint}], attempt {attempt}");

                DoDisconnect();

                if (!DoConnect())
                {
                    continue;
                }

                Tracer.Trace($"Success reconnecting to [{this.endPoint}].");
                return;
            }

            Tracer.Trace($"Socket {this.endPoint} was closed.");
            SendDeviceDisconnectedEvent();
        }

        private Boolean IsEndpointAvailable()
        {
            var prefix = this.endPoint.Address.ToString();
            var lastDot = prefix.LastIndexOf('.');
            prefix = prefix.Substring(0, lastDot);
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            for (var i = 0; i < interfaces.Length; i++)
            {
                foreach (var unicastIPAddressInformation in interfaces[i].GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses whose text starts with that prefix count. The first
                    // match is pinged and returns true, and no match returns false.
                    if (unicastIPAddressInformation.Address.AddressFamily != AddressFamily.InterNetwork
                        || !unicastIPAddressInformation.Address.ToString().StartsWith(prefix))
                    {
                        continue;
                    }

                    NetworkHelpers.Ping(unicastIPAddressInformation.Address, EmbeddedData.GetIntValue(55));

                    return true;
                }
            }

            return false;
        }
    }
}
