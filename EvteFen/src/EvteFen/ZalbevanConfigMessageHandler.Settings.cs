/*
 * Handles configuration requests from the ChromiumEmbedded configuration window and forwards
 * service-side events back to it. Request handlers read parameters from a ZalbevanMessageRequest
 * and apply them to the service's settings, device managers, backup, telemetry, localization and
 * plugin managers. They return true on success, a fresh state model, or null when a device
 * operation reports failure. Unsupported setting names and invalid values raise ZalbevanException
 * with an error code. Event handlers send payloads through SendEvent under a name built by
 * GetMessageName, and wizard helpers share the pendingNames collection under a lock.
 */
namespace EvteFen
{
    using StringResources = global::EvteFen.Properties.Strings;
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Diagnostics;
    using System.Linq;
    using System.Security.Cryptography;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen.Devices.Zalbevan7Devices;

    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
    {
        #region Service

        /// <summary>
        /// The optional component name is used only in the trace message. The tray icon is
        /// refreshed on every state request before the model is built.
        /// </summary>
        private Object GetServiceState(ZalbevanMessageRequest request)
        {
            var type = request.GetParameterString(StringResources.ComponentName, null);
            Tracer.Trace("ZalbevanConfigMessageHandler.GetServiceState: " + type + " calls Ready method");
            // Shows the tray icon only when Helpers.IsZalbevanApplicationInstalled returns true,
            // and hides it otherwise.
            NativeApi.GetNativeGui().ShowTrayIcon(Helpers.IsZalbevanApplicationInstalled());

            return CreateServiceStateModel();
        }

        /// <summary>
        /// Builds a new ServiceStateModel from the current service on every call, so each caller
        /// gets the state as it is now. The Bluetooth handlers below return the same model.
        /// </summary>
        private Object CreateServiceStateModel() => new ServiceStateModel(this.EvteFen);

        /// <summary>
        /// Only one setting name is accepted here, and any other name throws ValueInvalid. A new
        /// service-level setting therefore needs its own case in this switch.
        /// </summary>
        private Object SetServiceSettings(ZalbevanMessageRequest request)
        {
            var name = request.GetSettingName();
            switch (name)
            {
                case StringResources.AlwaysShowEncoderPage:
                    ZalbevanSettings.Instance.SetAlwaysShowEncoderPage(request.GetSettingValueAsBoolean());
                    // Redraws every device type so the changed encoder-page setting shows at once
                    // instead of on the next redraw.
                    this.EvteFen.StateManager.RedrawDevices(DeviceType.All);
                    break;

                default:
                    throw new ZalbevanException($"Setting '{name}' is not supported!", ZalbevanErrorCodes.ValueInvalid);
            }

            return true;
        }

        /// <summary>
        /// Whatever RestartService returns is passed to the caller unchanged as the response.
        /// </summary>
        private Object RestartService(ZalbevanMessageRequest request) => this.EvteFen.RestartService();

        private Object SetOverlaySettings(ZalbevanMessageRequest request)
        {
            var settings = request.GetDataAsObject<OverlaySettingsModel>();

            // Both overlay objects get the same flag so that they never disagree about whether the
            // overlay is on.
            this.EvteFen.Overlay.IsEnabled = settings.IsEnabled;
            this.EvteFen.Overlay72.IsEnabled = settings.IsEnabled;

            // The status is recorded as a number, 1 when enabled and 0 when disabled.
            ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.ConfigurationWindow, ScarifTelemetryEventId.OverlayStatusChanged)
                           .AddNumericProperty("status", settings.IsEnabled ? 1 : 0)// "enabled/disabled"
                           .Track();

            return true;
        }

