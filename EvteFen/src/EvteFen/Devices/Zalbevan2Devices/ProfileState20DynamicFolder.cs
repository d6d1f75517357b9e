/*
 * Builds and rebuilds the layout of a plugin-supplied dynamic folder, taking touch-button actions
 * and wheel tools from the folder wrapper and preferring names for the current device type. The
 * static GetLayoutMode, passed to the base constructor, creates a single workspace at index 0 and
 * fills it through the static Update methods. The public UpdateTouchPages and UpdateEncoderPages
 * rebuild pages in place on the live layout in _layoutMode20, then switch back to the page
 * position the user was on, falling back to the first page when that position no longer exists.
 */
using System;
using System.Linq;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public partial class ProfileState20DynamicFolder : ProfileState20
    {
        // PluginWrapperDynamicFolder
        public PluginWrapperDynamicFolder DynamicFolder { get; }

        public ProfileState20DynamicFolder(EvteFen evteFen, ProfileState20 currentProfileState, PluginWrapperDynamicFolder dynamicFolder)
            : base(evteFen, currentProfileState.Application, DynamicFolderStrings.dps, currentProfileState.Profile, ProfileState20DynamicFolder.GetLayoutMode(dynamicFolder, currentProfileState.Application.DeviceType))
        {
            this.DynamicFolder = dynamicFolder;
        }

        private static ProfileLayoutMode20 GetLayoutMode(PluginWrapperDynamicFolder dynamicFolderWrapper, DeviceType deviceType)
        {
            Tracer.Trace($"{nameof(ProfileState20DynamicFolder)}.{nameof(ProfileState20.GetLayoutMode)}(Folder name = '{dynamicFolderWrapper.Name}', Plugin = '{dynamicFolderWrapper.Plugin.Name}')");

            // Create a custom layout
            var layoutMode = new ProfileLayoutMode20();

            // create Workspaces from PluginActionNames
            var workspace = new ProfileLayoutWorkspace20();
            layoutMode.Workspaces.Add(workspace);

            ProfileState20DynamicFolder.UpdateTouchPages(dynamicFolderWrapper, layoutMode, deviceType);

            ProfileState20DynamicFolder.UpdateEncoderPages(dynamicFolderWrapper, layoutMode, deviceType);

            ProfileState20DynamicFolder.UpdateWheelPages(dynamicFolderWrapper, layoutMode, deviceType);

            return layoutMode;
        }

        /// <summary>
        /// Reads the current touch page index before the rebuild clears the page lists. Example: on
        /// the third page (index 2), a rebuild that yields two pages puts index 2 out of range, so
        /// it drops to 0.
        /// </summary>
        public void UpdateTouchPages()
        {
            var pageIndex = this.TryGetTouchPageIndexes(out var touchPageIndex, out var _)
                          ? touchPageIndex
                          : 0;

            ProfileState20DynamicFolder.UpdateTouchPages(this.DynamicFolder, this._layoutMode20, this.Application.DeviceType);

            // The page is chosen by position in the workspace's name list, not by the old page
            // name.
            if (this._layoutMode20.Workspaces.TryGetValue(0, out var workspace))
            {
                if (pageIndex < 0 || pageIndex >= workspace.TouchPageNames.Count)
                {
                    pageIndex = 0;
                }

                if (workspace.TouchPageNames.TryGetValue(pageIndex, out var touchPageName))
                {
                    this.ChangeTouchPage(touchPageName);
                }
            }
        }

        private static void UpdateTouchPages(PluginWrapperDynamicFolder dynamicFolderWrapper, ProfileLayoutMode20 layoutMode20, DeviceType deviceType)
        {
            var workspace = layoutMode20.Workspaces[0];

            // Touch pages
            var numberOfTouchButtons = SupportedDevices.GetNumberOfTouchButtons(deviceType);

            ProfileLayoutButtonPage touchPage = null;
            // Pages are cleared only on devices with touch buttons; on a device with none, any
            // existing pages stay, and only the fallback below can add one.
            if (numberOfTouchButtons > 0)
            {
                layoutMode20.TouchPages.Clear();
                workspace.TouchPageNames.Clear();

                // Tries the device-type names, then the general names, then an empty array, so a
                // null from the wrapper never reaches the loop.
                var actionNames = dynamicFolderWrapper.GetButtonPressActionNames(deviceType) ?? dynamicFolderWrapper.GetButtonPressActionNames() ?? System.Array.Empty<String>();
                var i = 0;
                foreach (var buttonActionName in actionNames)
                {
                    // Each run of numberOfTouchButtons names starts a new page with a 1-based
                    // number appended; with 8 buttons and 20 names, pages 1 to 3 are made and name
                    // 18 (i = 17) lands on page 3, control 1.
                    if (i % numberOfTouchButtons == 0)
                    {
                        touchPage = new ProfileLayoutButtonPage(ProfileLayoutButtonPage.InitialColor, $"{DynamicFolderStrings.trpName}{i / numberOfTouchButtons + 1}");
                        layoutMode20.TouchPages.Add(touchPage);
                        workspace.TouchPageNames.Add(touchPage.Name);
                    }

                    touchPage.Controls[i % numberOfTouchButtons].PressAction = buttonActionName;

                    i++;
                }
            }

            // Ensures at least one touch page, named trpName with no number, when there are no
            // buttons or no action names.
            if (layoutMode20.TouchPages.Count == 0)
            {
                touchPage = new ProfileLayoutButtonPage(ProfileLayoutButtonPage.InitialColor, DynamicFolderStrings.trpName);
                layoutMode20.TouchPages.Add(touchPage);
                workspace.TouchPageNames.Add(touchPage.Name);
            }

            Tracer.Trace($"{nameof(ProfileState20DynamicFolder)}.{nameof(ProfileState20.GetLayoutMode)}(TouchPages created={layoutMode20.TouchPages.Count})");
        }

        public void UpdateEncoderPages()
        {
            // Follows the same read, rebuild and restore steps as UpdateTouchPages; an index past
            // the last encoder page, such as 3 with two pages, falls back to 0.
            var pageIndex = this.TryGetEncoderPageIndexes(out var encoderPageIndex, out var _)
                          ? encoderPageIndex
                          : 0;

            ProfileState20DynamicFolder.UpdateEncoderPages(this.DynamicFolder, this._layoutMode20, this.Application.DeviceType);

            var workspace = this._layoutMode20.Workspaces[0];

            if (pageIndex > 0 && pageIndex >= workspace.EncoderPageNames.Count)
            {
                pageIndex = 0;
            }

            this.ChangeEncoderPage(workspace.EncoderPageNames[pageIndex]);
        }

        /// <summary>
        /// Makes one wheel page per tool name, using the tool name for both the page name and the
        /// last argument; a device without wheels keeps its existing wheel pages.
        /// </summary>
        private static void UpdateWheelPages(PluginWrapperDynamicFolder dynamicFolderWrapper, ProfileLayoutMode20 layoutMode20, DeviceType deviceType)
        {
            var workspace = layoutMode20.Workspaces[0];

            // Wheel pages
            var numerOfWheels = SupportedDevices.GetNumberOfWheels(deviceType);
            if (numerOfWheels > 0)
            {
                workspace.WheelPageNames.Clear();
                layoutMode20.WheelPages.Clear(); // removes the existing WheelPage[0]
                var actionNames = dynamicFolderWrapper.GetWheelToolNames(deviceType) ?? dynamicFolderWrapper.GetWheelToolNames() ?? Array.Empty<String>();
                ProfileLayoutWheelPage wheelPage = null;
                foreach (var wheelToolName in actionNames)
                {
                    wheelPage = new ProfileLayoutWheelPage(wheelToolName, null, wheelToolName);
                    layoutMode20.WheelPages.Add(wheelPage);
                    workspace.WheelPageNames.Add(wheelPage.Name);
                }
            }

            // Ensures the workspace keeps at least one wheel page, a dummy named "wheel", when no
            // tool names were added.
            if (layoutMode20.WheelPages.Count == 0)
            {
                // dummy Wheel
                var wheelPage = new ProfileLayoutWheelPage("wheel", null, DynamicFolderStrings.whName);
                layoutMode20.WheelPages.Add(wheelPage);
                workspace.WheelPageNames.Add(wheelPage.Name);
            }

            Tracer.Trace($"{nameof(ProfileState20DynamicFolder)}.{nameof(ProfileState20.GetLayoutMode)}(WheelPages created={layoutMode20.WheelPages.Count})");
        }
    }
}
