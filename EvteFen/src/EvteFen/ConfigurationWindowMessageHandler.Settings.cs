/*
 * Request handlers and event forwarders for the configuration window's message channel. Each
 * request method reads named parameters or data from a ZalbevanMessageRequest and calls a profile,
 * a manager on this.EvteFen, or a singleton such as ScarifTelemetry or ZalbevanSettings. The value
 * it returns (true, a model, an anonymous object or null) is the reply. The void On... methods
 * pass raised events on to clients through SendEvent or SendClientEvent. The test-only action
 * methods call CheckTestAllowed before doing anything. SendProfileActionImagesChangedEvent depends
 * on the currentProfileInfo field held by the class.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;
    using static EvteFen;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        // Action Image/State Methods -----------------------------------------------

        #region Action Image/State Methods

        private object SetProfileActionStateImages(ZalbevanMessageRequest message)
        {
            // Images are handled in two passes: the first checks every entry and the second
            // applies them. If the third of three entries names a missing file, the exception
            // comes before any SetActionImage call, so the profile is left as it was.
            var applicationProfile = this.GetApplicationProfile(message);
            var actionName = message.GetActionName();
            var imageInfos = message.GetDataAsArray<ActionImageModel>();

            // An empty array is rejected instead of being treated as a no-op.
            if(imageInfos.Length == 0)
            {
                throw new ZalbevanException("No images provided");
            }

            // Validate all images and create bitmap images

            foreach(var imageInfo in imageInfos)
            {
                // Each entry needs a state name, because images are stored per action state.
                if(imageInfo.StateName.IsNullOrEmpty())
                {
                    throw new ZalbevanException("Command state name is missing");
                }

                // The Base64 image must decode even when a FilePath is also given, so every entry
                // carries a valid bitmap whichever branch applies it later.
                if(imageInfo.Image.IsNullOrEmpty() ||
                   !BitmapImage.TryCreateFromBase64String(imageInfo.Image, out var bitmapImage))
                {
                    throw new ZalbevanException("Unable to create image from Base64 string");
                }

                // The decoded bitmap is kept on the model so the second pass can use it without
                // decoding again.
                imageInfo.BitmapImage = bitmapImage;

                // Entries without a file path have nothing on disk to check.
                if(imageInfo.FilePath.IsNullOrEmpty())
                {
                    continue;
                }

                // File existence is checked here, in the validation pass, so a missing file aborts
                // the request before any file is added to the library.
                if(!File.Exists(imageInfo.FilePath))
                {
                    throw new ZalbevanException($"File \"{imageInfo.FilePath}\" does not exist");
                }
            }

            // Upload files as necessary and apply the image set

            foreach(var imageInfo in imageInfos)
            {
                // With no file path, the in-memory bitmap decoded in the first pass becomes the
                // state image.
                if(imageInfo.FilePath.IsNullOrEmpty())
                {
                    applicationProfile.SetActionImage(actionName, imageInfo.StateName, imageInfo.BitmapImage);
                    continue;
                }

                // With a file path, the file is added to the user library as a Plugin package
                // before the profile refers to it. In this branch the decoded bitmap was only used
                // for validation.
                this.EvteFen.LibraryPackageManager.AddFileToUserLibrary(LibraryPackageType.Plugin, imageInfo.FilePath);

                // The profile stores the path rather than the bitmap for this state.
                applicationProfile.SetActionImage(actionName, imageInfo.StateName, imageInfo.FilePath);
            }

            return true;
        }

        private object DeleteProfileActionImage(ZalbevanMessageRequest message)
        {
            var applicationProfile = this.GetApplicationProfile(message);
            var actionName = message.GetActionName();
            var commandStateName = message.GetStateName();

            // Whatever DeleteActionImage returns becomes the reply unchanged.
            return applicationProfile.DeleteActionImage(actionName, commandStateName);
        }

        #endregion

        // Action Color Methods -----------------------------------------------

        #region Action Color Methods

        private object GetProfileActionColor(ZalbevanMessageRequest message)
        {
            var applicationProfile = this.GetApplicationProfile(message);
            var actionName = message.GetActionName();
            var commandStateName = message.GetStateName();

            // The color is looked up for one action and state and returned as the reply as is.
            return applicationProfile.GetActionColor(actionName, commandStateName);
        }

        private object SetProfileActionColor(ZalbevanMessageRequest message)
        {
            var applicationProfile = this.GetApplicationProfile(message);
            var actionName = message.GetActionName();
            var commandStateName = message.GetStateName();
            // The required parameter "rgb" is read as an unsigned 32-bit value and passed on
            // unchanged.
            var rgb = message.GetRequiredParameterUInt32("rgb");

            return applicationProfile.SetActionColor(actionName, commandStateName, rgb);
        }

        private object DeleteProfileActionColor(ZalbevanMessageRequest message)
        {
            var applicationProfile = this.GetApplicationProfile(message);
            var actionName = message.GetActionName();
            var commandStateName = message.GetStateName();

            // The reply is the result of DeleteActionColor for this action and state.
            return applicationProfile.DeleteActionColor(actionName, commandStateName);
        }

        private object GetRgbColorPalette(ZalbevanMessageRequest message)
        {
            // The request's contents are ignored and the shared palette instance is the reply.
            return RgbColorPalette.Instance;
        }

        #endregion

        // Action Metadata Methods --------------------------------------------

        #region Action Metadata Methods

        private object GetProfileActionMetadata(ZalbevanMessageRequest message)
        {
            var applicationProfile = this.GetApplicationProfile(message);
            var actionName = message.GetActionName();
            var metadataName = message.GetMetadataName();
            // Metadata is kept in the profile as JSON text and turned back into an object for the
            // reply.
            var json = applicationProfile.GetActionMetadata(actionName, metadataName);

            // A missing entry gives a null reply.
            if(json == null)
            {
                return null;
            }

            // JSON that won't deserialize also gives null, so the client sees the same reply for
            // missing and unreadable metadata.
            if(!JsonHelpers.TryDeserializeAnyObject<object>(json, out var data))
            {
                return null;
            }

            return data;
        }

        private object SetProfileActionMetadata(ZalbevanMessageRequest message)
        {
            var applicationProfile = this.GetApplicationProfile(message);
            var actionName = message.GetActionName();
            var metadataName = message.GetMetadataName();

            // Starts as null and is filled through the ref argument on success.
            string value = null;

            // The request's Data object is serialized back to JSON text for storage. A failure is
            // reported with RequestDataFormatError.
            if(!JsonHelpers.TrySerializeAnyObject(message.Data, ref value))
            {
                throw new ZalbevanException("Unable to serialize metadata", ZalbevanErrorCodes.RequestDataFormatError);
            }

            return applicationProfile.SetActionMetadata(actionName, metadataName, value);
        }

        private object DeleteProfileActionMetadata(ZalbevanMessageRequest message)
        {
            var applicationProfile = this.GetApplicationProfile(message);
            var actionName = message.GetActionName();
            var metadataName = message.GetMetadataName();

            // The reply is the result of DeleteActionMetadata for this action and metadata name.
            return applicationProfile.DeleteActionMetadata(actionName, metadataName);
        }

        #endregion

        #region Service State Load Methods

        private object GetServiceState(ZalbevanMessageRequest message)
        {
            // The client type is optional and defaults to null.
            var clientType = message.GetParameterString(PARAMETER_CLIENT_TYPE, null);

            Tracer.Trace($"Starting trace tags \"{clientType}\": Logi.Json-controller and ConversionBase");

            // The client type is recorded against this ClientId before the state model is built
            // and returned.
            this.SetClientType(message.ClientId, clientType);

            // The tray icon update runs on a separate task so the reply does not wait for it.
            Helpers.StartNewTask(() => NativeApi.GetNativeGui().ShowTrayIcon(Helpers.IsZalbevanApplicationInstalled()),
                TaskCreationOptions.PreferFairness | TaskCreationOptions.HideScheduler);

            return this.CreateServiceStateModel();
        }

        /// <summary>
        /// Used by GetServiceState, EnableBluetooth and PairBluetoothDevice, so each replies with a
        /// state model built after its own change.
        /// </summary>
        private object CreateServiceStateModel()
        {
            return new ServiceStateModel(this.EvteFen);
        }

        private object SetServiceSettings(ZalbevanMessageRequest message)
        {
            var name = message.GetSettingName();

            // Only one setting name is recognized here. Any other name throws, and nothing is
            // changed.
            switch(name)
            {
                case SETTING_NAME_ALWAYS_SHOW_ENCODER_PAGE:
                    ZalbevanSettings.Instance.SetAlwaysShowEncoderPage(message.GetSettingValueAsBoolean());
                    // Rainbow devices are redrawn so the changed encoder page setting takes effect
                    // on them.
                    this.EvteFen.StateManager.RedrawDevices(DeviceType.Rainbow);
                    break;

                default:
                    throw new ZalbevanException($"Unknown setting name \"{name}\"");
            }

            return true;
        }

        #endregion

        #region Service State Save Methods

        private object RestartService(ZalbevanMessageRequest message)
        {
            // The reply is whatever RestartService returns.
            return this.EvteFen.RestartService();
        }

        private object SetOverlaySettings(ZalbevanMessageRequest message)
        {
            var settingsModel = message.GetDataAsObject<OverlaySettingsModel>();

            // Both overlay objects are given the same flag, so they stay in step.
            this.EvteFen.Overlay.IsEnabled = settingsModel.IsEnabled;

            this.EvteFen.Overlay72.IsEnabled = settingsModel.IsEnabled;

            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Profile, ScarifTelemetryEventId.OverlayChanged);
            // The flag is sent to telemetry as 1 for enabled and 0 for disabled.
            telemetryEvent.AddNumericProperty("isEnabled", settingsModel.IsEnabled ? 1 : 0);
            telemetryEvent.Track();

            return true;
        }

        private object SetApplicationBackupSettings(ZalbevanMessageRequest message)
        {
            var settingsModel = message.GetDataAsObject<ApplicationBackupSettingsModel>();

            // The schedule string is parsed before anything is assigned. An invalid value throws
            // and leaves both Schedule and DirectoryPath unchanged.
            if(!settingsModel.Schedule.TryGetEnumValue<ApplicationBackupSchedule>(out var applicationBackupSchedule))
            {
                throw new ZalbevanException($"Unexpected application backup schedule \"{settingsModel.Schedule}\"");
            }

            this.EvteFen.ProfileManager.ApplicationBackup.Schedule = applicationBackupSchedule;
            // The directory path is assigned as received, with no check in this method.
            this.EvteFen.ProfileManager.ApplicationBackup.DirectoryPath = settingsModel.DirectoryPath;

            return true;
        }

        private object EnableServiceAutoStartup(ZalbevanMessageRequest message)
        {
            var enable = message.GetEnable();

            // The enable flag from the request is passed straight to the service.
            this.EvteFen.EnableServiceAutoStartup(enable);

            return true;
        }

        private object EnableBluetooth(ZalbevanMessageRequest message)
        {
            var enable = message.GetEnable();

            // If the device manager reports failure, the reply is null. Otherwise it is a fresh
            // service state model showing the change.
            if(!this.EvteFen.EvteFen2.DeviceManager.EnableBluetooth(enable))
            {
                return null;
            }

            return this.CreateServiceStateModel();
        }

        private object PairBluetoothDevice(ZalbevanMessageRequest message)
        {
            var serialNumber = message.GetSerialNumber();
            // The required "pair" flag chooses between pairing (true) and unpairing (false)
            // through the same call.
            var pair = message.GetRequiredParameterBoolean("pair");

            // As with EnableBluetooth, failure gives null and success gives a new state model.
            if(!this.EvteFen.EvteFen2.DeviceManager.PairBluetoothDevice(serialNumber, pair))
            {
                return null;
            }

            return this.CreateServiceStateModel();
        }

        #endregion

        #region Shared Methods

        private object SetCurrentLanguage(ZalbevanMessageRequest message)
        {
            var language = message.GetLanguage();

            // The reply is the result of SetCurrentLanguage.
            return this.EvteFen.LocalizationManager.SetCurrentLanguage(language);
        }

        private object GetCurrentPluginLanguage(ZalbevanMessageRequest message)
        {
            var pluginName = message.GetPluginName();

            // The anonymous object's property names become the reply's field names.
            return new
            {
                pluginName = pluginName,
                language = this.EvteFen.LocalizationManager.GetPluginLanguage(pluginName),
                supportedLanguages = this.EvteFen.LocalizationManager.GetSupportedLanguages(pluginName)
            };
        }

        private object SetCurrentPluginLanguage(ZalbevanMessageRequest message)
        {
            var pluginName = message.GetPluginName();
            var language = message.GetLanguage();

            // Anonymous-object initializers run in order, so SetUserPluginLanguage runs before
            // GetPluginLanguage. The reported language is therefore the one in effect after the
            // attempt.
            return new
            {
                success = this.EvteFen.LocalizationManager.SetUserPluginLanguage(pluginName, language),
                pluginName = pluginName,
                language = this.EvteFen.LocalizationManager.GetPluginLanguage(pluginName),
                supportedLanguages = this.EvteFen.LocalizationManager.GetSupportedLanguages(pluginName),
            };
        }

        private void OnCurrentLanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            // An empty plugin name means an application-wide language change, sent once with no
            // plugin or application name.
            if(String.IsNullOrEmpty(e.PluginName))
            {
                this.SendCurrentLanguage(e.Language, null, null);

                return;
            }

            // Tracks the application names already notified, so one application reached through
            // several device types gets one event. For example, two device types mapping the
            // plugin to the same application send one message, not two.
            var applicationNames = new List<string>();

            foreach(var deviceType in SupportedDevices.ExtendedFamilyDeviceTypes)
            {
                // The ?. gives null when the profile manager finds no application for this device
                // type and plugin.
                var applicationName = this.EvteFen.ProfileManager.GetApplicationByPluginName(deviceType, e.PluginName)?.Name;

                if(applicationNames.ContainsNoCase(applicationName))
                {
                    continue;
                }

                applicationNames.Add(applicationName);

                this.SendCurrentLanguage(e.Language, e.PluginName, applicationName);
            }
        }

        private object GetPluginApplicationLanguage(ZalbevanMessageRequest message)
        {
            var plugin = this.GetPlugin(message);
            // For a plugin that is not a VirtualPlugin, the three application-language fields come
            // out null.
            var virtualPlugin = plugin as VirtualPlugin;

            return new
            {
                pluginName = plugin.Name,
                defaultApplicationLanguage = virtualPlugin?.DefaultApplicationLanguage,
                currentApplicationLanguage = virtualPlugin?.CurrentApplicationLanguage,
                supportedApplicationLanguages = virtualPlugin?.SupportedApplicationLanguages
            };
        }

        private object EnableTelemetry(ZalbevanMessageRequest message)
        {
            var enable = message.GetEnable();

            // Telemetry is toggled for the Main configuration window type.
            ScarifTelemetry.Instance.EnableTelemetry(ConfigurationWindowType.Main, enable);

            return true;
        }

        private object SetPersonalDataConsent(ZalbevanMessageRequest message)
        {
            var enable = message.GetEnable();

            // The enable flag is passed to SetPersonalDataConsent as is.
            ScarifTelemetry.Instance.SetPersonalDataConsent(enable);

            return true;
        }

        private object RestartConfigurationUI(ZalbevanMessageRequest message)
        {
            var commandLineArguments = message.GetParameterString("commandLineArguments", null);

            // The window is closed, the extra command-line argument is stored, and then the window
            // is opened. The argument must be set before Open to reach the new window.
            this.EvteFen.ConfigurationWindow.Close(ConfigurationWindowType.Main);

            this.EvteFen.SetAdditionalConfigurationWindowCommandLineArgument(commandLineArguments);

            this.EvteFen.ConfigurationWindow.Open();

            return true;
        }

        private object ConfigurationUIReady(ZalbevanMessageRequest message)
        {
            message.GetDeviceType();

            // The ready notice is tagged with the window type derived from the message's client
            // type.
            this.EvteFen.ConfigurationWindow.OnReadyMessageReceived(message.GetConfigurationWindowTypeFromClientType());

            return true;
        }

        private object SendUserFeedback(ZalbevanMessageRequest message)
        {
            var pluginName = message.GetPluginName();
            // Rating, feedback and email are all required parameters, and the plugin name says
            // which plugin the feedback is for.
            var currentVersionRating = message.GetRequiredParameterInt32("rating");
            var feedback = message.GetRequiredParameterString("feedback");
            var email = message.GetRequiredParameterString("email");

            ScarifTelemetry.Instance.SendPluginUserFeedback(pluginName, currentVersionRating, feedback, email);

            return true;
        }

        #region Plugin Methods

        private object GetDeveloperMode(ZalbevanMessageRequest message)
        {
            // Reports the current flag without changing it.
            return new { isDeveloperMode = this.EvteFen.PluginManager.IsDeveloperMode };
        }

        private object ResetDeveloperMode(ZalbevanMessageRequest message)
        {
            // SetDeveloperMode(false) runs before IsDeveloperMode is read, so the reply reports
            // the mode after the reset.
            return new
            {
                success = this.EvteFen.PluginManager.SetDeveloperMode(false),
                isDeveloperMode = this.EvteFen.PluginManager.IsDeveloperMode
            };
        }

        private void OnDeveloperModeChanged(object sender, DeveloperModeChangedEventArgs e)
        {
            this.SendEvent(EVENT_PLUGIN_DEVELOPER_MODE_CHANGED, e);
        }

        private void OnPluginActionsChanged(object sender, PluginActionsChangedEventArgs e)
        {
            this.SendEvent(EVENT_PLUGIN_ACTIONS_CHANGED, e);
        }

        private void OnPluginStatusChanged(object sender, Zalbevan.PluginStatusChangedEventArgs e)
        {
            // A new args object carrying the localized status is sent instead of the original one.
            this.SendEvent(EVENT_PLUGIN_STATUS_CHANGED, new Zalbevan.PluginStatusChangedEventArgs(e.PluginStatus.Localize(this.EvteFen)));
            // Action images for the plugin's actions may depend on its status, so an
            // images-changed event follows.
            this.SendProfileActionImagesChangedEvent(e.PluginStatus.PluginName);
        }

        private void SendProfileActionImagesChangedEvent(string pluginName)
        {
            // Nothing is sent when no profile is current or the current profile cannot be found.
            if(this.currentProfileInfo == null)
            {
                return;
            }

            if(!this.EvteFen.ProfileManager.TryGetApplicationProfile(this.currentProfileInfo, out var applicationProfile))
            {
                return;
            }

            // Failures while collecting action names are logged here instead of thrown out of the
            // event handler.
            try
            {
                var actionNames = applicationProfile.GetPluginActionNames(pluginName);

                this.SendEvent(EVENT_PROFILE_ACTION_IMAGES_CHANGED, new ProfileActionImagesChangedEventArgs(this.currentProfileInfo, actionNames));
            }
            catch(Exception ex)
            {
                Tracer.Error(ex, $"Unable to send {EVENT_PROFILE_ACTION_IMAGES_CHANGED} to the configuration window");
            }
        }

        private void OnPluginPreferenceChanged(object sender, PluginPreferenceChangedEventArgs e)
        {
            this.SendEvent(EVENT_PLUGIN_PREFERENCE_CHANGED, e);
        }

        #endregion

        #region Mac-only Methods

        private object GetAccessibilityPermissionState(ZalbevanMessageRequest message)
        {
            // Reports whether the accessibility permission is granted.
            return new { isPermissionGranted = this.EvteFen.MacAccessibility.IsPermissionGranted() };
        }

        private void OnMacAccessibilityPermissionRequired(object sender, EventArgs e)
        {
            this.SendEvent(EVENT_MAC_ACCESSIBILITY_PERMISSION_REQUIRED);
        }

        #endregion

        #region Plugin Action Methods

        private object RunPluginAction(ZalbevanMessageRequest message)
        {
            // Test-only requests stop here unless IsTestAllowed holds.
            this.CheckTestAllowed();

            var actionName = message.GetActionName();
            var diff = message.GetDiff();

            // With request data, the action runs through the action-editor path with parsed
            // parameters. Without data, it runs by name. The diff is passed in both cases.
            if(message.Data != null)
            {
                var actionParameters = message.GetDataAsActionParameters();

                this.EvteFen.ActionExecutor.ExecuteActionEditorAction(actionName, actionParameters, diff);
            }
            else
            {
                this.EvteFen.ActionExecutor.ExecuteAction(actionName, diff);
            }

            return true;
        }

        private object GetPluginAdjustmentValue(ZalbevanMessageRequest message)
        {
            this.CheckTestAllowed();

            var actionName = message.GetActionName();

            // A null reply means no adjustment value was found for the action.
            if(!this.EvteFen.PluginManager.TryGetPluginAdjustmentValue(actionName, out var pluginAdjustmentValue))
            {
                return null;
            }

            // The property names come from the variable names, giving the fields actionName and
            // pluginAdjustmentValue.
            return new
            {
                actionName,
                pluginAdjustmentValue
            };
        }

        private object GetCurrentActionState(ZalbevanMessageRequest message)
        {
            this.CheckTestAllowed();

            var actionName = message.GetActionName();
            // The action string supplies the action parameter used for dynamic commands.
            var actionString = new ActionString(actionName);

            if(!this.EvteFen.PluginManager.TryGetPluginAction(actionString, out var pluginAction))
            {
                throw new ZalbevanException($"Failed to get plugin action \"{actionString}\"", ZalbevanErrorCodes.NotFound);
            }

            // Only multi-state actions have a current state to report.
            if(!pluginAction.IsMultiStateAction())
            {
                throw new ZalbevanException("Action does not have state");
            }

            // Stays null unless one of the two branches below finds a state.
            PluginMultistateDynamicCommandState? pluginMultistateDynamicCommandState = null;

            // A dynamic command works out its state from the parameter carried in the action
            // string.
            if(pluginAction is PluginMultistateDynamicCommand pluginMultistateDynamicCommand &&
               pluginMultistateDynamicCommand.HasStates())
            {
                pluginMultistateDynamicCommandState = pluginMultistateDynamicCommand.GetCurrentState(actionString.ActionParameter);
            }
            else if(pluginAction is MultistateActionEditorCommand multistateActionEditorCommand &&
                    multistateActionEditorCommand.HasStates() &&
                    this.GetApplicationProfile(message).TryGetProfileAction(actionString, out var applicationProfileAction))
            {
                pluginMultistateDynamicCommandState = multistateActionEditorCommand.GetCurrentState(applicationProfileAction.ActionParameters);
            }

            // Covers both a command type not handled above and a command whose state lookup
            // yielded null.
            if(pluginMultistateDynamicCommandState == null)
            {
                throw new ZalbevanException("Failed to get the current action state", ZalbevanErrorCodes.RequestDataFormatError);
            }

            return new
            {
                actionName,
                pluginMultistateDynamicCommandState
            };
        }

        private void OnPluginActionStateChanged(object sender, PluginActionStateChangedEventArgs e)
        {
            // State-change events go out under the same rule that gates the test request methods.
            if(this.IsTestAllowed())
            {
                this.SendEvent(EVENT_PLUGIN_ACTION_STATE_CHANGED, e);
            }
        }

        #endregion

        #region Plugin Actions List Methods

        private object GetPluginActions(ZalbevanMessageRequest message)
        {
            IEnumerable<Plugin> plugins;

            // An empty or missing plugin name lists every plugin. A name that is given but not
            // found throws NotFound.
            var pluginName = message.GetParameterString(ListPluginActionsSettingsPageViewModel.PARAMETER_PLUGIN_NAME, null);

            if(!String.IsNullOrEmpty(pluginName))
            {
                if(!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var foundPlugin))
                {
                    throw new ZalbevanException($"Failed to get plugin \"{pluginName}\"", ZalbevanErrorCodes.NotFound);
                }

                plugins = new[] { foundPlugin };
            }
            else
            {
                plugins = this.EvteFen.PluginManager.Plugins;
            }

            var pluginInfoModels = new List<PluginInfoModel>();
            var actionModels = new List<ActionModel>();

            // Each plugin adds one info model, and its actions are flattened into one shared list.
            foreach(var plugin in plugins)
            {
                pluginInfoModels.Add(new PluginInfoModel(plugin, this.EvteFen));

                actionModels.AddRange(this.EnumeratePluginActionModels(plugin));
            }

            return new
            {
                pluginInfos = pluginInfoModels,
                actionIdentifiers = actionModels
            };
        }

        #endregion

        private bool IsTestAllowed()
        {
            // Allowed when WeAreInside holds, or when a debugger is attached and the build is a
            // debug build. Either one alone of the last two is not enough.
            return ServiceHelpers.WeAreInside() || (Helpers.IsDebuggerAttached() && Helpers.IsDebugBuild());
        }

        private void CheckTestAllowed()
        {
            if(!this.IsTestAllowed())
            {
                throw new ZalbevanException("Test message not allowed", ZalbevanErrorCodes.ActionNotAllowed);
            }
        }

        #endregion

        #region HandleZalbevanProtocol

        private object ProcessZalbevanUrl(ZalbevanMessageRequest message)
        {
            var url = message.GetRequiredParameterString("url");

            // The reply is ExecuteUrl's return value. The finished notice comes later through
            // OnUrlProtocolHandlerFinished.
            return this.EvteFen.UrlProtocolHandler.ExecuteUrl(url, message.ClientId, false);
        }

        private void OnUrlProtocolHandlerFinished(object sender, UrlProtocolHandlerFinishedEventArgs e)
        {
            // The event goes to e.ClientId rather than through SendEvent.
            this.SendClientEvent(e.ClientId, EVENT_URL_PROTOCOL_HANDLER_FINISHED, e);
        }

        #endregion

        #region InstallExtension

        private object InstallWebExtension(ZalbevanMessageRequest message)
        {
            var browserName = message.GetBrowserName();

            // The requesting client's id is passed along with the browser name. The result becomes
            // the reply.
            return this.EvteFen.WebExtensionManager.InstallWebExtension(message.ClientId, browserName);
        }

        private object UninstallWebExtension(ZalbevanMessageRequest message)
        {
            var browserName = message.GetBrowserName();

            // Takes the same inputs as installation: the client id and the browser name.
            return this.EvteFen.WebExtensionManager.UninstallWebExtension(message.ClientId, browserName);
        }

        private void OnWebExtensionInstallationFinished(object sender, WebExtensionInstallationFinishedEventArgs e)
        {
            // Sent to the client named in the event args.
            this.SendClientEvent(e.ClientId, EVENT_WEB_EXTENSION_INSTALLATION_FINISHED, e);
        }

        private bool IsWizardModePossible()
        {
            // Wizard mode needs at least one connected device. Without one, a warning is logged
            // and false is returned.
            var result = this.EvteFen.EvteFen2.DeviceManager.HasDevices();

            if(!result)
            {
                Tracer.Warning("Wizard mode not activated because no device connected");
            }

            return result;
        }

        #endregion
    }
}
