/*
 * Handles WebSocket traffic between the host and out-of-process plugins, served under the /remote
 * path of the shared multi-server. Plugins are registered by name, and a client becomes bound to a
 * plugin only when its init request succeeds; that fills the two client/plugin maps which every
 * outgoing request and event uses to find its target. Outgoing calls build a request tagged with
 * the plugin name, add command parameters and send it. Action text and image replies are cached
 * per plugin, action and parameter until the plugin reports a change. When a bound client closes,
 * its plugin is told the stop is confirmed.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using EvteFen = global::Zalbevan.EvteFen;

    public class RemotePluginMessageHandler : WebSocketMultiServerMessageHandler
    {
        /// <summary>
        /// Replies from GetActionText and GetActionImage, keyed by GetCacheKey; an entry stays
        /// until the matching changed event removes it.
        /// </summary>
        private readonly DictionaryNoCase<String> ActionTextCache = new DictionaryNoCase<String>();
        private readonly DictionaryNoCase<Byte[]> ActionImageCache = new DictionaryNoCase<Byte[]>();
        /// <summary>
        /// Registered plugins by name; AddPlugin replaces any plugin already stored under the same
        /// name.
        /// </summary>
        private readonly DictionaryNoCase<RemotePlugin> Plugins = new DictionaryNoCase<RemotePlugin>();
        /// <summary>
        /// Two-way binding between client ids and plugin names, written only by a successful
        /// InitConnection; CreateRequest and SendPluginEvent read PluginToClientMap, and
        /// OnClientClose reads ClientToPluginMap.
        /// </summary>
        private readonly StringDictionaryNoCase ClientToPluginMap = new StringDictionaryNoCase();
        private readonly StringDictionaryNoCase PluginToClientMap = new StringDictionaryNoCase();

        public const String RootPath = "/remote";
        public const String LogDirectoryName = "ws_remote";

        public RemotePluginMessageHandler(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
        }

        /// <summary>
        /// Start and Stop do no work and always report success.
        /// </summary>
        public override Boolean Start() => true;

        public override Boolean Stop() => true;

        /// <summary>
        /// Builds the address clients connect to; with multi-server port 8080 it is the Helpers
        /// localhost IPv4 address followed by :8080/remote.
        /// </summary>
        public String GetUrl() => $"ws://{Helpers.LocalhostIPv4}:{this.EvteFen.MultiServer.Port}{RootPath}";

        public void AddPlugin(RemotePlugin remotePlugin) => this.Plugins[remotePlugin.Name] = remotePlugin;

        public void RemovePlugin(String pluginName) => this.Plugins.Remove(pluginName);

        /// <summary>
        /// An unknown name throws ZalbevanException; whenever the method returns, the result is
        /// true.
        /// </summary>
        private Boolean TryGetPlugin(String pluginName, out RemotePlugin remotePlugin)
        {
            if (!this.Plugins.TryGetValueSafe(pluginName, out remotePlugin))
            {
                throw new ZalbevanException($"There is no remote plugin registered with [{pluginName}] name");
            }

            return true;
        }

        /// <summary>
        /// Reads the required plugin name from an incoming message and resolves it through
        /// TryGetPlugin, so an unregistered name throws.
        /// </summary>
        private RemotePlugin GetPlugin(DuplexWebSocketMessageBase message)
        {
            var pluginName = message.GetRequiredParameterString(RemotePluginMessageProperty.PluginName);

            return this.TryGetPlugin(pluginName, out var remotePlugin) ? remotePlugin : null;
        }

        /// <summary>
        /// Returns null after logging when no client has bound to the plugin through
        /// InitConnection; otherwise the request targets that client with the plugin name already
        /// set, and callers add their own parameters.
        /// </summary>
        private DuplexWebSocketRequest CreateRequest(String pluginName, String command, Int32 timeout = -1)
        {
            if (this.PluginToClientMap.TryGetValue(pluginName, out var clientId))
            {
                var request = new DuplexWebSocketRequest(clientId, command, timeout)
                {
                    Parameters = { [RemotePluginMessageProperty.PluginName] = pluginName },
                };

                return request;
            }

            Tracer.Error($"Client for plugin [{pluginName}] is not connected");

            return null;
        }

        /// <summary>
        /// Event counterpart of CreateRequest: sends to the plugin's bound client, or only logs
        /// when none is bound.
        /// </summary>
        private void SendPluginEvent(String pluginName, String command, Object parameters)
        {
            if (this.PluginToClientMap.TryGetValue(pluginName, out var clientId))
            {
                var webSocketEvent = new DuplexWebSocketEvent(clientId, command, parameters)
                {
                    Parameters = { [RemotePluginMessageProperty.PluginName] = pluginName },
                };

                this.SendEvent(webSocketEvent);
            }
            else
            {
                Tracer.Error($"Client for plugin [{pluginName}] is not connected");
            }
        }

        /// <summary>
        /// Asks the plugin's client for its action list and hands the decoded model to the plugin,
        /// returning the plugin's result.
        /// </summary>
        public Boolean GetActionList(RemotePlugin remotePlugin)
        {
            var request = this.CreateRequest(remotePlugin.Name, RemoteCommand.GetActionList);
            var response = this.SendRequest(request);
            var data = response.GetDataAsObject<RemotePluginActionListModel>();

            return remotePlugin.OnGetActionList(data);
        }

        /// <summary>
        /// Sends the action id and parameter for the plugin to run; returns silently when the
        /// plugin has no bound client.
        /// </summary>
        internal void ExecuteCommand(String pluginName, String actionId, String actionParameter)
        {
            var request = this.CreateRequest(pluginName, RemoteCommand.ExecuteCommand);
            if (request == null)
            {
                return;
            }

            request.Parameters[RemotePluginMessageProperty.ActionId] = actionId;
            request.Parameters[RemotePluginMessageProperty.ActionParameter] = actionParameter;

            this.SendRequest(request);
        }

        /// <summary>
        /// Works like ExecuteCommand, but for adjustments; ticks is sent as its decimal string, so
        /// -3 becomes "-3".
        /// </summary>
        internal void ExecuteAdjustment(String pluginName, String adjustmentId, String actionParameter, Int32 ticks)
        {
            var request = this.CreateRequest(pluginName, RemoteCommand.ExecuteAdjustment);
            if (request == null)
            {
                return;
            }

            request.Parameters[RemotePluginMessageProperty.AdjustmentId] = adjustmentId;
            request.Parameters[RemotePluginMessageProperty.ActionParameter] = actionParameter;
            request.Parameters[RemotePluginMessageProperty.TicksNumber] = ticks.ToString();
            this.SendRequest(request);
        }

        /// <summary>
        /// Shape of the GetActionText reply data, decoded by GetDataAsObject.
        /// </summary>
        private class ActionTextResponse
        {
            public String Text { get; set; }
        }

        /// <summary>
        /// Handles a plugin's custom event; ItemName is optional, CustomEvent is required, and both
        /// are passed to the plugin.
        /// </summary>
        private void RaisePluginEvent(DuplexWebSocketEvent message)
        {
            var plugin = this.GetPlugin(message);
            var itemName = message.GetParameterString(RemotePluginMessageProperty.ItemName);
            var customEvent = message.GetRequiredParameterString(RemotePluginMessageProperty.CustomEvent);

            plugin.OnRaisePluginEvent(itemName, customEvent);
        }

        /// <summary>
        /// Serves a cached value when the key is present. Otherwise it asks the client and stores
        /// the result under the key, including null when TrySendRequest fails, so the next call
        /// returns the stored value without a new request. When no client is bound, nothing is
        /// stored.
        /// </summary>
        internal String GetActionText(String pluginName, String actionId, String actionParameter)
        {
            if (this.ActionTextCache.TryGetValue(GetCacheKey(pluginName, actionId, actionParameter), out var cachedText))
            {
                return cachedText;
            }

            var request = this.CreateRequest(pluginName, RemoteCommand.GetActionText);
            if (request == null)
            {
                return null;
            }

            request.Parameters[RemotePluginMessageProperty.ActionId] = actionId;
            request.Parameters[RemotePluginMessageProperty.ActionParameter] = actionParameter;
            var actionText = this.TrySendRequest(request, out var response) ? response.GetDataAsObject<ActionTextResponse>().Text : null;

            this.ActionTextCache[GetCacheKey(pluginName, actionId, actionParameter)] = actionText;

            return actionText;
        }

        /// <summary>
        /// Drops the cached text for this action and parameter before notifying the plugin, so the
        /// next GetActionText call fetches fresh text.
        /// </summary>
        private void ActionTextChanged(DuplexWebSocketEvent message)
        {
            var plugin = this.GetPlugin(message);
            var actionId = message.GetRequiredParameterString(RemotePluginMessageProperty.ActionId);
            var actionParameter = message.GetRequiredParameterString(RemotePluginMessageProperty.ActionParameter);

            this.ActionTextCache.Remove(this.GetCacheKey(plugin.Name, actionId, actionParameter));

            plugin.OnActionTextChanged(actionId, actionParameter);
        }

        /// <summary>
        /// Example: plugin Demo, action Mute and parameter on give Demo|Mute|on; a null parameter
        /// interpolates as empty, giving Demo|Mute|.
        /// </summary>
        private String GetCacheKey(String pluginName, String actionId, String actionParameter) => $"{pluginName}|{actionId}|{actionParameter}";

        private class ActionImageResponse
        {
            public Byte[] Image { get; set; }
        }

        /// <summary>
        /// Same cache-then-request flow as GetActionText, using ActionImageCache and the Image
        /// field of the reply.
        /// </summary>
        internal Byte[] GetActionImage(String pluginName, String actionId, String actionParameter)
        {
            if (this.ActionImageCache.TryGetValue(GetCacheKey(pluginName, actionId, actionParameter), out var cachedImage))
            {
                return cachedImage;
            }

            var request = this.CreateRequest(pluginName, RemoteCommand.GetActionImage);
            if (request == null)
            {
                return null;
            }

            request.Parameters[RemotePluginMessageProperty.ActionId] = actionId;
            request.Parameters[RemotePluginMessageProperty.ActionParameter] = actionParameter;
            var actionImage = this.TrySendRequest(request, out var response) ? response.GetDataAsObject<ActionImageResponse>().Image : null;

            this.ActionImageCache[GetCacheKey(pluginName, actionId, actionParameter)] = actionImage;

            return actionImage;
        }

        /// <summary>
        /// Evicts the cached image, so the next GetActionImage asks the client again, then notifies
        /// the plugin.
        /// </summary>
        private void ActionImageChanged(DuplexWebSocketEvent message)
        {
            var plugin = this.GetPlugin(message);
            var actionId = message.GetRequiredParameterString(RemotePluginMessageProperty.ActionId);
            var actionParameter = message.GetRequiredParameterString(RemotePluginMessageProperty.ActionParameter);

            this.ActionImageCache.Remove(this.GetCacheKey(plugin.Name, actionId, actionParameter));

            plugin.OnActionImageChanged(actionId, actionParameter);
        }

        /// <summary>
        /// Binds the sending client to the named plugin once the plugin accepts the module id; a
        /// refusal returns false and leaves both maps unchanged. A later successful init for the
        /// same plugin points PluginToClientMap at the newer client.
        /// </summary>
        private Object InitConnection(DuplexWebSocketRequest message)
        {
            var pluginName = message.GetRequiredParameterString(RemotePluginMessageProperty.PluginName);
            var moduleId = message.GetRequiredParameterString(RemotePluginMessageProperty.ModuleId);

            if (!this.TryGetPlugin(pluginName, out var plugin))
            {
                return false;
            }

            if (!plugin.OnInitConnection(pluginName, moduleId))
            {
                return false;
            }

            this.ClientToPluginMap[message.ClientId] = pluginName;
            this.PluginToClientMap[pluginName] = message.ClientId;

            return true;
        }

        /// <summary>
        /// Reports the failure to the named plugin and replies true; an unregistered name throws
        /// from TryGetPlugin instead.
        /// </summary>
        private Object FailConnection(DuplexWebSocketRequest message)
        {
            var pluginName = message.GetRequiredParameterString(RemotePluginMessageProperty.PluginName);

            if (this.TryGetPlugin(pluginName, out var plugin))
            {
                plugin.OnFailConnection();
            }

            return true;
        }

        /// <summary>
        /// Confirms a stop to the plugin's client as an event with no extra parameters.
        /// </summary>
        public void SendStopPluginEvent(String pluginName) => this.SendPluginEvent(pluginName, RemoteCommand.StopPluginConfirmed, null);

        /// <summary>
        /// A client that never completed InitConnection has no map entry and is ignored here.
        /// </summary>
        protected override void OnClientClose(String clientId)
        {
            if (this.ClientToPluginMap.TryGetValue(clientId, out var pluginName) &&
                this.TryGetPlugin(pluginName, out var plugin))
            {
                plugin.OnStopConfirmed();
            }
        }
    }
}
