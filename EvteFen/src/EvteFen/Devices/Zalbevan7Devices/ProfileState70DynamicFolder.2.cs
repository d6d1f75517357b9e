/*
 * Profile state that shows a plugin's dynamic folder on a device. The constructor builds a layout
 * mode whose first workspace gets press pages filled with the folder's button-press action names.
 * UpdateTouchPages rebuilds those pages later and switches to the first press page. Actions are
 * split into pages of as many entries as the device has touch buttons.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System.Collections.Generic;
using EvteFen = global::Zalbevan.EvteFen;

public class ProfileState70DynamicFolder : ProfileState7
{
    private readonly PluginWrapperDynamicFolder _dynamicFolder;

    public PluginWrapperDynamicFolder DynamicFolder => _dynamicFolder;

    public ProfileState70DynamicFolder(EvteFen evteFen, DeviceState70 deviceState, PluginWrapperDynamicFolder dynamicFolder) : base(evteFen, deviceState.Application, "Dynamic Folders Profile State", deviceState.ApplicationProfile, GetLayoutMode(dynamicFolder, deviceState))
    {
        _dynamicFolder = dynamicFolder;
    }

    /// <summary>
    /// Static because it runs as a base-constructor argument, before _dynamicFolder is assigned.
    /// </summary>
    private static ProfileLayoutMode7 GetLayoutMode(PluginWrapperDynamicFolder dynamicFolder, DeviceState70 deviceState)
    {
        Tracer.Trace($"ProfileState70.GetLayoutMode: Dynamic Folder Name: {dynamicFolder.Name}, Plugin Name: {dynamicFolder.Plugin.Name}");

        var layoutMode = new ProfileLayoutMode7(deviceState.DeviceInfo.Type, deviceState.ModeName);

        UpdateTouchPages(dynamicFolder, layoutMode, deviceState.DeviceInfo.Type);

        return layoutMode;
    }

    public void UpdateTouchPages()
    {
        UpdateTouchPages(DynamicFolder, _layoutMode7, Application.DeviceType);

        ChangePageToFirst(ProfileLayoutWorkspace7PageType.Press);
    }

    private static void UpdateTouchPages(PluginWrapperDynamicFolder dynamicFolder, ProfileLayoutMode7 layoutMode, DeviceType deviceType)
    {
        var totalSupportedItems = SupportedDevices.GetNumberOfTouchButtons(deviceType);
        // Only the first workspace's press pages are rebuilt.
        ProfileLayoutWorkspace7 deviceWorkSpace = layoutMode.Workspaces[0];

        if (totalSupportedItems > 0)
        {
            deviceWorkSpace.PressPages.Clear();

            ProfileLayoutPage7 profileLayoutPage = null;

            // Prefers device-specific action names, falls back to the generic list, then to an
            // empty sequence.
            IEnumerable<string> dynamicFolderTouches = dynamicFolder.GetButtonPressActionNames(deviceType) ?? dynamicFolder.GetButtonPressActionNames() ?? [];

            int i = 0;
            foreach (string actionName in dynamicFolderTouches)
            {
                // A new page starts every totalSupportedItems actions. With 10 buttons and 23
                // actions, pages 1, 2 and 3 get 10, 10 and 3 actions; action index 12 lands on
                // page 2, control 2.
                if (i % totalSupportedItems == 0)
                {
                    profileLayoutPage = new ProfileLayoutPage7($"PreDefault<RR>;jN{i / totalSupportedItems + 1}",
                        deviceType, ProfileLayoutWorkspace7PageType.Press);
                    deviceWorkSpace.PressPages.Add(profileLayoutPage);
                }

                // Relies on each new page having at least totalSupportedItems controls.
                profileLayoutPage.Controls[i % totalSupportedItems].PressAction = actionName;

                i++;
            }
        }

        // Guarantees at least one press page. This covers a folder with no actions (pages cleared,
        // none added) and a device with no touch buttons whose workspace had no pages.
        if (deviceWorkSpace.PressPages.Count == 0)
        {
            ProfileLayoutPage7 fallbackPage = new ProfileLayoutPage7("PreDevice", deviceType, ProfileLayoutWorkspace7PageType.Press);
            deviceWorkSpace.PressPages.Add(fallbackPage);
        }

        Tracer.Trace($"{deviceWorkSpace.PressPages.Count} touch pages.");
    }
}
