namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// One channel of a message server. A request is answered by the handler's method of the request's name
    /// (any access, one parameter taking the request); an event goes to the method of its name taking the event.
    /// The method's return value is the answer; a thrown ZalbevanException gives an error answer with its code.
    /// Before the lookup TryPreProcessRequest may answer instead; a request no method takes goes to
    /// TryPostProcessRequest, and when that declines, the answer is the NotSupported error.
    /// </summary>
    public abstract class ZalbevanMessageHandler
    {
        private static readonly ConcurrentDictionary<Type, Dictionary<String, MethodInfo>> s_requestMethods = new ConcurrentDictionary<Type, Dictionary<String, MethodInfo>>();
        private static readonly ConcurrentDictionary<Type, Dictionary<String, MethodInfo>> s_eventMethods = new ConcurrentDictionary<Type, Dictionary<String, MethodInfo>>();

        private readonly ConcurrentDictionary<String, String> _clients = new ConcurrentDictionary<String, String>();
        private readonly Object _startLock = new Object();

        public String ChannelName { get; set; }

        /// <summary>Seconds SendAndReceiveMessage waits for the answer.</summary>
        public Int32 MessageTimeout { get; set; } = 30;

        public Boolean IsStarted { get; private set; }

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

        /// <summary>The message name of an event raised by a method "OnXxx": "Xxx".</summary>
        protected String GetMessageName(String methodName)
            => methodName != null && methodName.Length > 2 && methodName.StartsWith("On", StringComparison.Ordinal) && Char.IsUpper(methodName[2]) ? methodName.Substring(2) : methodName;

        public String GetClientType(String clientId) => clientId != null && this._clients.TryGetValue(clientId, out var clientType) ? clientType : null;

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
            if (server == null)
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
                    return new ZalbevanMessageResponse(request, preProcessed);
                }

                if (GetMethods(s_requestMethods, this.GetType(), typeof(ZalbevanMessageRequest)).TryGetValue(request.Name ?? String.Empty, out var method))
                {
                    return new ZalbevanMessageResponse(request, Invoke(method, request));
                }

                if (this.TryPostProcessRequest(request, out var postProcessed))
                {
                    return new ZalbevanMessageResponse(request, postProcessed);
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
            if (!GetMethods(s_eventMethods, this.GetType(), typeof(ZalbevanMessageEvent)).TryGetValue(messageEvent.Name ?? String.Empty, out var method))
            {
                Tracer.Trace($"{this.ChannelName}: no method for event '{messageEvent.Name}'");
                return;
            }

            try
            {
                Invoke(method, messageEvent);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{this.ChannelName}: event {messageEvent.Name} failed");
            }
        }

        private Object Invoke(MethodInfo method, ZalbevanMessageBase message)
        {
            try
            {
                return method.Invoke(this, new Object[] { message });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>The handler's methods by name (any case) that take one parameter of the message type; the most derived wins.</summary>
        private static Dictionary<String, MethodInfo> GetMethods(ConcurrentDictionary<Type, Dictionary<String, MethodInfo>> cache, Type handlerType, Type messageType)
            => cache.GetOrAdd(handlerType, type =>
            {
                var methods = new Dictionary<String, MethodInfo>(StringComparer.OrdinalIgnoreCase);
                for (var t = type; t != null && t != typeof(ZalbevanMessageHandler); t = t.BaseType)
                {
                    foreach (var method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var parameters = method.GetParameters();
                        if (parameters.Length == 1 && parameters[0].ParameterType == messageType && !method.IsGenericMethodDefinition && !methods.ContainsKey(method.Name))
                        {
                            methods[method.Name] = method;
                        }
                    }
                }

                return methods;
            });
    }
}
