/*
 * Builds and refreshes the page layout of a dynamic plugin folder as a profile state. The
 * constructor builds an initial single-workspace layout from the folder's button action names and
 * wheel tool names for the application's device type. The public UpdateTouchPages and
 * UpdateEncoderPages later rebuild those pages inside the stored layout and then switch back to
 * the previously active page index. Touch and wheel pages are rebuilt by clearing and refilling
 * both the mode's page list and the workspace's name list, which stay parallel.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Linq;
    using Zalbevan.ServiceRepresentation;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ProfileState20DynamicFolder : ProfileState20
    {
        #region Constructors

        /// <summary>
        /// The state name is the folder name with a DYNFOLD_ prefix; the layout is built before
        /// DynamicFolder is set, so the static builders take the folder as an argument.
        /// </summary>
        public ProfileState20DynamicFolder(EvteFen evteFen, ProfileState20 currentProfileState, PluginWrapperDynamicFolder dynamicFolder) :
            base(
                evteFen,
                currentProfileState.Application,
                $"DYNFOLD_{dynamicFolder.Name}",
                currentProfileState.Profile,
                GetLayoutMode(dynamicFolder, currentProfileState.Application.DeviceType)
            )
        {
            this.DynamicFolder = dynamicFolder;
        }

        #endregion

        #region Public Properties

        public PluginWrapperDynamicFolder DynamicFolder { get; }

        #endregion

        #region Private Methods

        private static ProfileLayoutMode20 GetLayoutMode(PluginWrapperDynamicFolder pluginWrapperDynamicFolder, DeviceType deviceType)
        {
            Tracer.Trace($"Creating profile layout mode for dynamic folder '{pluginWrapperDynamicFolder.Name}' in plugin {pluginWrapperDynamicFolder.Plugin.Name}...");
            var profileLayoutMode = new ProfileLayoutMode20();
            var profileLayoutWorkspace = new ProfileLayoutWorkspace20() ;

            // The workspace is added first because the static update helpers read Workspaces[0].
            profileLayoutMode.Workspaces.Add(profileLayoutWorkspace);

            UpdateTouchPages(pluginWrapperDynamicFolder, profileLayoutMode, deviceType);

            UpdateEncoderPages(pluginWrapperDynamicFolder, profileLayoutMode, deviceType);

            UpdateWheelPages(pluginWrapperDynamicFolder, profileLayoutMode, deviceType);

            return profileLayoutMode;
        }

        public void UpdateTouchPages()
        {
            // Captures the current page index before the rebuild replaces the pages; if no index
            // can be read, page 0 is used.
            var activeTouchPageIndex = this.TryGetTouchPageIndexes(out var currentTouchPageIndex, out _) ? currentTouchPageIndex : 0;

            UpdateTouchPages(this.DynamicFolder, this._layoutMode20, this.Application.DeviceType);

            if (!this._layoutMode20.Workspaces.TryGetValue(0, out var profileLayoutWorkspace))
            {
                return;
            }

            // The folder may now have fewer pages: if page 3 was active and only 2 pages remain,
            // the display goes back to page 0.
            if (activeTouchPageIndex < 0 || activeTouchPageIndex >= profileLayoutWorkspace.TouchPageNames.Count)
            {
                activeTouchPageIndex = 0;
            }

            if (profileLayoutWorkspace.TouchPageNames.TryGetValue(activeTouchPageIndex, out var touchPageName))
            {
                this.ChangeTouchPage(touchPageName);
            }
        }

        private static void UpdateTouchPages(PluginWrapperDynamicFolder dynamicFolder, ProfileLayoutMode20 profileLayoutMode, DeviceType deviceType)
        {
            var numberOfButtons = SupportedDevices.GetNumberOfTouchButtons(deviceType);
            var profileLayoutWorkspace = profileLayoutMode.Workspaces[0];
            // With no touch buttons, existing pages are left as they are rather than cleared.
            if (numberOfButtons > 0)
            {
                profileLayoutMode.TouchPages.Clear();
                profileLayoutWorkspace.TouchPageNames.Clear();
                var profilePage = (ProfileLayoutButtonPage)null;
                // Device-specific names are preferred, then the generic list, then an empty array,
                // so a null from the plugin never reaches the loop.
                var actionNames = dynamicFolder.GetButtonPressActionNames(deviceType) ?? dynamicFolder.GetButtonPressActionNames() ?? Array.Empty<String>();
                var actionIndex = 0;
                foreach (var actionName in actionNames)
                {
                    // A new page starts every numberOfButtons actions: with 15 buttons, actions 0
                    // to 14 fill Page 1 and action 15 opens Page 2 at control 0.
                    if (actionIndex % numberOfButtons == 0)
                    {
                        profilePage = new ProfileLayoutButtonPage(ButtonPageManager.ClassicPageId, $"Page {(actionIndex / numberOfButtons) + 1}");
                        profileLayoutMode.TouchPages.Add(profilePage);
                        profileLayoutWorkspace.TouchPageNames.Add(profilePage.Name);
                    }
                    profilePage.Controls[actionIndex % numberOfButtons].PressAction = actionName;
                    ++actionIndex;
                }
            }
            // Ensures at least one touch page, so a folder with no actions still shows an empty
            // Page 1.
            if (profileLayoutMode.TouchPages.Count == 0)
            {
                var profileLayoutButtonPage = new ProfileLayoutButtonPage(ButtonPageManager.ClassicPageId, "Page 1");
                profileLayoutMode.TouchPages.Add(profileLayoutButtonPage);
                profileLayoutWorkspace.TouchPageNames.Add(profileLayoutButtonPage.Name);
            }
            Tracer.Trace($"{profileLayoutMode.TouchPages.Count} touch pages created.");
        }

        public void UpdateEncoderPages()
        {
            // As with touch pages, the active encoder page index is read before the rebuild.
            var activeEncoderPageIndex = this.TryGetEncoderPageIndexes(out var currentEncoderPageIndex, out _) ? currentEncoderPageIndex : 0;

            UpdateEncoderPages(this.DynamicFolder, this._layoutMode20, this.Application.DeviceType);

            var profileLayoutWorkspace = this._layoutMode20.Workspaces[0];

            if (activeEncoderPageIndex > 0 && activeEncoderPageIndex >= profileLayoutWorkspace.EncoderPageNames.Count)
            {
                activeEncoderPageIndex = 0;
            }

            this.ChangeEncoderPage(profileLayoutWorkspace.EncoderPageNames[activeEncoderPageIndex]);
        }

        private static void UpdateWheelPages(PluginWrapperDynamicFolder dynamicFolder, ProfileLayoutMode20 profileLayoutMode, DeviceType deviceType)
        {
            var numberOfWheels = SupportedDevices.GetNumberOfWheels(deviceType);
            var profileLayoutWorkspace = profileLayoutMode.Workspaces[0];
            if (numberOfWheels > 0)
            {
                //clear out old wheel pages
                profileLayoutMode.WheelPages.Clear();
                profileLayoutWorkspace.WheelPageNames.Clear();
                // Each tool name becomes one wheel page whose name and third argument are both
                // that tool name.
                var toolNames = dynamicFolder.GetWheelToolNames(deviceType) ?? dynamicFolder.GetWheelToolNames() ?? Array.Empty<String>();
                foreach (var toolName in toolNames)
                {
                    var profileLayoutWheelPage = new ProfileLayoutWheelPage(toolName, null, toolName);
                    profileLayoutMode.WheelPages.Add(profileLayoutWheelPage);
                    profileLayoutWorkspace.WheelPageNames.Add(profileLayoutWheelPage.Name);
                }
            }
            // Adds a Classic wheel page when none exist, whether because the device has no wheels
            // or because the folder returned no tool names.
            if (profileLayoutMode.WheelPages.Count <= 0)
            {
                var profileLayoutWheelPage = new ProfileLayoutWheelPage("Classic", null, "Classic");
                profileLayoutMode.WheelPages.Add(profileLayoutWheelPage);
                profileLayoutWorkspace.WheelPageNames.Add(profileLayoutWheelPage.Name);
            }
            Tracer.Trace($"{profileLayoutMode.WheelPages.Count} wheel pages created.");
        }

        #endregion
    }
}
