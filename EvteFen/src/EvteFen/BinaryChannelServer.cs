/*
 * Server side of the binary channel. It starts and stops a raw local-connection server, frames
 * outgoing messages with the base Pack, and receives framed messages through the base
 * MessageReceived event. Client connect and disconnect events are not wrapped: subscribers attach
 * straight to the raw server.
 */
namespace EvteFen
{
    using System;

    using Logi.LocalConnection;

    public class BinaryChannelServer : BinaryChannelBase
    {
        public bool IsListening => this.rawTransport.IsListening;

        public event EventHandler<LogiConnectionClientConnectedEventArgs> ClientConnected
        {
            add
            {
                this.rawTransport.ClientConnected += value;
            }

            remove
            {
                this.rawTransport.ClientConnected -= value;
            }
        }

        public event EventHandler<LogiConnectionClientDisconnectedEventArgs> ClientDisconnected
        {
            add
            {
                this.rawTransport.ClientDisconnected += value;
            }

            remove
            {
                this.rawTransport.ClientDisconnected -= value;
            }
        }

        private readonly LogiConnectionRawServer rawTransport;

        public BinaryChannelServer()
            : this(new LogiConnectionRawServer())
        {
        }

        private BinaryChannelServer(LogiConnectionRawServer rawTransport)
            : base(rawTransport)
        {
            this.rawTransport = rawTransport;
        }

        public bool Start(String serverName) => this.rawTransport.Start(serverName);

        public bool Stop() => this.rawTransport.Stop();

        public bool SendMessage(Int32 messageId, Byte[] messagePayload)
        {
            // Passes the packed frame to the raw server without a client id, so which clients
            // receive it is decided there.
            return this.rawTransport.SendMessageAsync(this.Pack(messageId, messagePayload));
        }

        public bool SendMessage(String clientId, Int32 messageId, Byte[] messagePayload)
        {
            // Every send, to any client, draws from the one base sequence counter, so a single
            // client sees gaps when other clients are sent to in between.
            return this.rawTransport.SendMessageAsync(clientId, this.Pack(messageId, messagePayload));
        }
    }
}
