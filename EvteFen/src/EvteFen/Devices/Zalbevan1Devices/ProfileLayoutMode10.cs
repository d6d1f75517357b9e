/*
 * Holds the four workspaces of one layout mode, at indexes 0 to 3 as computed by
 * ProfileState10.GetWorkspaceIndex from the custom and Fn flags.
 */
namespace EvteFen.Devices.Zalbevan1Devices;

using System;

public class ProfileLayoutMode10 : ProfileLayoutMode
{
    public ProfileLayoutWorkspace10[] Workspaces { get; set; } = new ProfileLayoutWorkspace10[4];

    /// <summary>
    /// Leaves all four slots null; only the (deviceType, modeName) constructor fills them. A mode
    /// built this way needs Workspaces assigned before any lookup uses it.
    /// </summary>
    public ProfileLayoutMode10()
    {
    }

    public ProfileLayoutMode10(DeviceType deviceType, String modeName)
        : base(deviceType, modeName)
    {
        // Create workspaces
        for (var i = 0; i < this.Workspaces.Length; i++)
        {
            this.Workspaces[i] = new ProfileLayoutWorkspace10();
        }
    }

    public Boolean TryGetWorkspace(Int32 workspaceIndex, out ProfileLayoutWorkspace10? workspace)
    {
        return this.Workspaces.TryGetItem(workspaceIndex, out workspace);
    }
}
