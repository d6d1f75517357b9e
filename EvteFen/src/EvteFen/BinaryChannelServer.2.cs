namespace EvteFen
{
    using System;
    using Zalbevan.LogiConnection;

    /// <summary>
    /// Simple server for sending and receiving binary messages.
    /// </summary>
    public class BinaryChannelServer : BinaryChannelBase
    {
        /// <summary>
        /// Same object as the base transport, kept with its server type for server-only members.
        /// </summary>
        private readonly LogiConnectionRawServer RawTransportServer;

        public BinaryChannelServer() : this(new LogiConnectionRawServer()) { }

        private BinaryChannelServer(LogiConnectionRawServer transport) : base(transport)
        {
            this.RawTransportServer = transport;
        }

        /// <summary>
        /// Occurs when a client has connected to the server with the matching channel name.
        /// </summary>
        public event EventHandler<LogiConnectionClientConnectedEventArgs> ClientConnected
        {
            // Handlers are attached straight to the transport, so the sender argument is the
            // transport rather than this server.
            add => this.RawTransportServer.ClientConnected += value;
            remove => this.RawTransportServer.ClientConnected -= value;
        }

        /// <summary>
        /// Occurs when a client has disconnected from the server.
        /// </summary>
        public event EventHandler<LogiConnectionClientDisconnectedEventArgs> ClientDisconnected
        {
            add => this.RawTransportServer.ClientDisconnected += value;
            remove => this.RawTransportServer.ClientDisconnected -= value;
        }

        public Boolean IsListening => this.RawTransportServer.IsListening;

        /// <summary>
        /// Starts a server with given channel name and listens for incomming client connections.
        /// </summary>
        /// <param name="serverName">Name of the binary channel to start and to listen connections to.</param>
        /// <returns>Returns <c>true</c> if the server is successfully started and binary channel connection is prepared for accepting connections.</returns>
        public Boolean Start(String serverName)
        {
            return this.RawTransportServer.Start(serverName);
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        /// <returns>Returns <c>true</c> if the server was stopped successfully.</returns>
        public Boolean Stop()
        {
            return this.RawTransportServer.Stop();
        }

        /// <summary>
        /// Packs message ID and message payload, and sends the result with RawTransportServer.
        /// </summary>
        /// <param name="messageId">Identity of the message type, defines the expected structure of the message's payload.</param>
        /// <param name="messagePayload">Message payload in byte array.</param>
        /// <returns>Returns <c>true</c> if the message was successfully entered in the sending queue; otherwise, <c>false</c> if the sending queue is full.</returns>
        public Boolean SendMessage(Int32 messageId, Byte[] messagePayload)
        {
            // Each call consumes a sequence number from the shared counter, whichever overload or
            // client it targets.
            return this.RawTransportServer.SendMessageAsync(this.Pack(messageId, messagePayload));
        }

        /// <summary>
        /// Packs message ID and message payload, and sends the result with RawTransportServer to the desired client ID.
        /// </summary>
        /// <param name="clientId">Id of the receiving client that we want to send the binary message to.</param>
        /// <param name="messageId">Identity of the message type, defines the expected structure of the message's payload.</param>
        /// <param name="messagePayload">Message payload in byte array.</param>
        /// <returns>Returns <c>true</c> if the message was successfully entered in the sending queue; otherwise, <c>false</c> if the sending queue is full.</returns>
        public Boolean SendMessage(String clientId, Int32 messageId, Byte[] messagePayload)
        {
            // The client ID is passed through unchanged; the sequence counter is shared by all
            // clients, so one client may see gaps.
            return this.RawTransportServer.SendMessageAsync(clientId, this.Pack(messageId, messagePayload));
        }
    }
}
