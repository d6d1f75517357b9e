/*
 * Shows a device's controls through a radial menu and routes the device's input to the actions
 * shown there. It builds one assignment record per control from the profile's main page (names,
 * base64 images, colors, adjustment values) and pushes them to the device manager's radial menu
 * handler. Start reads the image size, draws once, then subscribes to the device's redraw request
 * and to three plugin manager events; stop unsubscribes and clears the records. Profile, language,
 * plugin, reset and layout changes cause a full redraw, while per-action events refresh only the
 * records matching that action name. Button and encoder input look up their actions in the same
 * record collection that redraws fill.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections.Generic;
    using EvteFen = global::Zalbevan.EvteFen;

    public class DeviceState72 : DeviceState7
    {
        private readonly Zalbevan7DeviceManager _zalbevan7DeviceManager;
        private readonly Zalbevan72Device _zalbevanDevice;
        /// <summary>
        /// Built with CreateControlActionAssignment as its factory, so every record it creates uses
        /// this state's current image width and application profile.
        /// </summary>
        private readonly DeviceState72ControlAssignmentCollection _controlAssignmentCollection;
        /// <summary>
        /// Set from the device on start and from each redraw request; the width is cast to
        /// PluginImageSize when action images are built.
        /// </summary>
        private int _imageWidth;
        private int _imageHeight;

        public DeviceState72(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode) : base(nativeApi, evteFen, deviceInfo, deviceMode)
        {
            // This may be null when evteFen is null, and then the radial menu is treated as
            // unavailable.
            this._zalbevan7DeviceManager = evteFen?.Zalbevan7DeviceManager;
            // This is null for devices that are not Zalbevan72Device. In that case start and stop
            // skip all event wiring and rendering setup.
            this._zalbevanDevice = this.Device as Zalbevan72Device;
            this._controlAssignmentCollection = new DeviceState72ControlAssignmentCollection(this.CreateControlActionAssignment);
        }

        /// <summary>
        /// The size must be read before the first redraw, because the redraw builds images from
        /// _imageWidth. States for other device types skip all of this and only run the base start.
        /// </summary>
        protected override void OnStart()
        {
            if (this._zalbevanDevice is not null)
            {
                this._imageWidth = this._zalbevanDevice.ImageWidth;
                this._imageHeight = this._zalbevanDevice.ImageHeight;
                this.OnRedrawDevice();
                this._zalbevanDevice.DeviceRedrawRequested += this.OnDeviceRedrawRequested;
                this._evteFen?.PluginManager?.PluginActionExecuted += this.OnPluginActionExecuted;
                this._evteFen?.PluginManager?.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
                this._evteFen?.PluginManager?.PluginActionStateChanged += this.OnPluginActionStateChanged;
            }
            base.OnStart();
        }

        /// <summary>
        /// The base stops first, then the handlers are removed. The collection is cleared for every
        /// device type, so the next start rebuilds it from scratch.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            if (this._zalbevanDevice is not null)
            {
                this._zalbevanDevice.DeviceRedrawRequested -= this.OnDeviceRedrawRequested;
                this._evteFen?.PluginManager?.PluginAdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
                this._evteFen?.PluginManager?.PluginActionExecuted -= this.OnPluginActionExecuted;
                this._evteFen?.PluginManager?.PluginActionStateChanged -= this.OnPluginActionStateChanged;
            }
            this._controlAssignmentCollection.Clear();
        }

        /// <summary>
        /// The new size is stored before redrawing, so every image is rebuilt at the size the
        /// device just reported.
        /// </summary>
        private void OnDeviceRedrawRequested(Object sender, Zalbevan72DeviceRedrawRequestedEventArgs eventArgs)
        {
            this._imageWidth = eventArgs.ImageWidth;
            this._imageHeight = eventArgs.ImageHeight;
            this.OnRedrawDevice();
        }

        /// <summary>
        /// Every push to the radial menu checks this first, so with no manager or no handler,
        /// redraws and plugin events do nothing.
        /// </summary>
        private Boolean IsRadialMenuAvailable()
        {
            return this._zalbevan7DeviceManager?.RadialMenuMessageHandler is not null;
        }

        /// <summary>
        /// Nothing is sent when the menu is unavailable, the layout is not a ProfileLayout7, or
        /// there is no main page. Otherwise the whole record list is rebuilt from that page and
        /// sent with the device id, profile, mode name and scale factor.
        /// </summary>
        protected override void OnRedrawDevice()
        {
            if (this.IsRadialMenuAvailable() && this.TryGetMainPage(out ProfileLayout7 pagedMode, out ProfileLayoutPage7 page))
            {
                List<DeviceState72ControlAssignment> controlAssignments = this._controlAssignmentCollection.UpdateControlAssignments(pagedMode, page);
                this._zalbevan7DeviceManager.RadialMenuMessageHandler.OnPageChanged(this.Device.DeviceId, this.ApplicationProfile, this.ProfileState.ModeName, controlAssignments, this._zalbevan7DeviceManager.DeviceSettings.ScaleFactor);
            }
        }

        /// <summary>
        /// This and the next four overrides all fall back to a full redraw rather than updating
        /// individual controls.
        /// </summary>
        protected override void OnProfileStateChanged(ProfileState profileState)
        {
            this.OnRedrawDevice();
        }

        protected override void OnPluginLanguageChanged()
        {
            this.OnRedrawDevice();
        }

        protected override void OnPluginActionsChanged(String pluginName, Boolean commandsModified, Boolean adjustmentsModified)
        {
            this.OnRedrawDevice();
        }

        protected override void OnPluginStatusChanged(PluginStatusMessage pluginStatusMessage)
        {
            this.OnRedrawDevice();
        }

        protected override void OnResetDevice()
        {
            this.OnRedrawDevice();
        }

        protected override void OnApplicationProfileLayoutModified(Object elementType, String elementName)
        {
            // This unboxes elementType, so it must arrive as a boxed ProfileLayout70ItemTypes. The
            // ActionImage bit takes precedence: for ActionImage|Layout, only the controls named by
            // elementName are refreshed and the full layout redraw is skipped.
            ProfileLayout70ItemTypes profileLayout70ItemTypes = (ProfileLayout70ItemTypes)elementType;
            if ((profileLayout70ItemTypes & ProfileLayout70ItemTypes.ActionImage) == ProfileLayout70ItemTypes.ActionImage)
            {
                this.OnPluginActionImageChanged(elementName, false);
                return;
            }
            if ((profileLayout70ItemTypes & ProfileLayout70ItemTypes.Layout) == ProfileLayout70ItemTypes.Layout)
            {
                this.OnRedrawDevice();
            }
        }

        protected override void OnPluginActionImageChanged(String actionName, Boolean affectsAllParameters)
        {
            this.RedrawControl(actionName);
        }

        private void OnPluginActionStateChanged(Object sender, PluginActionStateChangedEventArgs eventArgs)
        {
            this.RedrawControl(eventArgs.ActionName);
        }

        /// <summary>
        /// For each record matching the action, the record is rebuilt in the collection and then
        /// sent alone, so other controls keep their existing images.
        /// </summary>
        private void RedrawControl(String actionName)
        {
            if (this.IsRadialMenuAvailable())
            {
                foreach (DeviceState72ControlAssignment controlAssignment in this._controlAssignmentCollection.GetControlAssignments(actionName))
                {
                    this._controlAssignmentCollection.UpdateControlAssignment(controlAssignment);
                    this._zalbevan7DeviceManager.RadialMenuMessageHandler.InvokeControlAssignmentChanged(this.Device.DeviceId, controlAssignment, this._zalbevan7DeviceManager.DeviceSettings.ScaleFactor);
                }
            }
        }

        /// <summary>
        /// Each matching control receives both the value string and the full value object. A null
        /// value sends a null string. The same controls are then rebuilt through
        /// OnPluginActionImageChanged.
        /// </summary>
        private void OnPluginAdjustmentValueChanged(Object sender, PluginAdjustmentValueChangedEventArgs eventArgs)
        {
            if (this.IsRadialMenuAvailable())
            {
                String actionName = eventArgs.ActionName;
                foreach (DeviceState72ControlAssignment controlAssignment in this._controlAssignmentCollection.GetControlAssignments(actionName))
                {
                    // _zalbevanDevice cannot be null here, because this handler is only subscribed
                    // when it exists.
                    this._zalbevan7DeviceManager.RadialMenuMessageHandler.InvokeAdjustmentValueChanged(this._zalbevanDevice.DeviceId, controlAssignment.ControlId, actionName, eventArgs.AdjustmentValue?.ValueString, eventArgs.AdjustmentValue);
                }
                this.OnPluginActionImageChanged(actionName, false);
            }
        }

        private void OnPluginActionExecuted(Object sender, PluginActionExecutedEventArgs eventArgs)
        {
            // Executions with zero clicks are dropped. A rotation of -2 clicks is forwarded as -2
            // to every control holding that action.
            if (this.IsRadialMenuAvailable() && eventArgs.Clicks != 0)
            {
                foreach (DeviceState72ControlAssignment controlAssignment in this._controlAssignmentCollection.GetControlAssignments(eventArgs.ActionName))
                {
                    this._zalbevan7DeviceManager.RadialMenuMessageHandler.InvokeAdjustmentValueChanged(this._zalbevanDevice.DeviceId, controlAssignment.ControlId, eventArgs.ActionName, eventArgs.Clicks);
                }
            }
        }

        /// <summary>
        /// Returns null for strings that are not actions, so such slots get no action record. The
        /// display name comes from the plain name. If the plugin reports a current state, the name
        /// is rewritten with that state, and the images, colors and adjustment lookup below all use
        /// the state-qualified name.
        /// </summary>
        private DeviceState72ControlActionAssignment CreateControlActionAssignment(String actionName)
        {
            ActionString action = new ActionString(actionName);
            if (!action.IsAction())
            {
                return null;
            }
            String displayName = ApplicationProfileImages.GetActionDisplayName(this._evteFen, this.ApplicationProfile, actionName, PluginImageSize.Width90, "State72DeviceControlActionImageInfo");
            if (this._evteFen.PluginManager.TryGetPluginActionCurrentStateName(action, this.ApplicationProfile, out String stateName))
            {
                action = action.WithStateName(stateName);
                actionName = action.ToString();
            }
            ActionImageBuilderFlags flags = ActionImageBuilderFlags.CoerceAsset | ActionImageBuilderFlags.Asset | ActionImageBuilderFlags.Fallback;
            BitmapImage image = ApplicationProfileImages.CreateActionImage(this._evteFen, this, actionName, (PluginImageSize)this._imageWidth, BitmapRotation.Rotate0, flags);
            // Same build as the normal image, plus the ActiveState flag.
            BitmapImage activeImage = ApplicationProfileImages.CreateActionImage(this._evteFen, this, actionName, (PluginImageSize)this._imageWidth, BitmapRotation.Rotate0, flags | ActionImageBuilderFlags.ActiveState);
            // The adjustment value is null when the plugin has none for this name.
            return new DeviceState72ControlActionAssignment(actionName, displayName, activeImage, image, ApplicationProfileImages.GetPluginBackgroundColor(this._evteFen, this.ApplicationProfile, actionName, 0), ApplicationProfileImages.GetPluginForegroundColor(this._evteFen, this.ApplicationProfile, actionName, 0), ApplicationProfileImages.GetActionBackgroundColor(this._evteFen, this.ProfileState, actionName, 0), ApplicationProfileImages.GetActionForegroundColor(this._evteFen, this.ProfileState, actionName, 0), this._evteFen.PluginManager.TryGetPluginAdjustmentValue(actionName, out PluginAdjustmentValue adjustmentValue) ? adjustmentValue : null);
        }

        /// <summary>
        /// The press action comes from the collection filled by the last redraw, not from the
        /// profile directly. Unassigned and no-action controls are ignored, as is everything while
        /// ProfileState7 is null. Telemetry precedes processing, and only unconsumed presses send
        /// the action.
        /// </summary>
        protected override void OnButtonEvent(DeviceButtonEvent2 deviceButtonEvent)
        {
            if (deviceButtonEvent is not null && this.ProfileState7 is not null && this._controlAssignmentCollection.TryGetPressActionName(deviceButtonEvent.ControlId, out String actionName) && !ActionString.IsNoAction(actionName))
            {
                ActionString action = new ActionString(actionName);
                if (deviceButtonEvent.IsPress())
                {
                    ServiceTelemetrySender.RegisterButtonClick(this.DeviceInfo, action, deviceButtonEvent.ControlId, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name);
                }
                if (this.TryProcessButtonEvent(action, deviceButtonEvent))
                {
                    return;
                }
                if (deviceButtonEvent.IsPress())
                {
                    this.SendAction(action);
                }
            }
        }

        /// <summary>
        /// Telemetry is recorded before dispatch. An unconsumed rotation sends the action with the
        /// event's click count.
        /// </summary>
        protected override void OnEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
        {
            if (deviceEncoderEvent is not null && this.ProfileState7 is not null && this._controlAssignmentCollection.TryGetRotateActionName(deviceEncoderEvent.ControlId, out String actionName) && !ActionString.IsNoAction(actionName))
            {
                ActionString action = new ActionString(actionName);
                ServiceTelemetrySender.RegisterEncoderRotation(this.DeviceInfo, action, deviceEncoderEvent.ControlId, deviceEncoderEvent.Clicks, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name);
                if (!this.TryProcessEncoderEvent(action, deviceEncoderEvent))
                {
                    this.SendAction(action, deviceEncoderEvent.Clicks);
                }
            }
        }

        /// <summary>
        /// Fails, with both outputs null, when the current layout is not a ProfileLayout7.
        /// Otherwise the result depends on whether the main page exists.
        /// </summary>
        private Boolean TryGetMainPage(out ProfileLayout7 pagedMode, out ProfileLayoutPage7 page)
        {
            page = null;
            pagedMode = this.ProfileState7?.Layout as ProfileLayout7;
            if (pagedMode is not null)
            {
                return this.ProfileState7.TryGetPage(ProfileLayoutWorkspace7PageType.Main, out page);
            }
            return false;
        }
    }

    /// <summary>
    /// DeviceState72ControlActionAssignment is what the radial menu uses to display data for buttons
    /// </summary>
    public class DeviceState72ControlActionAssignment
    {
        /// <summary>
        /// Derived once in the constructor so that ContainsActionName also matches the adjustment's
        /// command form of the action.
        /// </summary>
        private readonly String _adjustmentAsCommandActionName;

        /// <summary>
        /// ActionName contains the name of the action including any state information
        /// </summary>
        public String ActionName { get; set; }

        /// <summary>
        /// DisplayName is what's displayed as the display name in the selection list or function name
        /// </summary>
        public String DisplayName { get; set; }

        /// <summary>
        /// Image contains the image as a base64 string
        /// </summary>
        public String Image { get; set; }

        /// <summary>
        /// ActiveImage contains the image as a base64 string
        /// </summary>
        public String ActiveImage { get; set; }

        /// <summary>
        /// PluginBackgroundColor contains the plugin background color that will be used by the client to draw the background
        /// </summary>
        public UInt32 PluginBackgroundColor { get; set; }

        /// <summary>
        /// PluginForegroundColor contains the plugin foreground color that will be used when designating the image as an asset image
        /// </summary>
        public UInt32 PluginForegroundColor { get; set; }

        /// <summary>
        /// BackgroundColor is what the client will use to draw the background behind the image instead of the current states background
        /// </summary>
        public UInt32 BackgroundColor { get; set; }

        /// <summary>
        /// ForegroundColor is what the client will use to tint the image instead of the current states foreground color
        /// </summary>
        public UInt32 ForegroundColor { get; set; }

        /// <summary>
        /// AdjustmentValue is the current value associated with the action
        /// </summary>
        public String AdjustmentValue { get; set; }

        /// <summary>
        /// AdjustmentValueData is an optional field that allows the radial menu to get markers and range data when the adjustment is a slider
        /// </summary>
        public PluginAdjustmentValue AdjustmentValueData { get; set; }

        /// <summary>
        /// Leaves every property at its default, for callers that fill them through the setters.
        /// </summary>
        public DeviceState72ControlActionAssignment()
        {
        }

        /// <summary>
        /// actionName goes through CheckNullOrEmptyArgument. Null images and a null adjustment
        /// value leave the matching string properties null. The adjustment is kept both as a
        /// display string and as the full object.
        /// </summary>
        public DeviceState72ControlActionAssignment(String actionName, String displayName, BitmapImage image, BitmapImage activeImage, UInt32 pluginBackgroundColor, UInt32 pluginForegroundColor, UInt32 backgroundColor, UInt32 foregroundColor, PluginAdjustmentValue adjustmentValue)
        {
            actionName.CheckNullOrEmptyArgument("actionName");
            this.ActionName = actionName;
            this.DisplayName = displayName;
            this.Image = image?.ToBase64String();
            this.ActiveImage = activeImage?.ToBase64String();
            this.PluginBackgroundColor = pluginBackgroundColor;
            this.PluginForegroundColor = pluginForegroundColor;
            this.BackgroundColor = backgroundColor;
            this.ForegroundColor = foregroundColor;
            this.AdjustmentValue = adjustmentValue?.GetValueString();
            this.AdjustmentValueData = adjustmentValue;
            this._adjustmentAsCommandActionName = ServiceHelpers.CreateAdjustmentAsCommandActionName(actionName);
        }

        /// <summary>
        /// True when either the stored name or its command form starts with the given name. A plain
        /// action name therefore also matches a stored name that carries state text after it.
        /// </summary>
        public Boolean ContainsActionName(String actionName)
        {
            return this.ActionName.StartsWithNoCase(actionName) || this._adjustmentAsCommandActionName.StartsWithNoCase(actionName);
        }
    }

    /// <summary>
    /// DeviceState72ControlAssignment is what the radial uses to display control information since a control could support both press and rotate
    /// </summary>
    public class DeviceState72ControlAssignment
    {
        /// <summary>
        /// ControlId is the control id used by the device
        /// </summary>
        public Int32 ControlId { get; set; }

        /// <summary>
        /// PressActionAssignment contains the assigned action for press
        /// </summary>
        public DeviceState72ControlActionAssignment PressActionAssignment { get; set; }

        /// <summary>
        /// RotateActionAssignment contains the assigned action for rotate
        /// </summary>
        public DeviceState72ControlActionAssignment RotateActionAssignment { get; set; }

        /// <summary>
        /// NestedControlAssignments is a list of additional controls that appear when this control is selected in the radial menu
        /// </summary>
        public List<DeviceState72ControlAssignment> NestedControlAssignments { get; set; }

        public DeviceState72ControlAssignment()
        {
        }

        /// <summary>
        /// Either assignment may be null, for a control that only presses or only rotates.
        /// </summary>
        public DeviceState72ControlAssignment(Int32 controlId, DeviceState72ControlActionAssignment pressActionAssignment, DeviceState72ControlActionAssignment rotateActionAssignment)
        {
            this.ControlId = controlId;
            this.PressActionAssignment = pressActionAssignment;
            this.RotateActionAssignment = rotateActionAssignment;
        }

        /// <summary>
        /// A null press or rotate assignment counts as no match.
        /// </summary>
        public Boolean ContainsActionName(String actionName)
        {
            return this.PressActionAssignment?.ContainsActionName(actionName) == true || this.RotateActionAssignment?.ContainsActionName(actionName) == true;
        }
    }
}
