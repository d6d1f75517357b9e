/*
 * Exposes LocalPipeClient through an abstract base and EventArgs classes, so received byte frames
 * and disconnects reach callers as standard .NET events. The client subscribes to the pipe client
 * once in its constructor, so its handlers stay attached across repeated Connect and Disconnect
 * calls.
 */
namespace Garlanix.LocalConnection
{
    using System;

    using Zalbevan.LocalConnection;

    // The raw binary channel of the local transport (frames of bytes, no message format) under the names that Garlanix.LocalConnection callers use.

    public class GarlanixConnectionClientDisconnectedEventArgs : EventArgs
    {
        public GarlanixConnectionClientDisconnectedEventArgs(String clientId) => this.ClientId = clientId;

        public String ClientId { get; }
    }

    public class GarlanixConnectionRawMessageReceivedEventArgs : EventArgs
    {
        public GarlanixConnectionRawMessageReceivedEventArgs(String clientId, Byte[] message)
        {
            this.ClientId = clientId;
            this.Message = message;
        }

        public String ClientId { get; }

        public Byte[] Message { get; }
    }

    public abstract class GarlanixConnectionRawBase
    {
        public event EventHandler<GarlanixConnectionRawMessageReceivedEventArgs> MessageReceived;

        public event EventHandler<GarlanixConnectionClientDisconnectedEventArgs> ClientDisconnected;

        /// <summary>
        /// The client implementation returns false when nothing is connected or when the write
        /// fails, since it returns LocalPipeClient.Send's result.
        /// </summary>
        public abstract Boolean SendMessageAsync(Byte[] message);

        protected void RaiseMessageReceived(String clientId, Byte[] message) => this.MessageReceived?.Invoke(this, new GarlanixConnectionRawMessageReceivedEventArgs(clientId, message));

        protected void RaiseClientDisconnected(String clientId) => this.ClientDisconnected?.Invoke(this, new GarlanixConnectionClientDisconnectedEventArgs(clientId));
    }

    public class GarlanixConnectionRawClient : GarlanixConnectionRawBase
    {
        private readonly LocalPipeClient _client = new LocalPipeClient();

        public GarlanixConnectionRawClient()
        {
            // A client has a single peer, so received messages carry a null client id.
            this._client.MessageReceived += message => this.RaiseMessageReceived(null, message);
            // The id passed on is the connection's ClientId, which for a client-side connection is
            // the server name given to Connect.
            this._client.Disconnected += this.RaiseClientDisconnected;
        }

        public Boolean Connect(String serverName) => this._client.Connect(serverName);

        public Boolean Disconnect() => this._client.Disconnect();

        public override Boolean SendMessageAsync(Byte[] message) => this._client.Send(message);
    }
}
