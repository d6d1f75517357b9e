/*
 * Connects radial-menu clients to the device manager and the profile. Inbound messages for
 * start/stop, image size, mouse, button, encoder and action assignment become calls on the
 * manager's RadialMenuDevice, the contextual wheel or the profile page. Outbound notifications
 * such as page changes, assignment changes, adjustment values, overlays and device visibility go
 * out as named events. Two case-insensitive maps link client ids and device ids: StartDevice fills
 * them, and StopDevice or OnClientDisconnected clears them. A control-assignment cache is rebuilt
 * on every page change so that mouse-enter can find a hovered control's rotate action.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class RadialMenuMessageHandler : EvteFenMessageHandler
{
    public const String LogDirectoryName = "radial";
    public const String DeviceId = "RadialMenu72Device";

    /// <summary>
    /// Each of these four events is raised from a message handler with BeginInvoke, so subscribers
    /// run asynchronously and are not awaited before the handler returns.
    /// </summary>
    public event EventHandler<RadialMenuMouseEnterEventArgs> MouseEnter;
    public event EventHandler<RadialMenuMouseLeaveEventArgs> MouseLeave;
    public event EventHandler<RadialMenuAdjustmentSliderMinValueReachedEventArgs> AdjustmentSliderMinValueReached;
    public event EventHandler<RadialMenuAdjustmentSliderMaxValueReachedEventArgs> AdjustmentSliderMaxValueReached;

    /// <summary>
    /// Keyed by ControlId, with nested assignments flattened in. If an inner control reuses an
    /// outer control's id, whichever entry is added later wins.
    /// </summary>
    private readonly Dictionary<Int32, DeviceState72ControlAssignment> _controlAssignmentCache = new Dictionary<Int32, DeviceState72ControlAssignment>();
    /// <summary>
    /// Maps client id to device id. The overlay and show-device broadcasts enumerate its values, so
    /// each connected device gets one event.
    /// </summary>
    private readonly StringDictionaryNoCase _deviceClients = new StringDictionaryNoCase();
    /// <summary>
    /// Maps device id to client id, in the opposite direction from _deviceClients. StartDevice uses
    /// it to reject a second connection for the same device id.
    /// </summary>
    private readonly StringDictionaryNoCase _deviceClientIds = new StringDictionaryNoCase();
    private readonly Zalbevan7DeviceManager _deviceManager;
    private readonly Boolean _imageLogging;

    private ApplicationProfile _applicationProfile;
    /// <summary>
    /// Both dimensions start from the same plugin size. Start, redraw and set-size messages
    /// overwrite them and then push the result to the device.
    /// </summary>
    private Int32 _imageWidth = PluginImageSize.Width90.GetSize();
    private Int32 _imageHeight = PluginImageSize.Width90.GetSize();
    private String _modeName;

    public Int32 ImageWidth
    {
        get => _imageWidth;
        private set => _imageWidth = value;
    }

    public Int32 ImageHeight
    {
        get => _imageHeight;
        private set => _imageHeight = value;
    }

    public RadialMenuMessageHandler(INativeApi nativeApi, Zalbevan7DeviceManager deviceManager, EvteFen evteFen)
        : base(evteFen, nativeApi)
    {
        this.ChannelName = "RadialMenu";
        this._deviceManager = deviceManager;
        // Read once at construction, so changing the tracer setting later does not affect image
        // saving for this instance.
        this._imageLogging = Tracer.IsImageLoggingEnabled();

        Tracer.Trace($"{this.ChannelName}: Created! ImageLogging: {this._imageLogging}");
    }

    private void SendEventToDevice(String eventName, Object payload) => this.SendEvent(eventName, payload);

    private Object StartDevice(ZalbevanMessageRequest message)
    {
        // hardwareVersion is read and discarded; only the firmware and bootloader versions go into
        // the device info.
        var deviceId = message.GetDeviceId();

        _ = message.GetRequiredParameterString("hardwareVersion");
        var firmwareVersion = message.GetRequiredParameterString("firmwareVersion");
        var bootloaderVersion = message.GetRequiredParameterString("bootloaderVersion");

        // The size update runs before the duplicate check, so a rejected second start can still
        // change the stored image size.
        this.UpdateImageSize(message, withRequired: false);

        // The key comparison ignores case, so device ids that differ only in letter case count as
        // already connected.
        if (this._deviceClientIds.ContainsKey(deviceId))
        {
            throw new ZalbevanException($"Client ID `{message.ClientId}`: This device has already been connected.", ZalbevanErrorCodes.DeviceAlreadyConnected);
        }

        this._deviceClientIds[deviceId] = message.ClientId;

        var deviceInfo = new Zalbevan7DeviceInfo(DeviceType.RadialMenu7, deviceId, firmwareVersion, bootloaderVersion, "2.2.0.0", this.ImageWidth, this.ImageHeight);

        this._deviceManager.OnDeviceConnected(deviceInfo);

        this._deviceClients[message.ClientId] = deviceId;

        return true;
    }

    private Object StopDevice(ZalbevanMessageRequest message)
    {
        // Both maps are cleared before the manager is notified, so a later StartDevice for this
        // device id is accepted.
        var deviceId = message.GetDeviceId();

        this._deviceClients.Remove(message.ClientId);
        this._deviceClientIds.Remove(deviceId);

        if (this._deviceManager != null)
        {
            this._deviceManager.OnDeviceDisonnected(deviceId);
        }

        return true;
    }

    /// <summary>
    /// Handles a client that drops without sending StopDevice. Its device is found through
    /// _deviceClients, and then the manager and both maps are updated the same way StopDevice does.
    /// </summary>
    protected override void OnClientDisconnected(String clientId)
    {
        if (this._deviceClients.TryGetValue(clientId, out var deviceId))
        {
            var manager = this._deviceManager;
            manager?.OnDeviceDisonnected(deviceId);
            this._deviceClientIds.Remove(deviceId);
        }

        this._deviceClients.Remove(clientId);
    }

    /// <summary>
    /// Both dimensions are required here. Redraw and start instead fall back to the current values
    /// when a dimension is missing.
    /// </summary>
    private Object SetImageSize(ZalbevanMessageRequest message)
    {
        _ = message.GetDeviceId();
        this.UpdateImageSize(message, withRequired: true);
        return true;
    }

    private Object RequestDeviceRedraw(ZalbevanMessageRequest message)
    {
        _ = message.GetDeviceId();
        this.UpdateImageSize(message, withRequired: false);
        // The redraw only happens when a radial-menu device exists, and it uses the size that was
        // just updated.
        if (this._deviceManager.RadialMenuDevice is { } device)
        {
            device.OnDeviceRedrawRequested(this.ImageWidth, this.ImageHeight);
        }

        return true;
    }

    /// <summary>
    /// With withRequired false, missing values keep the previous ones. For example, a message
    /// carrying only imageWidth=120 sets the width to 120 and leaves the height unchanged.
    /// </summary>
    private void UpdateImageSize(ZalbevanMessageRequest message, Boolean withRequired)
    {
        if (withRequired)
        {
            this.ImageWidth = message.GetRequiredParameterInt32("imageWidth");
            this.ImageHeight = message.GetRequiredParameterInt32("imageHeight");
        }
        else
        {
            this.ImageWidth = message.GetParameterInt32("imageWidth", this.ImageWidth);
            this.ImageHeight = message.GetParameterInt32("imageHeight", this.ImageHeight);
        }

        // The size is pushed to the device even when nothing changed.
        this._deviceManager.RadialMenuDevice?.SetImageSize(this.ImageWidth, this.ImageHeight);
    }

    /// <summary>
    /// Images are logged first, then the cache is cleared and refilled so controls from the
    /// previous page drop out, and finally PageChanged is sent. A null list leaves the cache empty.
    /// The profile and mode stored here are later used by MouseEvent.
    /// </summary>
    public void OnPageChanged(String deviceId, ApplicationProfile applicationProfile, String modeName, List<DeviceState72ControlAssignment> controlAssignments, Int32 scaleFactor)
    {
        this._applicationProfile = applicationProfile;

        // Recurses through NestedControlAssignments so nested controls can also be found by id.
        void AddAssignmentsToCache(List<DeviceState72ControlAssignment> assignments)
        {
            if (assignments is null)
            {
                return;
            }

            foreach (var assignment in assignments)
            {
                this._controlAssignmentCache[assignment.ControlId] = assignment;
                AddAssignmentsToCache(assignment.NestedControlAssignments);
            }
        }

        this._modeName = modeName;

        this.SaveControlAssignmentImages(controlAssignments);

        this._controlAssignmentCache.Clear();
        AddAssignmentsToCache(controlAssignments);

        this.SendEventToDevice("PageChanged", new RadialMenuPageChangedEventArgs(deviceId, controlAssignments, scaleFactor));
    }

    public void InvokeControlAssignmentChanged(String deviceId, DeviceState72ControlAssignment controlAssignment, Int32 scaleFactor)
    {
        // Replaces only this control's cache entry. Its nested assignments are not flattened in,
        // unlike in OnPageChanged.
        this._controlAssignmentCache[controlAssignment.ControlId] = controlAssignment;
        this.SendEventToDevice("ControlAssignmentChanged", new RadialMenuControlAssignmentChangedEventArgs(deviceId, controlAssignment, scaleFactor));
    }

    /// <summary>
    /// Runs only when image logging is on. Each call writes to a new folder named with a local
    /// timestamp, "__" and the application name with its spaces removed. The suffix is empty when
    /// no current application is found.
    /// </summary>
    private void SaveControlAssignmentImages(List<DeviceState72ControlAssignment> controlAssignments)
    {
        if (!this._imageLogging || controlAssignments is null)
        {
            return;
        }

        var appName = this.EvteFen?.StateManager.GetCurrentApplication(DeviceType.RadialMenu7)?.Name;
        var directoryName = Path.Combine(Tracer.GetLogFileDirectory(), RadialMenuMessageHandler.LogDirectoryName, "images", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", StringExtensions.CultureInfo) + "__" + appName?.Replace(" ", ""));

        // Walks the tree depth-first and saves the press and rotate actions of every control,
        // including nested ones.
        void SaveAssignment(List<DeviceState72ControlAssignment> assignments)
        {
            foreach (var assignment in assignments)
            {
                {
                    if (assignment.PressActionAssignment is DeviceState72ControlActionAssignment pressAssignment)
                    {
                        save(assignment, pressAssignment, "press");
                    }

                    if (assignment.RotateActionAssignment is DeviceState72ControlActionAssignment rotateAssignment)
                    {
                        save(assignment, rotateAssignment, "rotate");
                    }
                }

                if (assignment.NestedControlAssignments is { })
                {
                    SaveAssignment(assignment.NestedControlAssignments);
                }
            }
        }

        // Writes up to two images per action: ActiveImage under "press" and Image under "dir". For
        // example, control 3 with rotate action Zoom yields 3_rotate_dir_Zoom.png.
        void save(DeviceState72ControlAssignment assignment, DeviceState72ControlActionAssignment actionAssignment, String type)
        {
            const String directionType = "dir";
            const String pressType = "press";

            void saveImage(String imageType, String actionImage)
            {
                // A null or empty image produces no file.
                if (String.IsNullOrEmpty(actionImage))
                {
                    return;
                }

                // Invalid file-name characters are replaced only in the file-name part, before it
                // is joined to the folder path.
                var fileName = Path.Combine(directoryName, $"{assignment.ControlId}_{type}_{imageType}_{actionAssignment.ActionName}".ReplaceInvalidFileNameChars());
                try
                {
                    var fileBytes = Convert.FromBase64String(actionImage);
                    IoHelpers.WriteBinaryFile($"{fileName}.png", fileBytes);
                }
                catch (Exception error)
                {
                    Tracer.Error(error, "GetControlDataImage(): Failed to convert given Base64 string to an image");
                    IoHelpers.WriteTextFile($"{fileName}-image.txt", error.ToString());
                }
            }

            saveImage(pressType, actionAssignment.ActiveImage);
            saveImage(directionType, actionAssignment.Image);
        }

        SaveAssignment(controlAssignments);
    }

    /// <summary>
    /// This overload carries a value string plus its data. The next one carries a click count. Both
    /// send the same AdjustmentValueChanged event.
    /// </summary>
    public void InvokeAdjustmentValueChanged(String deviceId, Int32 controlId, String actionName, String adjustmentValue, PluginAdjustmentValue adjustmentValueData)
    {
        var @event = new RadialMenuAdjustmentValueChangedEventArgs(deviceId, controlId, actionName, adjustmentValue, adjustmentValueData);
        this.InvokeAdjustmentValueChanged(@event);
    }

    public void InvokeAdjustmentValueChanged(String deviceId, Int32 controlId, String actionName, Int32 adjustmentClicks)
    {
        var @event = new RadialMenuAdjustmentValueChangedEventArgs(deviceId, controlId, actionName, adjustmentClicks);
        this.InvokeAdjustmentValueChanged(@event);
    }

    private void InvokeAdjustmentValueChanged(RadialMenuAdjustmentValueChangedEventArgs requestBody) => this.SendEventToDevice("AdjustmentValueChanged", requestBody);

    private Object MouseEvent(ZalbevanMessageRequest request)
    {
        var deviceId = request.GetDeviceId();
        var controlId = request.GetControlId();
        var eventType = request.GetEventType();

        // On enter, if the hovered control is cached and has a real rotate action, the matching
        // virtual adjustment is set as a temporary adjustment on the contextual wheel. This relies
        // on the profile and mode stored by OnPageChanged.
        if (eventType.EqualsNoCase("MouseEnter"))
        {
            this.MouseEnter?.BeginInvoke(this, new RadialMenuMouseEnterEventArgs(deviceId));

            if (this._controlAssignmentCache.TryGetValue(controlId, out var controlAssignment))
            {
                var actionName = controlAssignment.RotateActionAssignment?.ActionName;
                if (ActionString.IsNoAction(actionName))
                {
                    return true;
                }

                this._applicationProfile.TryGetVirtualAdjustmentFromApplicationProfileAdjustment(actionName, out var adjusmentType, out var value);
                this.EvteFen.ContextualWheel.SetTemporaryAdjustment(this._applicationProfile.ApplicationName, this._modeName, actionName, value, adjusmentType);
            }
        }
        else if (eventType.EqualsNoCase("MouseLeave"))
        {
            this.MouseLeave?.BeginInvoke(this, new RadialMenuMouseLeaveEventArgs(deviceId));
            this.EvteFen.ContextualWheel.ResetTemporaryAdjustment();
        }
        else
        {
            // Unknown event types are only logged, and the request still reports success.
            Tracer.Warning($"{nameof(this.MouseEvent)}(): No control assignment found for event type '{eventType}'");
        }

        return true;
    }

    private Object AdjustmentSliderLimitReached(ZalbevanMessageRequest request)
    {
        var deviceId = request.GetDeviceId();
        // The control id is read and discarded. Event types other than the two limit events are
        // ignored silently.
        _ = request.GetControlId();
        var eventType = request.GetEventType();

        if (eventType.EqualsNoCase("AdjustmentSliderMinValueReached"))
        {
            this.AdjustmentSliderMinValueReached?.BeginInvoke(this, new RadialMenuAdjustmentSliderMinValueReachedEventArgs(deviceId));
        }
        else if (eventType.EqualsNoCase("AdjustmentSliderMaxValueReached"))
        {
            this.AdjustmentSliderMaxValueReached?.BeginInvoke(this, new RadialMenuAdjustmentSliderMaxValueReachedEventArgs(deviceId));
        }

        return true;
    }

    private Object ButtonEvent(ZalbevanMessageRequest request)
    {
        _ = request.GetDeviceId();
        var controlId = request.GetControlId();
        var eventType = request.GetEventType();

        // Any event type other than ButtonPressed is treated as a release. A press also cancels a
        // temporary adjustment set by a mouse hover.
        if (eventType.EqualsNoCase("ButtonPressed"))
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

    private Object EncoderEvent(ZalbevanMessageRequest request)
    {
        _ = request.GetDeviceId();
        var controlId = request.GetControlId();
        // The click count is passed to the device unchanged.
        var clicks = request.GetClicks();

        this._deviceManager.RadialMenuDevice.ProcessEncoderRotatedEvent(controlId, clicks);

        return true;
    }

    /// <summary>
    /// Fails with an exception when the device has no profile state, and returns false when the
    /// profile has no radial-menu page. The action type is read but ignored, so the Rotate action
    /// of the control is always the one set.
    /// </summary>
    private Object AssignControlAction(ZalbevanMessageRequest request)
    {
        var state = this.GetProfileState(request);
        var controlId = request.GetControlId();
        _ = request.GetActionType();
        var actionName = request.GetActionName();

        if (!state.TryGetPage(ProfileLayoutWorkspace7PageType.RadialMenu, out var profilePage))
        {
            return false;
        }

        // A no-action name becomes null, which clears the control's rotate action. Names the
        // plugin manager already knows are kept as they are.
        if (ActionString.IsNoAction(actionName))
        {
            actionName = null;
        }
        else if (!this.EvteFen.PluginManager.TryGetPluginAction(actionName, out _))
        {
            // An existing file or folder path becomes a generic action with an imagePath
            // parameter, named by the path's last segment without its extension.
            if (IoHelpers.FileExists(actionName))
            {
                actionName = this.CreateGenericProfileAction("skypebot", System.IO.Path.GetFileNameWithoutExtension(actionName), "imagePath", actionName, ref state);
            }
            else if (IoHelpers.DirectoryExists(actionName))
            {
                actionName = this.CreateGenericProfileAction("skypebot", System.IO.Path.GetFileNameWithoutExtension(actionName), "imagePath", actionName, ref state);
            }
            else if (1 == actionName.Length)
            {
                // A single character is stored as its UTF-16 code in four hex digits. For example,
                // "A" becomes "0041".
                var c = actionName[0];
                actionName = this.CreateGenericProfileAction("skypebot", actionName, "text", $"{(Int32)c:X4}", ref state);
            }
            else
            {
                // Other text is stored in full as the parameter. Only the display name is cut, so
                // a 100-character string is shown as its first 91 characters plus "...".
                const Int32 length = 91;
                var text = actionName.Length > length ? actionName.Substring(0, length) + "..." : actionName;
                actionName = this.CreateGenericProfileAction("skypebot", text, "text", actionName, ref state);
            }
        }

        profilePage.SetActionName(controlId, DeviceControlActionType.Rotate, actionName);

        return true;
    }

    /// <summary>
    /// Builds the generic plugin's action string and looks up its plugin action. It then creates
    /// one profile action with a single parameter and returns that action's name. A missing plugin
    /// action or an empty name raises a ZalbevanException.
    /// </summary>
    private String CreateGenericProfileAction(String genericActionName, String name, String parameterName, String parameterValue, ref ProfileState7 state)
    {
        var actionString = ActionString.ToString(CommonStrings.GenericPluginName, genericActionName, null);
        if (!this.EvteFen.PluginManager.TryGetPluginAction(actionString, out var pluginAction))
        {
            throw new ZalbevanException("Unknown action: SkypeBot?", ZalbevanErrorCodes.DeviceNotConnected);
        }

        ActionEditorActionParameters parameters = new ActionEditorActionParameters();
        parameters.Parameters.Add(parameterName, parameterValue);

        var profileActionName = state.Profile.CreateProfileAction(
            pluginAction,
            actionString,
            name,
            "",
            "",
            GenericActions.DesktopSuperGroupName,
            parameters).FirstOrDefault().Name;

        if (String.IsNullOrEmpty(profileActionName))
        {
            throw new ZalbevanException("Unknown action: SkypeBot?", ZalbevanErrorCodes.Unknown);
        }

        return profileActionName;
    }

    private Object SetScaleFactor(ZalbevanMessageRequest request)
    {
        // The scale factor is required, and it is only forwarded to the device, not stored here.
        var scaleFactor = request.GetRequiredParameterInt32("scaleFactor");
        this._deviceManager.RadialMenuDevice?.SetScaleFactor(scaleFactor);
        return true;
    }

    private Boolean TryGetDeviceState(String deviceId, out DeviceState72 deviceState)
    {
        // A state that is not DeviceState72, or no state at all, gives false.
        deviceState = this.EvteFen.StateManager.GetDeviceState(deviceId) as DeviceState72;
        return deviceState is { };
    }

    /// <summary>
    /// Succeeds only when the device state exists and its profile state is a ProfileState7.
    /// Otherwise state is null.
    /// </summary>
    private Boolean TryGetProfileState(String deviceId, out ProfileState7 state) => (state = this.TryGetDeviceState(deviceId, out var deviceState) ? deviceState.ProfileState as ProfileState7 : null) is { };

    /// <summary>
    /// Turns a missing profile state into a DeviceNotConnected error, so callers can use the result
    /// without checking for null.
    /// </summary>
    private ProfileState7 GetProfileState(ZalbevanMessageRequest request)
    {
        var deviceId = request.GetDeviceId();

        if (!this.TryGetProfileState(deviceId, out var profileState))
        {
            throw new ZalbevanException($"No device state for deviceId '{deviceId}'. The device is not connected, application is not running or in background mode.", ZalbevanErrorCodes.DeviceNotConnected);
        }

        return profileState;
    }

    /// <summary>
    /// Sends one ShowOverlay event per connected device. Nothing is sent when no device is
    /// connected.
    /// </summary>
    public void ShowOverlay(String primaryText, BitmapImage primaryIcon, String secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, UInt32 backgroundColor, UInt32 foregroundColor)
    {
        foreach (var deviceClientId in this._deviceClients.Values)
        {
            this.SendEventToDevice("ShowOverlay", new RadialMenuShowOverlayEventArgs(deviceClientId, primaryText, primaryIcon, secondaryText, secondaryIcon, backgroundColor, foregroundColor));
        }
    }

    /// <summary>
    /// Sends one HideOverlay event per connected device.
    /// </summary>
    public void HideOverlay()
    {
        foreach (var deviceClientId in this._deviceClients.Values)
        {
            this.SendEventToDevice("HideOverlay", new RadialMenuHideOverlayEventArgs(deviceClientId));
        }
    }

    /// <summary>
    /// Sends one ShowDevice event with the same visibility flag to each connected device.
    /// </summary>
    public void OnShowDevice(Boolean show)
    {
        foreach (var deviceId in this._deviceClients.Values)
        {
            this.SendEventToDevice("ShowDevice", new RadialMenuShowDeviceEventArgs(deviceId, show));
        }
    }
}
