/*
 * Turns a single adjustment action into a navigation mode on the device's press page. Each key
 * gets a generated action string that carries a code character and the device id, and Start and
 * Stop send requests to add and remove the adjustment. Instances come only from TryCreate, which
 * checks that the name is an adjustment rather than a command, either in the application profile
 * or among plugin actions, and works out an optional reset action. The layout is built before the
 * base constructor runs and is then repaired by the base class's SetLayoutMode.
 */
using System;

namespace EvteFen.Devices.Zalbevan7Devices
{
    using EvteFen = global::Zalbevan.EvteFen;

    public class ProfileState70AdjustmentAsCommand : ProfileState7
    {
        private readonly DeviceState70 _device;
        private readonly string        _deviceId;
        private readonly string        _addAdjustmentActionName;
        /// <summary>
        /// Null when the adjustment came from the profile or when its plugin action has no reset;
        /// this also decides whether the reset key gets its own action.
        /// </summary>
        private readonly string        _setAdjustmentActionName;

        //   ┌────── Constructor

        private                                 ProfileState70AdjustmentAsCommand (EvteFen evteFen, DeviceState70 deviceState, string adjustmentName, string resetName)
            : base(evteFen, deviceState.Application, "AdjustmentAsCommand", deviceState.ApplicationProfile, GetLayoutMode(adjustmentName, resetName, deviceState))
        {
            _device                     = deviceState;

            _addAdjustmentActionName    = adjustmentName;
            _setAdjustmentActionName    = resetName;

            _deviceId                   = deviceState.DeviceInfo.DeviceId;
        }

        /// <summary>
        /// Static because it runs in the base constructor's argument list, where instance fields
        /// such as _deviceId are not set yet; for the same reason the local function takes the
        /// device id from deviceState.
        /// </summary>
        private static                          ProfileLayoutMode7 GetLayoutMode (string addAdjustmentActionName, string setAdjustmentActionName, DeviceState70 deviceState)
        {
            Tracer.Trace("ProfileState70 adjustment as command for: '" + addAdjustmentActionName + "'");

            string GetActionString (char code, string @params = "")
            {
                return ProfileState70AdjustmentAsCommand.GetActionString(code, deviceState.DeviceInfo.DeviceId, @params);
            }

            var layoutMode     = new ProfileLayoutMode7(deviceState.DeviceInfo.Type, deviceState.ModeName);

            var controlsPage   = layoutMode.Workspaces[0].PressPages[0];

            // Every key first gets DoAction, and the assignments that follow overwrite particular
            // keys, so this loop must come first.
            foreach (var control in controlsPage.Controls)
            {
                control.PressAction = GetActionString((char)ActionCode.DoAction);
            }

            controlsPage.Controls[0].PressAction                                   = GetActionString((char)ActionCode.ShowActionName);
            controlsPage.Controls[Constants.DecreaseAdjustmentKeyId].PressAction   = GetActionString((char)ActionCode.SelectPrevAction);
            controlsPage.Controls[Constants.IncreaseAdjustmentKeyId].PressAction   = GetActionString((char)ActionCode.SelectNextAction);

            if (!string.IsNullOrEmpty(setAdjustmentActionName))
            {
                // Without a reset action, the reset key keeps the DoAction set by the loop above.
                controlsPage.Controls[Constants.ResetAdjustmentKeyId].PressAction  = GetActionString((char)ActionCode.ResetAction);
            }

            controlsPage.Controls[Constants.ExitOrOpenKeyId].PressAction           = GetActionString((char)ActionCode.ExitNavigation);

            return layoutMode;
        }

        //   └────── Constructor

        //   ┌────── Control methods

        public override void                    Start ()
        {
            // The parameters are the adjustment and reset names, each prefixed with '|'; a null
            // reset name concatenates as empty text and leaves a trailing '|'.
            _device.SendAction(this.GetActionString((char)ActionCode.AddAdjustment, "|" + _addAdjustmentActionName + "|" + _setAdjustmentActionName));
        }

        public override void                    Stop ()
        {
            _device.SendAction(this.GetActionString((char)ActionCode.RemoveAdjustment));
        }

        //   └────── Control methods

        public                                  void OnPluginActionImageChanged (string actionName)
        {
            // Only image changes of this mode's own adjustment are forwarded.
            if (actionName.EqualsNoCase(_addAdjustmentActionName))
            {
                _device.SendAction(this.GetActionString((char)ActionCode.AddAdjustmentSetActionImage));
            }
        }

        private                                 string GetActionString (char code, string @params = "")
        {
            return GetActionString(code, _deviceId, @params);
        }

        private static                          string GetActionString (char code, string deviceId, string @params = "")
        {
            // The code character comes first, then the device id, then any parameters, with no
            // separator between code and id.
            return ServiceHelpers.CreateAdjustmentAsCommandFolderActionName($"{code}{deviceId}{@params}");
        }

        //  ┌────── Create

        public static                           bool TryCreate (EvteFen evteFen, DeviceState70 deviceState, string adjustmentName, out ProfileState70AdjustmentAsCommand profileState)
        {
            profileState = null;

            var actionString = new ActionString(adjustmentName); // convert to normalized action name

            // Get adjustment plugin action

            ApplicationProfileAction action;
            // A profile action takes precedence over a plugin action of the same name, and in that
            // case no reset action is wired.
            if (deviceState.ApplicationProfile.TryGetProfileAction(actionString, out action))
            {
                if (action.IsCommand)
                {
                    Tracer.Error($"[{nameof(ProfileState70AdjustmentAsCommand)}] Adjustment is command: '{adjustmentName}'");
                    return false;
                }

                profileState = new ProfileState70AdjustmentAsCommand(evteFen, deviceState, adjustmentName, null); // adjustment found in profile
            }
            else
            {
                var pluginAction = evteFen.PluginManager.GetPluginAction(adjustmentName);
                if (pluginAction == null || pluginAction.IsCommand)
                {
                    Tracer.Error($"[{nameof(ProfileState70AdjustmentAsCommand)}] Plugin adjustment not found: '{adjustmentName}'");
                    return false;
                }

                // A reset name is built only when the plugin reports one, and it carries the same
                // plugin name and action parameter as the adjustment.
                var resetActionName = pluginAction.HasReset ? pluginAction.GetResetActionName() : null;
                if (!string.IsNullOrEmpty(resetActionName))
                {
                    resetActionName = ActionString.ToString(actionString.PluginName, resetActionName, actionString.ActionParameter);
                }

                profileState = new ProfileState70AdjustmentAsCommand(evteFen, deviceState, adjustmentName, resetActionName); // plugin adjustment
            }

            return true;
        }

        //   └──────  Create
    }
}
