/*
 * Builds a profile state that lets an adjustment be driven through a fixed touch-button layout,
 * and sends coded folder actions to the device when the state starts, stops or when the
 * adjustment's image changes. TryCreate is the entry point: it looks the adjustment up first in
 * the application profile, then among plugin actions, and rejects commands. For plugin adjustments
 * it also derives an optional reset action name. The private constructor builds the layout through
 * GetLayoutMode, then stores the device state, device id and names. Start, Stop and
 * OnPluginActionImageChanged later combine these into action strings through GetActionString.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using Zalbevan.ServiceRepresentation;
    using EvteFen = global::Zalbevan.EvteFen;

    public class ProfileState20AdjustmentAsCommand : ProfileState20
    {
        #region Private Fields

        /// <summary>
        /// Used to send every action; the device id is also cached in its own field because each
        /// action string embeds it.
        /// </summary>
        private readonly DeviceState20 _deviceState;
        private readonly String _deviceId;
        private readonly String _adjustmentName;
        /// <summary>
        /// Null when the adjustment comes from the application profile or when the plugin action
        /// has no reset; otherwise it holds a complete action string built in TryCreate.
        /// </summary>
        private readonly String _adjustmentResetActionName;

        #endregion

        #region Constructors

        /// <summary>
        /// GetLayoutMode runs as a base constructor argument, before any field here is set, so it
        /// is static and receives the device state as a parameter; the state name is the adjustment
        /// name with an AAC_ prefix.
        /// </summary>
        private ProfileState20AdjustmentAsCommand(EvteFen evteFen, DeviceState20 deviceState, String adjustmentName, String adjustmentResetActionName) :
            base(
                evteFen,
                deviceState.Application,
                $"AAC_{adjustmentName}",
                deviceState.ApplicationProfile,
                GetLayoutMode(adjustmentName, adjustmentResetActionName, deviceState)
            )
        {
            this._deviceState = deviceState;
            this._deviceId = deviceState.DeviceInfo.DeviceId;
            this._adjustmentResetActionName = adjustmentResetActionName;
            this._adjustmentName = adjustmentName;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds one workspace with a single touch page, one encoder page and one wheel page, all
        /// named Command; only the touch page gets press actions.
        /// </summary>
        private static ProfileLayoutMode20 GetLayoutMode(String adjustmentName, String adjustmentResetActionName, DeviceState20 deviceState)
        {
            Tracer.Trace($"Creating profile layout mode for AAC '{adjustmentName}'...");
            var deviceId = deviceState.DeviceInfo.DeviceId;
            var profileLayoutMode = new ProfileLayoutMode20();
            var profileLayoutWorkspace = new ProfileLayoutWorkspace20();

            var numTouchButtons = SupportedDevices.GetNumberOfTouchButtons(deviceState.DeviceInfo.Type);
            // Button positions depend on this. With exactly 15 touch buttons, the ']', '}' and '@'
            // codes go to controls 19, 20 and 21; otherwise they go to controls 20, 21 and 17.
            var hasEnoughTouchButtonsForReset = numTouchButtons == 15;

            // Touch page
            var touchPage = new ProfileLayoutButtonPage(ButtonPageManager.ClassicPageId, "Command");
            // Each code character is joined to the device id by the static GetActionString, for
            // example '>' on control 9 and '<' on control 0.
            touchPage.Controls[ 9 ].PressAction = GetActionString('>', deviceId);
            touchPage.Controls[ 0 ].PressAction = GetActionString('<', deviceId);
            touchPage.Controls[hasEnoughTouchButtonsForReset ? 19 : 20].PressAction = GetActionString(']', deviceId);
            // The '}' control is assigned only when a reset action exists; without one, that
            // control is left to the fill-in loop below.
            if (!String.IsNullOrEmpty(adjustmentResetActionName))
            {
                touchPage.Controls[ hasEnoughTouchButtonsForReset ? 20 : 21].PressAction = GetActionString('}', deviceId);
            }
            touchPage.Controls[ hasEnoughTouchButtonsForReset ? 21 : 17].PressAction = GetActionString('@', deviceId);
            // Every control still without a press action gets the ':' code, so no button on the
            // page is left empty.
            foreach (var buttonControl in touchPage.Controls)
            {
                if (String.IsNullOrEmpty(buttonControl.PressAction))
                {
                    buttonControl.PressAction = GetActionString(':', deviceId);
                }
            }

            profileLayoutMode.TouchPages.Add(touchPage);
            // Page objects go into the mode and their names into the workspace, and the two lists
            // are kept in step for each page kind.
            profileLayoutWorkspace.TouchPageNames.Add(touchPage.Name);

            // Encoder page
            var encoderPage = new ProfileLayoutEncoderPage(20, "Command");
            profileLayoutMode.EncoderPages.Add(encoderPage);
            profileLayoutWorkspace.EncoderPageNames.Add(encoderPage.Name);

            // Wheel page
            var wheelPage = new ProfileLayoutWheelPage("Command", null, "Command");
            profileLayoutMode.WheelPages.Add(wheelPage);
            profileLayoutWorkspace.WheelPageNames.Add(wheelPage.Name);

            profileLayoutMode.Workspaces.Add(profileLayoutWorkspace);
            
            return profileLayoutMode;
        }

        #endregion

        #region Public Methods

        public override void Start()
        {
            // Appends the folder action prefix, the reset action name and the adjustment name
            // after the 'b' code and the device id; a null reset name interpolates as empty,
            // giving prefix/adjustmentName.
            this._deviceState.SendAction(this.GetActionString('b', $"{HelpersSidechannel.FolderActionNamePrefix}{this._adjustmentResetActionName}/{this._adjustmentName}"), ActionStringFlags.None);
        }

        public override void Stop()
        {
            // Sends only the 'c' code followed by the device id.
            this._deviceState.SendAction(this.GetActionString('c'), ActionStringFlags.None);
        }

        /// <summary>
        /// Only changes to the adjustment's image are forwarded, compared without regard to case;
        /// any other name is ignored.
        /// </summary>
        public void OnPluginActionImageChanged(String actionName)
        {
            if (actionName.EqualsNoCase(this._adjustmentName))
            {
                this._deviceState.SendAction(this.GetActionString('d'), ActionStringFlags.None);
            }
        }

        #endregion

        #region Private Methods
        
        private String GetActionString(Char folderAction, String actionNameParameter = "")
        {
            // Supplies the cached device id, so instance callers pass only the code and an
            // optional parameter.
            return GetActionString(folderAction, _deviceId, actionNameParameter);
        }

        private static String GetActionString(Char folderAction, String deviceId, String actionNameParameter = "")
        {
            // For example, code 'c', device id D1 and no parameter give "cD1" before
            // ServiceHelpers turns it into a folder action name.
            var actionString = $"{folderAction}{deviceId}{actionNameParameter}";
            return ServiceHelpers.CreateAdjustmentAsCommandFolderActionName(actionString);
        }

        #endregion

        /// <summary>
        /// Returns false with profileState null and a traced error when the adjustment is a command
        /// or cannot be found; otherwise returns true with a new state.
        /// </summary>
        public static Boolean TryCreate(EvteFen evteFen, DeviceState20 deviceState, String adjustmentName, out ProfileState20AdjustmentAsCommand profileState)
        {
            profileState = null;

            var actionName = new ActionString(adjustmentName);

            // A profile action takes priority: when the application profile knows the name, the
            // plugin manager is not consulted and no reset action is looked up.
            if (deviceState.ApplicationProfile.TryGetProfileAction(actionName, out var profileAction))
            {
                if (profileAction.IsCommand)
                {
                    Tracer.Error($"Adjustment '{adjustmentName}' is in fact a command. AAC profile state cannot be created!");
                    return false;
                }
                profileState = new ProfileState20AdjustmentAsCommand(evteFen, deviceState, adjustmentName, null);
                return true;
            }

            var pluginAction = evteFen.PluginManager.GetPluginAction(adjustmentName);
            if (pluginAction == null)
            {
                Tracer.Error($"Adjustment with name '{adjustmentName}' could not be found.");
                return false;
            }
            if (pluginAction.IsCommand)
            {
                Tracer.Error($"Adjustment '{adjustmentName}' is in fact a command. AAC profile state cannot be created!");
                return false;
            }

            // Check if there's a know adjustment action that resets the item back to default value
            var adjustmentResetActionName = pluginAction.HasReset ? pluginAction.GetResetActionName() : null;
            if (!String.IsNullOrEmpty(adjustmentResetActionName))
            {
                // Qualifies the bare reset name with the adjustment's plugin name and action
                // parameter, so the stored value is a full action string.
                adjustmentResetActionName = ActionString.ToString(actionName.PluginName, adjustmentResetActionName, actionName.ActionParameter);
            }

            profileState = new ProfileState20AdjustmentAsCommand(evteFen, deviceState, adjustmentName, adjustmentResetActionName);
            return true;
        }
    }
}
