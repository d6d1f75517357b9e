/*
 * Serves one websocket endpoint on which both ends send requests and events. The server calls
 * CreateBehavior for each new connection, and each Behavior registers a Session under its
 * websocket id when it opens. Every incoming frame is deserialized and handed to that session's
 * ZalbevanMessageConnection. There, responses complete a waiting TrySendRequest, while requests
 * and events are queued and passed in order to Process on the connection's own worker. When a
 * connection closes, its session is removed and its connection closed before OnClientClose runs.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Text;

    using WebSocketSharp;
    using WebSocketSharp.Server;

    using Zalbevan;

    /// <summary>
    /// One endpoint of a duplex websocket server. Both ends send requests and events: a request from a client
    /// is answered by the handler's method of its name taking a DuplexWebSocketRequest (a thrown ZalbevanException
    /// gives an error answer with its code, a name no method takes the NotSupported error); an event goes to the
    /// method of its name (or its name and "Event") taking a DuplexWebSocketEvent.
    /// </summary>
    public abstract class DuplexWebSocketServerMessageHandler
    {
        /// <summary>
        /// Keyed by websocket session id; written by the websocket callbacks and read by callers of
        /// SendEvent and SendRequest on other threads.
        /// </summary>
        private readonly ConcurrentDictionary<String, Session> _sessions = new ConcurrentDictionary<String, Session>();

        /// <summary>Milliseconds SendRequest waits for the answer.</summary>
        public Int32 RequestTimeout { get; set; } = 30000;

        /// <summary>
        /// A snapshot of the ids at the time of the call.
        /// </summary>
        public String[] ClientIds => this._sessions.Keys.ToArray();

        /// <summary>The number of clients connected to the endpoint.</summary>
        public Int32 ConnectionCount => this._sessions.Count;

        /// <summary>
        /// The server calls Start when the endpoint goes live and Stop when it is removed or the
        /// server stops; it ignores both results.
        /// </summary>
        public virtual Boolean Start() => true;

        public virtual Boolean Stop() => true;

        /// <summary>
        /// Runs once for each closed client whose session had been registered, after that session
        /// has left the table.
        /// </summary>
        protected virtual void OnClientClose(String clientId)
        {
        }

        /// <summary>Sends the event to every client of the endpoint.</summary>
        public Boolean SendEvent(String name, Object data = null) => this.SendEvent(new DuplexWebSocketEvent(null, name, data));

        /// <summary>Sends the event to one client; to all when clientId is null.</summary>
        public Boolean SendEvent(String clientId, String name, Object data) => this.SendEvent(new DuplexWebSocketEvent(clientId, name, data));

        /// <summary>
        /// With a client id, only that session is tried, and an unknown id gives false. Without one
        /// the event is broadcast, and the result is true if at least one send succeeded, so with
        /// no clients it is false.
        /// </summary>
        public Boolean SendEvent(DuplexWebSocketEvent webSocketEvent)
        {
            if (webSocketEvent.ClientId != null)
            {
                return this._sessions.TryGetValue(webSocketEvent.ClientId, out var session) && session.Send(webSocketEvent);
            }

            var sent = false;
            foreach (var session in this._sessions.Values)
            {
                sent |= session.Send(webSocketEvent);
            }

            return sent;
        }

        /// <summary>The answer of the request's client (the first client when it names none); null when none came in time or it is an error.</summary>
        public ZalbevanMessageResponse SendRequest(DuplexWebSocketRequest request) => this.TrySendRequest(request, out var response) ? response : null;

        public Boolean TrySendRequest(DuplexWebSocketRequest request, out ZalbevanMessageResponse response)
        {
            response = null;
            // With no ClientId the target is whichever key the concurrent dictionary yields first,
            // which has no defined order.
            var clientId = request?.ClientId ?? this._sessions.Keys.FirstOrDefault();
            if (request == null || clientId == null || !this._sessions.TryGetValue(clientId, out var session))
            {
                Tracer.Warning($"{this.GetType().Name}: no client for request '{request?.Name}'");
                return false;
            }

            // Request.Timeout is in milliseconds and negative means the default: Timeout -1 waits
            // RequestTimeout (30000 ms), while Timeout 0 does not wait.
            var timeout = TimeSpan.FromMilliseconds(request.Timeout >= 0 ? request.Timeout : this.RequestTimeout);
            // The answer arrives through OnMessage and Connection.Receive, which completes the
            // waiter matching the request's sequence number.
            return session.Connection.SendAndReceive(request, session.Send, timeout, out response);
        }

        /// <summary>
        /// Each connection to the endpoint's path gets its own Behavior, and so its own session.
        /// </summary>
        internal WebSocketBehavior CreateBehavior() => new Behavior(this);

        private void Process(Session session, ZalbevanMessageBase message)
        {
            // The client id is overwritten with the real session id, so handler methods see the
            // true sender whatever the client put there.
            message.ClientId = session.Id;
            if (message is DuplexWebSocketEvent webSocketEvent)
            {
                if (!ZalbevanMessageMethods.TryGetEventMethod(this, typeof(DuplexWebSocketServerMessageHandler), typeof(DuplexWebSocketEvent), webSocketEvent.Name, out var eventMethod))
                {
                    // Events get no reply, so an event with no method is only traced.
                    Tracer.Trace($"{this.GetType().Name}: no method for event '{webSocketEvent.Name}'");
                    return;
                }

                // A failing event method is logged, not rethrown, so the queue goes on with the
                // next message.
                try
                {
                    ZalbevanMessageMethods.Invoke(this, eventMethod, webSocketEvent);
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, $"{this.GetType().Name}: event {webSocketEvent.Name} failed");
                }

                return;
            }

            // OnMessage asks the deserializer only for requests and events, so any message that is
            // not an event is taken as a request.
            var request = (DuplexWebSocketRequest)message;
            ZalbevanMessageResponse response;
            try
            {
                response = ZalbevanMessageMethods.TryGetRequestMethod(this, typeof(DuplexWebSocketServerMessageHandler), typeof(DuplexWebSocketRequest), request.Name, out var method)
                    ? ZalbevanMessageResponse.FromAnswer(request, ZalbevanMessageMethods.Invoke(this, method, request))
                    : ZalbevanMessageResponse.FromError(request, ZalbevanErrorCodes.NotSupported, $"Unknown method '{request.Name}'");
            }
            catch (ZalbevanException ex)
            {
                // A ZalbevanException passes its own code and message to the client and is not
                // logged as an error.
                response = ZalbevanMessageResponse.FromError(request, ex.ErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{this.GetType().Name}: {request.Name} failed");
                response = ZalbevanMessageResponse.FromError(request, ZalbevanErrorCodes.Unknown, ex.Message);
            }

            // An answer is sent in every case, error answers included, so the client's waiting
            // request always completes; a failed send is only logged by Send.
            session.Send(response);
        }

        /// <summary>One websocket client of the endpoint.</summary>
        private sealed class Session
        {
            private readonly Behavior _behavior;

            public Session(DuplexWebSocketServerMessageHandler handler, Behavior behavior)
            {
                this._behavior = behavior;
                // The callback captures this session, so Process knows which client to answer.
                this.Connection = new ZalbevanMessageConnection(message => handler.Process(this, message));
            }

            public String Id => this._behavior.ID;

            public ZalbevanMessageConnection Connection { get; }

            /// <summary>
            /// The message is serialized to UTF-8 bytes and sent as a text frame; a closed or
            /// failed socket gives false instead of throwing.
            /// </summary>
            public Boolean Send(ZalbevanMessageBase message)
            {
                try
                {
                    this._behavior.SendText(Encoding.UTF8.GetString(ZalbevanMessageSerializer.Serialize(message)));
                    return true;
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is WebSocketException)
                {
                    Tracer.Warning($"DuplexWebSocket session {this.Id}: send failed: {ex.Message}");
                    return false;
                }
            }
        }

        private sealed class Behavior : WebSocketBehavior
        {
            private readonly DuplexWebSocketServerMessageHandler _handler;
            /// <summary>
            /// Null until OnOpen runs; OnMessage checks for this.
            /// </summary>
            private Session _session;

            public Behavior(DuplexWebSocketServerMessageHandler handler) => this._handler = handler;

            /// <summary>
            /// Lets Session reach the protected Send of WebSocketBehavior.
            /// </summary>
            public void SendText(String text) => this.Send(text);

            protected override void OnOpen()
            {
                this._session = new Session(this._handler, this);
                // The indexer replaces any session already stored under the same id.
                this._handler._sessions[this.ID] = this._session;
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                // Text frames are turned back into UTF-8 bytes and binary frames are used as they
                // are, so both go through the same deserializer.
                var bytes = e.IsText ? Encoding.UTF8.GetBytes(e.Data) : e.RawData;
                if (!ZalbevanMessageSerializer.TryDeserialize(bytes, typeof(DuplexWebSocketRequest), typeof(DuplexWebSocketEvent), out var message))
                {
                    // Malformed input is dropped with no error answer; a null payload is logged as
                    // 0 bytes.
                    Tracer.Warning($"DuplexWebSocket session {this.ID}: dropped an invalid message of {bytes?.Length ?? 0} bytes");
                    return;
                }

                this._session?.Connection.Receive(message);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                // TryRemove makes the close and the OnClientClose call happen only for a session
                // that was registered.
                if (this._handler._sessions.TryRemove(this.ID, out var session))
                {
                    session.Connection.Close();
                    this._handler.OnClientClose(this.ID);
                }
            }
        }
    }
}
