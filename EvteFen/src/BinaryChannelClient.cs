/*
 * Wraps a raw local-connection client that reconnects on its own, sends messages framed by the
 * shared base, and reports transport disconnects through its own Disconnected event. Connect
 * attaches the disconnect forwarder before connecting, and Disconnect detaches it before
 * disconnecting.
 */
using System;

using Logi.LocalConnection;

using Zalbevan;
using EvteFen;

internal class BinaryChannelClient : BinaryChannelBase
{
    public event EventHandler<BinaryChannelClientDisconnectedEventArgs> Disconnected;

    public bool IsConnected => this.rawTransport.IsConnected;

    private readonly LogiConnectionRawClient rawTransport;

    public BinaryChannelClient()
        : this(new LogiConnectionRawClient
        {
            AutoReconnect = true
        })
    {
    }

    private BinaryChannelClient(LogiConnectionRawClient rawTransport)
        : base(rawTransport)
    {
        this.rawTransport = rawTransport;
    }

    public bool Connect(String serverName)
    {
        this.rawTransport.ClientDisconnected += this.OnClientDisconnected;
        return this.rawTransport.Connect(serverName);
    }

    public bool Disconnect()
    {
        this.rawTransport.ClientDisconnected -= this.OnClientDisconnected;
        return this.rawTransport.Disconnect();
    }

    public bool SendMessage(Int32 messageId, Byte[] messagePayload)
    {
        return this.rawTransport.SendMessageAsync(this.Pack(messageId, messagePayload));
    }

    private void OnClientDisconnected(object sender, LogiConnectionClientDisconnectedEventArgs args)
    {
        // The handler is copied to a local first, so an unsubscribe between the null check and the
        // call cannot leave it null. Subscribers are handed to Helpers.BeginInvoke rather than
        // called on this thread.
        var handler = this.Disconnected;
        if (handler == null)
        {
            return;
        }

        Helpers.BeginInvoke(handler, this, new BinaryChannelClientDisconnectedEventArgs());
    }
}
