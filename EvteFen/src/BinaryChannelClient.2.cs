using System;
using Zalbevan;
using Zalbevan.LogiConnection;
using EvteFen;

internal class BinaryChannelClient : BinaryChannelBase
{
    private readonly LogiConnectionRawClient RawTransportClient;

    /// <summary>
    /// Each client owns a new raw transport, passed to the base so both share it.
    /// </summary>
    public BinaryChannelClient() : this(new LogiConnectionRawClient()) { }

    private BinaryChannelClient(LogiConnectionRawClient transport) : base(transport)
    {
        this.RawTransportClient = transport;
    }

    public event EventHandler<BinaryChannelClientDisconnectedEventArgs> Disconnected;

    public Boolean IsConnected => this.RawTransportClient.IsConnected;

    /// <summary>
    /// Connects to a server using the specified name of the binary channel.
    /// </summary>
    /// <param name="serverName">Name of the binary channel to connect to.</param>
    /// <returns>Returns <c>true</c> if a connection is successfully opened; otherwise, <c>false</c>.</returns>
    public Boolean Connect(String serverName)
    {
        // Subscribing before connecting means a disconnect during Connect is still reported.
        // Calling Connect twice without Disconnect subscribes the handler twice.
        this.RawTransportClient.ClientDisconnected += this.OnClientDisconnected;
        return this.RawTransportClient.Connect(serverName);
    }

    /// <summary>
    /// Disconnects the communications channel and releases all associated resources.
    /// </summary>
    /// <returns>Returns <c>true</c> if the connection was disconnected; otherwise, <c>false</c> if there was no valid connection in the first place to disconnect from.</returns>
    public Boolean Disconnect()
    {
        // Unsubscribed first, so a disconnect this call causes raises no Disconnected event.
        this.RawTransportClient.ClientDisconnected -= this.OnClientDisconnected;
        return this.RawTransportClient.Disconnect();
    }

    /// <summary>
    /// Packs message ID and message payload, and sends the result to the server.
    /// </summary>
    /// <param name="messageId">Identity of the message type, defines the expected structure of the message's payload.</param>
    /// <param name="messagePayload">Message payload in byte array.</param>
    /// <returns>Returns <c>true</c> if the message was successfully entered in the sending queue; otherwise, <c>false</c> if the sending queue is full.</returns>
    public Boolean SendMessage(Int32 messageId, Byte[] messagePayload)
    {
        // Pack advances the sequence number even when the queue rejects the message, leaving a
        // gap.
        return this.RawTransportClient.SendMessageAsync(this.Pack(messageId, messagePayload));
    }

    private void OnClientDisconnected(Object sender, LogiConnectionClientDisconnectedEventArgs e)
    {
        var handler = this.Disconnected;
        if (handler != null)
        {
            // Raised through BeginInvoke so subscribers do not run on the transport's callback
            // thread.
            Helpers.BeginInvoke(handler, this, new BinaryChannelClientDisconnectedEventArgs());
        }
    }
}
