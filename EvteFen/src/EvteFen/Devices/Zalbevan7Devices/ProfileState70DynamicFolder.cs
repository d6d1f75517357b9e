/*
 * Builds a profile state for a plugin dynamic folder, whose touch press pages are generated from
 * the folder's button press action names. The layout mode is built in a static helper before the
 * base constructor runs, filling the first workspace's press pages. UpdateTouchPages later
 * regenerates those pages on the state's own layout and moves to the first press page.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    #region Namespaces

    using System;
    using Newtonsoft.Json;

    #endregion

    public class ProfileState70DynamicFolder : ProfileState7
    {
        #region Private Fields

        private readonly PluginWrapperDynamicFolder _dynamicFolder;

        #endregion

        #region Public Properties

        public PluginWrapperDynamicFolder DynamicFolder => this._dynamicFolder;

        #endregion

        #region Constructors

        public ProfileState70DynamicFolder(EvteFen evteFen, DeviceState70 deviceState, PluginWrapperDynamicFolder dynamicFolder)
            : base(evteFen, deviceState.Application, ProfilePageId.DynamicFolders, deviceState.ApplicationProfile, GetLayoutMode(dynamicFolder, deviceState))
        {
            this._dynamicFolder = dynamicFolder;
        }

        private static ProfileLayoutMode7 GetLayoutMode(PluginWrapperDynamicFolder dynamicFolder, DeviceState70 deviceState)
        {
            var layoutMode = default(ProfileLayoutMode7);

            Tracer.Trace($"DynamicFolder=[{dynamicFolder.Name}] Plugin=[{dynamicFolder.Plugin.Name}]");

            // A new layout mode is created from the device type and mode name, then its pages are
            // filled in place.
            layoutMode = new ProfileLayoutMode7(deviceState.DeviceInfo.Type, deviceState.ModeName);

            UpdateTouchPages(dynamicFolder, layoutMode, deviceState.DeviceInfo.Type);

            return layoutMode;
        }

        public void UpdateTouchPages()
        {
            // Rebuilds the pages in the layout held by the base class, taking the device type from
            // the application rather than from a device state.
            UpdateTouchPages(this.DynamicFolder, this._layoutMode7, this.Application.DeviceType);

            this.ChangePageToFirst(ProfileLayoutWorkspace7PageType.PressButton);
        }

        private static void UpdateTouchPages(PluginWrapperDynamicFolder dynamicFolder, ProfileLayoutMode7 layoutMode, DeviceType deviceType)
        {
            var workspace = default(ProfileLayoutWorkspace7);
            var page = default(ProfileLayoutPage7);
            var touchButtonCount = SupportedDevices.GetNumberOfTouchButtons(deviceType);

            // Only the first workspace receives generated pages, so the layout mode needs at least
            // one workspace.
            workspace = layoutMode.Workspaces[0];

            // With no touch buttons the existing press pages are left as they are; a default page
            // is added below only if there are none.
            if (touchButtonCount > 0)
            {
                workspace.PressPages.Clear();

                // The device-specific list is preferred; if it is null the general list is used,
                // and if that is null too the loop runs zero times.
                var pressActionNames = dynamicFolder.GetButtonPressActionNames(deviceType) ?? dynamicFolder.GetButtonPressActionNames() ?? Array.Empty<string>();

                var i = 0;
                foreach (var pressActionName in pressActionNames)
                {
                    // A new page starts at each multiple of the button count: with 15 buttons and
                    // 20 names, names 0 to 14 fill "Page 1" and names 15 to 19 fill slots 0 to 4
                    // of "Page 2", leaving its other slots as created.
                    if ((i % touchButtonCount) == 0)
                    {
                        page = new ProfileLayoutPage7($"Page {(i / touchButtonCount) + 1}", deviceType, ProfileLayoutWorkspace7PageType.PressButton);

                        workspace.PressPages.Add(page);
                    }

                    page.Controls[i % touchButtonCount].PressAction = pressActionName;

                    i++;
                }
            }

            // Guarantees at least one press page, covering zero touch buttons with no pages as
            // well as an empty or null name list.
            if (workspace.PressPages.Count == 0)
            {
                page = new ProfileLayoutPage7("Default", deviceType, ProfileLayoutWorkspace7PageType.PressButton);

                workspace.PressPages.Add(page);
            }

            Tracer.Trace($"{workspace.PressPages.Count} Touch Pages");
        }

        #endregion
    }
}
