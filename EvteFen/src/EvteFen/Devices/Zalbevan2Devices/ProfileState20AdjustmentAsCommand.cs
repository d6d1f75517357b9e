/*
 * Builds a folder-style profile state that turns one adjustment action into a fixed set of
 * touch-button commands for a single device. TryCreate checks that the name resolves to a
 * non-command action, first in the application profile and then through the plugin manager, and
 * works out an optional reset name before calling the private constructor. The base class receives
 * the layout from the static GetLayoutMode, so the layout exists before any field is set. Start,
 * Stop and image changes then send action strings carrying a trigger character and the device id,
 * the same id baked into the layout's buttons.
 */
using System;
using AdjustmentAsCommandFolderStrings = Zalbevan.ProfileState20AdjustmentAsCommandStrings;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public class ProfileState20AdjustmentAsCommand : ProfileState20
    {
        /// <summary>
        /// Device state the actions are sent through; it also supplies the application, profile,
        /// device id and device type used during construction.
        /// </summary>
        private readonly DeviceState20 deviceState20;
        private readonly String adjustmentActionName;
        private readonly String adjustmentResetActionName;
        private readonly String deviceHostWindow;

        private ProfileState20AdjustmentAsCommand(EvteFen evteFen, DeviceState20 deviceState20, String adjustmentActionName, String adjustmentResetActionName)
            : base(evteFen, deviceState20.Application, AdjustmentAsCommandFolderStrings.dps, deviceState20.ApplicationProfile, ProfileState20AdjustmentAsCommand.GetLayoutMode(adjustmentActionName, adjustmentResetActionName, deviceState20))
        {
            this.deviceState20 = deviceState20;
            this.adjustmentActionName = adjustmentActionName;
            this.adjustmentResetActionName = adjustmentResetActionName;
            // Cached device id that GetActionString puts after the trigger character, so every
            // sent action names the same device as the layout buttons do.
            this.deviceHostWindow = deviceState20.DeviceInfo.DeviceId;
        }

        /// <summary>
        /// Static because it runs inside the base constructor call, before any instance field is
        /// assigned, so everything it needs comes in as parameters.
        /// </summary>
        private static ProfileLayoutMode20 GetLayoutMode(String adjustmentActionName, String adjustmentResetActionName, DeviceState20 deviceState20)
        {
            Tracer.Trace($"{nameof(AdjustmentAsCommandFolderStrings)}.{nameof(ProfileState20.GetLayoutMode)}(Folder name = '{adjustmentActionName}')");

            // Create a custom layout
            var layoutMode = new ProfileLayoutMode20();

            // create Workspaces from PluginActionNames
            var workspace = new ProfileLayoutWorkspace20();
            layoutMode.Workspaces.Add(workspace);
            var deviceHostName = deviceState20.DeviceInfo.DeviceId;

            // First TouchPage
            var buttonPage = new ProfileLayoutButtonPage(ProfileLayoutButtonPage.InitialColor, AdjustmentAsCommandFolderStrings.trpName);
            layoutMode.TouchPages.Add(buttonPage);
            workspace.TouchPageNames.Add(buttonPage.Name);
            buttonPage.Controls[0].PressAction = ProfileState20AdjustmentAsCommand.GetActionString(CommonHelpers.Trigger2DeviceControlChar, deviceHostName);

            var numberOfTouchButtons = SupportedDevices.GetNumberOfTouchButtons(deviceState20.DeviceInfo.Type);
            // A device reporting exactly eight touch buttons puts duplicate, reset and toggle on
            // controls 19, 20 and 21; any other count uses 20, 21 and 17.
            var hasFullSpectrum = numberOfTouchButtons == 8;
            buttonPage.Controls[2].PressAction = ProfileState20AdjustmentAsCommand.GetActionString(CommonHelpers.AddToHostWindowArgChar, deviceHostName);
            buttonPage.Controls[hasFullSpectrum ? 19 : 20].PressAction = ProfileState20AdjustmentAsCommand.GetActionString(CommonHelpers.DuplicateControlChar, deviceHostName);

            // A reset button is added only for a non-empty reset name; otherwise that slot is left
            // empty and gets the close action below.
            if (!String.IsNullOrEmpty(adjustmentResetActionName))
            {
                buttonPage.Controls[hasFullSpectrum ? 20 : 21].PressAction = ProfileState20AdjustmentAsCommand.GetActionString(CommonHelpers.Reset2InitChar, deviceHostName);
            }
            buttonPage.Controls[hasFullSpectrum ? 21 : 17].PressAction = ProfileState20AdjustmentAsCommand.GetActionString(CommonHelpers.Toggle2ControlTypeChar, deviceHostName);

            // The rest of buttons will closose this PluginActionName
            foreach (var button in buttonPage.Controls)
            {
                if (String.IsNullOrEmpty(button.PressAction))
                {
                    button.PressAction = ProfileState20AdjustmentAsCommand.GetActionString(CommonHelpers.CloseControlChar, deviceHostName);
                }
            }

            // Encoders
            var encoderPage = new ProfileLayoutEncoderPage(ProfileLayoutButtonPage.InitialColor, AdjustmentAsCommandFolderStrings.erName);
            layoutMode.EncoderPages.Add(encoderPage);
            workspace.EncoderPageNames.Add(encoderPage.Name);

            // dummy Wheel
            var wheelPage = new ProfileLayoutWheelPage("wheel", null, AdjustmentAsCommandFolderStrings.whName);
            layoutMode.WheelPages.Add(wheelPage);
            workspace.WheelPageNames.Add(wheelPage.Name);

            return layoutMode;
        }

        public override void Start()
        {
            // The argument is dps, the adjustment name, dps, then the reset name; a null reset
            // name interpolates as empty text, so the argument then ends right after the second
            // dps.
            this.deviceState20.SendAction(this.GetActionString(CommonHelpers.AdjustmentAsCommandChar, $"{AdjustmentAsCommandFolderStrings.dps}{this.adjustmentActionName}{AdjustmentAsCommandFolderStrings.dps}{this.adjustmentResetActionName}"));
        }

        /// <summary>
        /// Sends the reset trigger with the default empty argument, so the action holds only the
        /// trigger character and the device id.
        /// </summary>
        public override void Stop()
        {
            // Display original Adjustment
            this.deviceState20.SendAction(this.GetActionString(CommonHelpers.ResetAdjustmentAsCommandChar));
        }

        /// <summary>
        /// Only an action matching this state's adjustment name by EqualsNoCase triggers a send;
        /// any other name is ignored.
        /// </summary>
        public void OnPluginActionImageChanged(String actionName)
        {
            if (actionName.EqualsNoCase(this.adjustmentActionName))
            {
                this.deviceState20.SendAction(this.GetActionString(CommonHelpers.ImageChangedActionAsCommandChar));
            }
        }

        private String GetActionString(Char actionTrigger, String actionArgument = "")
            => ProfileState20AdjustmentAsCommand.GetActionString(actionTrigger, this.deviceHostWindow, actionArgument);

        /// <summary>
        /// Joins trigger character, device id and argument before the call; for example trigger c,
        /// id D and argument A become "cDA".
        /// </summary>
        private static String GetActionString(Char actionTrigger, String deviceHostWindow, String actionArgument = "")
            => ServiceHelpers.CreateAdjustmentAsCommandFolderActionName($"{actionTrigger}{deviceHostWindow}{actionArgument}");

        /// <summary>
        /// On failure, logs an error and returns false with profileState left null: the name is a
        /// command, or it is missing from the profile and the plugin manager has no such action.
        /// </summary>
        public static Boolean TryCreate(EvteFen evteFen, DeviceState20 deviceState, String adjustmentName, out ProfileState20AdjustmentAsCommand profileState)
        {
            profileState = null;

            // Check for the Action naming set by the AdjustmentAsCommand Custom Command
            var actionString = new ActionString(adjustmentName);
            // A match in the application profile takes precedence and is created with a null reset
            // name, so it gets no reset button and no reset part in the Start argument.
            if (deviceState.ApplicationProfile.TryGetProfileAction(actionString, out var profileAction))
            {
                if (profileAction.IsCommand)
                {
                    Tracer.Error($"'{adjustmentName}' is not an Adjustment ActionName");
                    return false;
                }

                profileState = new ProfileState20AdjustmentAsCommand(evteFen, deviceState, adjustmentName, null);
                return true;
            }

            var pluginAction = evteFen.PluginManager.GetPluginAction(adjustmentName);
            if (pluginAction is null || pluginAction.IsCommand)
            {
                Tracer.Error($"'{adjustmentName}' is not an Adjustment ActionName");
                return false;
            }

            // The reset name is rebuilt with the plugin name and parameter parsed from
            // adjustmentName, so a parameterised adjustment is reset with the same parameter.
            var adjustmentResetActionName = pluginAction.HasReset ? pluginAction.GetResetActionName() : null;
            if (!String.IsNullOrEmpty(adjustmentResetActionName))
            {
                adjustmentResetActionName = ActionString.ToString(actionString.PluginName, adjustmentResetActionName, actionString.ActionParameter);
            }

            profileState = new ProfileState20AdjustmentAsCommand(evteFen, deviceState, adjustmentName, adjustmentResetActionName);
            return true;
        }
    }
}
