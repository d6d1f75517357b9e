/*
 * Resolves action names at runtime for one Zalbevan 1 mode. It picks a workspace from the stored
 * CustomMode flag and the caller's Fn state, then reads the press or rotate slot for a control
 * code. Both lookups log a warning and return false when the workspace or the action slot cannot
 * be obtained.
 */
namespace EvteFen.Devices.Zalbevan1Devices;

using System;

public class ProfileState10 : ProfileState
{
    private readonly ProfileLayoutMode10? _profileLayoutMode;

    public ProfileState10(EvteFen evteFen, SupportedApplication application, String modeName, ApplicationProfile profile, ProfileLayoutMode layoutMode)
        : base(evteFen, application, modeName, profile, layoutMode)
    {
        // The as cast yields null for any other mode type, and the lookups below dereference this
        // field, so this state only works with a ProfileLayoutMode10.
        this._profileLayoutMode = layoutMode as ProfileLayoutMode10;
    }

    /// <summary>
    /// Supplies bit 1 of the workspace index, so it selects workspaces 2 and 3 for every lookup
    /// made through this state.
    /// </summary>
    public Boolean CustomMode { get; set; }

    public Zalbevan1ColorMode HueSatLum { get; set; }

    private Int32 GetWorkspaceIndex(Boolean isFnPressed)
    {
        return ProfileState10.GetWorkspaceIndex(isFnPressed, this.CustomMode);
    }

    // Zalbevan 1
    public static Int32 GetWorkspaceIndex(Boolean isFnPressed, Boolean isCustomMode)
    {
        return (Convert.ToInt32(isCustomMode) << 1) + Convert.ToInt32(isFnPressed);
    }

    public Boolean TryGetPressActionName(Boolean isFnPressed, DeviceControlCode deviceControlCode, out String? actionName)
    {
        // Cleared first so the out value is null when the workspace lookup fails.
        actionName = null;
        var workspaceIndex = this.GetWorkspaceIndex(isFnPressed);
        if (!this._profileLayoutMode.TryGetWorkspace(workspaceIndex, out var workspace))
        {
            Tracer.Warning($"No workspace found for workspaceIndex {workspaceIndex}");
            return false;
        }

        if (!workspace.TryGetPressActionName(deviceControlCode, out actionName))
        {
            Tracer.Warning($"For workspaceIndex({workspaceIndex}) {deviceControlCode.GetDisplayName()} press action is not defined");
            return false;
        }

        return true;
    }

    public Boolean TryGetRotateActionName(Boolean isFnPressed, DeviceControlCode deviceControlCode, out String? actionName)
    {
        actionName = null;
        var workspaceIndex = this.GetWorkspaceIndex(isFnPressed);
        if (!this._profileLayoutMode.TryGetWorkspace(workspaceIndex, out var workspace))
        {
            Tracer.Warning($"No workspace found for workspaceIndex {workspaceIndex}");
            return false;
        }

        if (!workspace.TryGetRotateActionName(deviceControlCode, out actionName))
        {
            Tracer.Warning($"For workspaceIndex({workspaceIndex}) {deviceControlCode.GetDisplayName()} rotate action is not defined");
            return false;
        }

        return true;
    }
}
