namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;

    /// <summary>
    /// One channel of a message server. A request is answered by the handler's method of the request's name
    /// (any case and access, one parameter taking the request); an event goes to the method of its name (or its
    /// name and "Event") taking the event.
    /// The method's return value is the answer; a thrown ZalbevanException gives an error answer with its code.
    /// Before the lookup TryPreProcessRequest may answer instead; a request no method takes goes to
    /// TryPostProcessRequest, and when that declines, the answer is the NotSupported error.
    /// </summary>
    public abstract class ZalbevanMessageHandler
    {
        private readonly ConcurrentDictionary<String, String> _clients = new ConcurrentDictionary<String, String>();
        private readonly Object _startLock = new Object();

        public String ChannelName { get; set; }

        /// <summary>Seconds SendAndReceiveMessage waits for the answer.</summary>
        public Int32 MessageTimeout { get; set; } = 30;

        internal Boolean IsStarted { get; private set; }

        /// <summary>While false the channel sends nothing to its clients (a sleeping device wrapper, for example).</summary>
        public Boolean IsEnabled { get; set; } = true;

        internal ZalbevanMessageServer Server { get; set; }

        /// <summary>The ids of the clients attached to this channel.</summary>
        public String[] ClientIds => this._clients.Keys.ToArray();

        public Boolean Start()
        {
            lock (this._startLock)
            {
                if (this.IsStarted)
                {
                    return true;
                }

                this.IsStarted = this.OnStart();
                return this.IsStarted;
            }
        }

        public Boolean Stop()
        {
            lock (this._startLock)
            {
                if (!this.IsStarted)
                {
                    return true;
                }

                this.IsStarted = false;
                this._clients.Clear();
                return this.OnStop();
            }
        }

        protected virtual Boolean OnStart() => true;

        protected virtual Boolean OnStop() => true;

        protected virtual void OnClientDisconnected(String clientId)
        {
        }

        protected virtual Boolean TryPreProcessRequest(ZalbevanMessageRequest request, out Object response)
        {
            response = null;
            return false;
        }

        protected virtual Boolean TryPostProcessRequest(ZalbevanMessageRequest request, out Object response)
        {
            response = null;
            return false;
        }

        public void SetClientType(String clientId, String clientType) => this.SetClientType(clientId, clientType, true);

        internal void SetClientType(String clientId, String clientType, Boolean overwrite)
        {
            if (clientId == null)
            {
                return;
            }

            this._clients.AddOrUpdate(clientId, clientType, (_, existing) => overwrite || existing == null ? clientType : existing);
        }

        internal Boolean HasClient(String clientId) => this._clients.ContainsKey(clientId);

        internal void ClientDisconnected(String clientId)
        {
            if (this._clients.TryRemove(clientId, out _))
            {
                this.OnClientDisconnected(clientId);
            }
        }

        /// <summary>Sends the request to every client of the channel without waiting for answers.</summary>
        public Boolean SendMessage(ZalbevanMessageRequest request)
        {
            request.SequenceNumber = ZalbevanMessageConnection.NextSequenceNumber();
            return this.SendToClients(null, request);
        }

        public Boolean SendMessage(String name) => this.SendMessage(new ZalbevanMessageRequest(name));

        /// <summary>Sends the request to the channel's client and waits up to MessageTimeout seconds for a successful answer.</summary>
        public Boolean SendAndReceiveMessage(ZalbevanMessageRequest request, out ZalbevanMessageResponse response)
        {
            response = null;
            var server = this.Server;
            var clientId = this._clients.Keys.FirstOrDefault();
            if (!this.IsEnabled)
            {
                return false;
            }

            if (server == null || clientId == null)
            {
                Tracer.Warning($"{this.ChannelName}: no client for {request.Name}");
                return false;
            }

            request.ChannelName = this.ChannelName;
            return server.SendAndReceive(clientId, request, TimeSpan.FromSeconds(this.MessageTimeout), out response);
        }

        /// <summary>Sends the event to every client of the channel.</summary>
        public Boolean SendEvent(String name, Object data = null) => this.SendToClients(null, new ZalbevanMessageEvent(name, data));

        /// <summary>Sends the event to one client of the channel; to all when clientId is empty.</summary>
        public Boolean SendEvent(String clientId, String name, Object data) => this.SendToClients(clientId, new ZalbevanMessageEvent(name, data));

        public Boolean SendClientEvent(String clientId, String name, Object data) => this.SendEvent(clientId, name, data);

        private Boolean SendToClients(String clientId, ZalbevanMessageBase message)
        {
            var server = this.Server;
            if (server == null || !this.IsEnabled)
            {
                return false;
            }

            message.ChannelName = this.ChannelName;
            if (!String.IsNullOrEmpty(clientId))
            {
                return server.Send(clientId, message);
            }

            var sent = false;
            foreach (var id in this._clients.Keys)
            {
                sent |= server.Send(id, message);
            }

            return sent;
        }

        internal ZalbevanMessageResponse ProcessRequest(ZalbevanMessageRequest request)
        {
            try
            {
                if (this.TryPreProcessRequest(request, out var preProcessed))
                {
                    return ZalbevanMessageResponse.FromAnswer(request, preProcessed);
                }

                if (ZalbevanMessageMethods.TryGetRequestMethod(this, typeof(ZalbevanMessageHandler), typeof(ZalbevanMessageRequest), request.Name, out var method))
                {
                    return ZalbevanMessageResponse.FromAnswer(request, ZalbevanMessageMethods.Invoke(this, method, request));
                }

                if (this.TryPostProcessRequest(request, out var postProcessed))
                {
                    return ZalbevanMessageResponse.FromAnswer(request, postProcessed);
                }

                Tracer.Warning($"{this.ChannelName}: unknown request '{request.Name}'");
                return ZalbevanMessageResponse.FromError(request, ZalbevanErrorCodes.NotSupported, $"Unknown method '{request.Name}' on channel '{this.ChannelName}'");
            }
            catch (ZalbevanException ex)
            {
                Tracer.Warning($"{this.ChannelName}: {request.Name} failed: {ex.ErrorCode} {ex.Message}");
                return ZalbevanMessageResponse.FromError(request, ex.ErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{this.ChannelName}: {request.Name} failed");
                return ZalbevanMessageResponse.FromError(request, ZalbevanErrorCodes.Unknown, ex.Message);
            }
        }

        internal void ProcessEvent(ZalbevanMessageEvent messageEvent)
        {
            if (!ZalbevanMessageMethods.TryGetEventMethod(this, typeof(ZalbevanMessageHandler), typeof(ZalbevanMessageEvent), messageEvent.Name, out var method))
            {
                Tracer.Trace($"{this.ChannelName}: no method for event '{messageEvent.Name}'");
                return;
            }

            try
            {
                ZalbevanMessageMethods.Invoke(this, method, messageEvent);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{this.ChannelName}: event {messageEvent.Name} failed");
            }
        }
    }
}
