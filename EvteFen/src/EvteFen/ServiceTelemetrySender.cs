/*
 * Builds telemetry events through ScarifTelemetry and pushes device, plugin and profile context to
 * SentryErrorMonitoring. Most methods create one event, add properties and call Track right away.
 * Button presses and encoder turns go instead through a background queue into UpdateCounter, which
 * sums clicks per key in ControlEvents and splits any counter older than 300 seconds into a
 * separate event. A one-shot timer checks every 600 seconds and sends counters past that age, and
 * TrackCounterEvents sends everything left and stops the queue and timer. Initialize supplies the
 * instance that UpdateSentryDeviceInfo reads devices from.
 */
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

namespace EvteFen
{
    public static class ServiceTelemetrySender
    {
        /// <summary>
        /// Seconds between counter flush checks, turned into milliseconds for the timer: 600
        /// becomes 600000 ms.
        /// </summary>
        private const Int32 CounterEventDelay = 600;
        /// <summary>
        /// Longest span in seconds one counter covers; it is both the cut-off for splitting a
        /// counter and the largest duration reported.
        /// </summary>
        private const Int32 CounterEventMaxDuration = 300;
        /// <summary>
        /// Marks "no page"; page_index is only sent when the index is greater than this value.
        /// </summary>
        private const Int32 NoPageIndex = -1;

        /// <summary>
        /// Live click counters keyed by ControlEventCounterInfo.GetKey; written by the queue worker
        /// in UpdateCounter and read or removed by the timer thread and TrackCounterEvents.
        /// </summary>
        private static readonly ConcurrentDictionary<Int64, ControlEventCounterInfo> ControlEvents;
        /// <summary>
        /// Maps a device serial number string to the ActionParameter of its last
        /// adjustment-as-command action, so later folder actions from that device can be renamed.
        /// </summary>
        private static readonly ConcurrentDictionary<String, String> AdjustmentAsCommandFolders;

        /// <summary>
        /// Stays null until Initialize runs.
        /// </summary>
        private static EvteFen EvteFen;

        /// <summary>
        /// Runs ProcessRegisterEventData off the caller's thread, one queued item at a time as
        /// handed over by BackgroundQueue.
        /// </summary>
        private static readonly BackgroundQueue<RegisterEventData> RegisterEventQueue;
        private static readonly System.Timers.Timer CounterEventTimer;

        /// <summary>
        /// Starts the queue and arms the timer as soon as the class is first touched, before
        /// Initialize is called.
        /// </summary>
        static ServiceTelemetrySender()
        {
            ControlEvents = new ConcurrentDictionary<Int64, ControlEventCounterInfo>();
            AdjustmentAsCommandFolders = new ConcurrentDictionary<String, String>();

            RegisterEventQueue = new BackgroundQueue<RegisterEventData>(ProcessRegisterEventData, "ServiceTelemetrySender.RegisterEventData");
            RegisterEventQueue.Start();

            CounterEventTimer = new System.Timers.Timer(CounterEventDelay * 1000);
            CounterEventTimer.Elapsed += TimerElapsed;
            // With AutoReset off, the timer fires once per enable; TimerElapsed and UpdateCounter
            // turn it back on when counters exist.
            CounterEventTimer.AutoReset = false;
            CounterEventTimer.Enabled = true;
        }

        public static void Initialize(EvteFen evteFen) => EvteFen = evteFen;

        /// <summary>
        /// Tags the sign-in with the plugin service as the client app id.
        /// </summary>
        public static void SignIn()
        {

            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.AccountManager, ScarifTelemetryEventId.SignIn);
            telemetryEvent.AddNumericProperty("client_app", (Int32)ScarifTelemetryClientApp.ZalbevanPluginService);
            telemetryEvent.Track();

        }

