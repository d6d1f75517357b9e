/*
 * Sends the service's telemetry events (sign-in, device connection, firmware updates, profiles,
 * plugins and library packages) through ScarifTelemetry, and updates the Sentry error-monitoring
 * context. Button clicks and encoder rotations are not sent one by one. Each call is queued on a
 * background queue, and its handler folds the call into a counter in ControlEventCounter, keyed by
 * device, control, page, action, application, profile and event. A counter is sent as one event
 * after its 600-second window has passed. That happens either when a later event for the same key
 * arrives or when the 150 ms one-shot timer finds the counter expired. TrackCounterEvents sends
 * every open counter at once. Initialize must supply the EvteFen instance before
 * UpdateSentryDeviceInfo can report devices.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Timers;

    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen.Telemetry;

    using Newtonsoft.Json.Linq;

    using Timer = System.Timers.Timer;
    using EvteFen = global::Zalbevan.EvteFen;

    public static partial class ServiceTelemetrySender
    {
        /// <summary>
        /// Length of one counting window for a control counter. A counter older than this is sent
        /// and restarted, and no reported ActionDuration is larger than this value.
        /// </summary>
        private const Int32 MaxEventDurationSeconds = 600;
        /// <summary>
        /// Default ActionDuration for TrackControlEvent when no duration is passed. UpdateCounter,
        /// TrackCounterEvents and TimerElapsed each pass their own value instead.
        /// </summary>
        private const Int32 ControlEventDuration = 300;
        /// <summary>
        /// Sentinel meaning "no page". Only page indexes greater than this are added to events as
        /// PageIndex.
        /// </summary>
        private const Int32 NoPageIndex = -1;

        /// <summary>
        /// Open counters keyed by the Int64 from ControlEventCounterInfo.GetKey. UpdateCounter
        /// writes them on the queue's worker, while TimerElapsed reads and removes them on a
        /// thread-pool thread, and both can run at the same time. Enumerating a
        /// ConcurrentDictionary while it changes does not throw.
        /// </summary>
        private static readonly ConcurrentDictionary<Int64, ControlEventCounterInfo> ControlEventCounter;
        /// <summary>
        /// Maps a device serial number string to the ActionParameter of the last
        /// adjustment-as-command action seen on that device. UpdateCounter uses it to rename later
        /// folder actions from the same device.
        /// </summary>
        private static readonly ConcurrentDictionary<String, String> AdjustmentAsCommandFolderProfiles;

        /// <summary>
        /// Null until Initialize assigns it.
        /// </summary>
        private static EvteFen EvteFen;

        /// <summary>
        /// Register calls only enqueue here. The counting itself happens in
        /// ProcessRegisterEventData, apart from the caller.
        /// </summary>
        private static readonly BackgroundQueue<RegisterEventData> EventQueue;

        /// <summary>
        /// One-shot timer (AutoReset is false). UpdateCounter re-arms it whenever a new counter is
        /// created, and TimerElapsed re-arms it while counters remain.
        /// </summary>
        private static readonly Timer DebounceTimer;
        private const Int32 DebounceMilliseconds = 150;

        static ServiceTelemetrySender()
        {
            ControlEventCounter = new();
            AdjustmentAsCommandFolderProfiles = new();
            // ProcessRegisterEventData is the queue's handler. Starting the queue here lets events
            // enqueued on the very first call be processed.
            EventQueue = new BackgroundQueue<RegisterEventData>(ProcessRegisterEventData, nameof(EventQueue));
            EventQueue.Start();

            // Enabled at once, so the first Elapsed comes about 150 ms after the type is first
            // used, even with nothing counted. With an empty dictionary it then stays off until
            // UpdateCounter enables it again.
            DebounceTimer = new Timer(DebounceMilliseconds); 
            DebounceTimer.Elapsed += TimerElapsed;
            DebounceTimer.AutoReset = false;
            DebounceTimer.Enabled = true;
        }

        // IMPORTANT: This must be called in the service
        public static void Initialize(EvteFen evteFen) => EvteFen = evteFen;

        // SecureLoginScreen.SignInSuccessfulEvent
        public static void SignIn() => ScarifTelemetry.Instance
                                                .CreateEvent(ScarifTelemetryEventCategory.User, ScarifTelemetryEventId.SignIn)
                                                .AddNumericProperty("Success", 1)
                                                .Track();

        // LoginView.CloseLoginViewInternalCommandHandler
        public static void SignOut() => ScarifTelemetry.Instance
                                                .CreateEvent(ScarifTelemetryEventCategory.User, ScarifTelemetryEventId.SignOut)
                                                .AddNumericProperty("WasLoggedIn", 0)
                                                .Track();

        // ToggleOverlayCommandHandler
        public static void OverlayReport(Boolean isOverlayEnabled) => ScarifTelemetry.Instance
                                                .CreateEvent(ScarifTelemetryEventCategory.Configuration, ScarifTelemetryEventId.Overlay)
                                                .AddNumericProperty("OverlayEnabled", isOverlayEnabled ? 1 : 0)
                                                .Track();

        // ToggleAutoStartupCommandHandler
        public static void AutoStartupReport(Boolean isServiceAutoStartupEnabled) => ScarifTelemetry.Instance
                                                .CreateEvent(ScarifTelemetryEventCategory.Configuration, ScarifTelemetryEventId.AutoStartup)
                                                .AddNumericProperty("AutoStartupEnabled", isServiceAutoStartupEnabled ? 1 : 0)
                                                .Track();

        // ZalbevanInteractionService.AddClient
        public static void DeviceConnect(Zalbevan2Device device, Int64 deviceConnectionMilliseconds)
        {
            // Milliseconds divided by 1e3 give fractional seconds; for example, 2500 ms is
            // reported as 2.5.
            var telemetryEvent = ScarifTelemetry.Instance
                .CreateDeviceEvent(ScarifTelemetryEventCategory.Device, ScarifTelemetryEventId.DeviceConnect, device)
                .AddMetric("DeviceConnectionSeconds", deviceConnectionMilliseconds / 1e3); 

             var deviceHexId = ScarifTelemetry.GetDeviceHexIdString(device.Type);
             telemetryEvent.AddProperty("DeviceProductHexId", deviceHexId);

             // ConnectionSource is only added for USB connections; otherwise the event carries no
             // such property.
             if (device.IsUsbConnection)
             {
                 telemetryEvent.AddProperty("ConnectionSource", "StreamDeck");
             }

             telemetryEvent.AddProperty("DeviceSoftwareVersion", device.FirmwareVersionString);
             telemetryEvent.Track();
        }

        // ZalbevanInteractionService.RemoveClient
        public static void DeviceDisconnect(Zalbevan2Device device)
        {
            // Carries the same device properties as DeviceConnect but has no connection-time
            // metric.
            var telemetryEvent = ScarifTelemetry.Instance
                .CreateDeviceEvent(ScarifTelemetryEventCategory.Device, ScarifTelemetryEventId.DeviceDisconnect, device);

            var deviceHexId = ScarifTelemetry.GetDeviceHexIdString(device.Type);
            telemetryEvent.AddProperty("DeviceProductHexId", deviceHexId);

            telemetryEvent.AddProperty("DeviceSoftwareVersion", device.FirmwareVersionString);
            
            if (device.IsUsbConnection)
            {
                telemetryEvent.AddProperty("ConnectionSource", "StreamDeck");
            }

            telemetryEvent.Track();
        }

        /// <summary>
        /// Builds one entry per enumerated device for the monitoring scope. When EvteFen is not
        /// set yet, deviceInfo is null. Any exception is only logged, so telemetry never reaches
        /// the caller.
        /// </summary>
        public static void UpdateSentryDeviceInfo()
        {
            try
            {
                // The Select is a lazy LINQ query, evaluated only when UpdateGlobalScopeDeviceData
                // enumerates it. A device whose type has no hex id is reported as "UNKNOWN TYPE".
                var deviceInfo = EvteFen?.DeviceManager.EnumerateDevices()
                                                  .Select(d => new Dictionary<String, Object>()
                                                  {
                                                      { "DeviceType",                 ScarifTelemetry.GetDeviceHexIdString(d.Type) ?? "UNKNOWN TYPE" },
                                                      { "DeviceSerialNumber",         d.DeviceId },
                                                      { "DeviceSoftwareVersion",      d.FirmwareVersionString },
                                                      { "DeviceUsbSerialNumberHash",  ScarifTelemetry.Instance.GetSerialNumberHash(d.SerialNumber) },
                                                  });
                
                SentryErrorMonitoring.UpdateGlobalScopeDeviceData(deviceInfo);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "[ServiceTelemetrySender] Failed to update Sentry device info");
            }
        }

        public static void UpdatePluginsContext(IEnumerable<Plugin> loadedPlugins, IEnumerable<DisabledPlugin> disabledPlugins)
        {
            // Each loaded plugin becomes "Name:Version"; for example, a plugin Foo at version 1.2
            // gives "Foo:1.2". Disabled plugins contribute only their names, and a null sequence
            // passes through as null.
            SentryErrorMonitoring.UpdateContext("zalbevanPlugins", BuildPluginsContext(
                loadedPlugins?.Select(p => $"{p.Name}:{p.Info.Version}"),
                disabledPlugins?.Select(p => p.Name)));
        }

        public static void UpdateConnectionContext(Int32 clientCount, Int32? port = null, Boolean serverRunning = true)
        {
            // Callers that pass only clientCount report serverRunning as true and no port.
            SentryErrorMonitoring.UpdateContext("zalbevanConnection", BuildConnectionContext(clientCount, port, serverRunning));
        }

        public static void UpdateProfileContext(String applicationName, String profileName, DeviceType deviceType)
        {
            SentryErrorMonitoring.UpdateContext("zalbevanProfile", BuildProfileContext(applicationName, profileName, deviceType));
        }

        /// <summary>
        /// ToList copies each sequence into a fixed list for the context. A null input gives a null
        /// entry, not an empty list.
        /// </summary>
        public static Dictionary<String, Object> BuildPluginsContext(IEnumerable<String> loadedPlugins, IEnumerable<String> disabledPlugins)
        {
            return new Dictionary<String, Object>
            {
                { "loadedPlugins", loadedPlugins?.ToList() },
                { "disabledPlugins", disabledPlugins?.ToList() }
            };
        }

        public static Dictionary<String, Object> BuildConnectionContext(Int32 clientCount, Int32? port, Boolean serverRunning)
        {
            var context = new Dictionary<String, Object>
            {
                { "connectedDeviceCount", clientCount },
                { "serverRunning", serverRunning }
            };

            // The "port" key is present only when a port was given, so consumers must not expect
            // it.
            if (port.HasValue)
            {
                context["port"] = port.Value;
            }

            return context;
        }

        public static Dictionary<String, Object> BuildProfileContext(String applicationName, String profileName, DeviceType deviceType)
        {
            // deviceType is stored as its enum name string.
            return new Dictionary<String, Object>
            {
                { "applicationName", applicationName },
                { "profileName", profileName },
                { "deviceType", deviceType.ToString() }
            };
        }

        // TelemetryService.RegisterEventData
        // ControlInfo.OnButtonClick
        public static void RegisterButtonClick(
                DeviceInfo deviceInfo,
                ActionString actionString,
                Int32 controlId,
                String applicationName = null,
                String profileDisplayName = null,
                Int32 pageIndex = NoPageIndex)
        {
            // A button click always counts as one, through the default totalClicks of 1.
            EnqueueControlEventData(deviceInfo, actionString, controlId, pageIndex, applicationName, profileDisplayName, ScarifTelemetryEventId.ButtonClick);
        }

        // ControlInfo.SendTelemetryEventDebounced
        public static void RegisterEncoderRotation(
                DeviceInfo deviceInfo,
                ActionString actionString,
                Int32 controlId,
                Int32 totalClicks,
                String applicationName = null,
                String profileDisplayName = null,
                Int32 pageIndex = NoPageIndex)
        {
            // totalClicks keeps its sign. UpdateCounter uses the sign to choose the direction
            // suffix and adds the signed value to the count.
            EnqueueControlEventData(deviceInfo, actionString, controlId, pageIndex, applicationName, profileDisplayName, ScarifTelemetryEventId.EncoderRotation, totalClicks);
        }

        // Enqueue with already constructed arguments
        private static void EnqueueControlEventData(DeviceInfo deviceInfo, ActionString actionString, Int32 controlId, Int32 pageIndex, String applicationName, String profileDisplayName, ScarifTelemetryEventId eventId, Int32 totalClicks = 1)
        {
            // All arguments are captured in one record, so the queue's worker sees the values as
            // they were at the time of the call.
            var registerEventData = new RegisterEventData(deviceInfo, actionString, controlId, pageIndex, applicationName, profileDisplayName, eventId, totalClicks);
            EventQueue.Enqueue(registerEventData);
        }

        // Process RegisterEventData added into the EventQueue (called asynchronously)
        private static void ProcessRegisterEventData(RegisterEventData registerEventData)
        {
            // Runs on the queue's worker, one item at a time as the queue hands them over, and
            // only unpacks the record for UpdateCounter.
            UpdateCounter(registerEventData.DeviceInfo, registerEventData.ActionString, registerEventData.ControlId, registerEventData.PageIndex, registerEventData.ApplicationName, registerEventData.ProfileDisplayName, registerEventData.EventId, registerEventData.TotalClicks);
        }

        /// <summary>
        /// Renames the action as needed, builds the counter key, and then adds to an open counter,
        /// sends an expired one and restarts it, or creates a new one. Rename order matters: the
        /// key is built from the final action string.
        /// </summary>
        private static void UpdateCounter(DeviceInfo deviceInfo, ActionString actionString, Int32 controlId, Int32 pageIndex, String appName, String profileDisplayName,
            ScarifTelemetryEventId eventId, Int32 totalClicks = 1)
        {
            // For an adjustment-as-command action, its parameter is remembered for this device.
            // The action is then renamed "Parameter.ActionName", so the parameter becomes part of
            // the counter key.
            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                AdjustmentAsCommandFolderProfiles[deviceInfo.SerialNumberString] = actionString.ActionParameter;
                actionString = new ActionString($"{actionString.ActionParameter}.{actionString.ActionName}");
            }

            // A folder action is renamed to the name stored for this device plus "." and the first
            // character of its ActionParameter, when the parameter is non-empty. If this device
            // has no stored name yet, the event is dropped without being counted.
            if (ServiceStrings.IsAdjustmentAsCommandFolder(actionString))
            {
                if (AdjustmentAsCommandFolderProfiles.TryGetValue(deviceInfo.SerialNumberString, out var nameOfAdjustmentAsCommandFolderProfile))
                {
                    actionString = new ActionString(nameOfAdjustmentAsCommandFolderProfile
                        + (actionString.ActionParameter?.Length > 0 ? $".{actionString.ActionParameter[0]}" : String.Empty));
                }
                else
                {
                    return;
                }
            }

            // The rotation direction is appended to the action name, and zero counts as Clockwise.
            // For example, action "Volume" with totalClicks -3 becomes "Volume.CounterClockwise",
            // so each direction gets its own counter.
            if (eventId == ScarifTelemetryEventId.EncoderRotation)
            {
                var pluginName = actionString.PluginName;
                actionString = new ActionString(pluginName, $"{actionString.ActionName}." + (totalClicks < 0 ? "CounterClockwise" : "Clockwise"), actionString.ActionParameter);
            }

            // The key covers device type, serial, control, page, the renamed action, application,
            // profile and event id. A change in any of these starts a separate counter.
            var key = ControlEventCounterInfo.GetKey(
                deviceInfo.Type, deviceInfo.SerialNumber, controlId, pageIndex, actionString, appName, profileDisplayName, eventId);

            if (ControlEventCounter.TryGetValue(key, out var timeAndClicks))
            {
                // Still inside the 600-second window that began at the counter's Timestamp, so the
                // clicks are added to the running total.
                if ((DateTime.UtcNow - timeAndClicks.Timestamp).TotalSeconds <= MaxEventDurationSeconds)
                {
                    timeAndClicks.Clicks += totalClicks;
                }
                else
                {
                    // The window has expired. The old total is sent stamped at the window's end
                    // with the full 600-second duration, and the counter restarts with this
                    // event's clicks. For example, a counter opened at 12:00:00 with 3 clicks that
                    // gets a click at 12:11 is sent as 3 clicks at 12:10:00.000, then restarts at
                    // 12:11 with 1 click.
                    var endTime = timeAndClicks.Timestamp.AddSeconds(MaxEventDurationSeconds);
                    TrackControlEvent(timeAndClicks, endTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), MaxEventDurationSeconds);

                    timeAndClicks.Clicks = totalClicks;
                    timeAndClicks.Timestamp = DateTime.UtcNow;
                }

                // Stores the entry back under the same key. If ControlEventCounterInfo is a value
                // type, this store is what keeps the changes made above.
                ControlEventCounter[key] = timeAndClicks;
            }
            else
            {
                var newTimeAndClicks = new ControlEventCounterInfo(deviceInfo.Type, deviceInfo.SerialNumber, controlId, pageIndex,
                    actionString, appName, profileDisplayName, eventId);
                newTimeAndClicks.Clicks = totalClicks;
                // Re-arms the one-shot timer so that TimerElapsed will later check this new
                // counter.
                DebounceTimer.Enabled = true;
                newTimeAndClicks.Timestamp = DateTime.UtcNow;
                ControlEventCounter[key] = newTimeAndClicks;
            }
        }

        /// <summary>
        /// Final flush. The timer is disabled and the queue stopped first, then every open counter
        /// is sent with its time clipped to now and the dictionary is emptied.
        /// </summary>
        public static void TrackCounterEvents()
        {
            DebounceTimer.Enabled = false;
            EventQueue.Stop();

            foreach (var item in ControlEventCounter)
            {
                var buttonClickInfo = item.Value;
                var maxEndTime = buttonClickInfo.Timestamp.AddSeconds(MaxEventDurationSeconds);
                // The end time is the earlier of now and the window's end. For example, a counter
                // opened 90.7 s ago is stamped now with duration 90, because the cast truncates.
                // One opened 700 s ago is stamped at its window's end with 600.
                var endTime = maxEndTime > DateTime.UtcNow ? DateTime.UtcNow : maxEndTime;
                var duration = (Int32)(endTime - buttonClickInfo.Timestamp).TotalSeconds;
                var timestampString = endTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

                TrackControlEvent(buttonClickInfo, timestampString, duration < MaxEventDurationSeconds ? duration : MaxEventDurationSeconds);
            }

            // Sent counters are dropped, so a later click starts a fresh counter.
            ControlEventCounter.Clear();
        }

        // ControlInfo.OnButtonClick
        // ControlInfo.SendTelemetryEventDebounced
        public static void TrackControlEvent(ControlEventCounterInfo buttonClickInfo, String timestamp = null, Int32 duration = ControlEventDuration)
        {
            // A counter with no ActionString sends PluginName and ActionName as null.
            var pluginName = buttonClickInfo.ActionString is null ? null : buttonClickInfo.ActionString.PluginName;
            var actionName = buttonClickInfo.ActionString is null ? null : buttonClickInfo.ActionString.ActionName;
            var deviceHexId = ScarifTelemetry.GetDeviceHexIdString(buttonClickInfo.DeviceType);
            // The serial number is sent only as its hash from ScarifTelemetry, never as the raw
            // value.
            var serialNumber = ScarifTelemetry.Instance.GetSerialNumberHash(buttonClickInfo.SerialNumber);

            var telemetry =  ScarifTelemetry.Instance
                .CreateEvent(ScarifTelemetryEventCategory.Device, buttonClickInfo.EventId)
                .AddProperty("DeviceProductHexId", deviceHexId)
                .AddProperty("DeviceUsbSerialNumberHash", serialNumber)
                .AddProperty("ControlId", buttonClickInfo.ButtonId.ToString())
                .AddProperty("ActionName", actionName)
                .AddProperty("ProfileName", buttonClickInfo.ProfileName)
                .AddProperty("PluginName", pluginName)
                .AddProperty("AppName", buttonClickInfo.ApplicationName)
                .AddNumericProperty("NumberOfClicks", buttonClickInfo.Clicks)
                .AddNumericProperty("ActionDuration", duration);
            // PageIndex is sent only for a real page, that is, one greater than NoPageIndex.
            if (buttonClickInfo.PageIndex > NoPageIndex)
            {
                telemetry = telemetry.AddNumericProperty("PageIndex", buttonClickInfo.PageIndex);
            }
            // "@time" is added only when the caller gives a timestamp. Every counter path in this
            // class passes one, stamped at the window's end or at the flush time.
            if (timestamp != null)
            {
                telemetry = telemetry.AddProperty("@time", timestamp);
            }
            telemetry.Track();
        }

        // ProfileSwitcher.ActivateProfile
        public static void ApplicationSwitching(String applicationName, DeviceType deviceType, Int32 followMode)
        {
            ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Service, ScarifTelemetryEventId.ApplicationSwitch)
                    .AddNumericProperty("FollowMode", followMode)
                    .AddProperty("DeviceType", ScarifTelemetry.GetDeviceHexIdString(deviceType))
                    .AddProperty("ApplicationName", applicationName)
                    .Track();
        }

        // DataContext.MapAction
        public static void ButtonMap(
                DeviceType deviceType,
                Int32 controlId,
                String defaultTaskName,
                String mappedTaskId,
                String workspaceName = null,
                Int32 pageIndex = NoPageIndex)
        {
            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Service, ScarifTelemetryEventId.ApplicationButtonMap)
                .AddProperty("DeviceType", ScarifTelemetry.GetDeviceHexIdString(deviceType))
                .AddProperty("ButtonId", controlId.ToString())
                .AddProperty("TaskName", defaultTaskName);
            // An empty task id is sent as null, so empty and missing ids look alike.
            telemetryEvent.AddProperty("TaskId", String.IsNullOrEmpty(mappedTaskId) ? null : mappedTaskId);
            if (pageIndex > NoPageIndex)
            {
                telemetryEvent.AddNumericProperty("PageIndex", pageIndex);
            }
            // ProfileName is added only when a workspace name is present.
            if (!String.IsNullOrEmpty(workspaceName))
            {
                telemetryEvent.AddProperty("ProfileName", workspaceName);
            }

            telemetryEvent.Track();
        }

        // HandleAddProfileRequest
        public static void AddProfile(DeviceType deviceType, String profileId, String applicationName, Boolean success)
        {
            ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Service, ScarifTelemetryEventId.AddProfile)
                    .AddProperty("DeviceType", ScarifTelemetry.GetDeviceHexIdString(deviceType))
                    .AddProperty("ProfileId", profileId)
                    .AddProperty("ApplicationName", applicationName)
                    .AddProperty("Origin", "Service")
                    .AddNumericProperty("Result", success ? 1 : 0)
                    .Track();
        }

        // HandleRemoveProfileRequest
        public static void RemoveProfile(DeviceType deviceType, String profileId, String applicationName, Boolean success)
        {
            ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Service, ScarifTelemetryEventId.RemoveProfile)
                    .AddProperty("DeviceType", ScarifTelemetry.GetDeviceHexIdString(deviceType))
                    .AddProperty("ProfileId", profileId)
                    .AddProperty("ApplicationName", applicationName)
                    .AddProperty("Origin", "Service")
                    .AddNumericProperty("Result", success ? 1 : 0)
                    .Track();
        }

        // ImageEditor.ApplyChanges
        public static void HapticsChanged(Zalbevan2Device device, Int32 waveformIndex)
        {
            // HapticsOn is 1 for any non-zero waveform index; for example, index 0 gives 0 and
            // index 3 gives 1.
            ScarifTelemetry.Instance
                .CreateDeviceEvent(ScarifTelemetryEventCategory.Service, ScarifTelemetryEventId.HapticsChange, device)
                .AddProperty("DeviceType", ScarifTelemetry.GetDeviceHexIdString(device.Type))
                .AddNumericProperty("HapticsOn", waveformIndex != 0 ? 1 : 0)
                .AddNumericProperty("WaveformIndex", waveformIndex)
                .Track();
        }

        // HandleUpdateSessionRequest
        public static void PluginUse(String pluginName, String pluginVersion, Int32 actionCount, Int32 minutesCount)
        {
            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Plugins, ScarifTelemetryEventId.PluginUse);
            telemetryEvent.AddProperty("PluginName", pluginName)
                .AddProperty("PluginVersion", pluginVersion)
                .AddNumericProperty("ActionCount", actionCount)
                .AddNumericProperty("MinutesCount", minutesCount);
            telemetryEvent.Track();
        }

        /// <summary>
        /// Reads the file's name, size and version resource, then sends a PluginNotLoaded event.
        /// Any failure here, including a missing or invalid path, is logged as a warning and does
        /// not reach the caller.
        /// </summary>
        public static void PluginNotLoaded(String pluginFilePath, Exception exception)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(pluginFilePath);
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);

                // Holds the exception's type name and message. A null exception gives empty
                // strings for both.
                var exJsonArray = new JObject();
                exJsonArray["@dynamic"] = exception?.GetType().Name ?? String.Empty;
                exJsonArray["@message"] = exception?.Message ?? String.Empty;

                PluginNotLoaded(fileInfo.Name, fileInfo.Length, fileVersionInfo.FileVersion, fileVersionInfo.ProductVersion, fileVersionInfo.CompanyName, exJsonArray);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "[TelemetryService] Failed to register Plugin Not Loaded event for '" + pluginFilePath + "'.");
            }            
        }

        /// <summary>
        /// Sends the event built from the file's details. Architecture is taken from the running
        /// framework's description, not from the plugin file.
        /// </summary>
        private static void PluginNotLoaded(string fileName, long fileSize, string fileVersion, string productVersion, string companyName, JObject exDetailJson)
        {
            ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Application, ScarifTelemetryEventId.PluginNotLoaded)
                .AddProperty("FileName", fileName)
                .AddProperty("FileVersion", fileVersion)
                .AddNumericProperty("FileSize", (Int32)fileSize)
                .AddProperty("Architecture", RuntimeInformation.FrameworkDescription)
                .AddProperty("ProductVersion", productVersion)
                .AddProperty("CompanyName", companyName)
                .AddJObjectProperty("ExceptionDetails", exDetailJson)
                .Track();
        }

        // ZalbevanInteractionService.WriteFirmwareVersion
        public static void FirmwareUpdateStarted(Zalbevan2Device device, String version)
        {
            // FirmwareToVersion is the target version, and DeviceSoftwareVersion is the version on
            // the device before flashing.
            var telemetryEvent = ScarifTelemetry.Instance.CreateDeviceEvent(ScarifTelemetryEventCategory.Device, ScarifTelemetryEventId.FirmwareFlashStart, device)
                .AddProperty("DeviceType", ScarifTelemetry.GetDeviceHexIdString(device.Type))
                .AddProperty("DeviceSoftwareVersion", device.FirmwareVersionString)
                .AddProperty("FirmwareToVersion", version);
            // UpdateMode is only added for USB-connected devices.
            if (device.IsUsbConnection)
            {
                telemetryEvent.AddProperty("UpdateMode", "Usb");
            }
            telemetryEvent.Track();
        }

        // ZalbevanInteractionService.WriteFirmwareVersionCompleted
        public static void FirmwareUpdateSuccess(Zalbevan2Device device, DeviceType type, String version, String log, Int32 updateDuration)
        {
            // updateDuration is in milliseconds and reported in seconds; for example, 45000 is
            // reported as 45.
            ScarifTelemetry.Instance.CreateDeviceEvent(ScarifTelemetryEventCategory.Device, ScarifTelemetryEventId.FirmwareFlashSuccess, device)
                .AddProperty("DeviceType", ScarifTelemetry.GetDeviceHexIdString(type))
                .AddProperty("DeviceSoftwareVersion", device.FirmwareVersionString)
                .AddProperty("FirmwareToVersion", version)
                .AddProperty("FirmwareFlashLog", log)
                .AddMetric("FirmwareFlashSeconds", updateDuration / 1e3)
                .Track();
        }

        // ZalbevanInteractionService.WriteFirmwareVersionFailed
        public static void FirmwareUpdateError(Zalbevan2Device device, DeviceType type, String version, String log, Int32 updateDuration, Int32 errorNumber, String errorMessage)
        {
            var telemetryEvent = ScarifTelemetry.Instance.CreateDeviceEvent(ScarifTelemetryEventCategory.Device, ScarifTelemetryEventId.FirmwareFlashError, device)
                .AddProperty("DeviceType", ScarifTelemetry.GetDeviceHexIdString(type))
                .AddProperty("DeviceSoftwareVersion", device.FirmwareVersionString)
                .AddProperty("FirmwareToVersion", version)
                .AddProperty("FirmwareFlashLog", log)
                .AddMetric("FirmwareFlashSeconds", updateDuration / 1e3);
            // The error number and message go in as error detail, after the same properties the
            // success event carries.
            telemetryEvent.AddErrorDetail(errorNumber, errorMessage);
            telemetryEvent.Track();
        }

        public static void LibraryPackageInstalled(LibraryPackageType packageType, String packageId, String packageVersion, String fileName, ZalbevanErrorCodes errorCode, String errorMessage, String displayName)
        {
            // displayName is passed on so an install can report it as ActionName.
            LibraryPackageInstalledOrUninstalled(ScarifTelemetryEventId.LibraryPackageInstalled, packageType, packageId, packageVersion, fileName, errorCode, errorMessage, displayName);
        }

        public static void LibraryPackageUninstalled(LibraryPackageType packageType, String packageId, String packageVersion, ZalbevanErrorCodes errorCode, String errorMessage)
        {
            // An uninstall passes no file name and no display name, so PackageFileName and
            // ActionName are left out.
            LibraryPackageInstalledOrUninstalled(ScarifTelemetryEventId.LibraryPackageUninstalled, packageType, packageId, packageVersion, null, errorCode, errorMessage);
        }

        // ZalbevanInteractionService.LibraryPackageInstalled/Uninstalled
        private static void LibraryPackageInstalledOrUninstalled(ScarifTelemetryEventId eventId, LibraryPackageType packageType, String packageId, String packageVersion, String fileName, ZalbevanErrorCodes errorCode, String errorMessage, String displayName = null)
        {
            // Also writes the outcome to the trace log, whether or not the result is an error.
            Tracer.Trace($"Telemetry ({eventId}) for package '{packageType}': '{packageId}' Version: '{packageVersion}' RESULT: '{errorCode}' '{errorMessage}'");

            var telemetry = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Application, eventId)
                .AddProperty("PackageId", packageId)
                .AddProperty("PackageVersion", packageVersion)
                .AddProperty("PackageResult", $"{(Int32)errorCode}")
                .AddProperty("PackageType", LibraryType(packageType));

            if (!String.IsNullOrEmpty(fileName))
            {
                telemetry.AddProperty("PackageFileName", fileName);
            }

            if (!String.IsNullOrEmpty(displayName))
            {
                telemetry.AddProperty("ActionName", displayName);
            }
            telemetry.Track();
        }

        /// <summary>
        /// Maps several package types onto one label each: plugins and asset plugins become
        /// "Plugin", and profiles and layouts become "Profile". Any other value falls back to its
        /// enum name.
        /// </summary>
        private static String LibraryType(this LibraryPackageType type)
        {
            switch (type)
            {
                case LibraryPackageType.Plugins:
                    return "Plugin";
                case LibraryPackageType.AssetsPlugins:
                    return "Plugin";
                case LibraryPackageType.Profiles:
                    return "Profile";
                case LibraryPackageType.Layouts:
                    return "Profile";
                case LibraryPackageType.Custom:
                    return "CustomSymbol";
                case LibraryPackageType.Wallpaper:
                    return "Wallpaper";
                default:
                    return type.ToString();
            }
        }

        // Track all counters that are "older" (i.e. avoid sending the "current" control events, which may still be updated)
        private static void TimerElapsed(Object sender, ElapsedEventArgs e)
        {
            // Stays off unless the check at the end of this method re-arms it.
            DebounceTimer.Enabled = false;

            foreach (var item in ControlEventCounter)
            {
                var buttonClickInfo = item.Value;
                var timeSpan = DateTime.UtcNow - buttonClickInfo.Timestamp;

                // A counter still inside its window is left open so that UpdateCounter can keep
                // adding to it.
                if (timeSpan.TotalSeconds <= MaxEventDurationSeconds)
                {
                    continue;
                }

                var endTime = buttonClickInfo.Timestamp.AddSeconds(MaxEventDurationSeconds);
                var timestampString = endTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

                // For example, a counter opened at 12:00:00 and seen here at 12:10:05 is sent
                // stamped 12:10:00.000 with duration 600. It is then removed, so the next event
                // for that control opens a new counter.
                TrackControlEvent(buttonClickInfo, timestampString, MaxEventDurationSeconds);

                ControlEventCounter.TryRemove(item.Key, out _);
            }

            // Re-armed only while counters remain. With the 150 ms interval, expiry is checked
            // again every 150 ms until the dictionary is empty.
            if (ControlEventCounter.Count > 0)
            {
                DebounceTimer.Enabled = true;
            }
        }
    }
}
