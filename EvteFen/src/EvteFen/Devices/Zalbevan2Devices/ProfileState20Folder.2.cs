/*
 * Turns a plugin command folder into a fixed single-workspace profile layout. Button actions are
 * spread over as many touch pages as needed. The encoder page gets a back action, then the
 * folder's additional actions, and left and right actions when there is more than one touch page.
 * A single Classic wheel page completes the layout, which is built once in the constructor.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using Zalbevan.ServiceRepresentation;
    using EvteFen = global::Zalbevan.EvteFen;

    public class ProfileState20Folder : ProfileState20
    {
        #region Constructors

        /// <summary>
        /// The state name is the folder name with a FOLD_ prefix; unlike the dynamic folder, this
        /// layout does not depend on the device type.
        /// </summary>
        public ProfileState20Folder(EvteFen evteFen, ProfileState20 currentProfileState, PluginCommandFolder commandFolder) :
            base(
                evteFen,
                currentProfileState.Application,
                $"FOLD_{commandFolder.Name}",
                currentProfileState.Profile,
                GetLayoutMode(commandFolder)
            )
        {
            this.CommandFolder = commandFolder;
        }

        #endregion

        #region Public Properties

        public PluginCommandFolder CommandFolder { get; }

        #endregion

        #region Private Methods

        private static ProfileLayoutMode20 GetLayoutMode(PluginCommandFolder commandFolder)
        {
            Tracer.Trace($"Creating profile layout mode for command folder '{commandFolder.Name}' in plugin {commandFolder.PluginName}...");
            var profileLayoutMode = new ProfileLayoutMode20();
            var profileLayoutWorkspace = new ProfileLayoutWorkspace20();

            var profilePage = (ProfileLayoutButtonPage)null;
            var actionCount = 0;
            foreach (var actionName in commandFolder.GetActionNames(DeviceControlActionType.Button))
            {
                // Each page holds SupportedDevices.NumberOfButtons actions; a folder with no
                // button actions produces no touch page at all.
                if (actionCount % SupportedDevices.NumberOfButtons == 0)
                {
                    profilePage = new ProfileLayoutButtonPage(ButtonPageManager.ClassicPageId, $"Page {(actionCount / SupportedDevices.NumberOfButtons) + 1}");
                    profileLayoutMode.TouchPages.Add(profilePage);
                    profileLayoutWorkspace.TouchPageNames.Add(profilePage.Name);
                }
                profilePage.Controls[actionCount % SupportedDevices.NumberOfButtons].PressAction = actionName;
                ++actionCount;
            }
            Tracer.Trace($"{actionCount} actions on {profileLayoutMode.TouchPages.Count} touch pages.");

            var encoderPage = new ProfileLayoutEncoderPage(20, "Classic");
            profileLayoutMode.EncoderPages.Add(encoderPage);
            profileLayoutWorkspace.EncoderPageNames.Add(encoderPage.Name);
            
            // Control 0 is reserved for __back, so additional actions start at control 1 and stop
            // once the page's controls run out.
            encoderPage.Controls[ 0 ].PressAction = ActionString.ToString("__back", null);
            var encoderControlIndex = 1;
            foreach (var actionName in commandFolder.GetAdditionalActionNames(DeviceControlActionType.Button))
            {
                encoderPage.Controls[encoderControlIndex].PressAction = actionName;
                ++encoderControlIndex;
                if (encoderControlIndex >= encoderPage.Controls.Length)
                {
                    break;
                }
            }
            // Controls 9 and 19 get __left and __right only when paging is possible, overwriting
            // any additional action placed there.
            if (profileLayoutMode.TouchPages.Count > 1)
            {
                encoderPage.Controls[ 9 ].PressAction = ActionString.ToString("__left", null);
                encoderPage.Controls[ 19 ].PressAction = ActionString.ToString("__right", null);
            }
            // The count here includes the back control, so two additional actions are reported as
            // 3.
            Tracer.Trace($"{encoderControlIndex} actions on {profileLayoutMode.EncoderPages.Count} encoder pages.");

            var wheelPage = new ProfileLayoutWheelPage("Classic", null, "Classic");
            profileLayoutMode.WheelPages.Add(wheelPage);
            profileLayoutWorkspace.WheelPageNames.Add(wheelPage.Name);

            profileLayoutMode.Workspaces.Add(profileLayoutWorkspace);
            return profileLayoutMode;
        }

        #endregion
    }
}
