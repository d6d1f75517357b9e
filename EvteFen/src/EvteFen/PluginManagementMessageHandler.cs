/*
 * Registers the plugin management channel and connects the plugin manager's and installer's events
 * to the handlers spread across this partial class. The handlers are subscribed in OnStart and the
 * same handlers are unsubscribed in OnStop. The class also drives the action editor.
 * ReportActionEditorStarted records which client has the editor open for an action name,
 * plugin-manager editor events for that name are sent only to that client, and
 * ReportActionEditorFinished clears the record. Execution requests choose between an action editor
 * action with parameters, a registered action by id, and a plain action by name.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class PluginManagementMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Maps an action name to the id of the GUI client whose action editor is open for it, so
        /// each action name has at most one owning client. Entries are set in
        /// ReportActionEditorStarted and removed in ReportActionEditorFinished, and
        /// SendClientEventByActionName reads them to route editor events.
        /// </summary>
        private readonly StringDictionaryNoCase _guiClientsOfNativePluginsRunningCommands = new StringDictionaryNoCase();

        public PluginManagementMessageHandler(EvteFen evteFen)
            : base(evteFen, null)
        {
            // The channel name is set here, after the base constructor has received null as its
            // second argument.
            this.ChannelName = ServiceStrings.PluginManagementChannelName;
        }

        /// <summary>
        /// Every handler added here is removed in OnStop. A handler added to only one of the two
        /// stays attached to the plugin manager after the handler stops.
        /// </summary>
        protected override Boolean OnStart()
        {
            this.EvteFen.PluginManager.PluginLoaded += this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginUnloaded += this.OnPluginUnloaded;
            this.EvteFen.PluginManager.PluginStatusChanged += this.OnPluginStatusChanged;
            this.EvteFen.PluginManager.DeveloperModeChanged += this.OnDeveloperModeChanged;
            this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFileRequest += this.OnParsePluginPackageFileRequest;
            this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplaceRequest += this.OnInstallPluginFromMarketplaceRequest;
            this.EvteFen.PluginManager.PluginInstaller.InstallationStarted += this.OnPluginInstallationStarted;
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished += this.OnPluginInstallationFinished;
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged += this.OnPluginApplicationsToCloseListChanged;
            this.EvteFen.PluginManager.ActionEditorListboxItemsChanged += this.OnActionEditorListboxItemsChanged;
            this.EvteFen.PluginManager.ActionEditorControlsInvalidated += this.OnActionEditorControlsInvalidated;
            this.EvteFen.PluginManager.ActionEditorControlValueChanged += this.OnActionEditorControlValueChanged;
            this.EvteFen.PluginManager.ActionEditorControlPropertyValueChanged += this.OnActionEditorControlPropertyValueChanged;
            return true;
        }

        protected override Boolean OnStop()
        {
            this.EvteFen.PluginManager.PluginLoaded -= this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;
            this.EvteFen.PluginManager.PluginStatusChanged -= this.OnPluginStatusChanged;
            this.EvteFen.PluginManager.DeveloperModeChanged -= this.OnDeveloperModeChanged;
            this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFileRequest -= this.OnParsePluginPackageFileRequest;
            this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplaceRequest -= this.OnInstallPluginFromMarketplaceRequest;
            this.EvteFen.PluginManager.PluginInstaller.InstallationStarted -= this.OnPluginInstallationStarted;
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished -= this.OnPluginInstallationFinished;
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged -= this.OnPluginApplicationsToCloseListChanged;
            this.EvteFen.PluginManager.ActionEditorListboxItemsChanged -= this.OnActionEditorListboxItemsChanged;
            this.EvteFen.PluginManager.ActionEditorControlsInvalidated -= this.OnActionEditorControlsInvalidated;
            this.EvteFen.PluginManager.ActionEditorControlValueChanged -= this.OnActionEditorControlValueChanged;
            this.EvteFen.PluginManager.ActionEditorControlPropertyValueChanged -= this.OnActionEditorControlPropertyValueChanged;
            return true;
        }

        #region Action Editor actions

        /// <summary>
        /// Checks that the named action exists, is a profile action, and has the action editor
        /// profile action type, and throws UnableCreateAction otherwise. Nothing is executed or
        /// stored: the reply only echoes the name with the parameters serialized to JSON.
        /// </summary>
        private Object CreateAction(ZalbevanMessageRequest request)
        {
            var actionName = request.GetTemplateActionName();
            var parameters = request.GetDataAsActionParameters();
            var pluginAction = this.EvteFen.PluginManager.GetPluginAction(actionName);
            if (pluginAction == null
                || pluginAction.IsProfileAction == false
                || pluginAction.ProfileActionType.EqualsNoCase(PluginAction.ActionEditorProfileActionType) == false)
            {
                throw new ZalbevanException(ServiceStrings.UnableCreateAction, ZalbevanErrorCodes.ZalbevanMetadataError);
            }

            var serializedParams = JsonHelpers.SerializeAnyObject(parameters);
            return new { actionName = actionName, serializedParams = serializedParams };
        }

        private Object ReportActionEditorStarted(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controls = request.GetDataAsActionEditorControlStates();

            // If an editor for this action is already recorded, the plugin manager is told that it
            // finished with cancel set to true. Ownership then moves to the new client by
            // overwriting the entry.
            if (this._guiClientsOfNativePluginsRunningCommands.TryGetValue(actionName, out _))
            {
                Tracer.Warning($"Action '{actionName}' is still running by another GUI client and will be finished");
                this.EvteFen.PluginManager.InvokeActionEditorFinishedEvent(actionName, true);
            }

            this._guiClientsOfNativePluginsRunningCommands[actionName] = request.ClientId;
            return this.EvteFen.PluginManager.InvokeActionEditorStartedEvent(actionName, controls);
        }

        private Object ReportActionEditorFinished(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            // Cancel defaults to false when the parameter is absent.
            var cancel = request.GetParameterBoolean(ServiceStrings.Cancel, false);

            // A missing entry, or an entry owned by another client, is only logged. In every case
            // the entry is removed and the finished event is raised with the requested cancel
            // value.
            if (!this._guiClientsOfNativePluginsRunningCommands.TryGetValue(actionName, out String guiClientId))
            {
                // Edge case - should not happen
                Tracer.Warning($"Action '{actionName}' was not running by any GUI client! No events could be still waiting for response");
            }
            else if (!guiClientId.Equals(request.ClientId, StringComparison.InvariantCultureIgnoreCase))
            {
                // Edge case - should not happen
                Tracer.Warning($"Action '{actionName}' that was finishing by client '{request.ClientId}' was running by another GUI client '{guiClientId}'. It can never deliver a response to its client!");
            }

            _ = this._guiClientsOfNativePluginsRunningCommands.Remove(actionName);
            this.EvteFen.PluginManager.InvokeActionEditorFinishedEvent(actionName, cancel);
            return true;
        }

        private Object ReportActionControlValueChanged(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controls = request.GetDataAsActionEditorControlStates();
            var controlName = request.GetControlName();
            // This handler and the editor handlers below only read their arguments from the
            // request and return the plugin manager's result unchanged.
            return this.EvteFen.PluginManager.InvokeActionEditorControlValueChangedEvent(actionName, controls, controlName);
        }

        private Object GetActionListboxItems(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controls = request.GetDataAsActionEditorControlStates();
            var controlName = request.GetControlName();
            return this.EvteFen.PluginManager.InvokeActionEditorListboxItemsRequestedEvent(actionName, controls, controlName);
        }

        private Object GetActionControlsState(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controls = request.GetDataAsActionEditorControlStates();
            return this.EvteFen.PluginManager.InvokeActionEditorControlsStateRequestedEvent(actionName, controls);
        }

        private Object GetActionControlPropertyValue(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controlName = request.GetControlName();
            var controlValue = request.GetControlValue();
            var propertyName = request.GetPropertyName();
            return this.EvteFen.PluginManager.GetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyName);
        }

        private Object SetActionControlPropertyValue(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controlName = request.GetControlName();
            var controlValue = request.GetControlValue();
            var propertyName = request.GetPropertyName();
            var propertyValue = request.GetPropertyValue();
            return this.EvteFen.PluginManager.SetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyName, propertyValue);
        }

        private void OnActionEditorListboxItemsChanged(Object sender, PluginActionEditorListboxItemsChangedEventArgs e)
        {
            this.SendClientEventByActionName(e.ActionName, ServiceStrings.ActionEditorListboxItemsChanged, e);
        }

        private void OnActionEditorControlsInvalidated(Object sender, PluginActionEditorControlsInvalidatedEventArgs e)
        {
            this.SendClientEventByActionName(e.ActionName, ServiceStrings.ActionEditorControlsInvalidated, e);
        }

        private void OnActionEditorControlValueChanged(Object sender, PluginActionEditorControlValueChangedEventArgs e)
        {
            this.SendClientEventByActionName(e.ActionName, ServiceStrings.ActionEditorControlValueChanged, e);
        }

        private void OnActionEditorControlPropertyValueChanged(Object sender, PluginActionEditorControlPropertyValueChangedEventArgs e)
        {
            this.SendClientEventByActionName(e.ActionName, ServiceStrings.ActionEditorControlPropertyValueChanged, e);
        }

        /// <summary>
        /// Events for an action with no recorded editor client are dropped, because there is no
        /// client to address.
        /// </summary>
        protected void SendClientEventByActionName(String actionName, String eventName, Object data)
        {
            if (this._guiClientsOfNativePluginsRunningCommands.TryGetValue(actionName, out var clientId))
            {
                this.SendClientEvent(clientId, eventName, data);
            }
        }

        #endregion

        #region Action Execution actions

        /// <summary>
        /// With request data, the parameters are required and the action runs as an action editor
        /// action. Without data, the name is tried first as a registered action id and then as a
        /// plain action name. The reply is true in every branch; the results of
        /// ExecuteActionEditorAction and ExecuteAction are not checked.
        /// </summary>
        private Object ExecuteAction(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var numberOfTicks = request.GetNumberOfTicks();
            // An info event is added to the event tracer before each execution request.
            this.EvteFen.LogiEventTracer.AddEvent(ServiceStrings.ExecutingNewStartupAction, LogiEventTracerEventType.Info, LogiEventTracerEventId.ZalbevanControlPanel);

            if (request.Data != null)
            {
                var actionParameters = this.GetDataAsActionParameters(request);
                this.EvteFen.ActionExecutor.ExecuteActionEditorAction(actionName, actionParameters, numberOfTicks);
            }
            else if (!this.EvteFen.ActionExecutor.ExecuteRegisteredAction(actionName, numberOfTicks))
            {
                this.EvteFen.ActionExecutor.ExecuteAction(actionName, numberOfTicks);
            }

            return true;
        }

        private Object RegisterAction(ZalbevanMessageRequest request)
        {
            var action = request.GetActionName();
            // Registration needs non-empty parameters; GetDataAsActionParameters throws otherwise.
            // The executor's result is wrapped as { result }.
            var parameters = this.GetDataAsActionParameters(request);
            var result = this.EvteFen.ActionExecutor.RegisterAction(action, parameters);
            return new { result };
        }

        private Object UnregisterAction(ZalbevanMessageRequest request)
        {
            var id = request.GetRequiredParameterString(ServiceStrings.Id);
            return this.EvteFen.ActionExecutor.UnregisterAction(id);
        }

        private Object ExecuteRegisteredAction(ZalbevanMessageRequest request)
        {
            var id = request.GetRequiredParameterString(ServiceStrings.Id);
            var numberOfTicks = request.GetNumberOfTicks();
            this.EvteFen.LogiEventTracer.AddEvent(ServiceStrings.ExecutingNewRegisteredAction, LogiEventTracerEventType.Info, LogiEventTracerEventId.ZalbevanControlPanel);

            // An id the executor does not run becomes a ZalbevanMetadataError instead of a false
            // reply.
            if (this.EvteFen.ActionExecutor.ExecuteRegisteredAction(id, numberOfTicks))
            {
                return true;
            }

            throw new ZalbevanException($"Invalid registered action id: '{id}'", ZalbevanErrorCodes.ZalbevanMetadataError);
        }

        /// <summary>
        /// Returns the parameters only when Data is present, deserializes into
        /// ActionParametersRequest, and holds a non-empty dictionary. Anything else, including an
        /// empty dictionary, throws InvalidPluginActionMessageData.
        /// </summary>
        private Dictionary<String, String> GetDataAsActionParameters(ZalbevanMessageRequest request)
        {
            if (request.Data != null)
            {
                var parametersRequest = request.GetDataAsObject<ActionParametersRequest>();
                // If deserialization gives null, the ?. makes the left side null, and null ==
                // false is false, so the code falls through to the throw.
                if (parametersRequest?.ActionParameters.IsNullOrEmpty() == false)
                {
                    return parametersRequest.ActionParameters;
                }
            }

            throw new ZalbevanException(ServiceStrings.ErrorLocatingActionParameters, ZalbevanErrorCodes.InvalidPluginActionMessageData);
        }

        /// <summary>
        /// The shape the request data is deserialized into: a single dictionary of parameter names
        /// to values.
        /// </summary>
        private class ActionParametersRequest
        {
            public Dictionary<String, String> ActionParameters { get; set; }
        }

        #endregion
    }
}
