/*
 * Handles the messaging channel for a radial-menu device: it turns incoming client messages
 * (start, stop, button, encoder, mouse, slider-limit, image size, redraw, scale factor, action
 * assignment) into calls on the device manager's RadialMenuDevice, and sends assignment, overlay
 * and visibility events back to the device. Two maps tie device ids to client connections.
 * StartDevice fills them, and StopDevice or a client disconnect clears them. A per-control cache
 * of assignments, rebuilt by OnPageChanged, lets mouse-enter events find the action under the
 * pointer. OnPageChanged must also run before such events, because it stores the application
 * profile and mode name they use.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using EvteFen = global::Zalbevan.EvteFen;

    public class RadialMenuMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Cache of the current assignments keyed by control id, nested assignments included.
        /// OnPageChanged rebuilds it, InvokeControlAssignmentChanged updates single entries, and
        /// MouseEvent reads it.
        /// </summary>
        private readonly Dictionary<Int32, DeviceState72ControlAssignment> _controlAssignments = new Dictionary<Int32, DeviceState72ControlAssignment>();
        private readonly Zalbevan7DeviceManager _deviceManager;
        /// <summary>
        /// Maps a device id to the client id that started it. StartDevice uses it to reject a
        /// second start of the same device id.
        /// </summary>
        private readonly StringDictionaryNoCase _deviceToClientIdMap = new StringDictionaryNoCase();
        /// <summary>
        /// Despite the name, keyed by client id with the device id as value. Its values are the
        /// device ids that ShowDevice, ShowOverlay and HideOverlay broadcast to.
        /// </summary>
        private readonly StringDictionaryNoCase _deviceNameToClientIdMap = new StringDictionaryNoCase();
        /// <summary>
        /// Read once in the constructor, so changing the tracer setting later has no effect on this
        /// handler.
        /// </summary>
        private readonly Boolean DeviceImageLoggingEnabled;
        public const String LogDirectoryName = "radial";
        public const String DeviceId = "RadialMenu72Device";

        /// <summary>
        /// Starts at the Width90 size and is overwritten by UpdateImageSize whenever a message
        /// carries an imageWidth.
        /// </summary>
        public Int32 ImageWidth { get; private set; } = PluginImageSize.Width90.GetSize();

        public Int32 ImageHeight { get; private set; } = PluginImageSize.Width90.GetSize();

        public event EventHandler<RadialMenuMouseEnterEventArgs> MouseEnter;
        public event EventHandler<RadialMenuMouseLeaveEventArgs> MouseLeave;
        public event EventHandler<RadialMenuAdjustmentSliderMinValueReachedEventArgs> AdjustmentSliderMinValueReached;
        public event EventHandler<RadialMenuAdjustmentSliderMaxValueReachedEventArgs> AdjustmentSliderMaxValueReached;

        /// <summary>
        /// Set only by OnPageChanged. MouseEvent dereferences it on an enter over an assigned
        /// control, so a page change must have happened first.
        /// </summary>
        private ApplicationProfile ApplicationProfile;

        private String ModeName;

        /// <summary>
        /// The base class receives the EvteFen instance and native API, and the channel name is set
        /// immediately after construction.
        /// </summary>
        public RadialMenuMessageHandler(INativeApi nativeApi, Zalbevan7DeviceManager deviceManager, EvteFen evteFen) : base(evteFen, nativeApi)
        {
            this.ChannelName = "RADIAL_MENU_CHANNEL_NAME";
            this._deviceManager = deviceManager;
            this.DeviceImageLoggingEnabled = Tracer.IsImageLoggingEnabled();
            Tracer.Trace($"This(nativeApi, deviceManager, evteFen), DeviceImageLoggingEnabled:{this.DeviceImageLoggingEnabled}");
        }

        /// <summary>
        /// Runs when a client connection drops without a StopDevice. The client-keyed map gives the
        /// device id so the manager can be notified and both maps cleaned up.
        /// </summary>
        protected override void OnClientDisconnected(String clientId) {
            // look for a DeviceId for this connection
            if (this._deviceNameToClientIdMap.TryGetValue(clientId, out var deviceId))
            {
                this._deviceManager?.OnDeviceDisonnected(deviceId);  // Tell the device manager this device has disconnected, so it can update its own collection

                this._deviceToClientIdMap.Remove(deviceId);  // Cleanup the list of devices attached to clients
            }
            // Removed unconditionally, which does nothing when the client never started a device.
            this._deviceNameToClientIdMap.Remove(clientId);  // Clean the map for this connection
        }

        #region Message handler methods

        /// <summary>
        /// A "press" event (case-insensitive) reaches the device as a press and also clears any
        /// temporary contextual-wheel adjustment. Every other event type string is treated as a
        /// release. Always returns true.
        /// </summary>
        private Object ButtonEvent(ZalbevanMessageRequest message) {
            var deviceId = message.GetDeviceId();
            var controlId = message.GetControlId();
            var eventType = message.GetEventType();

            if (eventType.EqualsNoCase("press"))
            {
                this._deviceManager.RadialMenuDevice.ProcessButtonPressedEvent(controlId);
                this.EvteFen.ContextualWheel.ResetTemporaryAdjustment();
            }
            else
            {
                this._deviceManager.RadialMenuDevice.ProcessButtonReleasedEvent(controlId);
            }

            return true;
        }

        /// <summary>
        /// Passes the control id and signed click count straight to the device. The sign presumably
        /// carries the direction and is not checked here.
        /// </summary>
        private Object EncoderEvent(ZalbevanMessageRequest message) {
            var deviceId = message.GetDeviceId();
            var controlId = message.GetControlId();
            var clicks = message.GetClicks();

            this._deviceManager.RadialMenuDevice.ProcessEncoderRotatedEvent(controlId, clicks);

            return true;
        }

        /// <summary>
        /// Assigns an action to a control's RotateClockwise slot on the radial page of the sender's
        /// profile. Returns false when the profile has no radial page. Throws through
        /// GetProfileState when the device or its profile state is unknown.
        /// </summary>
        private Object AssignControlAction(ZalbevanMessageRequest message) {
            var profileState = this.GetProfileState(message);
            var controlId = message.GetControlId();
            var actionType = message.GetActionType();
            var actionName = message.GetActionName();

            if (!profileState.TryGetPage(ProfileLayoutWorkspace7PageType.Radial, out var page))
            {
                return false;
            }

            // A "no action" string is stored as null, which clears the control's assignment.
            if (ActionString.IsNoAction(actionName))
            {
                actionName = null;
            }
            else
            {
                // A name that is not a known plugin action is wrapped in a new virtual profile
                // action. The branches that follow pick the kind of wrapper.
                if (!this.EvteFen.PluginManager.TryGetPluginAction(actionName, out var pluginAction))
                {
                    // An existing file or directory becomes an "App" action whose "type" parameter
                    // is the full path, displayed under the file name without extension.
                    if (IoHelpers.FileExists(actionName) || IoHelpers.DirectoryExists(actionName))
                    {
                        actionName = this.AddVirtualAdjustmentFromFile("App", Path.GetFileNameWithoutExtension(actionName), "type", actionName, profileState);
                    }
                    else
                    {
                        // A single character becomes a hot key whose parameter is the character
                        // code in decimal, for example "a" gives "97".
                        if (1 == actionName.Length)
                        {
                            var c = actionName[0];

                            actionName = this.AddVirtualAdjustmentFromFile("Hot Key", actionName, "HotKey", $"{(Int32)c}", profileState);
                        }
                        else
                        {
                            // Other text becomes a TypeString action. Only the display name is
                            // shortened, so a 100-character string shows its first 90 characters
                            // plus "..." (93 in all), while the parameter keeps all 100.
                            var maxLen = 90;
                            var actionNameShortened = actionName.Length > maxLen ? $"{actionName.Substring(0, maxLen)}..." : actionName;

                            actionName = this.AddVirtualAdjustmentFromFile("Type", actionNameShortened, "TypeString", actionName, profileState);
                        }
                    }
                }
            }

            // Only the RotateClockwise slot is written. Other action types for the control are
            // left as they are.
            page.SetActionName(controlId, DeviceControlActionType.RotateClockwise, actionName);

            return true;
        }

        /// <summary>
        /// Creates a profile action from the generic plugin's command and returns the new action's
        /// name, which AssignControlAction then stores in place of the raw text. The single
        /// parameter name/value pair is what makes each virtual action distinct.
        /// </summary>
        private String AddVirtualAdjustmentFromFile(String actionCommand, String actionDisplayName, String actionParameterName, String actionParameterValue, ProfileState7 profileState) {
            var fullActionName = ActionString.ToString(
                CommonStrings.GenericPluginName,
                actionCommand,
                null);

            // The generic plugin's command must exist. Otherwise a NotFound exception propagates
            // to the message caller before the profile is changed.
            if (!this.EvteFen.PluginManager.TryGetPluginAction(fullActionName, out var pluginAction))
            {
                throw new ZalbevanException(
                    "Could not find the \"Application Shortcuts\" action",
                    ZalbevanErrorCodes.NotFound);
            }
            var actionEditorParameters = new ActionEditorActionParameters();
            actionEditorParameters.Parameters.Add(actionParameterName, actionParameterValue);

            var problemAddingVirtualActionToProfileState = profileState.Profile.CreateProfileAction(
                pluginAction,
                fullActionName,
                actionDisplayName,
                "",
                "",
                GenericActions.DesktopSuperGroupName,
                actionEditorParameters);

            // Only the first action returned by CreateProfileAction is used.
            var applicationProfileAction = System.Linq.Enumerable.FirstOrDefault(problemAddingVirtualActionToProfileState);

            var virtualActionName = applicationProfileAction.Name;
            // An empty name means the created action cannot be referenced by a page, so this is
            // reported as an Unknown error instead of returning it.
            if (String.IsNullOrEmpty(virtualActionName))
            {
                throw new ZalbevanException("Could not find the \"Application Shortcuts\" action", ZalbevanErrorCodes.Unknown);
            }
            return virtualActionName;
        }

        /// <summary>
        /// Updates just this control in the cache, leaving nested entries from earlier pages
        /// untouched, then forwards the change with its scale factor to the device.
        /// </summary>
        public void InvokeControlAssignmentChanged(String deviceId, DeviceState72ControlAssignment controlAssignment, Int32 scaleFactor) {
            this._controlAssignments[controlAssignment.ControlId] = controlAssignment;
            this.SendEventToDevice("ControlAssignmentChanged", new RadialMenuControlAssignmentChangedEventArgs(deviceId, controlAssignment, scaleFactor));
        }

        /// <summary>
        /// Overload for value-based updates, where the display string and the structured value data
        /// travel together.
        /// </summary>
        public void InvokeAdjustmentValueChanged(
            String deviceId,
            Int32 controlId,
            String actionName,
            String adjustmentValue,
            PluginAdjustmentValue adjustmentValueData) {
            var args = new RadialMenuAdjustmentValueChangedEventArgs(
                deviceId,
                controlId,
                actionName,
                adjustmentValue,
                adjustmentValueData);

            this.InvokeAdjustmentValueChanged(args);
        }

        /// <summary>
        /// Overload for click-based updates, where only the number of adjustment clicks is
        /// reported.
        /// </summary>
        public void InvokeAdjustmentValueChanged(String deviceId, Int32 controlId, String actionName, Int32 adjustmentClicks) {
            var args = new RadialMenuAdjustmentValueChangedEventArgs(deviceId, controlId, actionName, adjustmentClicks);

            this.InvokeAdjustmentValueChanged(args);
        }

        private void InvokeAdjustmentValueChanged(RadialMenuAdjustmentValueChangedEventArgs args) => this.SendEventToDevice("AdjustmentValueChanged", args);

        /// <summary>
        /// Handles pointer enter and leave over a control. Subscribers are raised asynchronously
        /// via Helpers.BeginInvoke, and each handler is copied to a local first, so an unsubscribe
        /// between the null check and the call cannot cause a null invocation.
        /// </summary>
        private Object MouseEvent(ZalbevanMessageRequest message) {
            var deviceId = message.GetDeviceId();
            var controlId = message.GetControlId();
            var eventType = message.GetEventType();

            if (eventType.EqualsNoCase("enter"))
            {
                var mouseEnter = this.MouseEnter;
                if (mouseEnter != null)
                {
                    Helpers.BeginInvoke(mouseEnter, this, new RadialMenuMouseEnterEventArgs(deviceId));
                }

                // Only controls present in the cache can set a temporary adjustment. Entering an
                // unassigned control just raises MouseEnter.
                if (this._controlAssignments.TryGetValue(controlId, out var controlAssignment))
                {
                    var assignedActionName = controlAssignment.RotateActionAssignment?.ActionName;

                    if (!ActionString.IsNoAction(assignedActionName))
                    {
                        // The boolean result is ignored, so the title and index passed on are
                        // whatever the out parameters hold even when the lookup fails.
                        this.ApplicationProfile.TryGetVirtualAdjustmentFromApplicationProfileAdjustment(assignedActionName, out var title, out var virtualAdjustmentIndex);

                        this.EvteFen.ContextualWheel.SetTemporaryAdjustment(
                            this.ApplicationProfile.ApplicationName,
                            this.ModeName,
                            assignedActionName,
                            virtualAdjustmentIndex,
                            title
                            );
                    }
                }
            }
            else if (eventType.EqualsNoCase("leave"))
            {
                var mouseLeave = this.MouseLeave;
                if (mouseLeave != null)
                {
                    Helpers.BeginInvoke(mouseLeave, this, new RadialMenuMouseLeaveEventArgs(deviceId));
                }

                // Leaving any control clears the temporary adjustment set on enter, whether or not
                // one was set.
                this.EvteFen.ContextualWheel.ResetTemporaryAdjustment();
            }
            else
            {
                // Unknown event types are only logged. The method still returns true.
                Tracer.Warning($"Unknown eventType: {eventType}");
            }

            return true;
        }

        /// <summary>
        /// Raises the min or max slider-limit event asynchronously. Any other event type is ignored
        /// without logging and still returns true.
        /// </summary>
        private Object AdjustmentSliderLimitReached(ZalbevanMessageRequest message) {
            var deviceId = message.GetDeviceId();
            var controlId = message.GetControlId();
            var eventType = message.GetEventType();

            if (eventType.EqualsNoCase("min_value_reached"))
            {
                var minValueReached = this.AdjustmentSliderMinValueReached;
                if (minValueReached != null)
                {
                    Helpers.BeginInvoke(minValueReached, this, new RadialMenuAdjustmentSliderMinValueReachedEventArgs(deviceId));
                }
            }
            else if (eventType.EqualsNoCase("max_value_reached"))
            {
                var maxValueReached = this.AdjustmentSliderMaxValueReached;
                if (maxValueReached != null)
                {
                    Helpers.BeginInvoke(maxValueReached, this, new RadialMenuAdjustmentSliderMaxValueReachedEventArgs(deviceId));
                }
            }
            return true;
        }

        /// <summary>
        /// Registers a newly connected device. The duplicate check comes before any map is written,
        /// so a repeated start leaves the existing registration intact.
        /// </summary>
        private Object StartDevice(ZalbevanMessageRequest message) {
            var deviceId = message.GetDeviceId();
            var deviceType = message.GetRequiredParameterString("deviceType");
            var deviceDescription = message.GetRequiredParameterString("displayName");
            var serialNumber = message.GetRequiredParameterString("serialNumber");

            // This runs before the device is reported connected, so Zalbevan7DeviceInfo carries the
            // size from this message. Sizes the message omits keep their current values.
            this.UpdateImageSize(message);

            // update the device's map of connections
            if (this._deviceToClientIdMap.ContainsKey(deviceId))
            {
                throw new ZalbevanException("Device is already connected", ZalbevanErrorCodes.DuplicateDeviceId);
            }

            this._deviceToClientIdMap[deviceId] = message.ClientId;

            // The image size passed here is the one just updated from this message.
            this._deviceManager.OnDeviceConnected(new Zalbevan7DeviceInfo(DeviceType.RadialMenu72, deviceId, deviceDescription, serialNumber, "RadialMenu", this.ImageWidth, this.ImageHeight));

            // Recorded after the manager is told, which makes the device a target for broadcasts
            // and disconnect cleanup.
            this._deviceNameToClientIdMap[message.ClientId] = deviceId;

            return true;
        }

        /// <summary>
        /// Cleans up in the reverse order of StartDevice. The manager is notified even when the
        /// maps held no entry for this client or device.
        /// </summary>
        private Object StopDevice(ZalbevanMessageRequest message) {
            var deviceId = message.GetDeviceId();

            this._deviceNameToClientIdMap.Remove(message.ClientId);  // Clean the map for this connection

            // update the device's map of connections
            this._deviceToClientIdMap.Remove(deviceId);

            this._deviceManager?.OnDeviceDisonnected(deviceId);  // Tell the device manager this device has disconnected, so it can update its own collection

            return true;
        }

        private Object SetImageSize(ZalbevanMessageRequest message) {
            var deviceId = message.GetDeviceId();

            // Passing true makes both imageWidth and imageHeight required, unlike the optional
            // reads that StartDevice and RequestDeviceRedraw use.
            this.UpdateImageSize(message, true);
            return true;
        }

        /// <summary>
        /// Applies any size in the message first, so the redraw uses the newest dimensions. With no
        /// RadialMenuDevice the request is dropped and still reports success.
        /// </summary>
        private Object RequestDeviceRedraw(ZalbevanMessageRequest message) {
            var deviceId = message.GetDeviceId();
            this.UpdateImageSize(message);
            switch (this._deviceManager.RadialMenuDevice)
            {
                case null:
                {
                    break;
                }
                default:
                {
                    var device = this._deviceManager.RadialMenuDevice;
                    device.OnDeviceRedrawRequested(this.ImageWidth, this.ImageHeight);
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// In optional mode a missing parameter keeps the current value. For example, from 90x90, a
        /// message with only imageWidth=120 gives 120x90. The result is pushed to the device when
        /// one exists.
        /// </summary>
        private void UpdateImageSize(ZalbevanMessageRequest message, Boolean deviceStarting = false) {
            this.ImageWidth = deviceStarting ? message.GetRequiredParameterInt32("imageWidth") : message.GetParameterInt32("imageWidth", this.ImageWidth);
            this.ImageHeight = deviceStarting ? message.GetRequiredParameterInt32("imageHeight") : message.GetParameterInt32("imageHeight", this.ImageHeight);

            this._deviceManager.RadialMenuDevice?.SetImageSize(this.ImageWidth, this.ImageHeight);
        }

        /// <summary>
        /// Replaces the whole page state: profile and mode for later mouse events, the assignment
        /// cache, and the device's view via a ControlAssignmentsChanged event. Images are logged
        /// before the cache is rebuilt, using the incoming list.
        /// </summary>
        public void OnPageChanged(String deviceId, ApplicationProfile applicationProfile, String modeName, List<DeviceState72ControlAssignment> controlAssignments, Int32 scaleFactor) {
            this.ApplicationProfile = applicationProfile;
            this.ModeName = modeName;

            this.SaveControlAssignmentImages(controlAssignments);

            // Update my internal list of all the controls with a non-default assignment
            this._controlAssignments.Clear();
            AddAssignmentsToCache(controlAssignments);

            // Walks nested assignments depth-first. A control id seen twice keeps the last entry
            // visited, and a null list at any level is skipped.
            void AddAssignmentsToCache(List<DeviceState72ControlAssignment> assignments) {
                if (assignments == null)
                {
                    return;
                }

                foreach (var x in assignments)
                {
                    this._controlAssignments[x.ControlId] = x;

                    AddAssignmentsToCache(x.NestedControlAssignments);
                }
            }

            this.SendEventToDevice("ControlAssignmentsChanged", new RadialMenuPageChangedEventArgs(deviceId, controlAssignments, scaleFactor));
        }

        /// <summary>
        /// Does nothing unless image logging was enabled at construction. Otherwise it writes into
        /// a new folder named by a millisecond timestamp and the current application name with
        /// asterisks removed.
        /// </summary>
        private void SaveControlAssignmentImages(List<DeviceState72ControlAssignment> controlAssignments) {
            if (!this.DeviceImageLoggingEnabled)
            {
                return;
            }

            var currentApplicationName = this.EvteFen?.StateManager.GetCurrentApplication(DeviceType.RadialMenu72)?.Name;
            var parameters = new SaveControlAssignmentImageParameters
            {
                LogDirectory = Path.Combine(Tracer.GetLogFileDirectory(), "Radial", "Images", $"{DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", StringExtensions.CultureInfo)}_{currentApplicationName?.Replace("*", "")}")
            };

            SaveControlAssignmentImages(controlAssignments, parameters);
        }

        /// <summary>
        /// Recurses through nested assignments, writing the press and rotate images of every
        /// assignment into the same folder.
        /// </summary>
        private static void SaveControlAssignmentImages(List<DeviceState72ControlAssignment> controlAssignments, SaveControlAssignmentImageParameters parameters) {
            if (controlAssignments == null)
            {
                return;
            }

            foreach (var currentAssignment in controlAssignments)
            {
                SavePngFile("PressActionAssignment", currentAssignment.PressActionAssignment);

                SavePngFile("RotateActionAssignment", currentAssignment.RotateActionAssignment);

                if (currentAssignment.NestedControlAssignments != null)
                {
                    SaveControlAssignmentImages(currentAssignment.NestedControlAssignments, parameters);
                }

                // A missing action assignment writes nothing. For each present one, the
                // active-state image and the normal image are saved separately.
                void SavePngFile(String id, DeviceState72ControlActionAssignment action) {
                    if (action == null)
                    {
                        return;
                    }

                    var actionName = action.ActionName;

                    SavePngImage("ActiveState_", action.ActiveImage);

                    SavePngImage("", action.Image);

                    // The file name joins control id, slot, prefix and action name, with invalid
                    // characters replaced. Control 3's active rotate image for "Volume" becomes
                    // "3_RotateActionAssignment_ActiveState__Volume.png", because the prefix
                    // already ends in an underscore.
                    void SavePngImage(String modePrefix, String pngBase64) {
                        if (String.IsNullOrEmpty(pngBase64))
                        {
                            return;
                        }

                        var folder = parameters.LogDirectory;
                        var filePath = Path.Combine(folder, IoHelpers.ReplaceInvalidFileNameChars($"{currentAssignment.ControlId}_{id}_{modePrefix}_{actionName}", null));
                        // When decoding or writing fails, the exception text goes to a .txt file
                        // with the same base name. One bad image does not stop the remaining ones.
                        try
                        {
                            var imageBytes = Convert.FromBase64String(pngBase64);
                            IoHelpers.WriteBinaryFile($"{filePath}.png", imageBytes);
                        }
                        catch (Exception ex)
                        {
                            Tracer.Error(ex, "Could not write image file");
                            IoHelpers.WriteTextFile($"{filePath}.txt", ex.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Carries the target folder unchanged through every level of the recursion.
        /// </summary>
        private struct SaveControlAssignmentImageParameters {
            public String LogDirectory;
        }

        /// <summary>
        /// Sends one event per started device. Nothing is sent when no device has started.
        /// </summary>
        public void OnShowDevice(Boolean show) {
            foreach (var deviceId in this._deviceNameToClientIdMap.Values)
            {
                this.SendEventToDevice("ShowDevice", new RadialMenuShowDeviceEventArgs(deviceId, show));
            }
        }

        public void ShowOverlay(String primaryText, BitmapImage primaryIcon, String secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, UInt32 backgroundColor, UInt32 foregroundColor) {
            foreach (var deviceId in this._deviceNameToClientIdMap.Values)
            {
                this.SendEventToDevice("ShowOverlay", new RadialMenuShowOverlayEventArgs(deviceId, primaryText, primaryIcon, secondaryText, secondaryIcon, backgroundColor, foregroundColor));
            }
        }

        public void HideOverlay() {
            foreach (var deviceId in this._deviceNameToClientIdMap.Values)
            {
                this.SendEventToDevice("HideOverlay", new RadialMenuHideOverlayEventArgs(deviceId));
            }
        }

        /// <summary>
        /// Forwarded only while a device exists. Otherwise the value is dropped, though the message
        /// still succeeds.
        /// </summary>
        private Object SetScaleFactor(ZalbevanMessageRequest message) {
            var scaleFactor = message.GetRequiredParameterInt32("scaleFactor");
            this._deviceManager.RadialMenuDevice?.SetScaleFactor(scaleFactor);
            return true;
        }

        #endregion

        #region Send methods

        private void SendEventToDevice(String name, Object value) => base.SendEvent(name, value);

        #endregion

        /// <summary>
        /// The "as" cast makes a state of another device type count as not found, the same as a
        /// missing one.
        /// </summary>
        private Boolean TryGetDeviceState(String deviceId, out DeviceState72 deviceState) {
            deviceState = this.EvteFen.StateManager.GetDeviceState(deviceId) as DeviceState72;

            return deviceState != null;
        }

        /// <summary>
        /// Succeeds only when the device state exists and its profile state is a ProfileState7, and
        /// sets null in every other case.
        /// </summary>
        private Boolean TryGetProfileState(String deviceId, out ProfileState7 profileState) {

            if (this.TryGetDeviceState(deviceId, out var deviceState) && deviceState.ProfileState is ProfileState7 ps)
            {
                profileState = ps;
            }
            else
            {
                profileState = null;
            }

            return profileState != null;
        }

        /// <summary>
        /// Turns the try-pattern into a NotFound exception naming the device id, for handlers that
        /// cannot continue without a profile.
        /// </summary>
        private ProfileState7 GetProfileState(ZalbevanMessageRequest message) {
            var deviceId = message.GetDeviceId();
            if (!this.TryGetProfileState(deviceId, out var profileState))
            {
                throw new ZalbevanException($"Profile state not found for {deviceId} device id", ZalbevanErrorCodes.NotFound);
            }
            return profileState;
        }
    }
}
