/*
 * Runs a Zalbevan3Device on top of the shared DeviceState logic. OnStart and OnStop attach and
 * detach its button, encoder and redraw events. The handlers look up the press or rotate action
 * for the control on the current profile state, then either let the base class process the event
 * or send the action themselves. Profile, language, plugin and layout changes are turned into
 * ControlAssignment objects, built from action names, images and colors, and handed to
 * RequestControlRedraw for every control or only for the affected one. Synchronize moves the
 * native plugin to a mode requested from outside while the device is in sync mode.
 */
using System;
using System.Collections.Generic;

namespace EvteFen.Devices.Zalbevan3Devices
{
    using EvteFen = global::Zalbevan.EvteFen;

    public class DeviceState30 : DeviceState
    {
        /// <summary>
        /// The DeviceInfo passed to the constructor, cast with as; it must be a Zalbevan3Device,
        /// otherwise this is null and OnStart fails on its first subscription.
        /// </summary>
        private readonly Zalbevan3Device zalbevan3Device;
        private readonly INativeGui nativeGui;
        /// <summary>
        /// Set to true in the constructor and readonly. It picks the encoder image flags in
        /// GetControlActionAssignment and keeps OnPluginAdjustmentValueChanged from forwarding.
        /// </summary>
        private readonly Boolean useControlRedrawOnAdjustmentValueChange;

        /// <summary>
        /// Null whenever the base ProfileState is missing or of another type; callers that check it
        /// skip their work in that case.
        /// </summary>
        private ProfileState30 ProfileState30 => this.ProfileState as ProfileState30;

        public DeviceState30(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode)
            : base(nativeApi, evteFen, deviceInfo, deviceMode)
        {
            this.useControlRedrawOnAdjustmentValueChange = true;
            this.zalbevan3Device = deviceInfo as Zalbevan3Device;
            this.nativeGui = nativeApi.GetNativeGui();
        }

        /// <summary>
        /// The same method groups are removed in OnStop, so no handler stays attached after the
        /// state stops.
        /// </summary>
        protected override void OnStart()
        {
            this.zalbevan3Device.ButtonEvent += this.OnButtonEvent;
            this.zalbevan3Device.EncoderEvent += this.OnEncoderEvent;
            this.zalbevan3Device.DeviceRedrawRequested += this.OnDeviceRedrawRequested;
        }

        protected override void OnStop()
        {
            this.zalbevan3Device.ButtonEvent -= this.OnButtonEvent;
            this.zalbevan3Device.EncoderEvent -= this.OnEncoderEvent;
            this.zalbevan3Device.DeviceRedrawRequested -= this.OnDeviceRedrawRequested;
        }

        protected override void OnResetDevice()
        {
        }

        /// <summary>
        /// Redraws every control of the current page.
        /// </summary>
        protected override void OnRedrawDevice()
        {
            // Without a profile state of the 3.0 type there are no controls to draw.
            if (this.ProfileState30 == null)
            {
                return;
            }

            // Each control gets a freshly built assignment, so names and images reflect the
            // current plugin and language state.
            foreach (var profileLayoutControl in this.ProfileState30.EnumerateControls())
            {
                this.RequestControlRedraw(this.GetControlAssignment(profileLayoutControl));
            }
        }

        /// <summary>
        /// Profile, language, action set and plugin status changes all take the full-page redraw
        /// path, since each of them can alter names or images of several controls.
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

        /// <summary>
        /// Collects the applications known for this device type, each with the display name of its
        /// default profile, plus the follow-active-application flag. Every listed application needs
        /// a default profile, because its DisplayName is read directly.
        /// </summary>
        private ApplicationList GetApplicationList()
        {
            var dynamicModeEnabled = this._evteFen.StateManager.GetFollowActiveApplicationMode(this.DeviceInfo.Type);
            var applications = new List<ApplicationInformation>();

            foreach (var supportedApplication in this._evteFen.ProfileManager.GetApplications(this.DeviceInfo.Type))
            {
                // The entry named like Application.Name, compared ignoring case, is left out of
                // the list.
                if (supportedApplication.Name.EqualsNoCase(Application.Name))
                {
                    continue;
                }

                var applicationProfile = this._evteFen.ProfileManager.GetDefaultApplicationProfile(this.DeviceInfo.Type, supportedApplication.Name);

                applications.Add(new ApplicationInformation(supportedApplication.Name, supportedApplication.DisplayName, applicationProfile.DisplayName));
            }

            return new ApplicationList(dynamicModeEnabled, applications);
        }