        private Object SetApplicationBackupSettings(ZalbevanMessageRequest request)
        {
            var settings = request.GetDataAsObject<ApplicationBackupSettingsModel>();

            var schedule = settings.Schedule;
            // The schedule string is parsed before anything is assigned. An unknown value throws,
            // leaving both the schedule and the directory path unchanged. The directory path
            // itself is stored without checks.
            if (!schedule.TryGetEnumValue<ApplicationBackupSchedule>(out var scheduleValue))
            {
                throw new ZalbevanException($"Schedule value '{settings.Schedule}' is not valid schedule value!", ZalbevanErrorCodes.ValueInvalid);
            }

            this.EvteFen.ProfileManager.ApplicationBackup.Schedule = scheduleValue;
            this.EvteFen.ProfileManager.ApplicationBackup.DirectoryPath = settings.DirectoryPath;
            return true;
        }

        private Object EnableServiceAutoStartup(ZalbevanMessageRequest request)
        {
            var enable = request.GetEnable();
            this.EvteFen.EnableServiceAutoStartup(enable);
            return true;
        }

        #endregion Service

        #region Devices

        /// <summary>
        /// A false result from the device manager yields null instead of a state model, so the UI
        /// receives no updated state for a failed toggle.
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
            // Pairing mode is a required parameter, unlike the optional strings elsewhere. The
            // serial number selects which device the manager pairs.
            var pairingMode = request.GetRequiredParameterBoolean(StringResources.PairingMode);
            if (!this.EvteFen.EvteFen2.DeviceManager.PairBluetoothDevice(serialNumber, pairingMode))
            {
                return null;
            }
            return this.CreateServiceStateModel();
        }

        private Object SetDeviceSettings(ZalbevanMessageRequest request)
        {
            var name = request.GetSettingName();
            // The switch runs only when a device is found. When TryGetDevice returns false,
            // nothing is applied and the method still returns true, even for an unsupported
            // setting name.
            if (this.TryGetDevice(request, true, out var device))
            {
                switch (name)
                {
                    case StringResources.BluetoothEnabled:
                        device.EnableBluetooth(request.GetSettingValueAsBoolean());
                        break;
                    case StringResources.FlashDriveEnabled:
                        device.EnableFlashDrive(request.GetSettingValueAsBoolean());
                        break;
                    case StringResources.MidiEnabled:
                        device.EnableMidi(request.GetSettingValueAsBoolean());
                        break;
                    case StringResources.BacklightLevel:
                        device.SetBacklightLevel(request.GetSettingValueAsInt32());
                        break;
                    case StringResources.VibraWaveformIndex:
                        var vibraWaveformIndex = request.GetSettingValueAsInt32();
                        device.SetVibraWaveformIndex(vibraWaveformIndex);

                        // Only devices with advanced haptics get a redraw. GetDeviceState may
                        // return null, in which case the redraw is skipped.
                        if (device.HasAdvancedHaptics)
                        {
                            var deviceState = this.EvteFen.StateManager.GetDeviceState(device.DeviceId);
                            deviceState?.RedrawDevice();
                        }
                        // Telemetry is sent for every waveform change, whether or not the device
                        // has advanced haptics.
                        ServiceTelemetrySender.HapticsChanged(device, vibraWaveformIndex);
                        break;
                    default:
                        throw new ZalbevanException($"Setting '{name}' is not supported!", ZalbevanErrorCodes.ValueInvalid);
                }
            }

            return true;
        }
        #endregion Devices

        #region Zalbevan7Device
        private Object GetExtendedDeviceSettings(ZalbevanMessageRequest request)
        {
            // Wraps the current settings object in a DeviceSettingsSnapshot for the response.
            return new DeviceSettingsSnapshot(this.EvteFen.Zalbevan7DeviceManager.DeviceSettings);
        }

        private Object SetExtendedDeviceSettings(ZalbevanMessageRequest request)
        {
            var name = request.GetSettingName();

            // The settings object is taken from the manager and changed in place through its
            // property setters. This method does no separate save or redraw.
            Zalbevan7DeviceSettings settings = this.EvteFen.Zalbevan7DeviceManager.DeviceSettings;
            switch (name)
            {
                case StringResources.DisplayBrightness:
                    settings.DisplayBrightness = request.GetSettingValueAsInt32();
                    break;

                case StringResources.WheelReverseClicks:
                    settings.WheelReverseClicks = request.GetSettingValueAsBoolean();
                    break;

                case StringResources.ScrollerClicksCountUP:
                    settings.ScrollerReverseClicks = request.GetSettingValueAsBoolean();
                    break;

                case StringResources.ScrollerClicksMultiplier:
                    settings.ScrollerClicksMultiplier = request.GetSettingValueAsInt32();
                    break;

                case StringResources.WheelClicksMultiplier:
                    settings.WheelClicksMultiplier = request.GetSettingValueAsInt32();
                    break;

                default:
                    throw new ZalbevanException($"Setting '{name}' is not supported!", ZalbevanErrorCodes.ValueInvalid);
            }

            return true;
        }

        #endregion Zalbevan7Device

        #region Language

        private Object SetCurrentLanguage(ZalbevanMessageRequest request)
        {
            var language = request.GetRequiredParameterString(StringResources.Language);
            // The result of SetCurrentLanguage is returned to the caller as the response.
            return this.EvteFen.LocalizationManager.SetCurrentLanguage(language);
        }

        /// <summary>
        /// With no plugin name, one event carrying only the language is sent. Otherwise each
        /// supported device type is checked for an application tied to that plugin. One event is
        /// sent per distinct application name, compared case-insensitively, and empty names are
        /// skipped. For example, if two device types both resolve to "Foo", only one event is sent.
        /// </summary>
        private void OnCurrentLanguageChanged(Object sender, LanguageChangedEventArgs e)
        {
            var msgObj = new CurrentLanguage() { Language = e.Language };

            if (String.IsNullOrEmpty(e.PluginName))
            {
                NotifyProfileActionChanged();
                return;
            }

            var appNames = new List<String>();
            foreach (var dt in SupportedDevices.DeviceTypes)
            {
                // The same message object is reused for every device type. Its ApplicationName is
                // overwritten before each check and each send.
                msgObj.ApplicationName = this.EvteFen.ProfileManager.GetApplicationByPluginName(dt, e.PluginName)?.Name;
                if (String.IsNullOrEmpty(msgObj.ApplicationName))
                {
                    continue;
                }

                // Comparison ignores case, so "Foo" and "foo" count as one application and only
                // the first produces an event.
                if (appNames.ContainsNoCase(msgObj.ApplicationName))
                {
                    continue;
                }

                appNames.Add(msgObj.ApplicationName);

                NotifyProfileActionChanged();
            }

            // The local function captures msgObj, so each call sends the ApplicationName set just
            // before it.
            void NotifyProfileActionChanged() => this.SendEvent(GetMessageName(nameof(OnCurrentLanguageChanged)), msgObj);
        }

        #endregion Language

        #region Telemetry

        private Object EnableTelemetry(ZalbevanMessageRequest request)
        {
            var enable = request.GetEnable();
            // Telemetry is switched on or off for the ChromiumEmbedded window type.
            ScarifTelemetry.Instance.EnableTelemetry(ConfigurationWindowType.ChromiumEmbedded, enable);

            return true;
        }

        private Object SetPersonalDataConsent(ZalbevanMessageRequest request)
        {
            var personalDataConsent = request.GetEnable();
            ScarifTelemetry.Instance.SetPersonalDataConsent(personalDataConsent);

            return true;
        }

        #endregion Telemetry

        #region Configurtion window

        /// <summary>
        /// The window is closed before the extra command-line argument is set, and reopened
        /// afterward, so the new window starts with it. The argument may be null when the request
        /// omits it.
        /// </summary>
        private Object RestartConfigurationUI(ZalbevanMessageRequest request)
        {
            var args = request.GetParameterString(StringResources.Args, null);

            this.EvteFen.ConfigurationWindow.Close(ConfigurationWindowType.ChromiumEmbedded);
            this.EvteFen.SetAdditionalConfigurationWindowCommandLineArgument(args);
            this.EvteFen.ConfigurationWindow.Open();

            return true;
        }

        private Object ConfigurationUIReady(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            // Tells the configuration window manager that the ChromiumEmbedded UI has reported it
            // is ready.
            this.EvteFen.ConfigurationWindow.OnReadyMessageReceived(ConfigurationWindowType.ChromiumEmbedded);
            return true;
        }

        #endregion

        #region CEF

        /// <summary>
        /// Rating, type and text are all required, so a missing one fails before any feedback is
        /// sent.
        /// </summary>
        private Object SendUserFeedback(ZalbevanMessageRequest request)
        {
            var name = request.GetPluginName();
            var rating = request.GetRequiredParameterInt32(StringResources.Rating);
            var type = request.GetRequiredParameterString(StringResources.Type);
            var text = request.GetRequiredParameterString(StringResources.Text);

            ScarifTelemetry.Instance.SendPluginUserFeedback(name, rating, type, text);
            return true;
        }

        #endregion

        #region Plugin

        private void OnPluginActionsChanged(Object sender, PluginActionsChangedEventArgs e) => this.SendEvent(this.GetMessageName(nameof(OnPluginActionsChanged)), e);

        private void OnPluginStatusChanged(Object sender, PluginStatusChangedEventArgs e)
        {
            // The plugin status is localized and wrapped in new event args before sending, so the
            // UI receives translated text. Then the images of the plugin's actions are announced
            // as changed.
            this.SendEvent(this.GetMessageName(nameof(OnPluginStatusChanged)), new PluginStatusChangedEventArgs(e.PluginStatus.Localize(this.EvteFen)));
            this.SendProfileActionImagesChangedEvent(e.PluginStatus.PluginName);
        }

        /// <summary>
        /// Returns without sending anything when no profile is current or its application profile
        /// cannot be found. Action names from the profile and from the plugin manager are merged
        /// without duplicates. Exceptions are traced, not rethrown, because this method runs inside
        /// event handlers; the trace label names OnPluginStatusChanged.
        /// </summary>
        private void SendProfileActionImagesChangedEvent(String pluginName)
        {
            if (this.currentProfileInfo == null || !this.EvteFen.ProfileManager.TryGetApplicationProfile(this.currentProfileInfo, out var applicationProfile))
            {
                return;
            }

            try
            {
                var pluginActionNames = new List<String>();
                pluginActionNames.AddRangeUnique(applicationProfile.GetPluginActionNames(pluginName));
                pluginActionNames.AddRangeUnique(this.EvteFen.PluginManager.GetPluginActionNames(pluginName));
                this.SendEvent(this.GetMessageName(nameof(OnProfileActionImageChanged)), new ProfileActionImagesChangedEventArgs(this.currentProfileInfo, pluginActionNames));
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(ZalbevanConfigMessageHandler)}.{nameof(this.OnPluginStatusChanged)}");
            }
        }

        private void OnPluginPreferenceChanged(Object sender, PluginPreferenceChangedEventArgs e) => this.SendEvent(this.GetMessageName(nameof(OnPluginPreferenceChanged)), e);

        private void OnLicenseChanged(Object sender, EventArgs e) => this.SendEvent(this.GetMessageName(nameof(OnLicenseChanged)), e);

        #endregion Plugin

        #region Mac Accessibility

        /// <summary>
        /// The response is an anonymous object with a single Granted flag read from the Mac
        /// accessibility check.
        /// </summary>
        private Object GetAccessibilityPermissionState(ZalbevanMessageRequest request) => new
        {
            Granted = this.EvteFen.MacAccessibility.IsPermissionGranted(),
        };

        /// <summary>
        /// The event carries no payload, because the event name alone signals that permission is
        /// needed.
        /// </summary>
        private void OnMacAccessibilityPermissionRequired(Object sender, EventArgs e) => this.SendEvent(this.GetMessageName(nameof(OnMacAccessibilityPermissionRequired)), null);

        #endregion Mac Accessibility

        #region Action editor

        /// <summary>
        /// Allowed only in test conditions. When the request carries data, it is parsed as action
        /// parameters and run through the action-editor path; otherwise the action runs by name
        /// alone. The diff is passed on in both cases.
        /// </summary>
        private Object RunPluginAction(ZalbevanMessageRequest request)
        {
            this.CheckTestAllowed();

            var actionName = request.GetActionName();
            var diff = request.GetDiff();

            if (request.Data != null)
            {
                var actionParams = request.GetDataAsActionParameters();
                this.EvteFen.ActionExecutor.ExecuteActionEditorAction(actionName, actionParams, diff);
            }
            else
            {
                this.EvteFen.ActionExecutor.ExecuteAction(actionName, diff);
            }

            return true;
        }

        private Object GetPluginAdjustmentValue(ZalbevanMessageRequest request)
        {
            this.CheckTestAllowed();

            var actionName = request.GetActionName();
            // Returns null instead of throwing when the plugin manager has no adjustment value for
            // the action.
            if (this.EvteFen.PluginManager.TryGetPluginAdjustmentValue(actionName, out var adjustmentValue))
            {
                return new
                {
                    ActionName = actionName,
                    AdjustmentValue = adjustmentValue,
                };
            }

            return null;
        }

        /// <summary>
        /// Throws ValueInvalid when the action is not registered or is not multistate. A dynamic
        /// command takes its state from the action parameter inside the action string. An
        /// action-editor command takes it from the parameters of the matching action in the
        /// request's application profile. If neither yields a state, the method throws
        /// ActionFuncFailed.
        /// </summary>
        private Object GetCurrentActionState(ZalbevanMessageRequest request)
        {
            this.CheckTestAllowed();

            var actionName = request.GetActionName();

            var actionString = new ActionString(actionName);
            if (!this.EvteFen.PluginManager.TryGetPluginAction(actionString, out var pluginAction))
            {
                throw new ZalbevanException($"Plugin action {actionString} is not registered.", ZalbevanErrorCodes.ValueInvalid);
            }

            if (!pluginAction.IsMultiStateAction())
            {
                throw new ZalbevanException("Action is not multistate action.", ZalbevanErrorCodes.ValueInvalid);
            }

            PluginMultistateDynamicCommandState state = null;
            if (pluginAction is PluginMultistateDynamicCommand multistateDynamicCommand && multistateDynamicCommand.HasStates())
            {
                state = multistateDynamicCommand.GetCurrentState(actionString.ActionParameter);
            }
            else if (pluginAction is MultistateActionEditorCommand multistateActionEditorCommand && 
                multistateActionEditorCommand.HasStates() &&
                this.GetApplicationProfile(request).TryGetProfileAction(actionString, out var profileAction))            
            {
                state = multistateActionEditorCommand.GetCurrentState(profileAction.ActionParameters);
            }

            if (state == null)
            {
                throw new ZalbevanException("Cannot get state of the action.", ZalbevanErrorCodes.ActionFuncFailed);
            }

            return new
            {
                ActionName = actionName,
                State = state,
            };
        }

        private void OnPluginActionStateChanged(Object sender, PluginActionStateChangedEventArgs e)
        {
            // State changes are forwarded only under the same test conditions that gate the
            // action-editor requests.
            if (this.IsTestAllowed())
            {
                this.SendEvent(this.GetMessageName(nameof(this.OnPluginActionStateChanged)), e);
            }
        }

        #endregion Action editor

        #region Utils

        /// <summary>
        /// An absent or empty plugin name selects every registered plugin. A named plugin must be
        /// registered, or ValueInvalid is thrown. The response pairs one info model per plugin with
        /// a single flat list of all their actions.
        /// </summary>
        private Object GetPluginActions(ZalbevanMessageRequest request)
        {
            IEnumerable<Plugin> plugins;
            var pluginName = request.GetParameterString(StringResources.PluginName, null);
            if (String.IsNullOrEmpty(pluginName))
            {
                plugins = this.EvteFen.PluginManager.Plugins;
            }
            else
            {
                if (!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
                {
                    throw new ZalbevanException($"Plugin '{pluginName}' is not registered!", ZalbevanErrorCodes.ValueInvalid);
                }
                plugins = new[] { plugin };
            }

            var retval = new List<PluginInfoModel>();
            var availableActions = new List<ActionItemModel>();
            foreach (var pluginInfo in plugins)
            {
                retval.Add(new PluginInfoModel(pluginInfo, this.EvteFen));
                availableActions.AddRange(this.EnumeratePluginActions(pluginInfo));
            }

            return new
            {
                Plugins = retval,
                AvailableActions = availableActions,
            };
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when WeAreInside is true, or when a
        /// debugger is attached and the build is a debug build.
        /// </summary>
        private Boolean IsTestAllowed() => ServiceHelpers.WeAreInside() || Helpers.IsDebuggerAttached() && Helpers.IsDebugBuild();

        private void CheckTestAllowed()
        {
            if (!this.IsTestAllowed())
            {
                throw new ZalbevanException("Requested operation is not allowed.", ZalbevanErrorCodes.OperationNotPermitted);
            }
        }

        #endregion Utils

        #region Url protocol

        private Object ProcessZalbevanUrl(ZalbevanMessageRequest request)
        {
            //  OnUrlProtocolHandlerFinished will be invoked on finished processing and then response is sent back to our side.
            var urlValue = request.GetRequiredParameterString(StringResources.Url);
            // The client id is passed along so that the finish event can be addressed to the same
            // client.
            return this.EvteFen.UrlProtocolHandler.ExecuteUrl(urlValue, request.ClientId, false);
        }

        /// <summary>
        /// The event goes to the client id carried by the event args instead of to every client.
        /// </summary>
        private void OnUrlProtocolHandlerFinished(Object sender, UrlProtocolHandlerFinishedEventArgs e) => this.SendEvent(e.ClientId, this.GetMessageName(nameof(this.OnUrlProtocolHandlerFinished)), e);

        #endregion

        #region Wizard

        /// <summary>
        /// Wizard mode needs at least one device on the EvteFen2 device manager. Otherwise a
        /// warning is traced and false is returned.
        /// </summary>
        private Boolean IsWizardModePossible()
        {
            var retval = this.EvteFen.EvteFen2.DeviceManager.HasDevices();
            if (!retval)
            {
                Tracer.Warning($"{nameof(ZalbevanConfigMessageHandler)}.{nameof(this.IsWizardModePossible)}: no Zalbevan2Devices detected");
            }
            return retval;
        }

        /// <summary>
        /// An unknown serial number gives a null device, and nothing happens. Removing a handler
        /// that was never attached has no effect on a C# event.
        /// </summary>
        private void UnsubscribeWizardDevice(string serialNumber)
        {
            var device = this.EvteFen.EvteFen2.DeviceManager.GetDevice(serialNumber);
            if (device != null)
            {
                device.ButtonEvent -= this.OnWizardDeviceButtonEvent;
                device.EncoderEvent -= this.OnWizardDeviceEncoderEvent;
                device.TouchEvent -= this.OnWizardDeviceTouchEvent;
            }
        }

        private Boolean IsWizardDevice(String serialNumber)
        {
            // Locks pendingNames, as RemoveWizardDevice does, and matches the serial number
            // without regard to case.
            lock (this.pendingNames)
            {
                return this.pendingNames.ContainsNoCase(serialNumber);
            }
        }

        private void RemoveWizardDevice(string serialNumber)
        {
            // Event handlers are detached before the serial number leaves pendingNames.
            this.UnsubscribeWizardDevice(serialNumber);

            lock (this.pendingNames)
            {
                this.pendingNames.Remove(serialNumber);
            }
        }
        #endregion
    }
}
