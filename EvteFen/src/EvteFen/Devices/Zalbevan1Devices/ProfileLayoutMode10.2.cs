/*
 * Holds one mode's workspaces in an 18-slot array indexed by workspace number. The mode-name
 * constructor fills every slot with an empty workspace, while the parameterless one leaves all 18
 * null, so lookups can then yield null.
 */
using System;

namespace EvteFen.Devices.Zalbevan1Devices
{
    public class ProfileLayoutMode10 : ProfileLayoutMode
    {
        public ProfileLayoutWorkspace10[] Workspaces { get; set; } = new ProfileLayoutWorkspace10[18];

        public ProfileLayoutMode10()
        { }

        public ProfileLayoutMode10(DeviceType deviceType, string modeName)
            : base(deviceType, modeName)
        {
            for (var i = 0; i < this.Workspaces.Length; i++)
            {
                this.Workspaces[i] = new ProfileLayoutWorkspace10();
            }
        }

        public bool TryGetWorkspace(Int32 workspaceIndex, out ProfileLayoutWorkspace10 workspace) => this.Workspaces.TryGetItem(workspaceIndex, out workspace);
    }
}