        /// <summary>
        /// elementName is a control id in text form for control changes, and an action name for
        /// adjustment, command or folder changes.
        /// </summary>
        protected override void OnApplicationProfileLayoutModified(Object elementType, String elementName)
        {
            // Use specific change instead of default RedrawDevice:
            if (elementType == null || String.IsNullOrEmpty(elementName))
            {
                return;
            }

            // ProfileLayout30 saves control edits with the id as text. For example, control 5
            // arrives as Controls with "5", and it is parsed back here.
            if (((ProfileLayout30ItemType)elementType).HasFlag(ProfileLayout30ItemType.Controls) && Int32.TryParse(elementName, out var controlId))
            {
                // A control taken out of the layout, for example through RemoveControlData, is not
                // found, so an empty ControlAssignment with null actions is sent for that id.
                var controlAssignment = this.ProfileState30.TryGetControl(controlId, out var profileLayoutControl)
                    ? this.GetControlAssignment(profileLayoutControl)
                    : new ControlAssignment(controlId);

                this.RequestControlRedraw(controlAssignment);
            }

            // The same element type is also tested against ProfileLayout20ItemType flags. For
            // adjustments, commands or folders, elementName is treated as an action name, and only
            // the control using it is redrawn.
            if (((ProfileLayout20ItemType)elementType).HasFlag(ProfileLayout20ItemType.Adjustments))
            {
                this.OnPluginActionImageChanged(elementName, false);
            }
            else if (((ProfileLayout20ItemType)elementType).HasFlag(ProfileLayout20ItemType.Commands) || ((ProfileLayout20ItemType)elementType).HasFlag(ProfileLayout20ItemType.Folders))
            {
                this.OnPluginActionImageChanged(elementName, false);
            }
        }

        protected override void OnPluginAdjustmentValueChanged(String actionName)
        {
            // Adjustment value changes are forwarded to the action image path only when the flag
            // is false; with it set, nothing happens here.
            if (!this.useControlRedrawOnAdjustmentValueChange)
            {
                this.OnPluginActionImageChanged(actionName, false);
            }
        }

        protected override void OnPluginActionImageChanged(String actionName, Boolean affectsAllParameters)
        {
            // Needs both a 3.0 profile state and a control that uses actionName, found with
            // affectsAllParameters passed through; only that one control is redrawn.
            if (this.ProfileState30 != null && this.ProfileState30.TryGetControlWithAction(actionName, affectsAllParameters, out var profileLayoutControl))
            {
                var assignment = this.GetControlAssignment(profileLayoutControl);
                this.RequestControlRedraw(assignment);
            }
        }

        private void RequestControlRedraw(ControlAssignment controlAssignment)
        {
        }

        /// <summary>
        /// Combines the press and rotate assignments of a layout control; an empty action name on
        /// either side gives null for that side.
        /// </summary>
        private ControlAssignment GetControlAssignment(ProfileLayoutControl30 profileLayoutControl)
        {
            var pressActionAssignment = this.GetControlActionAssignment(profileLayoutControl.PressAction);
            var rotateActionAssignment = this.GetControlActionAssignment(profileLayoutControl.RotateAction);

            return new ControlAssignment(profileLayoutControl.ControlId, pressActionAssignment, rotateActionAssignment);
        }

        private ControlActionAssignment GetControlActionAssignment(String actionName)
        {
            // With the flag set, which it always is here, images are built with Encoder and
            // DesaturateGray; otherwise with no flags.
            var actionFlags = this.useControlRedrawOnAdjustmentValueChange ?
                ActionImageBuilderFlags.Encoder | ActionImageBuilderFlags.DesaturateGray :
                ActionImageBuilderFlags.None;

            // An empty or null name means the control has no action of this kind, so no assignment
            // is built.
            if (String.IsNullOrEmpty(actionName))
            {
                return null;
            }

            // The display name is taken at Width40 and both images at Width90. The first image is
            // rendered by CreateActionImage with the flags above and no rotation, while the raw
            // one comes from GetActionImage.
            return new ControlActionAssignment(ApplicationProfileImages.GetActionDisplayName(this._evteFen, this.ApplicationProfile, actionName, PluginImageSize.Width40),
                                               ApplicationProfileImages.CreateActionImage(this._evteFen, this, actionName, PluginImageSize.Width90, BitmapRotation.R0, actionFlags),
                                               ApplicationProfileImages.GetActionImage(this._evteFen, this.ProfileState, actionName, PluginImageSize.Width90),
                                               ApplicationProfileImages.GetActionBackgroundColor(this._evteFen, this.ProfileState, actionName, 0));
        }