        public static void SignOut()
        {

            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.AccountManager, ScarifTelemetryEventId.SignOutClick);
            telemetryEvent.AddNumericProperty("event_source", (Int32)ScarifTelemetryEventSource.SignOutClick);
            telemetryEvent.Track();

        }

        /// <summary>
        /// Sends the overlay setting as toggle_state 1 or 0.
        /// </summary>
        public static void OverlayReport(Boolean isOverlayEnabled)
        {

            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.ApplicationSwitching, ScarifTelemetryEventId.ShowOverlayUiSetting);
            telemetryEvent.AddNumericProperty("toggle_state", isOverlayEnabled ? 1 : 0);
            telemetryEvent.Track();

        }

        /// <summary>
        /// Sends the auto-startup setting as toggle_state 1 or 0 under the ApplicationSwitching
        /// category and the event id shown.
        /// </summary>
        public static void AutoStartupReport(Boolean isServiceAutoStartupEnabled)
        {

            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.ApplicationSwitching, ScarifTelemetryEventId.UwpSwitchToPriorApp);
            telemetryEvent.AddNumericProperty("toggle_state", isServiceAutoStartupEnabled ? 1 : 0);
            telemetryEvent.Track();

        }

        public static void DeviceConnect(Zalbevan2Device device, Int64 deviceConnectionMilliseconds)
        {

            // The hex id comes from the device type alone, so every device of one type reports the
            // same device_hid.
            var deviceId = ScarifTelemetry.GetDeviceHexIdString(device.Type); // Do not use the string from device.DeviceId. It has the device serial number embedded.
            var telemetryEvent = ScarifDeviceTelemetryExtensions.CreateDeviceEvent(ScarifTelemetry.Instance, ScarifTelemetryEventCategory.Device, ScarifTelemetryEventId.UpdateConnection, device);
            // The division is integer before the cast, so whole seconds are kept: 2500 ms becomes
            // 2, then 2.0.
            telemetryEvent.AddMetric("conn_time", (Double)(deviceConnectionMilliseconds / 1000));
            telemetryEvent.AddProperty("firmware_version", device.FirmwareVersionString);
            telemetryEvent.AddProperty("device_hid", deviceId);

            // For non-USB connections pair_method is left out of the event entirely.
            if (device.IsUsbConnection)
            {
                telemetryEvent.AddProperty("pair_method", "usb");
            }

            telemetryEvent.Track();

        }

        /// <summary>
        /// Same shape as DeviceConnect, but with no connection time and the type id under the key
        /// device_id.
        /// </summary>
        public static void DeviceDisconnect(Zalbevan2Device device)
        {

            var deviceId = ScarifTelemetry.GetDeviceHexIdString(device.Type); // Do not use the string from device.DeviceId. It has the device serial number embedded.
            var telemetryEvent = ScarifDeviceTelemetryExtensions.CreateDeviceEvent(ScarifTelemetry.Instance, ScarifTelemetryEventCategory.Device, ScarifTelemetryEventId.DeviceDisconnected, device);
            telemetryEvent.AddProperty("firmware_version", device.FirmwareVersionString);
            telemetryEvent.AddProperty("device_id", deviceId);

            if (device.IsUsbConnection)
            {
                telemetryEvent.AddProperty("pair_method", "usb");
            }

            telemetryEvent.Track();

        }

        /// <summary>
        /// Sends one dictionary per enumerated device to Sentry's global scope, with the serial
        /// number only in hashed form; any exception is logged and swallowed.
        /// </summary>
        public static void UpdateSentryDeviceInfo()
        {
            try
            {
                // If Initialize has not run, EvteFen is null and null is passed on as the device
                // data. The Select is deferred, so its lambda runs only when the result is
                // enumerated.
                var deviceData = EvteFen?.DeviceManager
                    .EnumerateDevices()
                    .Select(d => new Dictionary<String, Object>
                    {
                        { "type", ScarifTelemetry.GetDeviceHexIdString(d.Type) ?? "unknown" },
                        { "id", d.DeviceId },
                        { "fw_version", d.FirmwareVersionString },
                        { "serial", ScarifDeviceTelemetryExtensions.GetSerialNumberHash(ScarifTelemetry.Instance, d.SerialNumber) }
                    });
                SentryErrorMonitoring.UpdateGlobalScopeDeviceData(deviceData);

            }
            catch (Exception e)
            {
                // Failure here only costs the Sentry device data; callers never see the exception.
                Tracer.Error(e, "Not able to update the device information: ");
            }
        }

        /// <summary>
        /// Each loaded plugin becomes "Name - vVersion", so a plugin Clock with version 1.2 becomes
        /// "Clock - v1.2"; a null list passes through as null.
        /// </summary>
        public static void UpdatePluginsContext(IEnumerable<Plugin> loadedPlugins, IEnumerable<DisabledPlugin> disabledPlugins)
        {
            SentryErrorMonitoring.UpdateContext(
            "zalbevan_plugin",
                BuildPluginsContext(loadedPlugins?.Select(p => p.Name + " - v" + p.Info.Version),
                    disabledPlugins?.Select(p => p.Name)));
        }

        public static void UpdateProfileContext(String applicationName, String profileName, DeviceType deviceType)
        {
            SentryErrorMonitoring.UpdateContext("zalbevan_profile", BuildProfileContext(applicationName, profileName, deviceType));
        }

        /// <summary>
        /// ToList snapshots the sequences now; a null sequence stores a null value under its key
        /// rather than an empty list.
        /// </summary>
        public static Dictionary<String, Object> BuildPluginsContext(IEnumerable<String> loadedPlugins, IEnumerable<String> disabledPlugins)
        {
            return new Dictionary<String, Object>
            {
                { "loaded_plugins", loadedPlugins?.ToList() },
                { "disabled_plugins", disabledPlugins?.ToList() }
            };
        }

        /// <summary>
        /// The device type is sent as its enum name text.
        /// </summary>
        public static Dictionary<String, Object> BuildProfileContext(String applicationName, String profileName, DeviceType deviceType)
        {
            return new Dictionary<String, Object>
            {
                { "application_name", applicationName },
                { "profile_name", profileName },
                { "device", deviceType.ToString() }
            };
        }

        /// <summary>
        /// Counts one click; the call only enqueues, so the caller does not wait for counting or
        /// sending.
        /// </summary>
        public static void RegisterButtonClick(DeviceInfo deviceInfo, ActionString actionString, Int32 controlId, String applicationName = null, String profileDisplayName = null, Int32 pageIndex = NoPageIndex)
        {
            EnqueueControlEventData(deviceInfo, actionString, controlId, pageIndex, applicationName, profileDisplayName, ScarifTelemetryEventId.Button);
        }

        /// <summary>
        /// The sign of totalClicks carries the turn direction and is read in UpdateCounter.
        /// </summary>
        public static void RegisterEncoderRotation(DeviceInfo deviceInfo, ActionString actionString, Int32 controlId, Int32 totalClicks, String applicationName = null, String profileDisplayName = null, Int32 pageIndex = NoPageIndex)
        {
            EnqueueControlEventData(deviceInfo, actionString, controlId, pageIndex, applicationName, profileDisplayName, ScarifTelemetryEventId.EncoderRotate, totalClicks);
        }

        private static void EnqueueControlEventData(DeviceInfo deviceInfo, ActionString actionString, Int32 controlId, Int32 pageIndex, String applicationName, String profileDisplayName, ScarifTelemetryEventId eventId, Int32 totalClicks = 1)
        {
            var registerEventData = new RegisterEventData(deviceInfo, actionString, controlId, pageIndex, applicationName, profileDisplayName, eventId, totalClicks);
            RegisterEventQueue.Enqueue(registerEventData);
        }

        /// <summary>
        /// Queue callback that unpacks the stored arguments into UpdateCounter.
        /// </summary>
        private static void ProcessRegisterEventData(RegisterEventData registerEventData) => UpdateCounter(registerEventData.DeviceInfo, registerEventData.ActionString, registerEventData.ControlId, registerEventData.PageIndex, registerEventData.ApplicationName, registerEventData.ProfileDisplayName, registerEventData.EventId, registerEventData.TotalClicks);

        /// <summary>
        /// Normalizes the action string, then either adds clicks to the counter with the same key
        /// or creates a new counter; nothing is sent here except when an old counter is split.
        /// </summary>
        private static void UpdateCounter(DeviceInfo deviceInfo, ActionString actionString, Int32 controlId, Int32 pageIndex, String applicationName, String profileDisplayName, ScarifTelemetryEventId eventId, Int32 totalClicks = 1)
        {
            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                // Whenever looking for the folder content (AdjustmentAsCommandFolder),
                // we should look for its content action instead of folder

                // e.g.
                // Current AdjustmentAsCommand ActionString: Zalbevan Media Controls_~_Next Media Control
                // The content: Zalbevan Media Controls_~_M

                AdjustmentAsCommandFolders[deviceInfo.SerialNumberString] = actionString.ActionParameter;
                // Rebuilds the action with parameter first and name second, joined by "_~_",
                // matching the form folder content takes below.
                actionString = new ActionString($"{actionString.ActionParameter}_~_{actionString.ActionName}");
            }

            // A folder action is renamed to the name stored for this device plus "_~_" and the
            // first character of its parameter: stored "X" and parameter "Mute" give "X_~_M"; an
            // empty parameter gives just "X".
            if (ServiceStrings.IsAdjustmentAsCommandFolder(actionString))
            {
                if (AdjustmentAsCommandFolders.TryGetValue(deviceInfo.SerialNumberString, out var actionName))
                {
                    var content = String.IsNullOrEmpty(actionString.ActionParameter) ? String.Empty : $"_~_{actionString.ActionParameter[0]}";
                    actionString = new ActionString($"{actionName}{content}");
                }
                else
                {
                    // If folder key does not exist, probably is unloaded plugin
                    return;
                }
            }

            // Encoder turns get the direction appended to the action name: totalClicks -3 turns
            // "Volume" into "Volume_~_R", while zero or positive gives "_~_L", so each direction
            // counts under its own key.
            if (eventId == ScarifTelemetryEventId.EncoderRotate)
            {
                actionString = new ActionString(actionString.PluginName, $"{actionString.ActionName}_~_{(totalClicks < 0 ? 'R' : 'L')}", actionString.ActionParameter);
            }

            // Every part of the key is significant, so the same control on another page, profile
            // or application counts separately.
            var key = ControlEventCounterInfo.GetKey(deviceInfo.Type, deviceInfo.SerialNumber, controlId, pageIndex, actionString, applicationName, profileDisplayName, eventId);

            // An existing counter older than 300 seconds is sent and restarted; otherwise the
            // clicks are added. Example: a counter started at 12:00:00 with 5 clicks, and a press
            // at 12:06:00 sends count 5, iso_ts 12:05:00 and duration 300, then restarts at
            // 12:06:00 with 1 click.
            if (ControlEvents.TryGetValue(key, out var value))
            {
                var clicksTimeSpan = DateTime.UtcNow - value.Timestamp;

                if (clicksTimeSpan.TotalSeconds > CounterEventMaxDuration) // If counter lasts more than x seconds
                {
                    var newTimestamp = value.Timestamp.AddSeconds(CounterEventMaxDuration);
                    // UtcNow values have Utc kind, so the "K" specifier writes "Z" as the offset.
                    var customTimestamp = newTimestamp.ToString("yyyy-MM-ddTHH:mm:ssK");
                    TrackControlEvent(value, customTimestamp, CounterEventMaxDuration);

                    // The new click opens the fresh period, so a sent counter only holds clicks
                    // from its first 300 seconds.
                    value.Clicks = totalClicks;
                    value.Timestamp = DateTime.UtcNow;
                }
                else
                {
                    // Encoder counts add signed values; the key already fixes the direction, so
                    // within one counter they all share a sign.
                    value.Clicks += totalClicks;
                }

                ControlEvents[key] = value;
                return;
            }

            var newButtonClick = new ControlEventCounterInfo(deviceInfo.Type, deviceInfo.SerialNumber, controlId, pageIndex, actionString, applicationName, profileDisplayName, eventId);
            newButtonClick.Clicks = totalClicks;
            newButtonClick.Timestamp = DateTime.UtcNow;
            // A new counter re-arms the timer so it gets flushed even if no further clicks arrive.
            CounterEventTimer.Enabled = true;
            ControlEvents[key] = newButtonClick;
        }

        /// <summary>
        /// Sends every remaining counter and empties the store; the timer is disabled and the queue
        /// stopped first so no new counters are created while it loops.
        /// </summary>
        public static void TrackCounterEvents()
        {
            CounterEventTimer.Enabled = false;
            RegisterEventQueue.Stop();

            foreach (var eventCounter in ControlEvents)
            {
                var currentEventCounter = eventCounter.Value;

                // The end time is now, but never later than start plus 300 seconds: a counter
                // started 90 seconds ago reports duration 90 with iso_ts now, and one started 400
                // seconds ago reports duration 300 with iso_ts at start plus 300.
                var now = currentEventCounter.Timestamp.AddSeconds(CounterEventMaxDuration) > DateTime.UtcNow ? DateTime.UtcNow : currentEventCounter.Timestamp.AddSeconds(CounterEventMaxDuration);
                var timestamp = now.ToString("yyyy-MM-ddTHH:mm:ssK");
                var duration = (Int32)(now - currentEventCounter.Timestamp).TotalSeconds;
                TrackControlEvent(currentEventCounter, timestamp, duration < CounterEventMaxDuration ? duration : CounterEventMaxDuration);
            }
            ControlEvents.Clear();
        }

        /// <summary>
        /// Sends one counter as a Device event; with the defaults, iso_ts is left out and duration
        /// is 300.
        /// </summary>
        public static void TrackControlEvent(ControlEventCounterInfo buttonClickInfo, String timestamp = null, Int32 duration = CounterEventMaxDuration)
        {
            String pluginName = null;
            String actionName = null;

            // Without an action string, plugin_name and action_name are sent as null.
            if (buttonClickInfo.ActionString != null)
            {
                pluginName = buttonClickInfo.ActionString.PluginName;
                actionName = buttonClickInfo.ActionString.ActionName;
            }

            var deviceId = ScarifTelemetry.GetDeviceHexIdString(buttonClickInfo.DeviceType); // Do not use the string from device.DeviceId. It has the device serial number embedded.
            // Only a hash of the serial number is sent, as device_sid.
            var serialNumberHash = ScarifDeviceTelemetryExtensions.GetSerialNumberHash(ScarifTelemetry.Instance, buttonClickInfo.SerialNumber);
            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Device, buttonClickInfo.EventId)
                .AddProperty("device_hid", deviceId)
                .AddProperty("device_sid", serialNumberHash)
                .AddProperty("button_id", buttonClickInfo.ButtonId.ToString())
                .AddProperty("action_name", actionName )
                .AddProperty("profile_name", buttonClickInfo.ProfileName)
                .AddProperty("plugin_name", pluginName)
                .AddProperty("application_name", buttonClickInfo.ApplicationName)
                .AddNumericProperty("count", buttonClickInfo.Clicks)
                .AddNumericProperty("duration", duration);

            // The default -1 and any other negative index leave page_index out.
            if (buttonClickInfo.PageIndex > -1)
            {
                telemetryEvent.AddNumericProperty("page_index", buttonClickInfo.PageIndex);
            }

            // A null timestamp leaves iso_ts out.
            if (timestamp != null)
            {
                telemetryEvent.AddProperty("iso_ts", timestamp);
            }

            telemetryEvent.Track();
        }

        /// <summary>
        /// Sends the follow mode number as "mode" along with the application name.
        /// </summary>
        public static void ApplicationSwitching(String applicationName, DeviceType deviceType, Int32 followMode)
        {

            var deviceId = ScarifTelemetry.GetDeviceHexIdString(deviceType); // Do not use the string from device.DeviceId. It has the device serial number embedded.
            ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Activity, ScarifTelemetryEventId.AppRuleChange)
                .AddNumericProperty("mode", followMode)
                .AddProperty("device_hid", deviceId)
                .AddProperty("application_name", applicationName)
                .Track();

        }

        /// <summary>
        /// Reports a remap of one control on a device type, optionally on a page and in a
        /// workspace.
        /// </summary>
        public static void ButtonMap(DeviceType deviceType, Int32 controlId, String defaultTaskName, String mappedTaskId, String workspaceName = null, Int32 pageIndex = NoPageIndex)
        {

            var deviceId = ScarifTelemetry.GetDeviceHexIdString(deviceType); // Do not use the string from device.DeviceId. It has the device serial number embedded.
            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Activity, ScarifTelemetryEventId.RemapButton)
                .AddProperty("device_hid", deviceId)
                .AddProperty("button_id", controlId.ToString())
                .AddProperty("default_task_name", defaultTaskName);
            // An empty mapped task id is sent as null rather than as an empty string.
            telemetryEvent.AddProperty("action_name", String.IsNullOrEmpty(mappedTaskId) ? null : mappedTaskId);

            if (pageIndex > NoPageIndex)
            {
                telemetryEvent.AddNumericProperty("page_index", pageIndex);
            }
            
            // workspace_name is only added when it has text.
            if (!String.IsNullOrEmpty(workspaceName))
            {
                telemetryEvent.AddProperty("workspace_name", workspaceName);
            }

            telemetryEvent.Track();
        }

        /// <summary>
        /// Sends a fixed reason code and the outcome as success 1 or 0.
        /// </summary>
        public static void AddProfile(DeviceType deviceType, String profileId, String applicationName, Boolean success)
        {
            var deviceId = ScarifTelemetry.GetDeviceHexIdString(deviceType); // Do not use the string from device.DeviceId. It has the device serial number embedded.
            ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Activity, ScarifTelemetryEventId.AddNewProfile)
                .AddProperty("device_hid", deviceId)
                .AddProperty("profile_hid", profileId)
                .AddProperty("application_name", applicationName)
                .AddProperty("reason_code", "AddNewProfileClick")
                .AddNumericProperty("success", success ? 1 : 0)
                .Track();
        }

        /// <summary>
        /// Mirror of AddProfile for removal, with its own fixed reason code.
        /// </summary>
        public static void RemoveProfile(DeviceType deviceType, String profileId, String applicationName, Boolean success)
        {
            var deviceId = ScarifTelemetry.GetDeviceHexIdString(deviceType); // Do not use the string from device.DeviceId. It has the device serial number embedded.
            ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Activity, ScarifTelemetryEventId.RemoveExistingProfile)
                .AddProperty("device_hid", deviceId)
                .AddProperty("profile_hid", profileId)
                .AddProperty("application_name", applicationName)
                .AddProperty("reason_code", "RemoveProfileClick")
                .AddNumericProperty("success", success ? 1 : 0)
                .Track();
        }

        /// <summary>
        /// Index 0 reports toggle_state 0 and any other index reports 1, with the raw index sent as
        /// haptic_index.
        /// </summary>
        public static void HapticsChanged(Zalbevan2Device device, Int32 waveformIndex)
        {
            var deviceId = ScarifTelemetry.GetDeviceHexIdString(device.Type); // Do not use the string from device.DeviceId. It has the device serial number embedded.
            ScarifDeviceTelemetryExtensions.CreateDeviceEvent(ScarifTelemetry.Instance, ScarifTelemetryEventCategory.Activity, ScarifTelemetryEventId.HapticsChanged, device)
                .AddProperty("device_hid", deviceId)
                .AddNumericProperty("toggle_state", waveformIndex != 0 ? 1 : 0)
                .AddNumericProperty("haptic_index", waveformIndex)
                .Track();
        }

        /// <summary>
        /// Sends one usage summary for a plugin with its action and minute counts.
        /// </summary>
        public static void PluginUse(String pluginName, String pluginVersion, Int32 actionCount, Int32 minutesCount)
        {
            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.PluginActivity, ScarifTelemetryEventId.PluginUseStats);
            telemetryEvent.AddProperty("plugin_name", pluginName)
                .AddProperty("plugin_version", pluginVersion)
                .AddNumericProperty("action_count", actionCount)
                .AddNumericProperty("minutes_count", minutesCount);
            telemetryEvent.Track();
        }

        /// <summary>
        /// Collects file and version details for a plugin that failed to load; if reading the file
        /// fails, for example because the path is missing, only a warning is logged and no event is
        /// sent.
        /// </summary>
        public static void PluginNotLoaded(String pluginFilePath, Exception exception)
        {
            try
            {
                // A null exception still produces both fields, as empty strings.
                var exDetailJson = new JObject
                {
                    ["ClassName"] = exception?.GetType().Name ?? "",
                    ["Message"] = exception?.Message ?? ""
                };

                // FileInfo.Length and GetVersionInfo throw for a missing file, which lands in the
                // catch below.
                var fileInfo = new FileInfo(pluginFilePath);
                var versionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);

                PluginNotLoaded(
                    fileInfo.Name,
                    fileInfo.Length,
                    versionInfo.FileVersion,
                    versionInfo.ProductVersion,
                    versionInfo.CompanyName,
                    exDetailJson);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Unable to obtain plugin info when loading plugin " + pluginFilePath + " failed.");
            }
        }

        /// <summary>
        /// Sends the collected plugin file details with the exception detail attached as a JSON
        /// object.
        /// </summary>
        private static void PluginNotLoaded(String fileName, Int64 fileSize, String fileVersion, String productVersion, String companyName, JObject exDetailJson)
        {
            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.Plugin, ScarifTelemetryEventId.PluginNotLoaded);
            telemetryEvent.AddProperty("file_name", fileName)
                .AddProperty("file_version", fileVersion)
                .AddNumericProperty("file_size", (Int32)(fileSize / 1024))
                .AddProperty("os_info", RuntimeInformation.FrameworkDescription)
                .AddProperty("product_version", productVersion)
                .AddProperty("company_name", companyName)
                .AddJObjectProperty("ex_detail", exDetailJson);

            telemetryEvent.Track();
        }

        /// <summary>
        /// Records the running firmware as previous_version before the update changes it.
        /// </summary>
        public static void FirmwareUpdateStarted(Zalbevan2Device device, String version)
        {
            var deviceId = ScarifTelemetry.GetDeviceHexIdString(device.Type); // Do not use the string from device.DeviceId. It has the device serial number embedded.
            var telemetryEvent = ScarifDeviceTelemetryExtensions.CreateDeviceEvent(ScarifTelemetry.Instance, ScarifTelemetryEventCategory.Device, ScarifTelemetryEventId.FirmwareUpdateStarted, device)
                .AddProperty("device_hid", deviceId)
                .AddProperty("previous_version", device.FirmwareVersionString)
                .AddProperty("new_version", version);

            // update_type is only sent, as "Cable", for USB connections.
            if (device.IsUsbConnection)
            {
                telemetryEvent.AddProperty("update_type", "Cable");
            }

            telemetryEvent.Track();
        }

        /// <summary>
        /// The hex id comes from the type argument while the previous version comes from the
        /// device; the duration is whole seconds by integer division, so 1999 ms becomes 1.
        /// </summary>
        public static void FirmwareUpdateSuccess(Zalbevan2Device device, DeviceType type, String version, String log, Int32 updateDuration)
        {
            var deviceId = ScarifTelemetry.GetDeviceHexIdString(type); // Do not use the string from device.DeviceId. It has the device serial number embedded.
            var telemetryEvent = ScarifDeviceTelemetryExtensions.CreateDeviceEvent(ScarifTelemetry.Instance, ScarifTelemetryEventCategory.Device, ScarifTelemetryEventId.FirmwareUpdateFinished, device)
                .AddProperty("device_hid", deviceId)
                .AddProperty("previous_version", device.FirmwareVersionString)
                .AddProperty("new_version", version)
                .AddProperty("update_log", log)
                .AddMetric("update_took", (Double)(updateDuration / 1000));
            
            telemetryEvent.Track();
        }

        /// <summary>
        /// Same fields as FirmwareUpdateSuccess plus the error number and message.
        /// </summary>
        public static void FirmwareUpdateError(Zalbevan2Device device, DeviceType type, String version, String log, Int32 updateDuration, Int32 errorNumber, String errorMessage)
        {
            var deviceId = ScarifTelemetry.GetDeviceHexIdString(type); // Do not use the string from device.DeviceId. It has the device serial number embedded.
            var telemetryEvent = ScarifDeviceTelemetryExtensions.CreateDeviceEvent(ScarifTelemetry.Instance, ScarifTelemetryEventCategory.Device, ScarifTelemetryEventId.FirmwareUpdateError, device)
                .AddProperty("device_hid", deviceId)
                .AddProperty("previous_version", device.FirmwareVersionString)
                .AddProperty("new_version", version)
                .AddProperty("update_log", log)
                .AddMetric("update_took", (Double)(updateDuration / 1000));
            telemetryEvent.AddErrorDetail(errorNumber, errorMessage);
            telemetryEvent.Track();
        }

        public static void LibraryPackageInstalled(LibraryPackageType packageType, String packageId, String packageVersion, String fileName, ZalbevanErrorCodes errorCode, String errorMessage, String displayName)
            => LibraryPackageInstalledOrUninstalled(ScarifTelemetryEventId.DeviceLibraryPackageInstalled, packageType, packageId, packageVersion, fileName, errorCode, errorMessage, displayName);

        /// <summary>
        /// Uninstall passes no file name or display name, so those properties are left out of the
        /// event.
        /// </summary>
        public static void LibraryPackageUninstalled(LibraryPackageType packageType, String packageId, String packageVersion, ZalbevanErrorCodes errorCode, String errorMessage)
           => LibraryPackageInstalledOrUninstalled(ScarifTelemetryEventId.DeviceLibraryPackageUninstalled, packageType, packageId, packageVersion, null, errorCode, errorMessage);

        private static void LibraryPackageInstalledOrUninstalled(ScarifTelemetryEventId eventId, LibraryPackageType packageType, String packageId, String packageVersion, String fileName, ZalbevanErrorCodes errorCode, String errorMessage, String displayName = null)
        {
            // Logged before sending; file name and display name are not part of this trace line.
            Tracer.Trace($"Sending LibraryPackageInstalledOrUninstalled. EventID: {eventId} PackageType: {packageType} PackageId: {packageId} PackageVersion: {packageVersion} ErrorCode: {errorCode} ErrorMessage: {errorMessage}");

            var telemetryEvent = ScarifTelemetry.Instance.CreateEvent(ScarifTelemetryEventCategory.LibraryPackage, eventId);
            var telemetryObject = telemetryEvent.AddProperty("package_id", packageId)
                                                .AddProperty("package_version", packageVersion)
                                                .AddProperty("error_code", ((Int32)errorCode).ToString())
                                                .AddProperty("package_code", packageType.LibraryType());
            // filename and package_displayname are only added when they have text.
            if (!String.IsNullOrEmpty(fileName))
            {
                telemetryObject.AddProperty("filename", fileName);
            }
            if (!String.IsNullOrEmpty(displayName))
            {
                telemetryObject.AddProperty("package_displayname", displayName);
            }

            telemetryEvent.Track();
        }

        /// <summary>
        /// Maps package types to the label sent as package_code, treating each collection like its
        /// single type: Community gives "plugin", Activity gives "profile", Plugin and AddOn give
        /// "addon", and any other type sends its enum name.
        /// </summary>
        private static String LibraryType(this LibraryPackageType type)
        {
            switch (type)
            {
                case LibraryPackageType.Community:
                case LibraryPackageType.CommunityCollection:
                    return "plugin";
                case LibraryPackageType.Activity:
                case LibraryPackageType.ActivityCollection:
                    return "profile";
                case LibraryPackageType.Plugin:
                case LibraryPackageType.PluginCollection:
                case LibraryPackageType.AddOn:
                case LibraryPackageType.AddOnCollection:
                    return "addon";
                default:
                    return type.ToString();
            }
        }

        /// <summary>
        /// Timer callback on a pool thread: it sends and removes only counters older than 300
        /// seconds and keeps younger ones for a later tick.
        /// </summary>
        private static void TimerElapsed(Object o, ElapsedEventArgs e)
        {
            CounterEventTimer.Enabled = false;
            foreach (var eventCounter in ControlEvents)
            {
                var currentEventCounter = eventCounter.Value;
                var clicksTimeSpan = DateTime.UtcNow - currentEventCounter.Timestamp;
                // Counters reaching here got no clicks after their first 300 seconds, since
                // UpdateCounter splits on such clicks, so duration 300 and iso_ts at start plus
                // 300 cover all their clicks.
                if (clicksTimeSpan.TotalSeconds > CounterEventMaxDuration) // If counter lasts more than x seconds
                {
                    var timestamp = currentEventCounter.Timestamp.AddSeconds(CounterEventMaxDuration).ToString("yyyy-MM-ddTHH:mm:ssK");
                    TrackControlEvent(currentEventCounter, timestamp, CounterEventMaxDuration);
                    // ConcurrentDictionary allows removal while it is being enumerated, so this
                    // loop can drop entries as it goes.
                    ControlEvents.TryRemove(eventCounter.Key, out var removedEvent);
                }
            }

            // Re-arms only when counters remain; a counter 10 seconds old at this tick waits about
            // 600 more seconds and is then sent with duration 300.
            if (ControlEvents.Count() > 0)
                CounterEventTimer.Enabled = true;
        }
    }
}
