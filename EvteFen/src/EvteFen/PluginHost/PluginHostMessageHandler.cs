/*
 * Acts as the host-side client for a remote plugin process over a duplex WebSocket connection.
 * Each public query or command builds a DuplexWebSocketRequest tagged with a
 * PluginHostMessageType, puts plugin, action and parameter names into its string Parameters, sends
 * it through the base SendRequest, and unpacks any reply into model arrays or objects. Traffic in
 * the other direction arrives as DuplexWebSocketEvent objects handled by the two private event
 * methods. One raises PluginActionImageChanged, and the other sets the handle that WaitForPlugins
 * blocks on.
 */
namespace EvteFen.PluginHost
{
    using System.Threading;

    public class PluginHostMessageHandler : DuplexWebSocketServerMessageHandler
    {
        private EventHandler<PluginActionImageChangedEventArgs> _pluginActionImageChanged;

        private readonly RemotePlugin _remotePlugin;
        private readonly String _endpointPath;

        /// <summary>
        /// Starts unsignaled and is set only by PluginsLoadedEvent; nothing here resets it, so once
        /// set every later WaitForPlugins call returns true at once.
        /// </summary>
        private readonly ManualResetEvent _pluginsLoadedEventWaitHandle = new(false);

        public PluginActionModel[] GetPluginActions(String pluginName)
        {
            var request = new DuplexWebSocketRequest(PluginHostMessageType.GetPluginActions);
            request.Parameters[RemotePluginCommon.KeyPluginName] = pluginName;
            var response = this.SendRequest(request);

            return response.GetDataAsArray<PluginActionModel>();
        }

        public PluginActionParameterModel[] GetPluginActionParameters(String pluginName, String actionName)
        {
            var request = new DuplexWebSocketRequest(PluginHostMessageType.GetPluginActionParameters);
            request.Parameters[RemotePluginCommon.KeyPluginName] = pluginName;
            request.Parameters[RemotePluginCommon.KeyActionName] = actionName;
            var response = this.SendRequest(request);

            // With ?. a null response is returned as null without calling GetDataAsArray.
            return response?.GetDataAsArray<PluginActionParameterModel>();
        }

        public void RunCommand(String pluginName, String actionName, String parameterName)
        {
            var request = new DuplexWebSocketRequest(PluginHostMessageType.RunCommand);
            request.Parameters[RemotePluginCommon.KeyPluginName] = pluginName;
            request.Parameters[RemotePluginCommon.KeyActionName] = actionName;
            request.Parameters[RemotePluginCommon.KeyParameterName] = parameterName;
            this.SendRequest(request);
        }

        public void ApplyAdjustment(String pluginName, String actionName, String parameterName, Int32 tickCount)
        {
            var request = new DuplexWebSocketRequest(PluginHostMessageType.ApplyAdjustment);
            request.Parameters[RemotePluginCommon.KeyPluginName] = pluginName;
            request.Parameters[RemotePluginCommon.KeyActionName] = actionName;
            request.Parameters[RemotePluginCommon.KeyParameterName] = parameterName;
            // Parameters hold strings, so the tick count goes as its decimal text, e.g. -3 becomes
            // "-3".
            request.Parameters[RemotePluginCommon.KeyTickCount] = tickCount.ToString();
            this.SendRequest(request);
        }

        public Boolean TryGetActionInfo(String pluginName, String actionName, String parameterName, out RemoteActionInfoItem actionInfo)
        {
            var request = new DuplexWebSocketRequest(PluginHostMessageType.GetActionInfo);
            request.Parameters[RemotePluginCommon.KeyPluginName] = pluginName;
            request.Parameters[RemotePluginCommon.KeyActionName] = actionName;
            request.Parameters[RemotePluginCommon.KeyParameterName] = parameterName;
            if (!this.TrySendRequestAndGetObject<PluginActionInfoModel>(request, out var actionInfoModel))
            {
                actionInfo = null;
                return false;
            }

            // IconBytes carries the icon as Base64 text; null stays null, otherwise
            // Convert.FromBase64String decodes it and throws FormatException on text that is not
            // valid Base64.
            actionInfo = new RemoteActionInfoItem()
            {
                IconText = actionInfoModel.IconText,
                Icon = actionInfoModel.IconBytes == null ? null : Convert.FromBase64String(actionInfoModel.IconBytes)
            };

            return true;
        }

        public event EventHandler<PluginActionImageChangedEventArgs> PluginActionImageChanged
        {
            add
            {
                EventHandler<PluginActionImageChangedEventArgs> handler2;
                var handler = this._pluginActionImageChanged;
                // Lock-free subscribe: snapshot the delegate, build the combined delegate from it,
                // and let CompareExchange store it only if the field still holds the snapshot; if
                // another thread changed it meanwhile, the returned value differs and the loop
                // retries from that value, so no concurrent subscription is lost.
                do
                {
                    handler2 = handler;
                    handler = Interlocked.CompareExchange(ref this._pluginActionImageChanged, handler2 + value, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                EventHandler<PluginActionImageChangedEventArgs> handler2;
                var handler = this._pluginActionImageChanged;
                do
                {
                    handler2 = handler;
                    // Same retry loop as add; removing a handler that was never added leaves the
                    // delegate unchanged, so the first exchange succeeds and the loop ends.
                    handler = Interlocked.CompareExchange(ref this._pluginActionImageChanged, handler2 - value, handler2);
                }
                while (handler != handler2);
            }
        }

        private void PluginActionImageChangedEvent(DuplexWebSocketEvent data)
        {
            var eventArgs = data.GetDataAsObject<PluginActionImageChangedEventModel>().ToEventArgs();
            // Reading the field once into a local keeps a concurrent unsubscribe from turning it
            // null between the check and the call.
            var handler = this._pluginActionImageChanged;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, eventArgs);
            }
        }

        public String EndpointPath => this._endpointPath;

        /// <summary>
        /// The endpoint path is the plugin name lowercased between slashes, e.g. a plugin named
        /// Demo gets "/demo/".
        /// </summary>
        public PluginHostMessageHandler(RemotePlugin remotePlugin)
            => (this._remotePlugin, this._endpointPath) = (remotePlugin, $"/{remotePlugin.Name.ToLower()}/");

        public override Boolean Start()
            => true;

        public override Boolean Stop()
            => true;

        public void SendStopRequest() => this.SendEvent(PluginHostMessageType.Stop);

        public Boolean WaitForPlugins(Int32 millisecondsTimeout)
        {
            // WaitOne returns false when the timeout elapses first; Timeout.Infinite (-1) waits
            // without limit and 0 only tests the current state.
            if (this._pluginsLoadedEventWaitHandle.WaitOne(millisecondsTimeout))
            {
                return true;
            }

            Tracer.Error($"Timed out while waiting for plugins to be load/initialized.");
            return false;
        }

        private void PluginsLoadedEvent(DuplexWebSocketEvent _)
        {
            this._pluginsLoadedEventWaitHandle.Set();
        }

        public PluginInfoModel[] GetPluginInfo()
        {
            var response = this.SendRequest(new DuplexWebSocketRequest(PluginHostMessageType.GetPluginInfo));
            return response.GetDataAsArray<PluginInfoModel>();
        }
    }
}
