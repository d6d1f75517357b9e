/*
 * Handles configuration-window requests and events for profile action images, colors and metadata,
 * service and overlay settings, backup, Bluetooth, languages, telemetry, plugin testing, URLs and
 * web extensions. Each request handler reads its parameters from the ZalbevanMessageRequest, calls
 * into a subsystem reached through this.EvteFen or a singleton, and returns the reply object:
 * true, null, an anonymous result or a model. Bad input is reported by throwing a
 * ZalbevanException with an error code. Event handlers push changes back to clients through
 * SendEvent, or through SendClientEvent when a client id is known. The test-only handlers and
 * events are gated by IsTestAllowed.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.IO;
    using System.Diagnostics;

    using Zalbevan.WebExtensions;

    public partial class ConfigurationWindowMessageHandler :
        EvteFenMessageHandler
    {
        /// <summary>
        /// Validates every state image before applying any of them, then applies them in a second
        /// pass. A bad entry, such as the third of three, throws before the first two reach the
        /// profile. Returns true once every image is set.
        /// </summary>
        private Object SetProfileActionStateImages(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();

            var stateImages = request.GetDataAsArray<StateImage>();

            // An empty array is rejected, so a call always changes at least one state image.
            if (stateImages.Length == 0)
            {
                throw new ZalbevanException("No state images are present!", ZalbevanErrorCodes.InvalidRequestData);
            }

            foreach (var stateImage in stateImages)
            {
                if (stateImage.StateName.IsNullOrEmpty())
                {
                    throw new ZalbevanException("State name is not present!", ZalbevanErrorCodes.InvalidRequestData);
                }

                // The decoded bitmap is kept on the state image so the second pass can use it
                // without decoding again.
                if (stateImage.Image.IsNullOrEmpty() || !BitmapImage.TryCreateFromBase64String(stateImage.Image, out var bitmapImage))
                {
                    throw new ZalbevanException("The image is not present or it's not a valid base64 string!", ZalbevanErrorCodes.InvalidRequestData);
                }

                stateImage.BitmapImage = bitmapImage;

                // A file path is optional. When given, the file must already exist, but it is only
                // checked here and not yet used.
                if (!stateImage.FilePath.IsNullOrEmpty())
                {
                    if (!File.Exists(stateImage.FilePath))
                    {
                        throw new ZalbevanException($"The file {stateImage.FilePath} does not exist!", ZalbevanErrorCodes.InvalidRequestData);
                    }
                }
            }

            foreach (var stateImage in stateImages)
            {
                // A file-backed image is first added to the user image library and then set on the
                // action by path. Without a path, the decoded bitmap is set directly.
                if (!stateImage.FilePath.IsNullOrEmpty())
                {
                    this.EvteFen.LibraryPackageManager.AddFileToUserLibrary(LibraryPackageType.Image, stateImage.FilePath);

                    applicationProfile.SetActionImage(actionName, stateImage.StateName, stateImage.FilePath);
                }
                else
                {
                    applicationProfile.SetActionImage(actionName, stateImage.StateName, stateImage.BitmapImage);
                }
            }

            return true;
        }

        private Object DeleteProfileActionImage(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();
            var stateName = request.GetStateName();

            // Returns whatever the profile reports for the deletion, rather than a fixed true.
            return applicationProfile.DeleteActionImage(actionName, stateName);
        }

        private Object GetProfileActionColor(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();
            var stateName = request.GetStateName();

            return applicationProfile.GetActionColor(actionName, stateName);
        }

        private Object SetProfileActionColor(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();
            var stateName = request.GetStateName();
            // The color is a required unsigned 32-bit parameter. Its bit layout is whatever the
            // profile's SetActionColor expects.
            var color = request.GetRequiredParameterUInt32("Color");

            return applicationProfile.SetActionColor(actionName, stateName, color);
        }

        private Object DeleteProfileActionColor(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();
            var stateName = request.GetStateName();

            return applicationProfile.DeleteActionColor(actionName, stateName);
        }

        /// <summary>
        /// Returns the shared palette singleton itself, so every client receives the same
        /// instance's data.
        /// </summary>
        private Object GetRgbColorPalette(ZalbevanMessageRequest request)
        {
            return RgbColorPalette.Instance;
        }

        /// <summary>
        /// Metadata is stored in the profile as a JSON string and is turned back into an object for
        /// the reply.
        /// </summary>
        private Object GetProfileActionMetadata(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();
            var metadataName = request.GetMetadataName();

            var metadata = applicationProfile.GetActionMetadata(actionName, metadataName);
            // Null is returned both when no metadata exists and when the stored text cannot be
            // deserialized, so the client cannot tell the two cases apart.
            if (metadata == null)
            {
                return null;
            }

            if (!JsonHelpers.TryDeserializeAnyObject<Object>(metadata, out var metadataObj))
            {
                return null;
            }
            return metadataObj;
        }

        /// <summary>
        /// The request's Data is serialized to a JSON string, which the profile stores under the
        /// action and metadata name.
        /// </summary>
        private Object SetProfileActionMetadata(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();
            var metadataName = request.GetMetadataName();
            String metadata = null;
            // A serialization failure is reported as RequestedCommandFailure, not
            // InvalidRequestData.
            if (!JsonHelpers.TrySerializeAnyObject(request.Data, ref metadata))
            {
                throw new ZalbevanException("An invalid request received!", ZalbevanErrorCodes.RequestedCommandFailure);
            }

            return applicationProfile.SetActionMetadata(actionName, metadataName, metadata);
        }

        private Object DeleteProfileActionMetadata(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();
            var metadataName = request.GetMetadataName();

            return applicationProfile.DeleteActionMetadata(actionName, metadataName);
        }

        /// <summary>
        /// Records the client type from its user agent, refreshes the tray icon in the background
        /// and replies at once with a fresh service state model.
        /// </summary>
        private Object GetServiceState(ZalbevanMessageRequest request)
        {
            var userAgent = request.GetParameterString("UserAgent");

            Tracer.Trace($"ConfigurationWindowHandler> User agent received: '{userAgent}'.");
            this.SetClientType(request.ClientId, userAgent);

            // The tray icon check runs as a separate long-running task. The reply is therefore
            // returned without waiting for the installation check or the icon update.
            Helpers.StartNewTask(() =>
            {
                // Everytime a new Configuration UI is started we need get latest state about the ZalbevanLive app to be able to show/hide the tray icon.
                NativeApi.GetNativeGui().ShowTrayIcon(Helpers.IsZalbevanApplicationInstalled());
            }, TaskCreationOptions.LongRunning);

            return this.CreateServiceStateModel();
        }

        /// <summary>
        /// Builds a new ServiceStateModel from the current EvteFen state each time, so each caller
        /// gets a current snapshot.
        /// </summary>
        private Object CreateServiceStateModel()
        {
            return new ServiceStateModel(this.EvteFen);
        }

        /// <summary>
        /// Applies one named service setting and then redraws devices.
        /// </summary>
        private Object SetServiceSettings(ZalbevanMessageRequest request)
        {
            var settingName = request.GetSettingName();

            switch (settingName)
            {
                case "AlwaysShowEncoderPage":
                    ZalbevanSettings.Instance.SetAlwaysShowEncoderPage(request.GetSettingValueAsBoolean());
                    break;

                // An unrecognized name throws before the redraw, so devices are redrawn only after
                // a recognized setting was applied.
                default:
                    throw new ZalbevanException($"Failed to set the service setting with name '{settingName}' because the setting is unrecognized!", ZalbevanErrorCodes.InvalidRequestData);
            }

            this.EvteFen.StateManager.RedrawDevices(DeviceType.ActionsDefined);

            return true;
        }

        /// <summary>
        /// Returns the result of EvteFen.RestartService unchanged as the reply.
        /// </summary>
        private Object RestartService(ZalbevanMessageRequest request)
        {
            return this.EvteFen.RestartService();
        }

        /// <summary>
        /// The same IsEnabled flag is applied to both Overlay and Overlay72, so the two overlays
        /// cannot be set apart through this request.
        /// </summary>
        private Object SetOverlaySettings(ZalbevanMessageRequest request)
        {
            var settings = request.GetDataAsObject<OverlaySettingsModel>();

            this.EvteFen.Overlay.IsEnabled = settings.IsEnabled;
            this.EvteFen.Overlay72.IsEnabled = settings.IsEnabled;

            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Settings, ScarifTelemetryEventId.StandAloneOverlayStateChanged);
            // The telemetry event records the new state as a number: 1 for enabled and 0 for
            // disabled.
            telemetryEvent.AddNumericProperty("IsEnabled", settings.IsEnabled ? 1 : 0);
            telemetryEvent.Track();

            return true;
        }

        private Object SetApplicationBackupSettings(ZalbevanMessageRequest request)
        {
            var applicationBackupSettings = request.GetDataAsObject<ApplicationBackupSettingsModel>();

            // The schedule arrives as text and must parse into ApplicationBackupSchedule. If it
            // fails, the method throws before either backup property is changed.
            if (!applicationBackupSettings.Schedule.TryGetEnumValue<ApplicationBackupSchedule>(out var schedule))
            {
                throw new ZalbevanException($"Failed to set application backup settings because the schedule '{applicationBackupSettings.Schedule}' is not valid!", ZalbevanErrorCodes.InvalidRequestData);
            }

            // The schedule is assigned before the directory path. The path is taken as given,
            // without any check here.
            this.EvteFen.ProfileManager.ApplicationBackup.Schedule = schedule;
            this.EvteFen.ProfileManager.ApplicationBackup.DirectoryPath = applicationBackupSettings.DirectoryPath;

            return true;
        }

        private Object EnableServiceAutoStartup(ZalbevanMessageRequest request)
        {
            var enable = request.GetEnable();

            this.EvteFen.EnableServiceAutoStartup(enable);

            return true;
        }

        /// <summary>
        /// Returns null when the device manager reports failure, and otherwise a new service state
        /// model so the client can refresh its view.
        /// </summary>
        private Object EnableBluetooth(ZalbevanMessageRequest request)
        {
            var enable = request.GetEnable();

            if (!this.EvteFen.EvteFen2.DeviceManager.EnableBluetooth(enable))
            {
                return null;
            }

            return this.CreateServiceStateModel();
        }

        private Object PairBluetoothDevice(ZalbevanMessageRequest request)
        {
            var serialNumber = request.GetSerialNumber();
            // Pair is a required boolean. The same call pairs the device when it is true and
            // unpairs it when it is false.
            var pair = request.GetRequiredParameterBoolean("Pair");

            if (!this.EvteFen.EvteFen2.DeviceManager.PairBluetoothDevice(serialNumber, pair))
            {
                return null;
            }

            return this.CreateServiceStateModel();
        }

        private Object SetCurrentLanguage(ZalbevanMessageRequest request)
        {
            var language = request.GetLanguage();

            return this.EvteFen.LocalizationManager.SetCurrentLanguage(language);
        }

        /// <summary>
        /// Replies with the plugin's current language together with the languages it supports.
        /// </summary>
        private Object GetCurrentPluginLanguage(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();

            var language = this.EvteFen.LocalizationManager.GetPluginLanguage(pluginName);
            var supportedLanguages = this.EvteFen.LocalizationManager.GetSupportedLanguages(pluginName);

            return new { PluginName = pluginName, Language = language, SupportedLanguages = supportedLanguages };
        }
        /// <summary>
        /// Tries to set the user's language for a plugin. The reply carries the language read back
        /// afterwards, not the requested one, so on failure it shows the language still in effect.
        /// </summary>
        private Object SetCurrentPluginLanguage(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            var language = request.GetLanguage();

            var success = this.EvteFen.LocalizationManager.SetUserPluginLanguage(pluginName, language);

            var currentLanguage = this.EvteFen.LocalizationManager.GetPluginLanguage(pluginName);

            var supportedLanguages = this.EvteFen.LocalizationManager.GetSupportedLanguages(pluginName);

            return new { Success = success, PluginName = pluginName, Language = currentLanguage, SupportedLanguages = supportedLanguages };
        }

        /// <summary>
        /// Without a plugin name, the change is global and is sent once with no plugin or
        /// application.
        /// </summary>
        private void OnCurrentLanguageChanged(Object sender, LanguageChangedEventArgs e)
        {
            if (String.IsNullOrEmpty(e.PluginName))
            {
                this.SendCurrentLanguage(e.Language, null, null);   // Language changed
                return;
            }

            // A plugin change is sent once per distinct application name found across all
            // supported device types. For example, if two device types map the plugin to the same
            // application, only one message is sent.
            var deviceAppIds = new List<string>();

            foreach (var deviceType in SupportedDevices.DeviceTypes)
            {
                var deviceAppId = this.EvteFen.ProfileManager.GetApplicationByPluginName(deviceType, e.PluginName)?.Name;

                // Duplicates are detected with ContainsNoCase before an application name is added
                // and sent.
                if (!deviceAppIds.ContainsNoCase(deviceAppId))
                {
                    deviceAppIds.Add(deviceAppId);
                    {
                        this.SendCurrentLanguage(e.Language, e.PluginName, deviceAppId);
                    }
                }
            }
        }

        /// <summary>
        /// Reports the virtual plugin's name and its default, current and supported application
        /// languages. The anonymous object takes its property names from those members.
        /// </summary>
        private Object GetPluginApplicationLanguage(ZalbevanMessageRequest request)
        {
            var virtualPlugin = this.GetVirtualPlugin(request);

            return new {
                virtualPlugin.Name,
                virtualPlugin.DefaultApplicationLanguage,
                virtualPlugin.CurrentApplicationLanguage,
                virtualPlugin.SupportedApplicationLanguages };
        }

        /// <summary>
        /// Applies the requested application language to the virtual plugin and returns the success
        /// flag with the resulting language state, read after the change.
        /// </summary>
        private Object SetPluginApplicationLanguage(ZalbevanMessageRequest request)
        {
            var virtualPlugin = this.GetVirtualPlugin(request);

            var language = request.GetLanguage();

            var success = virtualPlugin.SetCurrentApplicationLanguage(language);

            return new {
                Success = success,
                virtualPlugin.Name,
                virtualPlugin.DefaultApplicationLanguage,
                virtualPlugin.CurrentApplicationLanguage,
                virtualPlugin.SupportedApplicationLanguages };
        }

        private Object EnableTelemetry(ZalbevanMessageRequest request)
        {
            var enable = request.GetEnable();

            // The configuration window type is passed along with the flag, so the setting is
            // applied for that window type.
            ScarifTelemetry.Instance.EnableTelemetry(CommandLineArgument.ConfigurationWindowType, enable);

            return true;
        }

        private Object SetPersonalDataConsent(ZalbevanMessageRequest request)
        {
            var enable = request.GetEnable();

            ScarifTelemetry.Instance.SetPersonalDataConsent(enable);

            return true;
        }

        /// <summary>
        /// The window is closed first, then the extra command-line argument is stored, then the
        /// window is opened again. The argument is therefore in place before Open runs.
        /// </summary>
        private Object RestartConfigurationUI(ZalbevanMessageRequest request)
        {
            var commandLineArgument = request.GetParameterString("CommandLineArgument");

            // Restart always!
            this.EvteFen.ConfigurationWindow.Close(CommandLineArgument.ConfigurationWindowType);
            this.EvteFen.SetAdditionalConfigurationWindowCommandLineArgument(commandLineArgument);
            this.EvteFen.ConfigurationWindow.Open();

            return true;
        }

        private Object ConfigurationUIReady(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();

            // The ready notification is keyed by the window type derived from the client type.
            this.EvteFen.ConfigurationWindow.OnReadyMessageReceived(request.GetConfigurationWindowTypeFromClientType());

            return true;
        }

        /// <summary>
        /// Rating, title and comments are all required parameters. A missing one fails before any
        /// feedback is sent.
        /// </summary>
        private Object SendUserFeedback(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();

            var rating = request.GetRequiredParameterInt32("Rating");
            var title = request.GetRequiredParameterString("Title");
            var comments = request.GetRequiredParameterString("Comments");

            ScarifTelemetry.Instance.SendPluginUserFeedback(pluginName, rating, title, comments);

            return true;
        }

        private void OnPluginActionsChanged(Object sender, PluginActionsChangedEventArgs e)
        {
            this.SendEvent(EventName.PluginActionsChanged, e);
        }

        /// <summary>
        /// The plugin status is localized before it is sent to clients. Action images are then
        /// announced as changed, because the plugin's status can affect how its actions are shown.
        /// </summary>
        private void OnPluginStatusChanged(Object sender, PluginStatusChangedEventArgs e)
        {
            this.SendEvent(EventName.PluginStatusChanged, new PluginStatusChangedEventArgs(e.PluginStatus.Localize(this.EvteFen)));

            this.SendProfileActionImagesChangedEvent(e.PluginStatus.PluginName);
        }

        /// <summary>
        /// Works only when the applicationProfileInfo field is set and its profile can be found.
        /// Otherwise it returns without sending anything.
        /// </summary>
        private void SendProfileActionImagesChangedEvent(String pluginName)
        {
            if (this.applicationProfileInfo == null ||
                !this.EvteFen.ProfileManager.TryGetApplicationProfile(this.applicationProfileInfo, out var applicationProfileToSpringBack))
            {
                return;
            }

            // Errors are traced rather than thrown, because this runs inside an event handler.
            try
            {
                var actionNames = applicationProfileToSpringBack.GetPluginActionNames(pluginName);

                this.SendEvent(EventName.ProfileActionImagesChanged, new ProfileActionImagesChangedEventArgs(this.applicationProfileInfo, actionNames));
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to send a 'ProfileActionImagesChanged' event!");
            }
        }

        private void OnPluginPreferenceChanged(Object sender, PluginPreferenceChangedEventArgs e)
        {
            this.SendEvent(EventName.PluginPreferenceChanged, e);
        }

        /// <summary>
        /// Replies with an object holding a single IsPermissionGranted flag.
        /// </summary>
        private Object GetAccessibilityPermissionState(ZalbevanMessageRequest request)
        {
            var isPermissionGranted = this.EvteFen.MacAccessibility.IsPermissionGranted();

            return new { IsPermissionGranted = isPermissionGranted };
        }

        private void OnMacAccessibilityPermissionRequired(Object sender, EventArgs e)
        {
            this.SendEvent(EventName.MacAccessibilityPermissionRequired);
        }

        /// <summary>
        /// Test-only. Throws unless IsTestAllowed holds.
        /// </summary>
        private Object RunPluginAction(ZalbevanMessageRequest request)
        {
            this.CheckTestAllowed();

            var actionName = request.GetActionName();
            var diff = request.GetDiff();

            // Without request Data, the action runs by name with the diff. With Data, the data is
            // read as action parameters and run through the action editor path.
            if (request.Data == null)
            {
                this.EvteFen.ActionExecutor.ExecuteAction(actionName, diff);
            }
            else
            {
                var actionParameters = request.GetDataAsActionParameters();

                this.EvteFen.ActionExecutor.ExecuteActionEditorAction(actionName, actionParameters, diff);
            }

            return true;
        }

        /// <summary>
        /// Test-only. Returns null when the plugin manager has no adjustment value for the action,
        /// and otherwise the action name with its value.
        /// </summary>
        private Object GetPluginAdjustmentValue(ZalbevanMessageRequest request)
        {
            this.CheckTestAllowed();

            var actionName = request.GetActionName();

            if (!this.EvteFen.PluginManager.TryGetPluginAdjustmentValue(actionName, out var adjustmentValue))
            {
                return null;
            }

            return new
            {
                ActionName = actionName,
                AdjustmentValue = adjustmentValue
            };
        }

        /// <summary>
        /// Test-only. Returns the current state of a multi-state action, or throws when the action
        /// is missing, is not multi-state, or has no resolvable state.
        /// </summary>
        private Object GetCurrentActionState(ZalbevanMessageRequest request)
        {
            this.CheckTestAllowed();

            var actionName = request.GetActionName();

            // Wrapping the name in ActionString gives access to its ActionParameter, which the
            // dynamic command path uses.
            var action = new ActionString(actionName);

            if (!this.EvteFen.PluginManager.TryGetPluginAction(action, out var pluginAction))
            {
                throw new ZalbevanException($"The action '{action}' is not available!", ZalbevanErrorCodes.UnavailableAction);
            }

            if (!pluginAction.IsMultiStateAction())
            {
                throw new ZalbevanException("Failed to get the current state because the action is not a multi-state action!", ZalbevanErrorCodes.InvalidRequestData);
            }

            PluginMultistateDynamicCommandState currentState = null;

            // A dynamic command gets its state from the parameter inside the action string. An
            // action editor command needs the profile action's stored parameters, so it also
            // requires the action to exist in the request's profile.
            if (pluginAction is PluginMultistateDynamicCommand multistateDynamicCommand)
            {
                if (multistateDynamicCommand.HasStates())
                {
                    currentState = multistateDynamicCommand.GetCurrentState(action.ActionParameter);
                }
            }
            else
            {
                if (pluginAction is MultistateActionEditorCommand multistateActionEditorActionCommand &&
                    multistateActionEditorActionCommand.HasStates() &&
                    this.GetApplicationProfile(request).TryGetProfileAction(action, out var profileAction))
                {
                    currentState = multistateActionEditorActionCommand.GetCurrentState(profileAction.ActionParameters);
                }
            }

            // A null state at this point covers commands without states and editor actions missing
            // from the profile. Both end in the throw below.
            if (currentState != null)
            {
                return new
                {
                    ActionName = actionName,
                    CurrentState = currentState
                };
            }

            throw new ZalbevanException($"Failed to get the current state because no state found!", ZalbevanErrorCodes.RequestedCommandFailure);
        }

        /// <summary>
        /// Forwards state changes only when IsTestAllowed holds, matching the gating of the test
        /// request handlers.
        /// </summary>
        private void OnPluginActionStateChanged(Object sender, PluginActionStateChangedEventArgs e)
        {
            if (this.IsTestAllowed())
            {
                this.SendEvent(EventName.PluginActionStateChanged, e);
            }
        }

        /// <summary>
        /// With a PluginName parameter, reports just that plugin, or throws if it is unknown. With
        /// a null or empty name, reports every plugin.
        /// </summary>
        private Object GetPluginActions(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetParameterString("PluginName");

            IEnumerable<Plugin> plugins;

            if (!String.IsNullOrEmpty(pluginName))
            {
                if (!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
                {
                    throw new ZalbevanException($"Plugin '{pluginName}' is not available!", ZalbevanErrorCodes.UnavailableAction);
                }

                plugins = new[] { plugin };
            }
            else
            {
                plugins = this.EvteFen.PluginManager.Plugins;
            }

            var pluginModels = new List<PluginInfoModel>();

            var pluginActionNamesModels = new List<ActionModel2>();

            // Both lists are filled in the same order: each plugin's info model is added, followed
            // by all of its action models.
            foreach (var plugin in plugins)
            {
                pluginModels.Add(new PluginInfoModel(plugin, this.EvteFen));

                pluginActionNamesModels.AddRange(this.EnumeratePluginActionModels(plugin));
            }

            return new { Plugins = pluginModels, PluginActions = pluginActionNamesModels };
        }

        /// <summary>
        /// Returns true when WeAreInside holds. Otherwise it returns true only when a debugger is
        /// attached and the build is a debug build. For example, a release build with a debugger
        /// attached gives false.
        /// </summary>
        private Boolean IsTestAllowed()
        {
            return ServiceHelpers.WeAreInside()
                ? true
                : Helpers.IsDebuggerAttached()
                    ? Helpers.IsDebugBuild()
                    : false;
        }

        /// <summary>
        /// Turns a false IsTestAllowed into a NotSupported exception, so a gated handler stops
        /// before it does any work.
        /// </summary>
        private void CheckTestAllowed()
        {
            if (!this.IsTestAllowed())
            {
                throw new ZalbevanException($"This functionality is supported only in the debugging environment!", ZalbevanErrorCodes.NotSupported);
            }
        }

        /// <summary>
        /// The client id is passed with the URL so that OnUrlProtocolHandlerFinished can send the
        /// result back to the same client.
        /// </summary>
        private Object ProcessZalbevanUrl(ZalbevanMessageRequest request)
        {
            var urlAddress = request.GetRequiredParameterString("UrlAddress");

            return this.EvteFen.UrlProtocolHandler.ExecuteUrl(urlAddress, request.ClientId);
        }

        /// <summary>
        /// Sends the event only to the client identified in the event arguments, not to every
        /// client.
        /// </summary>
        private void OnUrlProtocolHandlerFinished(Object sender, UrlProtocolHandlerFinishedEventArgs e)
        {
            this.SendClientEvent(e.ClientId, EventName.UrlProtocolHandlerFinished, e);
        }

        /// <summary>
        /// Installation is tied to the requesting client. OnWebExtensionInstallationFinished later
        /// sends the outcome back to that client.
        /// </summary>
        private Object InstallWebExtension(ZalbevanMessageRequest request)
        {
            var browserType = request.GetBrowserName();

            return this.EvteFen.WebExtensionManager.InstallWebExtension(request.ClientId, browserType);
        }

        private Object UninstallWebExtension(ZalbevanMessageRequest request)
        {
            var browserType = request.GetBrowserName();

            return this.EvteFen.WebExtensionManager.UninstallWebExtension(request.ClientId, browserType);
        }

        private void OnWebExtensionInstallationFinished(Object sender, WebExtensionInstallationFinishedEventArgs e)
        {
            this.SendClientEvent(e.ClientId, EventName.WebExtensionInstallationFinished, e);
        }

        /// <summary>
        /// Returns whether the device manager has any devices, and traces a warning when it has
        /// none.
        /// </summary>
        private Boolean IsWizardModePossible()
        {
            var enable = this.EvteFen.EvteFen2.DeviceManager.HasDevices();

            if (!enable)
            {
                Tracer.Warning("IsWizardModePossible; true is returned also when no devices are connected!");
            }

            return enable;
        }
    }
}
