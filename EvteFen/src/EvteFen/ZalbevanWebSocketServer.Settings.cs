/*
 * Handles WebSocket requests that change service, device, language, telemetry and plugin settings,
 * and turns service events into named client events. Each request method reads its parameters from
 * the WebSocketRequest and applies them to an evteFen manager or telemetry singleton. It returns
 * true on success, null or false when the operation does not go ahead, or a model for the client.
 * Unknown setting names and invalid values throw ZalbevanException. Test-only methods go through
 * CheckTestAllowed first, and the wizard helpers share eventNames, which holds the ids of devices
 * whose input events are subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalbevan;
using EvteFen;
using EvteFen.Devices;
using EvteFen.Devices.Zalbevan2Devices;
using EvteFen.Devices.Zalbevan7Devices;
using Newtonsoft.Json;

namespace EvteFen
{
	public partial class ZalbevanWebSocketServer
	{
		/// <summary>
		/// Only the "alwaysShowEncoderPage" name is recognised here; the change is applied before
		/// the redraw, so devices are redrawn with the new value.
		/// </summary>
		[WebSocketServerMethod]
		private object SetServiceSettings(WebSocketRequest request)
		{
			switch (request.GetSettingName())
			{
				case "alwaysShowEncoderPage":
					ZalbevanSettings.Instance.SetAlwaysShowEncoderPage(request.GetSettingValueAsBoolean());
					// The encoder page setting affects what is drawn, so all Zalbevan2 devices are
					// redrawn for the change to take effect.
					evteFen.StateManager.RedrawDevices(DeviceType.Zalbevan2);
					break;

				default:
					// Any other setting name fails the request, and nothing is changed.
					throw new ZalbevanException($"Unknown service setting name '{request.GetSettingName()}'.", ZalbevanErrorCodes.InvalidParameter);
			}

			return true;
		}

		[WebSocketServerMethod]
		private object RestartService(WebSocketRequest request)
		{
			// Whatever RestartService returns is passed straight back to the client.
			return evteFen.RestartService();
		}

		[WebSocketServerMethod]
		private object SetOverlaySettings(WebSocketRequest request)
		{
			// One IsEnabled flag sets both overlays, so they are always switched on or off
			// together.
			OverlaySettingsModel model = request.GetDataAsObject<OverlaySettingsModel>();
			evteFen.Overlay.IsEnabled = model.IsEnabled;
			evteFen.Overlay72.IsEnabled = model.IsEnabled;

			ScarifTelemetryEvent telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Settings, ScarifTelemetryEventId.OverlaySettingChanged);
			// The flag is recorded as a number: 1 for enabled, 0 for disabled.
			telemetryEvent.AddNumericProperty("enabled", model.IsEnabled ? 1 : 0);
			telemetryEvent.Track();

			return true;
		}

		[WebSocketServerMethod]
		private object SetApplicationBackupSettings(WebSocketRequest request)
		{
			ApplicationBackupSettingsModel model = request.GetDataAsObject<ApplicationBackupSettingsModel>();

			// The schedule string is parsed first, so an invalid value throws before either the
			// schedule or the directory path is changed.
			if (model.Schedule.TryGetEnumValue<ApplicationBackupSchedule>(out var schedule) == false)
			{
				throw new ZalbevanException($"Invalid application backup schedule '{model.Schedule}'.", ZalbevanErrorCodes.InvalidParameter);
			}

			evteFen.ProfileManager.ApplicationBackup.Schedule = schedule;
			// The directory path is assigned as given; it is not checked here.
			evteFen.ProfileManager.ApplicationBackup.DirectoryPath = model.DirectoryPath;

			return true;
		}

		[WebSocketServerMethod]
		private object EnableServiceAutoStartup(WebSocketRequest request)
		{
			bool enable = request.GetEnable();
			evteFen.EnableServiceAutoStartup(enable);

			return true;
		}

		[WebSocketServerMethod]
		private object EnableBluetooth(WebSocketRequest request)
		{
			bool enable = request.GetEnable();
			// A false result from the device manager returns null; otherwise a fresh service state
			// model is returned so the client sees the new Bluetooth state.
			if (evteFen.EvteFen2.DeviceManager.EnableBluetooth(enable) == false)
			{
				return null;
			}

			return CreateServiceStateModel();
		}

		[WebSocketServerMethod]
		private object PairBluetoothDevice(WebSocketRequest request)
		{
			string serialNumber = request.GetSerialNumber();
			// The flag is required, so a request without it fails before any pairing is attempted.
			bool closeBluetoothSettingsAfter = request.GetRequiredParameterBoolean("closeBluetoothSettingsAfter");
			if (evteFen.EvteFen2.DeviceManager.PairBluetoothDevice(serialNumber, closeBluetoothSettingsAfter) == false)
			{
				return null;
			}

			return CreateServiceStateModel();
		}

		[WebSocketServerMethod]
		private object SetDeviceSettings(WebSocketRequest request)
		{
			// When no matching Zalbevan2 device is found, the request still returns true and no
			// setting is applied.
			if (TryGetDevice(request, true, out Zalbevan2Device device) == false)
			{
				return true;
			}

			switch (request.GetSettingName())
			{
				case "backlightLevel":
					device.SetBacklightLevel(request.GetSettingValueAsInt32());
					break;

				case "vibraWaveformIndex":
					int waveformIndex = request.GetSettingValueAsInt32();
					device.SetVibraWaveformIndex(waveformIndex);

					// The redraw happens only for devices with advanced haptics; the pattern match
					// also skips devices with no state object.
					if (device.HasAdvancedHaptics && evteFen.StateManager.GetDeviceState(device.DeviceId) is DeviceState deviceState)
					{
						deviceState.RedrawDevice();
					}

					// Telemetry records the new waveform index whether or not a redraw happened.
					ServiceTelemetrySender.HapticsChanged(device, waveformIndex);
					break;

				case "enableBluetooth":
					device.EnableBluetooth(request.GetSettingValueAsBoolean());
					break;

				case "enableFlashDrive":
					device.EnableFlashDrive(request.GetSettingValueAsBoolean());
					break;

				case "enableMidi":
					device.EnableMidi(request.GetSettingValueAsBoolean());
					break;

				default:
					throw new ZalbevanException($"Unknown device setting name '{request.GetSettingName()}'.", ZalbevanErrorCodes.InvalidParameter);
			}

			return true;
		}

		[WebSocketServerMethod]
		private object GetExtendedDeviceSettings(WebSocketRequest request)
		{
			// The response wraps the current Zalbevan7 settings from the device manager in a
			// snapshot.
			return new DeviceSettingsSnapshot(evteFen.Zalbevan7DeviceManager.DeviceSettings);
		}

		[WebSocketServerMethod]
		private object SetExtendedDeviceSettings(WebSocketRequest request)
		{
			// Each case writes one property of the manager's settings object directly; values are
			// not range-checked here.
			Zalbevan7DeviceSettings deviceSettings = evteFen.Zalbevan7DeviceManager.DeviceSettings;
			switch (request.GetSettingName())
			{
				case "displayBrightness":
					deviceSettings.DisplayBrightness = request.GetSettingValueAsInt32();
					break;

				case "wheelClicksMultiplier":
					deviceSettings.WheelClicksMultiplier = request.GetSettingValueAsInt32();
					break;

				case "scrollerClicksMultiplier":
					deviceSettings.ScrollerClicksMultiplier = request.GetSettingValueAsInt32();
					break;

				case "wheelReverseClicks":
					deviceSettings.WheelReverseClicks = request.GetSettingValueAsBoolean();
					break;

				case "scrollerReverseClicks":
					deviceSettings.ScrollerReverseClicks = request.GetSettingValueAsBoolean();
					break;

				default:
					throw new ZalbevanException($"Unknown extended device setting name '{request.GetSettingName()}'.", ZalbevanErrorCodes.InvalidParameter);
			}

			return true;
		}

		// ResetExtendedDeviceSettings: as the left-out edition ConfigurationWindowMessageHandler.StartStopAndDeviceSettings.cs has it.
		[WebSocketServerMethod]
		private object ResetExtendedDeviceSettings(WebSocketRequest request)
		{
			// A null data array leaves deviceTypes null through the null-conditional, so a missing
			// list and an empty list both reach the same error.
			var deviceTypes = request.GetDataAsStringArray()?.Select(name => name.ToDeviceType()).ToArray();
			if (deviceTypes == null || deviceTypes.Length == 0)
			{
				throw new ZalbevanException("No Zalbevan7 devices provided to settings reset");
			}

			// Types are checked one at a time, so for a list like [valid, invalid] the first type
			// is already reset when the second throws.
			foreach (var deviceType in deviceTypes)
			{
				if (!deviceType.IsZalbevanExtendedFamily())
				{
					throw new ZalbevanException($"Device '{deviceType}' is not a Zalbevan7 device");
				}
				evteFen.Zalbevan7DeviceManager.DeviceSettings.Reset(deviceType);
			}

			return true;
		}

		[WebSocketServerMethod]
		private object SetCurrentLanguage(WebSocketRequest request)
		{
			string language = request.GetRequiredParameterString("language");
			// The result of SetCurrentLanguage is returned to the client as is.
			return evteFen.LocalizationManager.SetCurrentLanguage(language);
		}

		// Get/SetCurrentPluginLanguage: as the left-out edition ConfigurationWindowMessageHandler.Settings.2.cs has them.
		[WebSocketServerMethod]
		private object GetCurrentPluginLanguage(WebSocketRequest request)
		{
			var pluginName = request.GetPluginName();
			// The response carries the plugin's current language together with the languages it
			// supports.
			return new { PluginName = pluginName, Language = evteFen.LocalizationManager.GetPluginLanguage(pluginName), SupportedLanguages = evteFen.LocalizationManager.GetSupportedLanguages(pluginName) };
		}

		[WebSocketServerMethod]
		private object SetCurrentPluginLanguage(WebSocketRequest request)
		{
			var pluginName = request.GetPluginName();
			// The language is read back after the set attempt, so the client sees the language in
			// effect even when success is false.
			var success = evteFen.LocalizationManager.SetUserPluginLanguage(pluginName, request.GetRequiredParameterString("language"));
			return new { Success = success, PluginName = pluginName, Language = evteFen.LocalizationManager.GetPluginLanguage(pluginName), SupportedLanguages = evteFen.LocalizationManager.GetSupportedLanguages(pluginName) };
		}

		private void OnCurrentLanguageChanged(object sender, LanguageChangedEventArgs e)
		{
			// One eventData object is reused for every event this handler sends.
			var eventData = new CurrentLanguage();
			eventData.Language = e.Language;

			if (!string.IsNullOrEmpty(e.PluginName))
			{
				// Send updated application name
				var applicationNames = new List<string>();

				// For a plugin language change, one event is sent for each distinct application
				// name across all device types. Names are compared ignoring case, so types mapping
				// to "Foo" and "foo" send only one event. ApplicationName is overwritten on each
				// pass before the event is sent.
				foreach (var deviceType in SupportedDevices.DeviceTypes)
				{
					eventData.ApplicationName = this.evteFen.ProfileManager.GetApplicationByPluginName(deviceType, e.PluginName)?.Name;
					if (!string.IsNullOrEmpty(eventData.ApplicationName) && !applicationNames.ContainsNoCase(eventData.ApplicationName))
					{
						applicationNames.Add(eventData.ApplicationName);
						SendEvent("currentLanguageChanged", eventData);
					}
				}
			}
			else
			{
				// A change that is not tied to a plugin sends a single event with no application
				// name.
				SendEvent("currentLanguageChanged", eventData);
			}
		}

		[WebSocketServerMethod]
		private object EnableTelemetry(WebSocketRequest request)
		{
			bool enable = request.GetEnable();

			// Telemetry is always switched for the Main window type.
			ConfigurationWindowType windowType = ConfigurationWindowType.Main;

			ScarifTelemetry.Instance.EnableTelemetry(windowType, enable);

			return true;
		}

		[WebSocketServerMethod]
		private object SetPersonalDataConsent(WebSocketRequest request)
		{
			bool enable = request.GetEnable();

			ScarifTelemetry.Instance.SetPersonalDataConsent(enable);

			return true;
		}


		[WebSocketServerMethod]
		private object RestartConfigurationUI(WebSocketRequest request)
		{
			// The argument is optional, unlike the required parameters used elsewhere.
			string commandLineArgument = request.GetParameterString("commandLineArgument");

			// The window is closed, the extra argument is stored, and then the window is opened
			// again, in that order.
			evteFen.ConfigurationWindow.Close(ConfigurationWindowType.Main);
			this.evteFen.SetAdditionalConfigurationWindowCommandLineArgument(commandLineArgument);
			this.evteFen.ConfigurationWindow.Open();

			return true;
		}

		[WebSocketServerMethod]
		private object ConfigurationUIReady(WebSocketRequest request)
		{
			// The returned device type is not used.
			request.GetDeviceType();

			evteFen.ConfigurationWindow.OnReadyMessageReceived(ConfigurationWindowType.Main);

			return true;
		}

		/// <summary>
		/// Unlike the handlers above, this method has no WebSocketServerMethod attribute and takes
		/// a ZalbevanMessageRequest. Rating, title and description are all required parameters.
		/// </summary>
		private object SendUserFeedback(ZalbevanMessageRequest request)
		{
			var pluginName = request.GetPluginName();

			int rating = request.GetRequiredParameterInt32("rating");
			string title = request.GetRequiredParameterString("title");
			string description = request.GetRequiredParameterString("description");

			ScarifTelemetry.Instance.SendPluginUserFeedback(pluginName, rating, title, description);

			return true;
		}

		private void OnPluginActionsChanged(object sender, PluginActionsChangedEventArgs e)
		{
			SendEvent("pluginActionsChanged", e);
		}

		private void OnPluginStatusChanged(object sender, PluginStatusChangedEventArgs e)
		{
			// The status is localized before it is sent. After that, action images are refreshed
			// for the plugin whose status changed.
			SendEvent("pluginStatusChanged", new PluginStatusChangedEventArgs(e.PluginStatus.Localize(this.evteFen)));
			this.SendProfileActionImagesChangedEvent(e.PluginStatus.PluginName);
		}

		/// <summary>
		/// Returns silently when there is no active profile or its application profile cannot be
		/// found.
		/// </summary>
		private void SendProfileActionImagesChangedEvent(string changedPluginName)
		{
			// Send updated action images for actions of active profile.
			if (this.activeProfileInfo == null ||
				this.evteFen.ProfileManager.TryGetApplicationProfile(this.activeProfileInfo, out ApplicationProfile currentApplicationProfile) == false)
			{
				return;
			}

			try
			{
				var pluginNames = new List<string>();

				// Action names from the active profile and from the plugin manager are merged
				// without duplicates.
				pluginNames.AddRangeUnique(currentApplicationProfile.GetPluginActionNames(changedPluginName));
				pluginNames.AddRangeUnique(this.evteFen.PluginManager.GetPluginActionNames(changedPluginName));

				this.SendEvent("profileActionImagesChanged", new ProfileActionImagesChangedEventArgs(this.activeProfileInfo, pluginNames));
			}
			catch (Exception e)
			{
				// Failures are logged and not rethrown, so a broken image update does not break
				// the status event that triggered it.
				Tracer.Error(e, "Send plugin action images for profile failed.");
			}
		}

		private void OnPluginPreferenceChanged(object sender, PluginPreferenceChangedEventArgs e)
		{
			SendEvent("pluginPreferencesChanged", e);
		}

		private void OnLicenseChanged(object sender, EventArgs e)
		{
			SendEvent("licensesChanged", e);
		}

		[WebSocketServerMethod]
		private object GetAccessibilityPermissionState(WebSocketRequest request)
		{
			// The response is a small object with only the permission flag.
			return new
			{
				IsPermissionGranted = this.evteFen.MacAccessibility.IsPermissionGranted()
			};
		}

		private void OnMacAccessibilityPermissionRequired(object sender, EventArgs e)
		{
			// The event carries no payload.
			SendEvent("macAccessibilityPermissionRequired", null);
		}

		[WebSocketServerMethod]
		private object RunPluginAction(WebSocketRequest request)
		{
			// Throws NotSupported unless test mode is allowed.
			CheckTestAllowed();

			string actionName = request.GetActionName();
			int diff = request.GetDiff();
			// Without data the action is run by name only; with data it is run as an action-editor
			// action with the parsed parameters.
			if (request.Data == null)
			{
				this.evteFen.ActionExecutor.ExecuteAction(actionName, diff);
			}
			else
			{
				var parameters = request.GetDataAsActionParameters();
				this.evteFen.ActionExecutor.ExecuteActionEditorAction(actionName, parameters, diff);
			}

			return true;
		}

		[WebSocketServerMethod]
		private object GetPluginAdjustmentValue(WebSocketRequest request)
		{
			CheckTestAllowed();

			var actionName = request.GetActionName();
			// Returns null when the plugin manager has no adjustment value for the action.
			if (this.evteFen.PluginManager.TryGetPluginAdjustmentValue(actionName, out var pluginAdjustmentValue))
			{
				return new
				{
					actionName,
					pluginAdjustmentValue
				};
			}

			return null;
		}

		[WebSocketServerMethod]
		private object GetCurrentActionState(WebSocketRequest request)
		{
			CheckTestAllowed();

			var actionName = request.GetActionName();
			var actionString = new ActionString(actionName);

			if (this.evteFen.PluginManager.TryGetPluginAction(actionString, out var pluginAction) == false)
			{
				throw new ZalbevanException($"{actionString} not found.", ZalbevanErrorCodes.PluginActionNotFound);
			}

			// Only multi-state actions have a current state, so any other action is rejected.
			if (pluginAction.IsMultiStateAction() == false)
			{
				throw new ZalbevanException("Not a multiState action.", ZalbevanErrorCodes.InvalidParameter);
			}

			PluginMultistateDynamicCommandState currentState = null;

			// Try plugin commands
			if (pluginAction is PluginMultistateDynamicCommand pluginMultiStateCommand && pluginMultiStateCommand.HasStates())
			{
				currentState = pluginMultiStateCommand.GetCurrentState(actionString.ActionParameter);
			}

			// Try profile
			if (pluginAction is MultistateActionEditorCommand multistateActionEditorCommand && multistateActionEditorCommand.HasStates())
			{
				var applicationProfile = this.GetApplicationProfile(request);
				if (applicationProfile.TryGetProfileAction(actionString, out var profileAction))
				{
					currentState = multistateActionEditorCommand.GetCurrentState(profileAction.ActionParameters);
				}
			}

			// Neither path found a state, for example when the profile has no entry for the
			// action.
			if (currentState == null)
			{
				throw new ZalbevanException("Plugin command state not found.", ZalbevanErrorCodes.ValueNotFound);
			}

			return new
			{
				actionName,
				currentState
			};
		}

		private void OnPluginActionStateChanged(object sender, PluginActionStateChangedEventArgs e)
		{
			// Allow action state change notifications only in test allowed mode.
			if (IsTestAllowed() == false)
			{
				return;
			}

			SendEvent("pluginActionStateChanged", e);
		}

		[WebSocketServerMethod]
		private object GetPluginActions(WebSocketRequest request)
		{
			IEnumerable<Plugin> plugins;
			// A missing or empty pluginName selects all plugins.
			string pluginName = request.GetParameterString("pluginName");
			if (String.IsNullOrEmpty(pluginName))
			{
				// All plugins
				plugins = evteFen.PluginManager.Plugins;
			}
			else
			{
				// One plugin only
				if (evteFen.PluginManager.TryGetPlugin(pluginName, out var plugin) == false)
				{
					// A missing plugin is reported with the PluginActionNotFound error code.
					throw new ZalbevanException($"Plugin '{pluginName}' not found.", ZalbevanErrorCodes.PluginActionNotFound);
				}

				plugins = new[] { plugin };
			}

			var pluginInfoModels = new List<PluginInfoModel>();
			var pluginActionModels = new List<Action2>();
			// Both lists are filled in the same loop, so info models and action models cover the
			// same plugins.
			foreach (var plugin in plugins)
			{
				pluginInfoModels.Add(new PluginInfoModel(plugin, this.evteFen));
				pluginActionModels.AddRange(this.EnumeratePluginActions(plugin));
			}

			return new
			{
				PluginInfoModels = pluginInfoModels,
				PluginActionModels = pluginActionModels
			};
		}

		/// <summary>
		/// Returns true when WeAreInside() is true; otherwise only when a debugger is attached and
		/// the build is a debug build.
		/// </summary>
		private bool IsTestAllowed()
		{
			if (ServiceHelpers.WeAreInside() == false)
			{
				if (Helpers.IsDebuggerAttached() && Helpers.IsDebugBuild())
				{
					return true;
				}

				return false;
			}

			return true;
		}

		private void CheckTestAllowed()
		{
			if (IsTestAllowed() == false)
			{
				throw new ZalbevanException("Not allowed.", ZalbevanErrorCodes.NotSupported);
			}
		}

		[WebSocketServerMethod]
		private object ProcessZalbevanUrl(WebSocketRequest request)
		{
			string url = request.GetRequiredParameterString("url");
			// The client id is passed along so the finish event goes back to this client.
			return evteFen.UrlProtocolHandler.ExecuteUrl(url, request.ClientId);
		}

		private void OnUrlProtocolHandlerFinished(object sender, UrlProtocolHandlerFinishedEventArgs e)
		{
			// The event goes only to the client whose request started the URL handling.
			SendEvent(e.ClientId, "urlProtocolHandlerFinished", e);
		}

		private bool IsWizardModePossible()
		{
			// Without devices, the attempt is logged as a warning and wizard mode is not entered.
			bool hasDevices = evteFen.EvteFen2.DeviceManager.HasDevices();
			if (hasDevices == false)
			{
				Tracer.Warning("User tried to set device image, but device was not connected yet.");
			}

			return hasDevices;
		}

		private void UnsubscribeWizardDevice(string deviceId)
		{
			// Nothing is done when the device is no longer known to the device manager.
			var device = evteFen.EvteFen2.DeviceManager.GetDevice(deviceId);
			if (device != null)
			{
				device.EncoderEvent -= OnWizardDeviceEncoderEvent;
				device.ButtonEvent -= OnWizardDeviceButtonEvent;
				device.TouchEvent -= OnWizardDeviceTouchEvent;
			}
		}

		private void RemoveWizardDevice(string deviceId)
		{
			UnsubscribeWizardDevice(deviceId);
			// The device id is removed after its handlers are detached.
			this.eventNames.Remove(deviceId);
		}

		private void RemoveWizardDevices()
		{
			// Each device is unsubscribed, set back to normal mode and redrawn; the collection is
			// cleared once, after the loop.
			foreach (string deviceId in eventNames)
			{
				UnsubscribeWizardDevice(deviceId);

				// Set device to normal mode.
				var deviceState = evteFen.StateManager.GetDeviceState(deviceId);
				// The null checks skip devices that have no state object.
				deviceState?.SetDeviceMode(DeviceMode.Normal);

				deviceState?.RedrawDevice();
			}

			eventNames.Clear();
		}

		[WebSocketServerMethod]
		private object SetDeviceDisplayImage(WebSocketRequest request)
		{
			// Returns false without entering wizard mode when no devices are connected.
			if (IsWizardModePossible() == false)
			{
				return false;
			}

			// Wizard mode is set up before the device is looked up and drawn on.
			EnsureWizardMode(request);

			var device = GetDevice(request);

			// Get the image and display param
			var display = request.GetRequiredParameterString("display");

			// The display name is parsed ignoring case, so "main" and "Main" name the same display
			// type.
			if (Enum.TryParse(display, true, out Zalbevan2DeviceDisplayType displayType) == false)
			{
				throw new RequestException(
					$"Unsupported display type '{display}'.",
					ZalbevanErrorCodes.InvalidParameter);
			}

			// The image is disposed after DrawDisplay returns, and DrawDisplay's result is the
			// response.
			using (var image = request.GetImage("image"))
			{
				return device.DrawDisplay(displayType, image, false);
			}
		}
	}
}