        private void OnButtonEvent(Object sender, DeviceButtonEventArgs e)
        {
            // Every button event resets the system idle timer, even when the control has no
            // action.
            this.nativeGui.ResetSystemIdleTimer();

            // ProfileState30 is used without a null check, so this handler relies on a 3.0 profile
            // state being present while the device is started.
            if (!this.ProfileState30.TryGetPressActionName(e.ControlId, out var actionName))
            {
                return;
            }

            var actionString = new ActionString(actionName);

            // Names that ActionString does not treat as an action are ignored.
            if (!actionString.IsAction())
            {
                return;
            }

            // Make DeviceButtonEvent with modified controlIndex:
            var buttonEvent = new DeviceButtonEvent2(e.TimeStamp, this.DeviceInfo.Type, this.zalbevan3Device.DeviceId, e.ControlId, 0, e.EventType, 0);

            // The base class gets the first chance to handle the event. Only if it declines, and
            // only for events IsPress reports as presses, is the action sent, with 0 as the second
            // argument.
            if (this.TryProcessButtonEvent(actionString, buttonEvent))
            {
                return;
            }

            if (e.IsPress())
            {
                this.SendAction(actionString, 0);
            }
        }

        /// <summary>
        /// Follows the same steps as OnButtonEvent but with the rotate action. An unhandled
        /// rotation sends the action with the click count; for example, 3 clicks sends it with 3.
        /// </summary>
        private void OnEncoderEvent(Object sender, DeviceEncoderEventArgs e)
        {
            this.nativeGui.ResetSystemIdleTimer();

            if (!this.ProfileState30.TryGetRotateActionName(e.ControlId, out var actionName))
            {
                return;
            }

            var actionString = new ActionString(actionName);

            if (!actionString.IsAction())
            {
                return;
            }

            // Make DeviceEncoderEvent with modified controlIndex:
            var encoderEvent = new DeviceEncoderEvent(e.TimeStamp, this.DeviceInfo.Type, this.zalbevan3Device.DeviceId, e.ControlId, 0, e.Clicks);

            if (this.TryProcessEncoderEvent(actionString, encoderEvent))
            {
                return;
            }

            this.SendAction(actionString, e.Clicks);
        }

        /// <summary>
        /// Redraws the device requests take the same full-page path as profile changes.
        /// </summary>
        private void OnDeviceRedrawRequested(Object sender, DeviceRedrawRequestedEventArgs e)
        {
            this.OnRedrawDevice();
        }

        /// <summary>
        /// Returns true when nothing needs doing or the mode was set, and false when the request
        /// cannot be applied. Outside sync mode it returns true at once.
        /// </summary>
        public Boolean Synchronize(SupportedApplication application, String profileName, String modeName)
        {
            if (this.DeviceMode.IsSyncMode() == false)
            {
                return true;
            }

            // Runs before the profile and mode checks, so the application state is reported even
            // when false is returned.
            this.OnApplicationStateChanged(application, modeName);

            // The profile name must match the current application profile, ignoring case.
            if (profileName.EqualsNoCase(this.ApplicationProfile.Name) == false)
            {
                return false;
            }

            if (String.IsNullOrEmpty(modeName))
            {
                return false;
            }

            // Already being in the requested mode counts as success, and the plugin is not
            // touched.
            if (this.ProfileState30.IsSameMode(modeName))
            {
                return true;
            }

            // The mode is switched on the native plugin of Application, and only if that plugin
            // knows the name as a mode or sub-mode.
            var plugin = this._evteFen.PluginManager.GetPlugin(Application.NativePluginName);

            if (plugin?.GetModeOrSubMode(modeName) == null)
            {
                return false;
            }

            plugin?.SetCurrentMode(modeName);
            return true;
        }
    }
}
