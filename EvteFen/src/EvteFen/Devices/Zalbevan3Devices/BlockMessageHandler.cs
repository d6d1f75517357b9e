/*
 * Connects WebSocket pages that drive Zalbevan3 devices to the device manager, the native block
 * API, the state, profile, plugin and cloud managers. Private handler methods take a
 * DuplexWebSocketRequest, find the device or its profile state from the request's device Id, and
 * either forward input events, edit the layout of the current page, manage configuration files, or
 * switch applications. StartDevice fills two mirror maps between client Id and device Id.
 * SendEventToDevice uses them to route events from native adjustments and the device manager back
 * to the page that owns the device. Start subscribes to those event sources and Stop must undo
 * each subscription.
 */
namespace EvteFen.Devices.Zalbevan3Devices
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using EvteFen = global::Zalbevan.EvteFen;

    using EvteFen.Devices;

    /// <summary>
    /// Each request handler returns an Object that becomes its reply value. It reports failure by
    /// throwing ZalbevanException with an error code, or by returning false where a connect or
    /// disconnect fails.
    /// </summary>
    public class BlockMessageHandler : WebSocketMultiServerMessageHandler
    {
        public const String RootPath = "/block";

        public const String LogDirectoryName = "ws_block";

        // Map from client Id to device Id.
        private readonly StringDictionaryNoCase DeviceMap = new StringDictionaryNoCase();

        // Map from device Id to client Id.
        private readonly StringDictionaryNoCase ClientMap = new StringDictionaryNoCase();

        private readonly Zalbevan3DeviceManager DeviceManager;

        /// <summary>
        /// Taken from the INativeApi in the constructor. It supplies the adjustment events, docking
        /// and window placement.
        /// </summary>
        private readonly INativeBlock NativeBlock;

        /// <summary>
        /// Turns a raw button message from the page into a device manager button event. It always
        /// replies true, because failures surface only as exceptions from the request getters or
        /// the device manager.
        /// </summary>
        private Object ButtonEvent(DuplexWebSocketRequest request)
        {
            var deviceId = request.GetDeviceId();
            var controlId = request.GetControlId();
            var eventType = request.GetEventType();

            this.CallProcessButtonEvent(deviceId, controlId, eventType);

            return true;
        }

        private void CallProcessButtonEvent(String deviceId, Int32 controlId, String eventType)
        {
            // An eventType equal to "press" under EqualsNoCase maps to Down. Any other value, such
            // as "release", an unknown word or an empty string, maps to Up. The user is always
            // reported as unknown.
            var eventArgs =
                new DeviceButtonEventArgs(
                    Global.UserIdUnknown,
                    DeviceType.Zalbevan3,
                    deviceId,
                    controlId,
                    eventType.EqualsNoCase("press")
                        ? DeviceButtonEventType.Down
                        : DeviceButtonEventType.Up);
            this.DeviceManager.ProcessButtonEvent(eventArgs);
        }

        /// <summary>
        /// Forwards a rotary encoder message. The click count from the request passes unchanged as
        /// dY, so a value of -2 reaches ProcessEncoderEvent as -2.
        /// </summary>
        private Object EncoderEvent(DuplexWebSocketRequest request)
        {
            var deviceId = request.GetDeviceId();
            var controlId = request.GetControlId();
            var clicks = request.GetClicks();

            this.CallProcessEncoderEvent(deviceId, controlId, clicks);

            return true;
        }

        private void CallProcessEncoderEvent(String deviceId, Int32 controlId, Int32 dY)
        {
            var eventArgs = new DeviceEncoderEventArgs(
                Global.UserIdUnknown,
                DeviceType.Zalbevan3,
                deviceId,
                controlId,
                dY);
            this.DeviceManager.ProcessEncoderEvent(eventArgs);
        }

        /// <summary>
        /// Assigns an action to a control on the profile's current mode and page. Plugin action
        /// names are stored as given. Any other text is first turned into a generic process action
        /// (command, keystroke or sendtext) whose generated name is then stored.
        /// </summary>
        private Object AssignControlAction(DuplexWebSocketRequest request)
        {
            // Zidentifikováme kterého uživatele se to týká.
            var state = this.GetProfileState(request);

            var controlId = request.GetControlId();
            request.GetActionType();
            var actionName = request.GetActionName();
            var layout = this.GetProfileLayout(state);
            var isCommand = true;

            // Checked before any lookup, so an empty name never reaches the plugin manager or the
            // file system.
            if (String.IsNullOrEmpty(actionName))
            {
                throw new ZalbevanException(
                    "Operace nepodporuje prázdný název akce.",
                    ZalbevanErrorCodes.InvalidParameterValue);
            }

            // Plugin actions are tried first. Only they can set isCommand to false and land in the
            // rotate slot. Actions created below always go to the press slot.
            if (this.EvteFen.PluginManager.TryGetPluginAction(actionName, out var pluginAction))
            {
                isCommand = pluginAction.IsCommand;
            }
            else if (IoHelpers.FileExists(actionName) || IoHelpers.DirectoryExists(actionName))
            {
                // A path to an existing file or directory becomes a "command" action named after
                // the file without its extension. For example, C:\Tools\app.exe gives the name
                // "app" with parameter path=C:\Tools\app.exe.
                actionName = this.CreateProcessAction("command", Path.GetFileNameWithoutExtension(actionName), "path", actionName, state);
            }
            else if (actionName.Length == 1)
            {
                var key = actionName[0];

                // A single character becomes a keystroke whose key parameter is its UTF-16 code in
                // decimal. For example, "a" gives key=97 and "A" gives key=65.
                actionName = this.CreateProcessAction("keystroke", actionName, "key", $"{(Int32)key:D}", state);
            }
            else
            {
                // Longer text becomes a sendtext action, and only the display title is shortened.
                // A 100-character text gets its first 86 characters plus "..." (89 in all) as
                // title, while the full text still goes into the text parameter. An 86-character
                // text stays as it is.
                var title = actionName.Length > 86 ? actionName.Substring(0, 86) + "..." : actionName;
                actionName = this.CreateProcessAction("sendtext", title, "text", actionName, state);
            }

            if (isCommand)
            {
                // The slot is addressed by the state's current ModeName and CurrentPageIndex, so
                // the same controlId on another page is not affected.
                layout.SetPressActionName(state.ModeName, state.CurrentPageIndex, controlId, actionName);
            }
            else
            {
                layout.SetRotateActionName(state.ModeName, state.CurrentPageIndex, controlId, actionName);
            }

            return true;
        }

        /// <summary>
        /// Clears whatever the layout holds for this control on the current mode and page. The
        /// device and profile are resolved first, so an unknown device throws before anything is
        /// removed.
        /// </summary>
        private Object RemoveControlData(DuplexWebSocketRequest request)
        {
            // Zidentifikováme kterého uživatele se to týká.
            var state = this.GetProfileState(request);

            var controlId = request.GetControlId();

            this.GetProfileLayout(state).RemoveControlData(state.ModeName, state.CurrentPageIndex, controlId);

            return true;
        }

        /// <summary>
        /// Raised with the profile and the action name assigned to a control, so a subscriber can
        /// open an editor for that action.
        /// </summary>
        public event EventHandler<BlockActionEditorActivationRequestedEventArgs> ActionEditorActivationRequested;

        /// <summary>
        /// Looks up the press or rotate action of a control and raises
        /// ActionEditorActivationRequested for it. A control with nothing assigned for that type
        /// replies true without raising the event. Only an action type outside Press and Rotate is
        /// an error.
        /// </summary>
        private Object ActivateActionEditor(DuplexWebSocketRequest request)
        {
            // Zidentifikováme kterého uživatele se to týká.
            var state = this.GetProfileState(request);

            var controlId = request.GetControlId();
            var actionType = request.GetActionType();

            if (actionType == BlockMessageHandlerActionType.Press)
            {
                if (!state.TryGetPressActionName(controlId, out var pressActionName))
                {
                    return true;
                }

                var eventArgs = new BlockActionEditorActivationRequestedEventArgs(
                    state.Profile,
                    pressActionName);
                // The event is invoked only when there are subscribers, through the delegate's
                // BeginInvoke rather than a direct call.
                this.ActionEditorActivationRequested?.BeginInvoke(this, eventArgs);
            }
            else if (actionType == BlockMessageHandlerActionType.Rotate)
            {
                if (!state.TryGetRotateActionName(controlId, out var rotateActionName))
                {
                    return true;
                }

                var eventArgs = new BlockActionEditorActivationRequestedEventArgs(
                    state.Profile,
                    rotateActionName);
                this.ActionEditorActivationRequested?.BeginInvoke(this, eventArgs);
            }
            else
            {
                throw new ZalbevanException(
                    $"Wrong action type ('{actionType}').",
                    ZalbevanErrorCodes.InvalidParameterValue);
            }

            return true;
        }

        /// <summary>
        /// Relays a device manager assignment change to the page of that device under the event
        /// name "controlAssignmentChanged".
        /// </summary>
        private void OnControlAssignmentChanged(Object sender, ControlAssignmentChangedEventArgs e)
        {
            this.SendEventToDevice(e.DeviceId, "controlAssignmentChanged", e);
        }

        /// <summary>
        /// Asks the native block to begin an adjustment on one control. The results arrive later
        /// through OnAdjustmentStarted, OnAdjustmentChanged and OnAdjustmentStopped, not in this
        /// reply.
        /// </summary>
        private Object StartAdjustment(DuplexWebSocketRequest request)
        {
            var deviceId = request.GetDeviceId();
            var controlId = request.GetControlId();

            this.NativeBlock.StartAdjustment(deviceId, controlId);

            return true;
        }

        private void OnAdjustmentStarted(Object sender, NativeBlockAdjustmentStartedEventArgs e)
        {
            this.SendEventToDevice(e.DeviceId, "adjustmentStarted", e);
        }

        private void OnAdjustmentChanged(Object sender, NativeBlockAdjustmentChangedEventArgs e)
        {
            // The native delta is negated before use. A native DY of 3 is processed as an encoder
            // turn of -3, and a DY of 0 produces no event at all.
            var dY = -e.DY;

            if (dY != 0)
            {
                // The same negated value is both applied to the device manager as an encoder event
                // and echoed to the page as "encoderEventReceived", so both sides see identical
                // counts.
                this.CallProcessEncoderEvent(e.DeviceId, e.ControlId, dY);

                var eventArgs = new BlockEncoderEventReceivedEventArgs(e.DeviceId, e.ControlId, "encoderEvent", dY);

                this.SendEventToDevice(e.DeviceId, "encoderEventReceived", eventArgs);
            }
        }

        private void OnAdjustmentStopped(Object sender, NativeBlockAdjustmentStoppedEventArgs e)
        {
            this.SendEventToDevice(e.DeviceId, "adjustmentStopped", e);
        }

        /// <summary>
        /// Only stores dependencies and takes the native block from nativeApi. No events are hooked
        /// until Start is called.
        /// </summary>
        public BlockMessageHandler(
            INativeApi nativeApi,
            EvteFen evteFen,
            Zalbevan3DeviceManager deviceManager)
            : base(nativeApi, evteFen)
        {
            this.NativeBlock = nativeApi.GetNativeBlock();
            this.DeviceManager = deviceManager;
        }

        /// <summary>
        /// Hooks all event sources that feed SendEventToDevice. Start is not guarded against
        /// repeated calls, and each call adds the handlers again, so Start and Stop must be paired.
        /// CloudManager is used only when EvteFen is set.
        /// </summary>
        public override Boolean Start()
        {
            this.NativeBlock.AdjustmentStarted += this.OnAdjustmentStarted;
            this.NativeBlock.AdjustmentChanged += this.OnAdjustmentChanged;
            this.NativeBlock.AdjustmentStopped += this.OnAdjustmentStopped;

            this.DeviceManager.ApplicationListChanged += this.OnApplicationListChanged;
            this.DeviceManager.ControlAssignmentChanged += this.OnControlAssignmentChanged;
            this.DeviceManager.PageChanged += this.OnPageChanged;
            this.DeviceManager.DeviceResetRequested += this.OnDeviceResetRequested;

            if (this.EvteFen != null)
            {
                this.EvteFen.CloudManager.UserLoginStatusChanged += this.OnUserLoginStatusChanged;
            }

            return true;
        }

        /// <summary>
        /// Removes exactly the handlers Start added, including the EvteFen null check, so a handler
        /// left subscribed does not keep pushing events after stop.
        /// </summary>
        public override Boolean Stop()
        {
            this.NativeBlock.AdjustmentStarted -= this.OnAdjustmentStarted;
            this.NativeBlock.AdjustmentChanged -= this.OnAdjustmentChanged;
            this.NativeBlock.AdjustmentStopped -= this.OnAdjustmentStopped;

            this.DeviceManager.ControlAssignmentChanged -= this.OnControlAssignmentChanged;
            this.DeviceManager.PageChanged -= this.OnPageChanged;
            this.DeviceManager.DeviceResetRequested -= this.OnDeviceResetRequested;
            this.DeviceManager.ApplicationListChanged -= this.OnApplicationListChanged;

            if (this.EvteFen != null)
            {
                this.EvteFen.CloudManager.UserLoginStatusChanged -= this.OnUserLoginStatusChanged;
            }

            return true;
        }

        /// <summary>
        /// Registers a page as the owner of a device and connects the device through the device
        /// manager. The device Id goes into ClientMap before ConnectDevice and is removed again if
        /// the connect fails. DeviceMap is filled only after success, so a failed start leaves both
        /// maps as they were.
        /// </summary>
        private Object StartDevice(DuplexWebSocketRequest request)
        {
            var deviceId = request.GetDeviceId();

            var productId = request.GetRequiredParameterString("ProductId");
            var serialNumber = request.GetRequiredParameterString("SerialNumber");
            var firmwareVersion = request.GetRequiredParameterString("FirmwareVersion");
            // An optional parameter that defaults to -1. Any negative value skips the top-most
            // window setup below.
            var primaryScreenHWnd = request.GetParameterInt32("PrimaryScreenHWnd", -1);

            // ClientMap is keyed by device Id, so this checks whether the device Id is already
            // registered there; a second page opening the same device is rejected with an exception
            // instead of taking over the routing.
            if (this.ClientMap.ContainsKey(deviceId))
            {
                // Tohle se možná v dřívějších verzích někdy stávalo. V posledních verzích ne.
                // Pokud se náhodou zkusí otevřít web stránka podruhé, tak se to zde pokusí zamítnout.
                throw new ZalbevanException(
                    $"Zařízení už je používáno jinou stránkou.",
                    ZalbevanErrorCodes.UnknownError);
            }

            this.ClientMap[deviceId] = request.ClientId;

            // ConnectDevice takes the firmware version before the serial number (they were passed the other way round).
            if (!this.DeviceManager.ConnectDevice(deviceId, productId, firmwareVersion, serialNumber))
            {
                this.ClientMap.Remove(deviceId);
                return false;
            }

            this.DeviceMap[request.ClientId] = deviceId;

            // Runs on a separate long-running task so the reply is not delayed by the 0.25 second
            // wait. The push then goes to every registered device, not only this one.
            Helpers.StartNewTask(
                () =>
                    {
                        // Musíme si počkat než Desktop zpracuje událost ConnectDevice a naviguje na obrazovku pro nastavení.
                        Helpers.Sleep(TimeSpan.FromSeconds(0.25));
                        this.SendUserInformationChanged();
                    },
                    TaskCreationOptions.LongRunning);

            if (primaryScreenHWnd >= 0)
            {
                this.NativeBlock.SetMainWindowTopMostAndNoActive(primaryScreenHWnd);
            }

            return true;
        }

        /// <summary>
        /// Unregisters both directions before disconnecting, so routing stops even when
        /// DisconnectDevice fails. Its result becomes the reply.
        /// </summary>
        private Object StopDevice(DuplexWebSocketRequest request)
        {
            var deviceId = request.GetDeviceId();

            this.ClientMap.Remove(deviceId);
            this.DeviceMap.Remove(request.ClientId);

            return this.DeviceManager.DisconnectDevice(deviceId);
        }

        /// <summary>
        /// Cleans up after a page that closed without StopDevice. Clients that never started a
        /// device return early. The device is disconnected before both map entries are removed.
        /// </summary>
        protected override void OnClientClose(String clientId)
        {
            if (!this.DeviceMap.TryGetValue(clientId, out var deviceId))
            {
                return;
            }

            this.DeviceManager?.DisconnectDevice(deviceId);

            this.ClientMap.Remove(deviceId);
            this.DeviceMap.Remove(clientId);
        }

        /// <summary>
        /// Stores the request's Data as JSON at the path chosen by GetDeviceConfigurationFilePath
        /// and replies with the serializer's result.
        /// </summary>
        private Object WriteDeviceConfiguration(DuplexWebSocketRequest request)
        {
            var filePath = this.GetDeviceConfigurationFilePath(request);
            return JsonHelpers.SerializeAnyObjectToFile(request.Data, filePath);
        }

        /// <summary>
        /// Reads back whatever was stored at that path as an untyped object, so the page gets the
        /// same shape it wrote.
        /// </summary>
        private Object ReadDeviceConfiguration(DuplexWebSocketRequest request)
        {
            var filePath = this.GetDeviceConfigurationFilePath(request);
            return JsonHelpers.DeserializeAnyObjectFromFile<Object>(filePath);
        }

        /// <summary>
        /// Deletes the file and then removes directories that are left empty, using the same path
        /// rules as read and write.
        /// </summary>
        private Object DeleteDeviceConfiguration(DuplexWebSocketRequest request)
        {
            var filePath = this.GetDeviceConfigurationFilePath(request);
            return IoHelpers.DeleteFileAndEmptyDirectories(filePath);
        }

        /// <summary>
        /// Builds the configuration file path from the data type and the data level. User gives
        /// &lt;profile dir&gt;\deviceconfiguration\&lt;type&gt;.xml. Machine gives &lt;data
        /// dir&gt;\deviceconfiguration\&lt;model&gt;\&lt;type&gt;.xml, and MachineUser adds a
        /// &lt;deviceId&gt; folder before the file. Any other level throws.
        /// </summary>
        private String GetDeviceConfigurationFilePath(DuplexWebSocketRequest request)
        {
            var deviceId = request.GetDeviceId();
            // Resolved even for machine-level data, because the device model comes from the
            // profile's device type. A device without profile state therefore cannot use any
            // level.
            var state = this.GetProfileState(request);

            var dataType = request.GetDataType();

            if (String.IsNullOrWhiteSpace(dataType))
            {
                // A null, empty or blank type is rejected here, before any directory is built, so
                // no file named ".xml" can result.
                throw request.GetParameterException("type");
            }

            var dataLevel = request.GetDataLevel();
            String directory;

            if (dataLevel == BlockMessageHandlerDataLevel.User)
            {
                directory = Path.Combine(state.Profile.GetProfileDirectoryPath(), "deviceconfiguration");
            }
            else
            {
                directory = Path.Combine(
                    Helpers.GetZalbevanDataDirectory(),
                    "deviceconfiguration",
                    IoHelpers.ReplaceInvalidFileNameChars(
                        SupportedDevices.GetDeviceModel(state.Profile.DeviceType)));

                if (dataLevel == BlockMessageHandlerDataLevel.MachineUser)
                {
                    // The device Id is sanitized like the other segments, so characters not
                    // allowed in file names are replaced instead of creating extra path levels.
                    directory = Path.Combine(directory, IoHelpers.ReplaceInvalidFileNameChars(deviceId));
                }
                else if (dataLevel != BlockMessageHandlerDataLevel.Machine)
                {
                    throw request.GetParameterException("dataLevel");
                }
            }

            return Path.Combine(
                       directory,
                       IoHelpers.ReplaceInvalidFileNameChars(dataType) + ".xml");
        }

        /// <summary>
        /// Docks the window given by the required handle to the requested edge. Both parameters are
        /// mandatory and parsed before the native call.
        /// </summary>
        private Object DockDevice(DuplexWebSocketRequest request)
        {
            var deviceId = request.GetDeviceId();
            var primaryScreenHWnd = request.GetRequiredParameterInt32("PrimaryScreenHWnd");
            var edge = request.GetRequiredParameterEnum<NativeBlockEdge>("Edge");

            this.NativeBlock.DockWindow(primaryScreenHWnd, edge);
            return true;
        }

        /// <summary>
        /// Routes an event to the page that owns a device. A null or empty device Id passes a null
        /// client Id to SendEvent. A device Id with no ClientMap entry is silently dropped.
        /// </summary>
        private void SendEventToDevice(String deviceId, String eventName, Object eventArgs)
        {
            if (String.IsNullOrEmpty(deviceId))
            {
                this.SendEvent(null, eventName, eventArgs);
            }
            else if (this.ClientMap.TryGetValue(deviceId, out var clientId))
            {
                this.SendEvent(clientId, eventName, eventArgs);
            }
        }

        /// <summary>
        /// Resolves the device through the state manager. A device that is missing and one whose
        /// state is not DeviceState30 both give the same DeviceNotFound error.
        /// </summary>
        private DeviceState30 GetDeviceState(DuplexWebSocketRequest request)
        {
            // Zidentifikujeme zařízení.
            var deviceId = request.GetDeviceId();
            var deviceState = this.EvteFen.StateManager.GetDeviceState(deviceId) as DeviceState30;

            if (deviceState == null)
            {
                throw new ZalbevanException("Device with ID " + deviceId + " not found", ZalbevanErrorCodes.DeviceNotFound);
            }

            return deviceState;
        }

        /// <summary>
        /// Builds on GetDeviceState, so any request using it first needs a known device and then a
        /// ProfileState30. A missing profile also reports DeviceNotFound, naming the device Id.
        /// </summary>
        private ProfileState30 GetProfileState(DuplexWebSocketRequest request)
        {
            var deviceState = this.GetDeviceState(request);
            var profileState = deviceState.ProfileState as ProfileState30;

            if (profileState == null)
            {
                throw new ZalbevanException("Profile not found. DeviceId:" + deviceState.DeviceInfo.DeviceId + ".", ZalbevanErrorCodes.DeviceNotFound);
            }

            return profileState;
        }

        /// <summary>
        /// Only a ProfileLayout30 supports the press, rotate and remove operations used above.
        /// Other layouts throw without an error code.
        /// </summary>
        private ProfileLayout30 GetProfileLayout(ProfileState30 state)
        {
            if (state.Layout is not ProfileLayout30 layout)
            {
                throw new ZalbevanException("The device does not support layout.");
            }
            return layout;
        }

        /// <summary>
        /// Unlike GetDeviceState, this asks the device manager, so it only succeeds for devices
        /// that are currently connected there.
        /// </summary>
        private String GetDeviceModel(DuplexWebSocketRequest request)
        {
            var deviceId = request.GetDeviceId();
            if (!this.DeviceManager.TryGetDevice(deviceId, out var device))
            {
                throw this.GetDeviceNotFoundException(deviceId);
            }
            return device.DeviceModel;
        }

        private DeviceType GetDeviceType(DuplexWebSocketRequest request)
        {
            var deviceId = request.GetDeviceId();
            if (!this.DeviceManager.TryGetDevice(deviceId, out var device))
            {
                throw this.GetDeviceNotFoundException(deviceId);
            }
            return device.Type;
        }

        private Exception GetDeviceNotFoundException(String deviceId)
        {
            return new ZalbevanException(
                "Device with ID " + deviceId + " not found",
                ZalbevanErrorCodes.DeviceNotFound);
        }

        /// <summary>
        /// Asks the device manager to redraw one device. The user is reported as unknown and the
        /// device type is fixed to Zalbevan3.
        /// </summary>
        private Object RequestDeviceRedraw(DuplexWebSocketRequest request)
        {
            var deviceId = request.GetDeviceId();
            var eventArgs = new DeviceRedrawRequestedEventArgs(
                Global.UserIdUnknown,
                DeviceType.Zalbevan3,
                deviceId);
            this.DeviceManager.ProcessDeviceRedrawRequest(eventArgs);
            return true;
        }

        private void OnDeviceResetRequested(Object sender, DeviceResetRequestedEventArgs e)
        {
            this.SendEventToDevice(e.DeviceId, "resetRequested", e);
        }

        private void OnPageChanged(Object sender, PageChangedEventArgs e)
        {
            this.SendEventToDevice(e.DeviceId, "pageChanged", e);
        }

        private void OnApplicationListChanged(Object sender, ApplicationListChangedEventArgs e)
        {
            this.SendEventToDevice(e.DeviceId, "applicationListChanged", e);
        }

        /// <summary>
        /// Read-only reply of GetCurrentApplication. All four values are fixed at construction and
        /// exposed only through getters.
        /// </summary>
        private class ApplicationDTO
        {
            private readonly Boolean _IsDynamicMode;

            private readonly String _ApplicationName;

            private readonly Boolean _IsDefaultApplication;

            private readonly Boolean _IsDefaultApplicationLocked;

            public Boolean IsDynamicMode => this._IsDynamicMode;

            public String ApplicationName => this._ApplicationName;

            public Boolean IsDefaultApplication => this._IsDefaultApplication;

            public Boolean IsDefaultApplicationLocked => this._IsDefaultApplicationLocked;

            public ApplicationDTO(Boolean isDynamicMode, String applicationName, Boolean isDefaultApplication, Boolean isDefaultApplicationLocked)
            {
                this._IsDynamicMode = isDynamicMode;
                this._ApplicationName = applicationName;
                this._IsDefaultApplication = isDefaultApplication;
                this._IsDefaultApplicationLocked = isDefaultApplicationLocked;
            }
        }

        /// <summary>
        /// Switches follow-active-application mode for the profile application's device type. The
        /// setting applies to that device type, not to the single device in the request.
        /// </summary>
        private Object SetDynamicMode(DuplexWebSocketRequest request)
        {
            // Identify device
            var dynamicModeState = this.GetProfileState(request);

            var turnOn = request.GetTurnOn();

            return this.EvteFen.StateManager.SetFollowActiveApplicationMode(dynamicModeState.Application.DeviceType, turnOn);
        }

        private Object GetCurrentApplication(DuplexWebSocketRequest request)
        {
            // Zidentifikujeme zařízení.
            var deviceType = this.GetDeviceType(request);

            // Both values are read per device type from the state manager, for a device that must
            // be connected in the device manager.
            var isDynamicMode = this.EvteFen.StateManager.GetFollowActiveApplicationMode(deviceType);
            var currentApplicationName = this.EvteFen.StateManager.GetCurrentApplicationName(deviceType);

            // Whether the current name counts as the default application is decided from the name
            // alone.
            var isDynamicApplication = this.EvteFen.StateManager.IsDefaultApplication(currentApplicationName);
            var isDynamicApplicationLocked = this.EvteFen.StateManager.IsDefaultApplicationLocked(deviceType);

            return new ApplicationDTO(isDynamicMode, currentApplicationName, isDynamicApplication, isDynamicApplicationLocked);
        }

        private Object SetCurrentApplication(DuplexWebSocketRequest request)
        {
            // Identify device
            var deviceState = this.GetProfileState(request);

            var applicationName = request.GetApplicationName();

            // The name must exist for the device type in the profile manager. An unknown name
            // throws before any state is changed.
            if (!this.EvteFen.ProfileManager.TryGetApplication(deviceState.Application.DeviceType, applicationName, out _))
            {
                // Application is not supported.
                throw new ZalbevanException("Application " + applicationName + " is not supported", ZalbevanErrorCodes.DeviceNotFound);
            }

            // Follow mode is switched off before the name is set, so the explicit choice is stored
            // with follow mode already off.
            if (this.EvteFen.StateManager.GetFollowActiveApplicationMode(deviceState.Application.DeviceType))
            {
                // Turn off dynamic mode
                this.EvteFen.StateManager.SetFollowActiveApplicationMode(deviceState.Application.DeviceType, false);
            }

            // The reply is whatever the state manager returns for setting the name.
            return this.EvteFen.StateManager.SetCurrentApplicationName(
                deviceState.Application.DeviceType,
                applicationName);
        }

        /// <summary>
        /// Unlocks the default application for the device's type only when it is locked. It replies
        /// true in both cases.
        /// </summary>
        private Object UnlockDefaultApplication(DuplexWebSocketRequest request)
        {
            // Zidentifikujeme zařízení.
            var deviceState = this.GetDeviceState(request);

            if (this.EvteFen.StateManager.IsDefaultApplicationLocked(deviceState.DeviceInfo.Type))
            {
                this.EvteFen.StateManager.UnlockApplication(deviceState.DeviceInfo.Type);
            }

            return true;
        }

        /// <summary>
        /// Brings up the plugin's client application for the current profile. A running one is
        /// activated and a stopped one is started. Profiles without a native plugin, or whose
        /// plugin is not found, reply true without doing anything.
        /// </summary>
        private Object OpenApplication(DuplexWebSocketRequest request)
        {
            var applicationState = this.GetProfileState(request);

            if (applicationState.Application.HasNativePlugin)
            {
                if (this.EvteFen.PluginManager.TryGetPlugin(applicationState.Application.NativePluginName, out var nativePlugin))
                {
                    if (nativePlugin.ClientApplication.IsRunning())
                    {
                        nativePlugin.ClientApplication.Activate();
                    }
                    else
                    {
                        nativePlugin.ClientApplication.Start();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The profile lookup is kept only for its checks, so an unknown device fails before the
        /// configuration window opens. The call then waits until the window reports ready.
        /// </summary>
        private Object OpenZalbevan(DuplexWebSocketRequest request)
        {
            // Identify user
            this.GetProfileState(request);

            this.EvteFen.ConfigurationWindow.RunAndWaitUntilReady();

            return true;
        }

        /// <summary>
        /// Runs the cloud login and replies with RaiseExceptionOnError's result. Errors become
        /// exceptions instead of a reply value.
        /// </summary>
        private Object LoginUser(DuplexWebSocketRequest request)
        {
            var loginResult = this.EvteFen.CloudManager.Login();

            return loginResult.RaiseExceptionOnError();
        }

        /// <summary>
        /// Same pattern as LoginUser, for logout.
        /// </summary>
        private Object LogoutUser(DuplexWebSocketRequest request)
        {
            var logoutResult = this.EvteFen.CloudManager.Logout();
            return logoutResult.RaiseExceptionOnError();
        }

        /// <summary>
        /// Mutable reply shape holding only the user's email and display name.
        /// </summary>
        private class UserInformation
        {
            public String UserEmail { get; set; }

            public String UserDisplayName { get; set; }
        }

        /// <summary>
        /// Wraps UserInformation for the "userInformationChanged" event. The wrapper is sent even
        /// when the wrapped value is null.
        /// </summary>
        private class UserInformationChangedData
        {
            private readonly UserInformation _UserInformation;

            public UserInformation UserInformation => this._UserInformation;

            public UserInformationChangedData(UserInformation userInformation)
            {
                this._UserInformation = userInformation;
            }
        }

        /// <summary>
        /// Requires a connected device. The reply is null when no cloud user info is present.
        /// </summary>
        private Object GetUserInformation(DuplexWebSocketRequest request)
        {
            var deviceModel = this.GetDeviceModel(request);
            return this.CreateUserInformation(deviceModel);
        }

        private void OnUserLoginStatusChanged(Object sender, CloudUserLoginStatusEventArgs e)
        {
            this.SendUserInformationChanged();
        }

        private void OnLicenseChanged(Object sender, EventArgs e)
        {
            this.SendUserInformationChanged();
        }

        /// <summary>
        /// Pushes the current user details to each device listed in DeviceMap. Devices the device
        /// manager no longer knows are skipped instead of failing the whole loop.
        /// </summary>
        private void SendUserInformationChanged()
        {
            // Send for all connected devices.
            foreach (var deviceId in this.DeviceMap.Values)
            {
                if (!this.DeviceManager.TryGetDevice(deviceId, out var device))
                {
                    continue;
                }
                var userData = this.CreateUserInformation(device.DeviceModel);
                this.SendEventToDevice(deviceId, "userInformationChanged", new UserInformationChangedData(userData));
            }
        }

        /// <summary>
        /// Returns null when CloudManager has no UserInfo. Otherwise it copies only the email and
        /// display name.
        /// </summary>
        private UserInformation CreateUserInformation(String deviceModel)
        {
            var userInfo = this.EvteFen.CloudManager.UserInfo;
            if (userInfo == null)
            {
                return null;
            }
            return new()
            {
                UserEmail = userInfo.Email,
                UserDisplayName = userInfo.DisplayName
            };
        }

        /// <summary>
        /// Creates a profile action from the generic plugin. actionId is "command", "keystroke" or
        /// "sendtext", and the action gets exactly one parameter. It returns the name of the first
        /// action the profile created, which is the name then stored on the control.
        /// </summary>
        private String CreateProcessAction(String actionId, String name, String parameterName, String parameterValue, ProfileState30 state)
        {
            var actionString = ActionString.ToString(CommonStrings.GenericPluginName, actionId);

            if (!this.EvteFen.PluginManager.TryGetPluginAction(actionString, out var pluginAction))
            {
                // Fails if the generic plugin does not offer this action, so nothing is added to
                // the profile.
                throw new ZalbevanException("Proces action could not be created", ZalbevanErrorCodes.DeviceNotFound);
            }

            var actionParameters = new ActionEditorActionParameters();
            actionParameters.Parameters.Add(parameterName, parameterValue);

            var profileAction = state.Profile.CreateProfileAction(
                pluginAction,
                actionString,
                name,
                "",
                "",
                GenericActions.DesktopSuperGroupName,
                actionParameters);

            // Checked before taking the first element, so an empty result throws instead of
            // dereferencing a null action.
            if (!profileAction.Any())
            {
                throw new ZalbevanException("Proces action could not be created");
            }

            return profileAction.FirstOrDefault().Name;
        }

        /// <summary>
        /// Unlike StartDevice, this sleeps on the calling thread for 0.25 seconds before pushing
        /// the user information to every registered device.
        /// </summary>
        private void OnLicenseChanged_SendChanged()
        {
            // Nemám jistotu zda je tohle dobře, ale bohužel do doby než se stránka natáhne ze serveru
            // že je odemčeno, tak si může přečíst tuto informaci že uživatel nemá povolení (mezitím)
            // trochu prodlené navázání však úplně zbytečné
            Helpers.Sleep(TimeSpan.FromSeconds(0.25));
            this.SendUserInformationChanged();
        }
    }
}
