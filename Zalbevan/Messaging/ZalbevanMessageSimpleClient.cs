namespace Zalbevan
{
    using System;

    using Zalbevan.LocalConnection;

    /// <summary>
    /// A client of a message server, attached to one channel (ChannelName). Requests from the server are
    /// answered through TryPreProcessRequest (its answer object is the response data, or the whole response when it
    /// is a ZalbevanMessageResponse; a request it declines gets the NotSupported error); the loss of
    /// the server calls OnClientDisconnected.
    /// </summary>
    public class ZalbevanMessageSimpleClient : IDisposable
    {
        private readonly LocalPipeClient _client = new LocalPipeClient();
        private ZalbevanMessageConnection _connection;
        private String _serverName;

        public ZalbevanMessageSimpleClient()
        {
            this._client.MessageReceived += this.OnMessageReceived;
            this._client.Disconnected += this.OnDisconnected;
        }

        /// <summary>The channel the client's messages go to.</summary>
        public String ChannelName { get; set; }

        public String ClientName { get; private set; }

        /// <summary>Seconds SendAndReceiveMessage waits for the answer.</summary>
        public Int32 MessageTimeout { get; set; } = 30;

        public Boolean IsConnected => this._client.IsConnected;

        public Boolean Connect(String serverName, String clientName)
        {
            // A connection still open ends first, so that its end doesn't close the new one.
            this.Disconnect();
            this._connection = new ZalbevanMessageConnection(this.Process);
            this._serverName = serverName;
            this.ClientName = clientName;
            if (!this._client.Connect(serverName))
            {
                return false;
            }

            this.SendMessage(new ZalbevanMessageEvent(ZalbevanMessageConnection.AttachMessageName));
            Tracer.Trace($"ZalbevanMessageSimpleClient '{clientName}': connected to '{serverName}' channel '{this.ChannelName}'");
            return true;
        }

        public Boolean Disconnect()
        {
            this._connection?.Close();
            return this._client.Disconnect();
        }

        /// <summary>Sends a request or event to the channel without waiting.</summary>
        public Boolean SendMessage(ZalbevanMessageBase message)
        {
            message.ChannelName ??= this.ChannelName;
            message.ClientType ??= this.ClientName;
            if (message is ZalbevanMessageRequest && message.SequenceNumber == 0)
            {
                message.SequenceNumber = ZalbevanMessageConnection.NextSequenceNumber();
            }

            return this._client.Send(ZalbevanMessageSerializer.Serialize(message));
        }

        /// <summary>Sends the request and waits up to MessageTimeout seconds for a successful answer.</summary>
        public Boolean SendAndReceiveMessage(ZalbevanMessageRequest request, out ZalbevanMessageResponse response)
        {
            response = null;
            var connection = this._connection;
            return connection != null && connection.SendAndReceive(request, this.SendMessage, TimeSpan.FromSeconds(this.MessageTimeout), out response);
        }

        protected virtual Boolean TryPreProcessRequest(ZalbevanMessageRequest request, out Object response)
        {
            response = null;
            return false;
        }

        protected virtual void OnClientDisconnected(String clientId)
        {
            Tracer.Trace($"ZalbevanMessageSimpleClient '{this.ClientName}': disconnected from '{clientId}'");
        }

        public virtual void Dispose()
        {
            this.Disconnect();
            GC.SuppressFinalize(this);
        }

        private void OnMessageReceived(Byte[] bytes)
        {
            if (ZalbevanMessageSerializer.TryDeserialize(bytes, out var message))
            {
                this._connection?.Receive(message);
            }
        }

        private void Process(ZalbevanMessageBase message)
        {
            if (!(message is ZalbevanMessageRequest request))
            {
                Tracer.Trace($"ZalbevanMessageSimpleClient '{this.ClientName}': {message}");
                return;
            }

            ZalbevanMessageResponse response;
            try
            {
                response = this.TryPreProcessRequest(request, out var data)
                    ? ZalbevanMessageResponse.FromAnswer(request, data)
                    : ZalbevanMessageResponse.FromError(request, ZalbevanErrorCodes.NotSupported, $"Unknown method '{request.Name}'");
            }
            catch (ZalbevanException ex)
            {
                response = ZalbevanMessageResponse.FromError(request, ex.ErrorCode, ex.Message);
            }

            this._client.Send(ZalbevanMessageSerializer.Serialize(response));
        }

        private void OnDisconnected(String serverName)
        {
            this._connection?.Close();
            this.OnClientDisconnected(this._serverName ?? serverName);
        }
    }
}
