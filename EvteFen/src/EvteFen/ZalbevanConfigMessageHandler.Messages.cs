/*
 * Tracks which configuration clients are connected, forwards service events to them, and resolves
 * the applications, profiles, layouts and plugins that config requests refer to. Each request with
 * a client id registers that id in caseInsensitiveFlags. SendEvent later broadcasts to every id in
 * that set or targets one of them. A disconnect removes the id, and the last one to leave triggers
 * wizard device cleanup. The lookup helpers turn a missing application, profile, layout or plugin
 * into a ZalbevanException with BadRequest. OnStop detaches the handlers, deletes the clipboard
 * file, removes wizard devices and empties the client set.
 */
namespace EvteFen;

using System;
using System.Collections.Concurrent;

using Zalbevan;
using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan2Devices;
using EvteFen.Devices.Zalbevan7Devices;

public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
{
    /// <summary>
    /// Detaches each handler subscribed below so no manager, downloader or configuration window
    /// event reaches this handler after stopping, then releases the state it owns; it returns true
    /// even when wizard cleanup throws.
    /// </summary>
    protected override Boolean OnStop()
    {
        this.EvteFen.CloudManager.UserLoginStatusChanged -= this.OnCloudUserLoginStatusChanged;
        this.EvteFen.ConfigurationWindow.Stopped -= this.OnConfigurationWindowStopped;
        this.EvteFen.ConfigurationWindow.Activated -= this.OnConfigurationWindowActivated;
        this.EvteFen.ConfigurationWindow.SendEvent -= this.OnConfigurationWindowSendEvent;
        this.EvteFen.LocalizationManager.LanguageChanged -= this.OnCurrentLanguageChanged;
        this.EvteFen.MacAccessibility.PermissionRequired -= this.OnMacAccessibilityPermissionRequired;
        this.EvteFen.MessageCenter.ItemAdded -= this.OnMessageCenterItemAdded;
        this.EvteFen.PluginManager.ActionEditorControlPropertyValueChanged -= this.OnActionEditorControlPropertyValueChanged;
        this.EvteFen.PluginManager.ActionEditorControlValueChanged -= this.OnActionEditorControlValueChanged;
        this.EvteFen.PluginManager.ActionEditorControlsInvalidated -= this.OnActionEditorControlsInvalidated;
        this.EvteFen.PluginManager.ActionEditorListboxItemsChanged -= this.OnActionEditorListboxItemsChanged;
        this.EvteFen.PluginManager.PluginActionsChanged -= this.OnPluginActionsChanged;
        this.EvteFen.PluginManager.PluginActionStateChanged -= this.OnPluginActionStateChanged;
        this.EvteFen.PluginManager.PluginAdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
        this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged -= this.OnPluginApplicationsToCloseListChanged;
        this.EvteFen.PluginManager.PluginInstaller.InstallationFinished -= this.OnPluginInstallationFinished;
        this.EvteFen.PluginManager.PluginInstaller.InstallationStarted -= this.OnPluginInstallationStarted;
        this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplaceRequest -= this.OnInstallPluginFromMarketplaceRequest;
        this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFileRequest -= this.OnParsePluginPackageFileRequest;
        this.EvteFen.PluginManager.PluginLoaded -= this.OnPluginLoaded;
        this.EvteFen.PluginManager.PluginPreferenceChanged -= this.OnPluginPreferenceChanged;
        this.EvteFen.PluginManager.PluginStatusChanged -= this.OnPluginStatusChanged;
        this.EvteFen.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;
        this.EvteFen.ProfileManager.ApplicationChanged -= this.OnApplicationChanged;
        this.EvteFen.ProfileManager.ApplicationDefaultProfileChanged -= this.OnApplicationDefaultProfileChanged;
        this.EvteFen.ProfileManager.ApplicationListChanged -= this.OnApplicationListChanged;
        this.EvteFen.ProfileManager.ApplicationProfileChanged -= this.OnApplicationProfileChanged;
        this.EvteFen.SoftwareUpdateManager.FirmwareUpdateAvailable -= this.OnFirmwareUpdateAvailable;
        this.EvteFen.SoftwareUpdateManager.FirmwareUpdateCompleted -= this.OnFirmwareUpdateCompleted;
        this.EvteFen.SoftwareUpdateManager.FirmwareUpdateProgress -= this.OnFirmwareUpdateProgress;
        this.EvteFen.SoftwareUpdateManager.ZalbevanUpdateAvailable -= this.OnZalbevanUpdateAvailable;
        this.EvteFen.StateManager.DeviceStateAdded -= this.OnDeviceStateAdded;
        this.EvteFen.StateManager.DeviceStateChanged -= this.OnDeviceStateChanged;
        this.EvteFen.StateManager.DeviceStateRemoved -= this.OnDeviceStateRemoved;
        this.EvteFen.StateManager.DeviceSyncRequest -= this.OnDeviceSyncRequest;
        this.EvteFen.StateManager.FollowActiveApplicationModeChanged -= this.OnFollowActiveApplicationModeChanged;
        this.EvteFen.UrlProtocolHandler.Finished -= this.OnUrlProtocolHandlerFinished;
        this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromMarketplaceRequest -= this.OnInstallLibraryPackageFromMarketplaceRequest;
        this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromFileRequest -= this.OnInstallLibraryPackageFromFileRequest;
        this.EvteFen.LibraryPackageManager.InstallProfileFromFileRequest -= this.OnInstallProfileFromFileRequest;
        this.EvteFen.LibraryPackageManager.InstallationFinished -= this.OnLibraryPackageInstallationFinished;
        this.EvteFen.LibraryPackageManager.InstallationStarted -= this.OnLibraryPackageInstallationStarted;
        this.EvteFen.LibraryPackageManager.LibraryPackageContentChanged -= this.OnLibraryPackageContentChanged;
        this.EvteFen.LibraryPackageManager.LibraryPackageListChanged -= this.OnLibraryPackageListChanged;
        this.EvteFen.LibraryPackageManager.LibraryPackageUpdatesAvailable -= this.OnLibraryPackageUpdatesAvailable;
        HttpDownloader.Instance.DownloadFinished -= this.OnDownloadFinished;
        HttpDownloader.Instance.DownloadStarted -= this.OnDownloadStarted;
        HttpDownloader.Instance.ProgressChanged -= this.OnDownloadProgress;
        // Deletes the profile clipboard file as part of stopping, before the wizard devices are
        // removed.
        ProfileClipboardFile.Delete();
        // A failure while removing wizard devices is only logged, so the client set is still
        // cleared and the stop still succeeds.
        try
        {
            this.RemoveWizardDevices();
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, "Wizard device cleanup was interrupted");
        }
        // Emptying the client set means any later broadcast through SendEvent reaches no client.
        this.caseInsensitiveFlags.Clear();
        return true;
    }

    /// <summary>
    /// Registers the sender of every request that carries a client id, then lets the base class
    /// produce the response.
    /// </summary>
    protected override Boolean TryPreProcessRequest(ZalbevanMessageRequest request, out Object response)
    {
        // Requests without a client id are never registered, so that sender receives no broadcast
        // events.
        if (!String.IsNullOrEmpty(request.ClientId))
        {
            // TryAdd returns false for an id that is already present, so the connect message is
            // logged only on a client's first request.
            if (this.caseInsensitiveFlags.TryAdd(request.ClientId, true))
            {
                Tracer.Trace("Config client connected: " + request.ClientId);
            }
        }

        return base.TryPreProcessRequest(request, out response);
    }

    /// <summary>
    /// Ids that were never registered are ignored, so no log line appears and no cleanup runs for
    /// them.
    /// </summary>
    protected override void OnClientDisconnected(String clientId)
    {
        // Remove the client from the list of active clients
        if (this.caseInsensitiveFlags.TryRemove(clientId, out _))
        {
            Tracer.Trace("Config client disconnected: " + clientId);

            // Cleanup wizard devices if no more clients are connected
            if (this.caseInsensitiveFlags.IsEmpty)
            {
                this.RemoveWizardDevices();
            }
        }
    }

    /// <summary>
    /// Relays events raised by the configuration window to all registered clients.
    /// </summary>
    private void OnConfigurationWindowSendEvent(Object sender, ConfigurationWindowSendEventEventArgs e) => this.SendEvent(e.Name, e.Data);

    /// <summary>
    /// A null client id selects the broadcast branch of the overload below.
    /// </summary>
    private void SendEvent(String name, Object data) => this.SendEvent(null, name, data);

    /// <summary>
    /// With a client id, sends only to that client and returns false when it is not registered.
    /// Without one, sends to every registered client and returns true, even when none are
    /// connected.
    /// </summary>
    private Boolean SendEvent(String clientId, String name, Object data)
    {
        if (!String.IsNullOrEmpty(clientId))
        {
            if (!this.caseInsensitiveFlags.ContainsKey(clientId))
            {
                return false;
            }

            this.SendClientEvent(clientId, name, data);

            return true;
        }

        foreach (var client in this.caseInsensitiveFlags.Keys)
        {
            this.SendClientEvent(client, name, data);
        }

        return true;
    }

    #region Request handling

    /// <summary>
    /// Points the configuration window at the requested profile and, for device types that support
    /// mirror mode, also synchronizes the hardware. It always returns true once the profile is
    /// resolved; a missing profile throws before any state changes.
    /// </summary>
    private Object ChangeWorkspace(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var deviceType = profile.DeviceType;
        var applicationName = profile.ApplicationName;
        var profileName = profile.Name;

        this.EvteFen.ConfigurationWindow.SetState(deviceType, applicationName, profileName);

        if (this.EvteFen.StateManager.Synchronizer.SupportsMirrorMode(deviceType))
        {
            var mode = request.GetModeName();
            // The workspace name from the request is passed to the synchronizer as its mirror mode
            // message argument.
            var mirrorModeMessage = request.GetWorkspaceName();
            // The three change flags are read as strings and passed on unchanged; the synchronizer
            // decides how they are interpreted.
            var changeHardwareMode = request.GetRequiredParameterString("changeHardwareMode");
            var changeHardwareProfile = request.GetRequiredParameterString("changeHardwareProfile");
            var changeHardwareApplication = request.GetRequiredParameterString("changeHardwareApplication");

            this.EvteFen.StateManager.Synchronizer.Synchronize(deviceType, applicationName, profileName, mode, mirrorModeMessage,
                changeHardwareMode, changeHardwareProfile, changeHardwareApplication);
        }

        return true;
    }

    /// <summary>
    /// Ignores the request contents and resets only the Wizard window state.
    /// </summary>
    private Object ResetWorkspace(ZalbevanMessageRequest request)
    {
        this.EvteFen.ConfigurationWindow.ResetState(ConfigurationWindowType.Wizard);

        return true;
    }

    #endregion

    #region Handlers for events sent from the service to the configurator

    /// <summary>
    /// Converts the device state into the model type matching its runtime class before
    /// broadcasting. A DeviceState7 is sent as a DeviceState70Model. State types that match none of
    /// the three branches produce no event.
    /// </summary>
    private void OnDeviceStateChanged(Object sender, DeviceStateChangedEventArgs e)
    {
        Object data = null;

        if (e.DeviceState is DeviceState10 state10)
        {
            data = new DeviceState10Model(state10);
        }
        else if (e.DeviceState is DeviceState20 state20)
        {
            data = new DeviceState20Model(state20);
        }
        else if (e.DeviceState is DeviceState7 state7)
        {
            data = new DeviceState70Model(state7);
        }
        else
        {
            return;
        }

        this.SendEvent(Constants.StateChangedEvent, data);
    }

    /// <summary>
    /// Broadcasts the event arguments object itself as the payload.
    /// </summary>
    private void OnDeviceSyncRequest(Object sender, DeviceStateSyncRequestEventArgs e) => this.SendEvent(Constants.StateSynchronizedEvent, e);

    /// <summary>
    /// Clients receive only the device id of the added device, not its full state.
    /// </summary>
    private void OnDeviceStateAdded(Object sender, DeviceStateChangedEventArgs e) => this.SendEvent(Constants.StateAddedEvent, e.DeviceState.DeviceInfo.DeviceId);

    /// <summary>
    /// The wizard device for the removed id is dropped before clients are told the device is gone.
    /// </summary>
    private void OnDeviceStateRemoved(Object sender, DeviceStateRemovedEventArgs e)
    {
        this.RemoveWizardDevice(e.DeviceId);
        this.SendEvent(Constants.StateRemovedEvent, e.DeviceId);
    }

    private void OnFollowActiveApplicationModeChanged(Object sender, FollowActiveApplicationModeChangedEventArgs e) => this.SendEvent(Constants.FollowActiveWorkspaceChangedEvent, e);

    #endregion
    #region Helpers

    /// <summary>
    /// The enum getters below share one rule: a parameter that does not parse gives the enum's
    /// default value instead of an error.
    /// </summary>
    private ProfileLayoutWorkspace20PageType GetPageType(ZalbevanMessageRequest request) => this.GetParameterEnumOrDefault<ProfileLayoutWorkspace20PageType>(request, "pageType");

    private DeviceControlActionType GetActionType(ZalbevanMessageRequest request) => this.GetParameterEnumOrDefault<DeviceControlActionType>(request, "actionType");

    private PluginImageSize GetImageSize(ZalbevanMessageRequest request) => this.GetParameterEnumOrDefault<PluginImageSize>(request, "canvasSize");

    /// <summary>
    /// Parsing ignores case, so "Large" and "large" give the same member. Enum.TryParse also
    /// accepts numeric text, so "5" parses even when no member has that value. Text like "abc" that
    /// matches no member returns default(T), the zero value.
    /// </summary>
    private T GetParameterEnumOrDefault<T>(ZalbevanMessageRequest request, String name)
        where T : struct, IConvertible =>
        Enum.TryParse<T>(request.GetRequiredParameterString(name), true, out var @enum)
            ? @enum
            : default;

    /// <summary>
    /// Reads the device type and application name from the request and resolves them through the
    /// overload below.
    /// </summary>
    private SupportedApplication GetApplication(ZalbevanMessageRequest request)
    {
        var deviceType = request.GetDeviceType();
        var appName = request.GetApplicationName();

        return this.GetApplication(deviceType, appName);
    }

    /// <summary>
    /// A null result from the profile manager becomes a BadRequest exception, so callers never
    /// receive a null application.
    /// </summary>
    private SupportedApplication GetApplication(DeviceType deviceType, String appName)
    {
        var application = this.EvteFen.ProfileManager.GetApplication(deviceType, appName);
        if (application == null)
        {
            throw new ZalbevanException($@"Plugin for device type {deviceType} and application {appName} is missing", ZalbevanErrorCodes.BadRequest);
        }

        return application;
    }

    /// <summary>
    /// Reads device type, application name and profile name from the request and requires that
    /// exact profile to exist.
    /// </summary>
    private ApplicationProfile GetApplicationProfile(ZalbevanMessageRequest request)
    {
        var deviceType = request.GetDeviceType();
        var appName = request.GetApplicationName();
        var profileName = request.GetProfileName();

        return this.GetApplicationProfile(deviceType, appName, profileName);
    }

    /// <summary>
    /// Looks up the default profile name for an application and throws BadRequest when the profile
    /// manager reports none.
    /// </summary>
    private String GetApplicationProfileName(DeviceType deviceType, String appName)
    {
        var profileName = this.EvteFen.ProfileManager.GetDefaultApplicationProfileName(deviceType, appName);
        if (profileName == null)
        {
            throw new ZalbevanException($@"Application profile for device type {deviceType} and application {appName} is missing", ZalbevanErrorCodes.BadRequest);
        }

        return profileName;
    }

    /// <summary>
    /// Turns the profile manager's failed lookup into a BadRequest exception that names all three
    /// keys.
    /// </summary>
    private ApplicationProfile GetApplicationProfile(DeviceType deviceType, String appName, String profileName)
    {
        if (!this.EvteFen.ProfileManager.TryGetApplicationProfile(deviceType, appName, profileName, out var profile))
        {
            throw new ZalbevanException($@"Application profile for device type {deviceType}, application {appName} and profile {profileName} is missing", ZalbevanErrorCodes.BadRequest);
        }

        return profile;
    }

    /// <summary>
    /// The type pattern fails both when the profile has no layout and when it holds a different
    /// layout class; both cases throw the same "Layout is missing" error.
    /// </summary>
    private ProfileLayout10 GetProfileLayout10(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);

        if (!(profile.Layout is ProfileLayout10 layout))
        {
            throw new ZalbevanException($@"Layout is missing for {profile.DeviceType}.{profile.ApplicationName}.{profile.Name}", ZalbevanErrorCodes.BadRequest);
        }

        return layout;
    }

    /// <summary>
    /// Same check as the method above, but the profile must hold a ProfileLayout20.
    /// </summary>
    private ProfileLayout20 GetProfileLayout20(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);

        if (!(profile.Layout is ProfileLayout20 layout))
        {
            throw new ZalbevanException($@"Layout is missing for {profile.DeviceType}.{profile.ApplicationName}.{profile.Name}", ZalbevanErrorCodes.BadRequest);
        }

        return layout;
    }

    /// <summary>
    /// Same check again, requiring a ProfileLayout7; requests for the 70 layout resolve to this
    /// class.
    /// </summary>
    private ProfileLayout7 GetProfileLayout70(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);

        if (!(profile.Layout is ProfileLayout7 layout))
        {
            throw new ZalbevanException($@"Layout is missing for {profile.DeviceType}.{profile.ApplicationName}.{profile.Name}", ZalbevanErrorCodes.BadRequest);
        }

        return layout;
    }

    /// <summary>
    /// Resolves a plugin by name and throws BadRequest when the plugin manager does not know it.
    /// </summary>
    private Plugin GetPlugin(String pluginName)
    {
        if (!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
        {
            throw new ZalbevanException("Plugin " + pluginName + " doesn't exist", ZalbevanErrorCodes.BadRequest);
        }

        return plugin;
    }

    #endregion
}
