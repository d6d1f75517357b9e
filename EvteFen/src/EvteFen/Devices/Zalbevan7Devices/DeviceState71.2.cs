/*
 * Turns button and encoder input from a device into plugin actions, with no drawing of its own.
 * Buttons look up a press action on the profile's main page. Encoders first ask the contextual
 * wheel for an action and adjustment, and otherwise fall back to the rotate action on the encoder
 * page. Each action first goes through the base class's event processing, and is sent directly
 * only when that processing declines it.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Text;

    public class DeviceState71 : DeviceState7
    {
        public DeviceState71(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode) : base(nativeApi, evteFen, deviceInfo, deviceMode)
        {
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        protected override void OnRedrawDevice()
        {
        }

        protected override void OnResetDevice()
        {
        }

        /// <summary>
        /// A missing or null action name ends handling silently. Telemetry is recorded only for
        /// EventType Press, before processing, so a press counts even when TryProcessButtonEvent
        /// consumes it. Unconsumed events send the action only on press, with updateAdjustment set.
        /// </summary>
        protected override void OnButtonEvent(DeviceButtonEvent2 deviceButtonEvent)
        {
            if (deviceButtonEvent is null)
            {
                return;
            }
            if (!this.ProfileState7.TryGetActionName(ProfileLayoutWorkspace7PageType.Main, deviceButtonEvent.ControlId, DeviceControlActionType.Press, out String actionName) || actionName is null)
            {
                return;
            }
            ActionString action = new ActionString(actionName);
            if (deviceButtonEvent.EventType == DeviceControlEventType.Press)
            {
                ServiceTelemetrySender.RegisterButtonClick(this.DeviceInfo, action, deviceButtonEvent.ControlId, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name, isAssignedToPluginAction: true);
            }
            if (this.TryProcessButtonEvent(action, deviceButtonEvent))
            {
                return;
            }
            if (deviceButtonEvent.IsPress())
            {
                this.SendAction(action, updateAdjustment: true);
            }
        }

        protected override void OnEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
        {
            if (deviceEncoderEvent is null)
            {
                return;
            }
            // The contextual wheel takes precedence only for its own control id and only when it
            // returns an adjustment; otherwise that control falls through to the encoder page
            // lookup like any other.
            if (DeviceControl70Ids.ContextualWheel == deviceEncoderEvent.ControlId && this._evteFen.ContextualWheel.TryGetAdjustment(out String actionName, out Int32 adjustment))
            {
                this.SendEncoderActionInternal(actionName, adjustment, deviceEncoderEvent);
                return;
            }
            if (this.ProfileState7.TryGetActionName(ProfileLayoutWorkspace7PageType.Encoder, deviceEncoderEvent.ControlId, DeviceControlActionType.Rotate, out String actionName2))
            {
                // The profile path passes -1 as the adjustment override instead of a
                // wheel-supplied value.
                this.SendEncoderActionInternal(actionName2, -1, deviceEncoderEvent);
            }
        }

        /// <summary>
        /// Shared by both encoder paths. Telemetry is recorded after dispatch, whether the base
        /// processing or SendAction handled the rotation.
        /// </summary>
        private void SendEncoderActionInternal(String actionName, Int32 adjustmentOverride, DeviceEncoderEvent deviceEncoderEvent)
        {
            ActionString action = new ActionString(actionName);
            if (!this.TryProcessEncoderEvent(action, deviceEncoderEvent))
            {
                this.SendAction(action, deviceEncoderEvent.Clicks, adjustmentOverride);
            }
            ServiceTelemetrySender.RegisterEncoderRotation(this.DeviceInfo, action, deviceEncoderEvent.ControlId, deviceEncoderEvent.Clicks, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name, isAssignedToPluginAction: true);
        }
    }
}
