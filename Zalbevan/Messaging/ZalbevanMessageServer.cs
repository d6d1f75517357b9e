/*
 * Routes frames from a local pipe listener to channel handlers and back. The constructor hooks the
 * listener's connect, disconnect and receive events. A connect creates one
 * ZalbevanMessageConnection per client id, whose callback is Process. Each received frame is
 * deserialized, stamped with the sender's id and handed to that client's connection. Process picks
 * the handler by ChannelName and sends a request's answer back through Send, which serializes it
 * and writes it to the listener. Start and Stop share a lock and start or stop every added
 * handler; AddChannel starts the new handler only while the server is listening, and RemoveChannel
 * always stops the removed one.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;

    using Zalbevan.LocalConnection;

    /// <summary>
    /// Carries the name that was passed to Start, so subscribers can tell which server began
    /// listening.
    /// </summary>
    public class ZalbevanMessageServerStartedEventArgs : EventArgs
    {
        public ZalbevanMessageServerStartedEventArgs(String serverName) => this.ServerName = serverName;

        public String ServerName { get; }
    }

    /// <summary>
    /// A named local server with channels: each channel is a message handler under its channel name; a
    /// message from a client goes to the handler of its ChannelName (any case). The service starts two: the
    /// message server and the control bus.
    /// </summary>
    public class ZalbevanMessageServer
    {
        /// <summary>
        /// Names are compared ignoring case, so "Audio" and "audio" are the same channel and adding
        /// the second one fails.
        /// </summary>
        private readonly ConcurrentDictionary<String, ZalbevanMessageHandler> _channels = new ConcurrentDictionary<String, ZalbevanMessageHandler>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds each connected client's connection by the listener's client id. An entry is added
        /// on connect and removed on disconnect.
        /// </summary>
        private readonly ConcurrentDictionary<String, ZalbevanMessageConnection> _clients = new ConcurrentDictionary<String, ZalbevanMessageConnection>();
        private readonly LocalPipeListener _listener = new LocalPipeListener();
        /// <summary>
        /// Start and Stop hold this lock, so the listener's state change and the starting or
        /// stopping of handlers happen as one step.
        /// </summary>
        private readonly Object _startLock = new Object();

        public ZalbevanMessageServer()
        {
            this._listener.ClientConnected += this.OnClientConnected;
            this._listener.ClientDisconnected += this.OnClientDisconnected;
            this._listener.MessageReceived += this.OnMessageReceived;
        }

        public event EventHandler<ZalbevanMessageServerStartedEventArgs> Started;

        /// <summary>
        /// Set only by a successful Start, so it stays null until the first start.
        /// </summary>
        private String ServerName { get; set; }

        /// <summary>
        /// Reflects the listener's state; the server keeps no flag of its own.
        /// </summary>
        public Boolean IsStarted => this._listener.IsListening;

        public Boolean AddChannel(ZalbevanMessageHandler handler) => this.AddChannel(handler.ChannelName, handler);

        /// <summary>
        /// Returns false for a null or empty name, a null handler, or a name already taken in any
        /// case. The given name overrides the handler's own ChannelName.
        /// </summary>
        public Boolean AddChannel(String channelName, ZalbevanMessageHandler handler)
        {
            if (String.IsNullOrEmpty(channelName) || handler == null)
            {
                Tracer.Error($"ZalbevanMessageServer: cannot add channel '{channelName}' of {handler?.GetType().Name}");
                return false;
            }

            handler.ChannelName = channelName;
            if (!this._channels.TryAdd(channelName, handler))
            {
                Tracer.Error($"ZalbevanMessageServer: channel '{channelName}' already exists");
                return false;
            }

            // Set only after the add succeeds, so a rejected handler keeps its previous Server.
            handler.Server = this;
            // A channel added to a running server starts at once; otherwise the next Start starts
            // it.
            if (this.IsStarted)
            {
                handler.Start();
            }

            return true;
        }

        public Boolean RemoveChannel(String channelName)
        {
            // The null check is needed because a ConcurrentDictionary throws on a null key.
            if (channelName == null || !this._channels.TryRemove(channelName, out var handler))
            {
                return false;
            }

            handler.Stop();
            handler.Server = null;
            return true;
        }

        public Boolean Start(String serverName)
        {
            lock (this._startLock)
            {
                // An already-listening server or a listener that fails to start returns false,
                // leaving ServerName and the handlers untouched.
                if (this.IsStarted || !this._listener.Start(serverName))
                {
                    return false;
                }

                this.ServerName = serverName;
                foreach (var handler in this._channels.Values)
                {
                    handler.Start();
                }
            }

            // The trace and the Started event run outside the lock, so subscribers don't run while
            // it is held.
            Tracer.Trace($"ZalbevanMessageServer '{serverName}' started with channels: {String.Join(", ", this._channels.Keys)}");
            this.Started?.Invoke(this, new ZalbevanMessageServerStartedEventArgs(serverName));
            return true;
        }

        public Boolean Stop() => this.Stop(true);

        /// <summary>Stops listening; with stopChannels also the channels' handlers (OnStop). The channels stay added for a later Start.</summary>
        public Boolean Stop(Boolean stopChannels)
        {
            lock (this._startLock)
            {
                // If the listener's Stop returns false, the handlers are not touched.
                if (!this._listener.Stop())
                {
                    return false;
                }

                if (stopChannels)
                {
                    foreach (var handler in this._channels.Values)
                    {
                        handler.Stop();
                    }
                }
            }

            Tracer.Trace($"ZalbevanMessageServer '{this.ServerName}' stopped");
            return true;
        }

        internal Boolean Send(String clientId, ZalbevanMessageBase message)
            => this._listener.Send(clientId, ZalbevanMessageSerializer.Serialize(message));

        /// <summary>
        /// Gives false and a null response when the client id has no connection. Otherwise the
        /// connection sends through Send to this same client and waits up to the timeout.
        /// </summary>
        internal Boolean SendAndReceive(String clientId, ZalbevanMessageRequest request, TimeSpan timeout, out ZalbevanMessageResponse response)
        {
            response = null;
            return this._clients.TryGetValue(clientId, out var connection)
                && connection.SendAndReceive(request, r => this.Send(clientId, r), timeout, out response);
        }

        private void OnClientConnected(String clientId)
        {
            // The callback captures clientId, so whatever this connection passes on is processed
            // as coming from that client. The indexer sets the entry, so a repeated id gets a new
            // connection.
            this._clients[clientId] = new ZalbevanMessageConnection(message => this.Process(clientId, message));
        }

        private void OnClientDisconnected(String clientId)
        {
            if (this._clients.TryRemove(clientId, out var connection))
            {
                connection.Close();
            }

            // Only handlers that report knowing the client are told of its loss.
            foreach (var handler in this._channels.Values.Where(h => h.HasClient(clientId)))
            {
                handler.ClientDisconnected(clientId);
            }
        }

        private void OnMessageReceived(String clientId, Byte[] bytes)
        {
            // A frame that can't be read is dropped without an answer, even if it was a request.
            if (!ZalbevanMessageSerializer.TryDeserialize(bytes, out var message))
            {
                Tracer.Warning($"ZalbevanMessageServer: dropped an invalid message of {bytes.Length} bytes from client {clientId}");
                return;
            }

            // The server knows its clients by their connection: what the message says doesn't count.
            message.ClientId = clientId;
            // Frames from a client with no connection entry are dropped.
            if (this._clients.TryGetValue(clientId, out var connection))
            {
                connection.Receive(message);
            }
        }

        private void Process(String clientId, ZalbevanMessageBase message)
        {
            // A null ChannelName becomes the empty string. No channel can have that name, because
            // AddChannel rejects empty names, so such a message always ends here.
            if (!this._channels.TryGetValue(message.ChannelName ?? String.Empty, out var handler))
            {
                Tracer.Warning($"ZalbevanMessageServer: no channel '{message.ChannelName}' for {message}");
                // Only requests get a NotFound answer; events and responses for a missing channel
                // are dropped.
                if (message is ZalbevanMessageRequest)
                {
                    this.Send(clientId, ZalbevanMessageResponse.FromError(message, ZalbevanErrorCodes.NotFound, $"Channel '{message.ChannelName}' not found"));
                }

                return;
            }

            // The attach event, which a client sends as soon as it connects, only records the
            // client's type and is not passed on to the handler. The name is compared
            // case-sensitively.
            if (message.Name == ZalbevanMessageConnection.AttachMessageName)
            {
                handler.SetClientType(clientId, message.ClientType);
                return;
            }

            handler.SetClientType(clientId, message.ClientType, false);
            if (message is ZalbevanMessageRequest request)
            {
                // A ZalbevanMessageResponse matches neither branch and is dropped here.
                this.Send(clientId, handler.ProcessRequest(request));
            }
            else if (message is ZalbevanMessageEvent messageEvent)
            {
                handler.ProcessEvent(messageEvent);
            }
        }
    }
}
