/*
 * Builds a fixed layout for a plugin command folder once, at construction, and hands it to the
 * base class. The folder's touch-click action names are spread over numbered touch pages of
 * SupportedDevices.NumberOfButtons controls each. One encoder page holds a go-back action, the
 * folder's additional actions and, when there is more than one touch page, next and previous page
 * commands. A single wheel page completes the workspace.
 */
using System;
using System.Linq;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public class ProfileState20Folder : ProfileState20
    {
        // PluginCommandFolder
        public PluginCommandFolder CommandFolder { get; }

        public ProfileState20Folder(EvteFen evteFen, ProfileState20 currentProfileState, PluginCommandFolder commandFolder)
            : base(evteFen, currentProfileState.Application, ProfileState20FolderStrings.dps, currentProfileState.Profile, ProfileState20Folder.GetLayoutMode(commandFolder))
        {
            this.CommandFolder = commandFolder;
        }

        private static ProfileLayoutMode20 GetLayoutMode(PluginCommandFolder commandFolder)
        {
            Tracer.Trace($"{nameof(ProfileState20Folder)}.{nameof(ProfileState20.GetLayoutMode)}(Folder name = '{commandFolder.Name}', Plugin = '{commandFolder.PluginName}')");

            // Create a custom layout
            var layoutMode = new ProfileLayoutMode20();

            // create Workspaces from PluginActionNames
            var workspace = new ProfileLayoutWorkspace20();
            layoutMode.Workspaces.Add(workspace);

            // Touch pages
            ProfileLayoutButtonPage touchPage = null;
            var index = 0;
            // A new page starts whenever index is a multiple of NumberOfButtons, so the action at
            // index NumberOfButtons goes to control 0 of page 2; a folder with no actions gets no
            // touch page at all.
            foreach (var actionName in commandFolder.GetActionNames(DeviceControlActionType.TouchButtonClick))
            {
                if (index % SupportedDevices.NumberOfButtons == 0)
                {
                    touchPage = new ProfileLayoutButtonPage(ProfileLayoutButtonPage.InitialColor, $"{ProfileState20FolderStrings.trpName}{index / SupportedDevices.NumberOfButtons + 1}");
                    layoutMode.TouchPages.Add(touchPage);
                    workspace.TouchPageNames.Add(touchPage.Name);
                }
                touchPage.Controls[index % SupportedDevices.NumberOfButtons].PressAction = actionName;
                index++;
            }
            Tracer.Trace($"{index} actions, {layoutMode.TouchPages.Count} TouchPages created ({nameof(ProfileState20Folder)}.{nameof(ProfileState20.GetLayoutMode)})");

            // Encoders
            var encoderPage = new ProfileLayoutEncoderPage(ProfileLayoutButtonPage.InitialColor, ProfileState20FolderStrings.erName);
            encoderPage.Controls[(Int32)RotaryEncoder.LeftRotatingOuter].PressAction = ActionString.ToString(ProfileStateSystemStrings.GoBack);

            // Additional actions fill encoder controls from index 1 upward and stop at the last
            // control, so names beyond Controls.Length minus one are dropped.
            index = 1;
            foreach (var actionName in commandFolder.GetAdditionalActionNames(DeviceControlActionType.TouchButtonClick))
            {
                encoderPage.Controls[index].PressAction = actionName;
                index++;
                if (index >= encoderPage.Controls.Length)
                {
                    break;
                }
            }

            layoutMode.EncoderPages.Add(encoderPage);
            workspace.EncoderPageNames.Add(encoderPage.Name);

            // Set after the additional actions, so these paging commands replace any additional
            // action in the two right encoder slots; a single page needs no paging.
            if (layoutMode.TouchPages.Count > 1)
            {
                encoderPage.Controls[(Int32)RotaryEncoder.RightRotatingInner].PressAction = ActionString.ToString(ProfileLayoutControlCommands.NextPromptedTouchPageCommand);
                encoderPage.Controls[(Int32)RotaryEncoder.RightRotatingOuter].PressAction = ActionString.ToString(ProfileLayoutControlCommands.PrevPromptedTouchPageCommand);
            }
            // Here index is one more than the number of additional actions placed.
            Tracer.Trace($"{index} actions, {layoutMode.EncoderPages.Count} EncoderPages created ({nameof(ProfileState20Folder)}.{nameof(ProfileState20.GetLayoutMode)})");

            // Wheel pages
            var wheelPage = new ProfileLayoutWheelPage(PluginCommandFolder.WheelPageName, null, ProfileState20FolderStrings.whName);
            layoutMode.WheelPages.Add(wheelPage);
            workspace.WheelPageNames.Add(wheelPage.Name);

            return layoutMode;
        }
    }
}
