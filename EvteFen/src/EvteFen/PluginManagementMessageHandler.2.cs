/*
 * Serves the plugin-management message channel: it builds action lists and plugin summaries for
 * clients, relays action-editor sessions between a client and the plugin manager, runs and
 * registers actions, and passes installer requests through. Each request method reads its inputs
 * from the request, delegates to the plugin manager, its installer or the action executor, and
 * returns the object to send back. OnStart subscribes to installer and action-editor events, and
 * OnStop removes the same subscriptions; the event handlers push client events back out. The
 * action-editor flow depends on one shared map from action name to client id, which is filled on
 * start, cleared on finish and used to route editor events.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public class PluginManagementMessageHandler : EvteFenMessageHandler
    {
        #region AlternativeActions

        /// <summary>
        /// A flat description of one listed action. The name always combines plugin name, action
        /// name and an optional parameter name through ActionString; the two constructors differ
        /// only in whether the display texts and groups come from the action itself or from one of
        /// its parameters.
        /// </summary>
        private class ActionInfo
        {
            public string Name { get; set; }

            public string DisplayName { get; set; }

            public string Description { get; set; }

            public string GroupName { get; set; }

            public string SuperGroupName { get; set; }

            public Boolean IsActionTemplate { get; set; }

            public ActionInfo(string pluginName, PluginAction action)
            {
                // A null parameter name yields an action-level name, as opposed to the
                // per-parameter names built by the other constructor.
                this.Name = ActionString.ToString(pluginName, action.Name, null);
                this.DisplayName = action.DisplayName;
                this.Description = action.Description;
                this.GroupName = action.GroupName;
                this.SuperGroupName = action.SuperGroupName;
                this.IsActionTemplate = action.IsProfileAction;
            }

            public ActionInfo(string pluginName, PluginAction action, PluginActionParameter parameter)
            {
                this.Name = ActionString.ToString(pluginName, action.Name, parameter.Name);
                this.DisplayName = parameter.DisplayName;
                this.Description = parameter.Description;
                this.GroupName = parameter.GroupName;
                this.SuperGroupName = parameter.SuperGroupName;
                // Per-parameter entries take the template flag from their owning action, because
                // parameters carry no profile flag of their own here.
                this.IsActionTemplate = action.IsProfileAction;
            }
        }

        /// <summary>
        /// One entry in the GetPlugins result, built from either a loaded Plugin or a
        /// DisabledPlugin. Both public constructors chain to the private one, which fills the
        /// info-derived fields first; the public constructor then sets the state-specific fields.
        /// </summary>
        private class PluginSummary
        {
            public bool IsEnabled { get; set; }

            public string Name { get; set; }

            public string DisplayName { get; set; }

            public string Description { get; set; }

            public string Author { get; set; }

            public string Copyright { get; set; }

            public string Version { get; set; }

            public string Homepage { get; set; }

            public string Icon16x16 { get; set; }

            public string Icon32x32 { get; set; }

            public string Icon48x48 { get; set; }

            public string Icon256x256 { get; set; }

            public PluginStatusMessage PluginStatus { get; set; }

            public IEnumerable<PluginPreference> PluginPreferences { get; set; }

            public PluginMode[] Modes { get; set; }

            public bool IsApplicationPlugin { get; set; }

            public bool IsAdditionalPlugin { get; set; }

            public DeviceType SupportedDevices { get; set; }

            public bool CanBeUninstalled { get; set; }

            /// <summary>
            /// These get-only properties can be assigned only in the private constructor. They keep
            /// their default values when that constructor finds no matching data.
            /// </summary>
            public bool IsAvailableInMarketplace { get; }

            public bool RequiresAdminInstall { get; }

            public bool RequiresAdminUninstall { get; }

            public bool RequireApplicationCloseOnInstall { get; }

            public bool RequestsUserFeedback { get; }

            public PluginSummary(Plugin plugin, EvteFen evteFen)
                : this(plugin.Info, evteFen)
            {
                this.IsEnabled = true;
                // The status is localized through the application object here, while the display
                // texts below use the plugin's own localization.
                this.PluginStatus = plugin.PluginStatus.Localize(evteFen);
                this.PluginPreferences = plugin.PluginPreferences;
                this.Modes = plugin.GetFlatModes();
                this.IsApplicationPlugin = !plugin.HasNoApplication;
                this.IsAdditionalPlugin = plugin.CanBeUsedAsAdditionalPlugin;
                this.SupportedDevices = plugin.SupportedDevices;
                this.CanBeUninstalled = plugin.IsUnloadable;
                // This runs after the chained constructor has copied the raw DisplayName and
                // Description from the plugin info, so it translates those copied values in place.
                this.DisplayName = plugin.LocalizeString(this.DisplayName);
                this.Description = plugin.LocalizeString(this.Description);
            }

            public PluginSummary(DisabledPlugin disabledPlugin, EvteFen evteFen)
                : this(disabledPlugin.Info, evteFen)
            {
                this.IsEnabled = false;
                // A disabled plugin gets a synthesized Disabled status instead of a live one.
                // Preferences and modes become empty arrays, so callers see empty collections
                // rather than null. IsApplicationPlugin, IsAdditionalPlugin and SupportedDevices
                // are not set and keep their default values.
                this.PluginStatus = new PluginStatusMessage(disabledPlugin.Name, Zalbevan.PluginStatus.Disabled, "Installed but disabled.", null, null);
                this.PluginPreferences = Array.Empty<PluginPreference>();
                this.Modes = Array.Empty<PluginMode>();
                this.CanBeUninstalled = false;
            }

            private PluginSummary(PluginInfo pluginInfo, EvteFen evteFen)
            {
                this.Name = pluginInfo.Name;
                this.Version = pluginInfo.Version;
                this.DisplayName = pluginInfo.DisplayName;
                this.Description = pluginInfo.Description;
                this.Copyright = pluginInfo.Copyright;
                this.Author = pluginInfo.Author;
                this.Homepage = pluginInfo.Homepage;
                // A missing icon produces a null string; the icon fields are never an empty string
                // produced from a missing icon.
                this.Icon16x16 = pluginInfo.Icon16x16?.ToBase64String();
                this.Icon32x32 = pluginInfo.Icon32x32?.ToBase64String();
                this.Icon48x48 = pluginInfo.Icon48x48?.ToBase64String();
                this.Icon256x256 = pluginInfo.Icon256x256?.ToBase64String();

                // Marketplace availability is looked up by plugin name for every summary, whether
                // the plugin is enabled or disabled.
                this.IsAvailableInMarketplace = evteFen.LibraryPackageManager.IsPackageAvailableInMarketplace(this.Name);

                // Without package metadata, the four admin and feedback flags stay false.
                if (evteFen.PluginManager.TryGetPluginLibraryPackageMetadata(pluginInfo.Name, out var metadata))
                {
                    this.RequiresAdminInstall = metadata.RequiresAdminInstall;
                    this.RequiresAdminUninstall = metadata.RequiresAdminUninstall;
                    this.RequireApplicationCloseOnInstall = metadata.RequireApplicationCloseOnInstall;
                    this.RequestsUserFeedback = metadata.RequestsUserFeedback;
                }
            }
        }

        #endregion AlternativeActions

        /// <summary>
        /// Maps an action name to the id of the client that has that action's editor open. It holds
        /// one client per action, so a second start for the same action replaces the first.
        /// SendClientEventByActionName reads this map to decide where editor events go.
        /// </summary>
        private readonly StringDictionaryNoCase m_actionEditorStartsList = new StringDictionaryNoCase();

        public PluginManagementMessageHandler(EvteFen evteFen)
            : base(evteFen, null)
        {
            // The channel name identifies this handler to the base message infrastructure.
            this.ChannelName = "Zalbevan.PluginManagementMessageHandler";
        }

        /// <summary>
        /// Validates the template action before answering: it must exist, be a profile action, and
        /// have the action-editor profile action type. Otherwise the request fails with
        /// NotSupported. On success it returns the name together with the request parameters
        /// serialized by JsonHelpers. The action is not executed or stored.
        /// </summary>
        private object CreateAction(ZalbevanMessageRequest request)
        {
            var actionName = request.GetTemplateActionName();
            var parameters = request.GetDataAsActionParameters();
            var action = this.EvteFen.PluginManager.GetPluginAction(actionName);
            // A null action short-circuits the condition, so its properties are never read.
            if (action == null || action.IsProfileAction == false ||
               action.ProfileActionType.EqualsNoCase(PluginAction.ActionEditorProfileActionType) == false)
            {
                throw new ZalbevanException("Can't create action because action is invalid. Action name passed is: " + actionName, ZalbevanErrorCodes.NotSupported);
            }
            else
            {
                var serializedObject = JsonHelpers.SerializeAnyObject(parameters);
                return new { ActionName = actionName, ActionParameters = serializedObject };
            }
        }

        /// <summary>
        /// Opens an editor session for an action. If a session for the same action is already
        /// recorded, that session is first closed by raising the finished event with apply set to
        /// true. Example: client A starts X and then client B starts X; finished(X, true) fires,
        /// the map now holds X -&gt; B, and later events for X go to B.
        /// </summary>
        private object ReportActionEditorStarted(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var allControlStates = request.GetDataAsActionEditorControlStates();

            if (this.m_actionEditorStartsList.TryGetValue(actionName, out var clientId))
            {
                Tracer.Warning("ActionEditorRequestStart ignored for command " + actionName + " - zalbevan bug.");
                this.EvteFen.PluginManager.InvokeActionEditorFinishedEvent(actionName, true);
            }

            // The client is recorded before the started event is invoked, so editor events for
            // this action that are raised after this point are routed to this client.
            this.m_actionEditorStartsList[actionName] = request.ClientId;
            return this.EvteFen.PluginManager.InvokeActionEditorStartedEvent(actionName, allControlStates);
        }

        /// <summary>
        /// Closes an editor session. A missing start or a mismatched client id is only logged as a
        /// warning. In every case the entry is removed, the finished event is raised and true is
        /// returned. Apply defaults to false when the parameter is absent.
        /// </summary>
        private object ReportActionEditorFinished(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var apply = request.GetParameterBoolean("Apply", false);

            if (this.m_actionEditorStartsList.TryGetValue(actionName, out _) == false)
            {
                Tracer.Warning("PluginManagementMessageHandler.ReportActionEditorFinished missing ActionEditorRequestStart for: " + actionName);
            }
            else if (this.m_actionEditorStartsList.TryGetValue(actionName, out var clientId) == false
                     || clientId.Equals(request.ClientId, StringComparison.Ordinal) == false)
            {
                Tracer.Warning($"PluginManagementMessageHandler.ReportActionEditorFinished: {actionName}, clientId={request.ClientId} must be: {clientId}");
            }

            // After removal, later editor events for this action find no client and are dropped.
            this.m_actionEditorStartsList.Remove(actionName);
            this.EvteFen.PluginManager.InvokeActionEditorFinishedEvent(actionName, apply);
            return true;
        }

        /// <summary>
        /// Passes the current state of every control plus the name of the changed control to the
        /// plugin manager, and returns its result unchanged.
        /// </summary>
        private object ReportActionControlValueChanged(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var allControlStates = request.GetDataAsActionEditorControlStates();
            var controlName = request.GetControlName();
            return this.EvteFen.PluginManager.InvokeActionEditorControlValueChangedEvent(actionName, allControlStates, controlName);
        }

        /// <summary>
        /// Asks the plugin manager for the items of one listbox control, given the state of all
        /// controls, and returns the answer as is.
        /// </summary>
        private object GetActionListboxItems(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var allControlStates = request.GetDataAsActionEditorControlStates();
            var controlName = request.GetControlName();
            return this.EvteFen.PluginManager.InvokeActionEditorListboxItemsRequestedEvent(actionName, allControlStates, controlName);
        }

        /// <summary>
        /// Returns the plugin manager's view of all control states after it has received the
        /// client's current states.
        /// </summary>
        private object GetActionControlsState(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var allControlStates = request.GetDataAsActionEditorControlStates();
            return this.EvteFen.PluginManager.InvokeActionEditorControlsStateRequestedEvent(actionName, allControlStates);
        }

        /// <summary>
        /// Reads one property of a control, given the control's current value, through the plugin
        /// manager.
        /// </summary>
        private object GetActionControlPropertyValue(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controlName = request.GetControlName();
            var controlValue = request.GetControlValue();
            var propertyName = request.GetPropertyName();
            return this.EvteFen.PluginManager.GetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyName);
        }

        /// <summary>
        /// Writes one property of a control through the plugin manager and returns the plugin
        /// manager's result.
        /// </summary>
        private object SetActionControlPropertyValue(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controlName = request.GetControlName();
            var controlValue = request.GetControlValue();
            var propertyName = request.GetPropertyName();
            var propertyValue = request.GetPropertyValue();
            return this.EvteFen.PluginManager.SetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyName, propertyValue);
        }

        /// <summary>
        /// These four handlers only relay plugin-manager editor events to the client that owns the
        /// action's editor. The event args are sent as the payload.
        /// </summary>
        private void OnActionEditorListboxItemsChanged(object sender, PluginActionEditorListboxItemsChangedEventArgs e)
        {
            this.SendClientEventByActionName(e.ActionName, "ActionEditorListboxItemsChanged", e);
        }

        private void OnActionEditorControlsInvalidated(object sender, PluginActionEditorControlsInvalidatedEventArgs e)
        {
            this.SendClientEventByActionName(e.ActionName, "ActionEditorControlsInvalidated", e);
        }

        private void OnActionEditorControlValueChanged(object sender, PluginActionEditorControlValueChangedEventArgs e)
        {
            this.SendClientEventByActionName(e.ActionName, "ActionEditorControlValueChanged", e);
        }

        private void OnActionEditorControlPropertyValueChanged(object sender, PluginActionEditorControlPropertyValueChangedEventArgs e)
        {
            this.SendClientEventByActionName(e.ActionName, "ActionEditorControlPropertyValueChanged", e);
        }

        /// <summary>
        /// Routes an event to the client recorded for the action. When no editor session is
        /// recorded for that action, the event is silently dropped.
        /// </summary>
        protected void SendClientEventByActionName(string actionName, string eventName, Object data)
        {
            if (this.m_actionEditorStartsList.TryGetValue(actionName, out var clientId) == true)
            {
                this.SendClientEvent(clientId, eventName, data);
            }
        }

        /// <summary>
        /// Chooses between three execution paths. Request data means an action-editor action with
        /// parameters. Without data, the registered action of that name is tried first, and only if
        /// the executor reports false does a plain execution follow. The method returns true
        /// whatever the executor does.
        /// </summary>
        private object ExecuteAction(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var numTicks = request.GetNumberOfTicks();
            this.EvteFen.LogiEventTracer.AddEvent("Action editor actions can't be executed", LogiEventTracerEventType.Error, LogiEventTracerEventId.OperationFailed);

            // Data that is present but holds no parameters still ends in the InvalidData exception
            // from GetDataAsActionParameters, so nothing runs.
            if (request.Data != null)
            {
                var parametersList = this.GetDataAsActionParameters(request);
                this.EvteFen.ActionExecutor.ExecuteActionEditorAction(actionName, parametersList, numTicks);
            }
            else if (this.EvteFen.ActionExecutor.ExecuteRegisteredAction(actionName, numTicks) == false)
            {
                this.EvteFen.ActionExecutor.ExecuteAction(actionName, numTicks);
            }

            return true;
        }

        /// <summary>
        /// Registration requires parameters in the request data and throws InvalidData otherwise.
        /// The executor's result is wrapped in an object with an isRegistered field.
        /// </summary>
        private object RegisterAction(ZalbevanMessageRequest request)
        {
            string name = request.GetActionName();
            Dictionary<string, string> parameters = GetDataAsActionParameters(request);
            return new
            {
                isRegistered = EvteFen.ActionExecutor.RegisterAction(name, parameters)
            };
        }

        /// <summary>
        /// The name comes from the required "name" parameter, unlike RegisterAction, which uses
        /// GetActionName.
        /// </summary>
        private object UnregisterAction(ZalbevanMessageRequest request)
        {
            string name = request.GetRequiredParameterString("name");
            return EvteFen.ActionExecutor.UnregisterAction(name);
        }

        /// <summary>
        /// Runs only registered actions. When the executor reports the name as unknown, the request
        /// fails with NotSupported instead of falling back to a plain execution.
        /// </summary>
        private object ExecuteRegisteredAction(ZalbevanMessageRequest request)
        {
            var name = request.GetRequiredParameterString("name");
            var numTicks = request.GetNumberOfTicks();
            this.EvteFen.LogiEventTracer.AddEvent("Action editor actions can't be executed", LogiEventTracerEventType.Error, LogiEventTracerEventId.OperationFailed);

            if (this.EvteFen.ActionExecutor.ExecuteRegisteredAction(name, numTicks) == false)
            {
                throw new ZalbevanException("Action named '" + name + "' is not registered", ZalbevanErrorCodes.NotSupported);
            }
            return true;
        }

        /// <summary>
        /// Returns the parameter dictionary only when it passes the IsNullOrEmpty check. Null data,
        /// a null deserialized object and a failed check all end in the same InvalidData exception,
        /// so callers never receive null.
        /// </summary>
        private Dictionary<string, string> GetDataAsActionParameters(ZalbevanMessageRequest request)
        {
            if (request.Data != null)
            {
                var data = request.GetDataAsObject<ActionParametersData>();
                // The null-conditional guards against GetDataAsObject returning null.
                var parameters = data?.ActionParameters;
                if (parameters.IsNullOrEmpty() == false)
                {
                    return parameters;
                }
            }
            throw new ZalbevanException("Data in the request is not parametrized.", ZalbevanErrorCodes.InvalidData);
        }

        /// <summary>
        /// The expected shape of the request data: an object with an ActionParameters map of string
        /// keys to string values.
        /// </summary>
        private class ActionParametersData
        {
            public Dictionary<string, string> ActionParameters { get; set; }
        }

        /// <summary>
        /// Each subscription here has an exact counterpart in OnStop. A handler added here without
        /// a matching removal there would keep receiving events after the handler is stopped.
        /// </summary>
        protected override bool OnStart()
        {
            this.EvteFen.PluginManager.PluginInstaller.InstallationStarted += this.OnPluginInstallationStarted;
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished += this.OnPluginInstallationFinished;
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged += this.OnPluginApplicationsToCloseListChanged;
            this.EvteFen.PluginManager.ActionEditorListboxItemsChanged += this.OnActionEditorListboxItemsChanged;
            this.EvteFen.PluginManager.ActionEditorControlsInvalidated += this.OnActionEditorControlsInvalidated;
            this.EvteFen.PluginManager.ActionEditorControlValueChanged += this.OnActionEditorControlValueChanged;
            this.EvteFen.PluginManager.ActionEditorControlPropertyValueChanged += this.OnActionEditorControlPropertyValueChanged;
            return true;
        }

        protected override bool OnStop()
        {
            this.EvteFen.PluginManager.PluginInstaller.InstallationStarted -= this.OnPluginInstallationStarted;
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished -= this.OnPluginInstallationFinished;
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged -= this.OnPluginApplicationsToCloseListChanged;
            this.EvteFen.PluginManager.ActionEditorListboxItemsChanged -= this.OnActionEditorListboxItemsChanged;
            this.EvteFen.PluginManager.ActionEditorControlsInvalidated -= this.OnActionEditorControlsInvalidated;
            this.EvteFen.PluginManager.ActionEditorControlValueChanged -= this.OnActionEditorControlValueChanged;
            this.EvteFen.PluginManager.ActionEditorControlPropertyValueChanged -= this.OnActionEditorControlPropertyValueChanged;
            return true;
        }

        /// <summary>
        /// Unlike GetPluginsForInstalledApplications, no default device type is supplied here. The
        /// requesting client's id is passed through to the installer together with the package ids
        /// from the data.
        /// </summary>
        private object GetPluginsForMarketplacePackages(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();

            var requests = request.GetDataAsPackageIdArray();
            return this.EvteFen.PluginManager.PluginInstaller.GetPluginsForMarketplacePackages(request.ClientId, deviceType, requests);
        }

        private object GetPluginsForInstalledApplications(ZalbevanMessageRequest request)
        {
            // DeviceType.None is the default when the request names no device type.
            var deviceType = request.GetDeviceType(DeviceType.None);
            return EvteFen.PluginManager.PluginInstaller.GetPluginsForInstalledApplications(request.ClientId, deviceType);
        }

        /// <summary>
        /// The package id is a required parameter. The call and its result are handled entirely by
        /// the installer.
        /// </summary>
        private object InstallPluginFromMarketplace(ZalbevanMessageRequest request)
        {
            var packageId = request.GetRequiredParameterString("packageId");

            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplace(request.ClientId, packageId);
        }

        /// <summary>
        /// Takes the list of package ids from the request data as a string array and passes it to
        /// the installer in one call.
        /// </summary>
        private object InstallPluginsFromMarketplaceRequest(ZalbevanMessageRequest request)
        {
            var dataAsStringArray = request.GetDataAsStringArray();

            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginsFromMarketplace(request.ClientId, dataAsStringArray);
        }

        /// <summary>
        /// Cancellation is keyed by the client id only; the request carries no package id.
        /// </summary>
        private object CancelPluginInstallationFromMarketplace(ZalbevanMessageRequest request)
        {
            return this.EvteFen.PluginManager.PluginInstaller.CancelPluginInstallationFromMarketplace(request.ClientId);
        }

        private object ParsePluginPackageFile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            return this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFile(request.ClientId, fileName);
        }

        private object InstallPluginFromFile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromFile(request.ClientId, fileName);
        }

        /// <summary>
        /// Installer events carry the id of the requesting client, so only that client receives
        /// them rather than every client.
        /// </summary>
        private void OnPluginInstallationStarted(object sender, PluginInstallerInstallationStartedEventArgs e)
        {
            this.SendClientEvent(e.ClientId, "PluginInstallationStarted", e);
        }

        private void OnPluginInstallationProgress(object sender, PluginInstallerInstallationProgressEventArgs e)
        {
            this.SendClientEvent(e.ClientId, "PluginInstallationProgress", e);
        }

        private void OnPluginInstallationFinished(object sender, PluginInstallerInstallationFinishedEventArgs e)
        {
            this.SendClientEvent(e.ClientId, "PluginInstallationFinished", e);
        }

        /// <summary>
        /// Unlike the installer events, this is broadcast with SendEvent. The payload pairs the
        /// plugin name with a configuration-window model of the freshly fetched plugin.
        /// </summary>
        private void OnPluginLoaded(object sender, PluginLoadedEventArgs e)
        {
            var plugin = EvteFen.PluginManager.GetPlugin(e.PluginName);
            var data = new { name = e.PluginName, plugin = new ConfigurationWindowMessageHandler.PluginInfoModel(plugin, EvteFen) };
            SendEvent("LoadPluginByName", data);
        }

        private object UninstallPlugin(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            return this.EvteFen.PluginManager.PluginInstaller.UninstallPlugin(request.ClientId, pluginName);
        }

        /// <summary>
        /// Broadcasts the unload event args unchanged under the name UnloadPluginByName.
        /// </summary>
        private void OnPluginUnloaded(object sender, PluginUnloadedEventArgs e)
        {
            this.SendEvent("UnloadPluginByName", e);
        }

        /// <summary>
        /// A non-empty packageId parameter takes precedence. Only when it is absent or empty is the
        /// array of package ids read from the request data.
        /// </summary>
        private object StartPluginApplicationsCheck(ZalbevanMessageRequest request)
        {
            var packageId = request.GetParameterString("packageId", null);
            if (String.IsNullOrEmpty(packageId) == false)
            {
                return EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(request.ClientId, packageId);
            }
            else
            {
                var arrayOfPackageIds = request.GetDataAsPackageIdArray();
                return EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(request.ClientId, arrayOfPackageIds);
            }
        }

        private object CancelPluginApplicationsCheck(ZalbevanMessageRequest request)
        {
            // Cancels the check for this client and always answers true.
            EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Cancel(request.ClientId);
            return true;
        }

        /// <summary>
        /// Relays list changes only to the client that started the applications check.
        /// </summary>
        private void OnPluginApplicationsToCloseListChanged(object sender, PluginApplicationsToCloseEventArgs e)
        {
            this.SendClientEvent(e.ClientId, "ApplicationsToCloseListChanged", e);
        }

        /// <summary>
        /// The request data lists plugin names. Both result lists are shared across all plugins in
        /// the request. A plugin that throws is logged and skipped by GetActionsForPlugin, and the
        /// entries already added stay in the result.
        /// </summary>
        private object GetActions(ZalbevanMessageRequest request)
        {
            var pluginNames = request.GetDataAsStringArray();

            var actions = new List<ActionInfo>();
            var zalbevanPluginActions = new List<ActionInfo>();

            foreach (var plugin in EvteFen.PluginManager.EnumeratePlugins(pluginNames))
            {
                GetActionsForPlugin(plugin, actions, zalbevanPluginActions);
            }
            return new { Actions = actions, ZalbevanPluginActions = zalbevanPluginActions };
        }

        /// <summary>
        /// Returns null when the symbol helper reports failure; otherwise returns the symbols it
        /// produced.
        /// </summary>
        private object GetPluginActionSymbols(ZalbevanMessageRequest request)
        {
            var actionNames = request.GetDataAsStringArray();

            var success = ProfileSymbolExtensions.GetActionSymbolsBase64Strings(actionNames, this.EvteFen.PluginManager,
                                                                                out var actionSymbols);
            if (success == false)
            {
                return null;
            }
            return actionSymbols;
        }

        /// <summary>
        /// Like GetPluginActionSymbols, but also returns the duplicates the helper found and the
        /// default symbol, so the client can fill in entries that have no symbol.
        /// </summary>
        private object GetUniquePluginActionSymbols(ZalbevanMessageRequest request)
        {
            var actionNames = request.GetDataAsStringArray();

            var success = ProfileSymbolExtensions.GetUniqueActionSymbolsBase64Strings(actionNames, this.EvteFen.PluginManager,
                                                                                      out var actionSymbols, out var duplicates);
            if (success == false)
            {
                return null;
            }
            return new { ActionSymbols = actionSymbols, Duplicates = duplicates, DefaultSymbol = PluginActionSymbols.DefaultActionSymbolBase64 };
        }

        /// <summary>
        /// Adds the visible actions of one plugin to the shared lists. Parameterless actions give
        /// one entry each. Parameterized actions give one entry per visible parameter.
        /// </summary>
        private void GetActionsForPlugin(Plugin plugin, List<ActionInfo> actions, List<ActionInfo> zalbevanPluginActions)
        {
            try
            {
                var pluginName = plugin.Name;
                var isGenericPlugin = ServiceStrings.IsGenericPlugin(plugin);

                // Only actions that are not hidden and whose supported devices equal
                // DeviceType.All pass. Example: "Save", "Cancel", any name starting with "Set"
                // such as "Settings", and any name starting with "Reset" are all dropped. Generic
                // plugins also lose Command, Options, Change and Modules.
                bool IsActionIncluded(PluginAction pluginAction)
                {
                    if (pluginAction.IsHidden || pluginAction.SupportedDevices != DeviceType.All)
                    {
                        return false;
                    }
                    var name = pluginAction.Name;
                    if (isGenericPlugin)
                    {
                        if (name.EqualsNoCase("Command") || name.EqualsNoCase("Options") || name.EqualsNoCase("Change") || name.EqualsNoCase("Modules"))
                        {
                            return false;
                        }
                    }
                    if (name.EqualsNoCase("Save") || name.EqualsNoCase("Cancel"))
                    {
                        return false;
                    }
                    if (name.StartsWithNoCase("Set") || name.StartsWithNoCase("Reset"))
                    {
                        return false;
                    }
                    return true;
                }

                foreach (var item in plugin.EnumerateActions())
                {
                    PluginActionParameter[] parameters = null;
                    if (!IsActionIncluded(item))
                    {
                        continue;
                    }
                    // Commands go to the Actions list and every other visible action to
                    // ZalbevanPluginActions; both lists are shared across all plugins in one
                    // request.
                    var forwardVisibleActionsTo = actions;
                    if (item.IsCommand == false)
                    {
                        forwardVisibleActionsTo = zalbevanPluginActions;
                    }
                    // A parameterless action becomes one entry whose texts come from the action
                    // itself.
                    if (item.HasParameter == false)
                    {
                        forwardVisibleActionsTo.Add(new ActionInfo(pluginName, item));
                    }
                    else
                    {
                        var name = item.Name;
                        // A reset action looks up the parameters of its adjustment, and its
                        // entries go to the commands list regardless of IsCommand.
                        if (item.IsResetAction())
                        {
                            name = item.GetAdjustmentNameOfResetCommand();
                            forwardVisibleActionsTo = actions;
                        }

                        // The parameters are looked up in order: dynamic commands, then dynamic
                        // adjustments, then the plugin's static parameter values. The ref argument
                        // starts out null.
                        if (plugin.DynamicCommands.TryGetParameterValues(name, ref parameters) == false
                        && plugin.DynamicAdjustments.TryGetParameterValues(name, ref parameters) == false)
                        {
                            parameters = plugin.GetActionParameterValues(name);
                        }
                        // When no source yields parameters, the action contributes no entries at
                        // all.
                        if (parameters != null)
                        {
                            // Parameters are filtered by the same hidden and DeviceType.All rule
                            // that applies to actions.
                            var actionablePluginParameters = parameters
                                                             .Where(
                                                                    (p) =>
                                                                  {
                                                                      if (p.IsHidden == true)
                                                                      {
                                                                          return false;
                                                                      }
                                                                      if (p.SupportedDevices != DeviceType.All)
                                                                      {
                                                                          return false;
                                                                      }
                                                                      return true;

                                                                  });
                            // Entry names use the action's own name, even when the parameters were
                            // looked up under an adjustment name.
                            var actionByParameters = actionablePluginParameters.Select((p) => new ActionInfo(pluginName, item, p));
                            forwardVisibleActionsTo.AddRange(actionByParameters);
                        }
                    }
                }
                TranslateActions(plugin, actions);
                TranslateActions(plugin, zalbevanPluginActions);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so one failing plugin does not fail the
                // whole GetActions request.
                Tracer.Error(ex, $"Getting plugin {plugin.Name} actions failed");
            }
        }

        /// <summary>
        /// Does nothing when the plugin has no Localization. Display and group names go through the
        /// Localization object, while descriptions use the plugin's LocalizeString.
        /// </summary>
        private void TranslateActions(Plugin plugin, List<ActionInfo> actions)
        {
            if (plugin.Localization != null)
            {
                foreach (var actionInfo in actions)
                {
                    actionInfo.DisplayName = plugin.Localization.LocalizeDisplayName(actionInfo.DisplayName);
                    actionInfo.GroupName = plugin.Localization.LocalizeGroupName(actionInfo.GroupName);
                    actionInfo.Description = plugin.LocalizeString(actionInfo.Description);
                }
            }
        }

        /// <summary>
        /// The device type defaults to DeviceType.All. Enabled plugins come first and disabled
        /// plugins are appended after them, each filtered by the same device type.
        /// </summary>
        private object GetPlugins(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType(DeviceType.All);
            var plugins = EvteFen.PluginManager.GetPlugins(deviceType).Select((p) => new PluginSummary(p, EvteFen)).ToList();
            plugins.AddRange(EvteFen.PluginManager.GetDisabledPlugins(deviceType).Select((p) => new PluginSummary(p, EvteFen)));
            return plugins;
        }
    }
}
