/*
 * Builds a temporary profile state that shows one adjustment as a command on a device. TryCreate
 * is the only way in. It checks that the adjustment is not itself a command, either in the
 * application profile or among plugin actions, and for plugin adjustments it looks up a reset
 * action to use as the parameter. The constructor passes the base class a fresh layout mode from
 * GetLayoutMode, whose press controls carry device-specific action strings. Start, Stop and
 * image-change notifications send further action strings to the device state.
 */
#nullable enable

using System;

namespace EvteFen.Devices.Zalbevan7Devices
{
    public class ProfileState70AdjustmentAsCommand : ProfileState7
    {
        private readonly DeviceState70 _deviceState;

        private readonly String _deviceId;

        private readonly String _adjustmentName;

        private readonly String _adjustmentParameter;

        /// <summary>
        /// GetLayoutMode is static because it runs as a base-constructor argument, before any of
        /// this instance's fields are set.
        /// </summary>
        private ProfileState70AdjustmentAsCommand(EvteFen evteFen, DeviceState70 deviceState, String adjustmentName, String adjustmentParameter) : base(evteFen, deviceState.Application, "AdjustmentAsCommand", deviceState.ApplicationProfile, ProfileState70AdjustmentAsCommand.GetLayoutMode(adjustmentName, adjustmentParameter, deviceState))
        {
            this._deviceState = deviceState;
            this._deviceId = deviceState.DeviceInfo.DeviceId;
            this._adjustmentName = adjustmentName;
            this._adjustmentParameter = adjustmentParameter;
        }

        private static ProfileLayoutMode7 GetLayoutMode(String adjustmentName, String adjustmentParameter, DeviceState70 deviceState)
        {
            Tracer.Trace("Creating component adjustment profile for " + adjustmentName + ".");
            // The fresh layout mode is expected to contain one workspace with a first press page
            // of at least five controls, because indices 0 to 4 are used below.
            var profileLayoutMode = new ProfileLayoutMode7(deviceState.DeviceInfo.Type, deviceState.ModeName);
            var pressPage = profileLayoutMode.Workspaces[0].PressPages[0];
            var deviceId = deviceState.DeviceInfo.DeviceId;
            // Every control first gets the generic plugin-command action; controls 0, 1, 2 and 4
            // are then given specific roles.
            foreach (var control in pressPage.Controls)
            {
                control.PressAction = ProfileState70AdjustmentAsCommand.GetActionString((Char)MagicNumbers.ActionCharPluginCommand, deviceId, "");
            }
            pressPage.Controls[0].PressAction = ProfileState70AdjustmentAsCommand.GetActionString((Char)MagicNumbers.ActionCharPadDial, deviceId, "");
            pressPage.Controls[2].PressAction = ProfileState70AdjustmentAsCommand.GetActionString((Char)MagicNumbers.ActionCharAdjustmentAsCommandStyle, deviceId, "");
            pressPage.Controls[4].PressAction = ProfileState70AdjustmentAsCommand.GetActionString((Char)MagicNumbers.ActionCharAdjustmentAsCommandValue, deviceId, "");
            // Control 3 gets the parameter-index role only when there is a parameter; otherwise it
            // keeps the plugin-command action.
            if (!String.IsNullOrEmpty(adjustmentParameter))
            {
                pressPage.Controls[3].PressAction = ProfileState70AdjustmentAsCommand.GetActionString((Char)MagicNumbers.ActionCharAdjustmentAsCommandParameterIndex, deviceId, "");
            }
            pressPage.Controls[1].PressAction = ProfileState70AdjustmentAsCommand.GetActionString((Char)MagicNumbers.ActionCharAdjustmentAsCommandCommand, deviceId, "");
            return profileLayoutMode;
        }

        /// <summary>
        /// The display action carries the adjustment name and parameter, each preceded by '|'. A
        /// null parameter adds nothing after the last '|'.
        /// </summary>
        public override void Start() => this._deviceState.SendAction(this.GetActionString((Char)MagicNumbers.ActionCharDisplay, "|" + this._adjustmentName + "|" + this._adjustmentParameter), 0);

        public override void Stop() => this._deviceState.SendAction(this.GetActionString((Char)MagicNumbers.ActionCharAdjustmentAsCommandStop, ""), 0);

        public void OnPluginActionImageChanged(String actionName)
        {
            if (actionName.EqualsNoCase(this._adjustmentName))
            {
                this._deviceState.SendAction(this.GetActionString((Char)MagicNumbers.ActionCharAdjustmentAsCommandRefresh, ""), 0);
            }
        }

        private String GetActionString(Char actionCharType, String action = "") => ProfileState70AdjustmentAsCommand.GetActionString(actionCharType, this._deviceId, action);

        /// <summary>
        /// The action text is the type character, then the device id, then the action suffix, and
        /// the result is passed through ServiceHelpers.
        /// </summary>
        private static String GetActionString(Char actionCharType, String deviceId, String action = "") => ServiceHelpers.CreateAdjustmentAsCommandFolderActionName($"{actionCharType}{deviceId}{action}");

        public static Boolean TryCreate(EvteFen evteFen, DeviceState70 deviceState, String adjustmentName, out ProfileState70AdjustmentAsCommand? profileState)
        {
            profileState = null;
            var actionString = new ActionString(adjustmentName);
            // An adjustment defined directly in the application profile is accepted only when it
            // is not a command, and it then gets no parameter.
            if (deviceState.ApplicationProfile.TryGetProfileAction(actionString, out var profileAction))
            {
                if (!profileAction.IsCommand)
                {
                    profileState = new ProfileState70AdjustmentAsCommand(evteFen, deviceState, adjustmentName, null);
                }
                else
                {
                    Tracer.Error("AdjustmentAsCommand: Parameter adjustment for " + adjustmentName + " is found in top-level Application Profile JSON file. Add this parameter as an <action> element in the <adjustment1-command-action-list> element instead.");
                }
                return !profileAction.IsCommand;
            }
            var pluginAction = evteFen.PluginManager.GetPluginAction(adjustmentName);
            if (pluginAction == null || pluginAction.IsCommand)
            {
                Tracer.Error("AdjustmentAsCommand: Parameter adjustment for " + adjustmentName + " is found in Application Profile JSON file, but plugin adjustment is not command.");
                return false;
            }
            // The reset action name is rebuilt with the plugin name and parameter parsed from
            // adjustmentName. If there is no reset action, the parameter stays null.
            var text = pluginAction.HasReset ? pluginAction.GetResetActionName() : null;
            if (!String.IsNullOrEmpty(text))
            {
                text = ActionString.ToString(actionString.PluginName, text, actionString.ActionParameter);
            }
            profileState = new ProfileState70AdjustmentAsCommand(evteFen, deviceState, adjustmentName, text);
            return true;
        }
    }
}
