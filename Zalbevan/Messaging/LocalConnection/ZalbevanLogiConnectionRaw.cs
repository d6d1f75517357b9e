/*
 * Puts the local pipe client and listener behind one abstract base, so either end reports received
 * byte frames and disconnects through the same events. The client forwards LocalPipeClient, and
 * the server forwards LocalPipeListener and adds ClientConnected. Both subscribe once in their
 * constructors, so their handlers survive repeated Connect/Disconnect or Start/Stop calls.
 */
namespace Zalbevan.LogiConnection
{
    using System;

    using Zalbevan.LocalConnection;

    // The raw binary channel of the local transport (frames of bytes, no message format) under the names that Zalbevan.LogiConnection callers use.

    public class LogiConnectionClientConnectedEventArgs : EventArgs
    {
        public LogiConnectionClientConnectedEventArgs(String clientId) => this.ClientId = clientId;

        public String ClientId { get; }
    }

    public class LogiConnectionClientDisconnectedEventArgs : EventArgs
    {
        public LogiConnectionClientDisconnectedEventArgs(String clientId) => this.ClientId = clientId;

        public String ClientId { get; }
    }

    public class LogiConnectionRawMessageReceivedEventArgs : EventArgs
    {
        public LogiConnectionRawMessageReceivedEventArgs(String clientId, Byte[] message)
        {
            this.ClientId = clientId;
            this.Message = message;
        }

        public String ClientId { get; }

        public Byte[] Message { get; }
    }

    public abstract class LogiConnectionRawBase
    {
        public event EventHandler<LogiConnectionRawMessageReceivedEventArgs> MessageReceived;

        public event EventHandler<LogiConnectionClientDisconnectedEventArgs> ClientDisconnected;

        public abstract Boolean SendMessageAsync(Byte[] message);

        protected void RaiseMessageReceived(String clientId, Byte[] message) => this.MessageReceived?.Invoke(this, new LogiConnectionRawMessageReceivedEventArgs(clientId, message));

        protected void RaiseClientDisconnected(String clientId) => this.ClientDisconnected?.Invoke(this, new LogiConnectionClientDisconnectedEventArgs(clientId));
    }

    public class LogiConnectionRawClient : LogiConnectionRawBase
    {
        private readonly LocalPipeClient _client = new LocalPipeClient();

        public LogiConnectionRawClient()
        {
            // A client has a single peer, so messages carry a null id. Its disconnect id is the
            // server name, which is the ClientId of a client-side connection.
            this._client.MessageReceived += message => this.RaiseMessageReceived(null, message);
            this._client.Disconnected += this.RaiseClientDisconnected;
        }

        public Boolean IsConnected => this._client.IsConnected;

        public Boolean Connect(String serverName) => this._client.Connect(serverName);

        public Boolean Disconnect() => this._client.Disconnect();

        public override Boolean SendMessageAsync(Byte[] message) => this._client.Send(message);
    }

    public class LogiConnectionRawServer : LogiConnectionRawBase
    {
        private readonly LocalPipeListener _listener = new LocalPipeListener();

        public LogiConnectionRawServer()
        {
            // This is raised directly because the base has no raise helper for it. It fires on the
            // accept loop's thread before that client's reading starts.
            this._listener.ClientConnected += clientId => this.ClientConnected?.Invoke(this, new LogiConnectionClientConnectedEventArgs(clientId));
            this._listener.ClientDisconnected += this.RaiseClientDisconnected;
            // The id is the GUID the listener gave the connection, so handlers can answer just
            // that client through the clientId overload of SendMessageAsync.
            this._listener.MessageReceived += this.RaiseMessageReceived;
        }

        public event EventHandler<LogiConnectionClientConnectedEventArgs> ClientConnected;

        public Boolean IsListening => this._listener.IsListening;

        /// <summary>
        /// Returns false when already listening, when the name is null or empty, or when the first
        /// pipe instance cannot be created.
        /// </summary>
        public Boolean Start(String serverName) => this._listener.Start(serverName);

        public Boolean Stop() => this._listener.Stop();

        /// <summary>Sends to every connected client.</summary>
        public override Boolean SendMessageAsync(Byte[] message) => this._listener.SendToAll(message);

        /// <summary>
        /// Returns false for a null or unknown id, including one whose connection has already
        /// closed and been removed.
        /// </summary>
        public Boolean SendMessageAsync(String clientId, Byte[] message) => this._listener.Send(clientId, message);
    }
}
