/*
 * Edits and scans the button and encoder action assignments of a Zalbevan 1 profile. Each layout
 * mode holds four workspaces. GetWorkspace picks one from a mode name and two flags: whether the
 * action type is an Fn variant, and whether the workspace name begins with "custom". The flags are
 * combined through ProfileState10.GetWorkspaceIndex, so editing and runtime lookup resolve the
 * same slot. The Modify methods check the control code, resolve the workspace, write the action
 * name and then save that workspace by name. ReplaceAction and ForEachAction walk every mode,
 * workspace and built-in control code, handle press and rotate names separately, and return how
 * many names they changed.
 */
namespace EvteFen.Devices.Zalbevan1Devices;

using System;

public class ProfileLayout10 : ProfileLayout
{
    public ProfileLayout10()
    {
    }

    public ProfileLayout10(DeviceType deviceType, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
        : base(deviceType, modes, profileFlags)
    {
    }

    /// <summary>
    /// Writes a press action for a touch button. actionType only chooses between the Fn and plain
    /// workspaces, so even an encoder type writes a press action here. It logs and returns false
    /// when the index is not a button code or the mode is unknown.
    /// </summary>
    public Boolean ModifyTouchPageControl(String modeName, String workspaceName, Int32 controlIndex, DeviceControlActionType actionType, String action)
    {
        if (!Zalbevan1DeviceControls.ButtonControlCodes.Contains((DeviceControlCode)controlIndex))
        {
            Tracer.Error($"The controlIndex should be a number belonging to the ButtonControlCodes, but it's {controlIndex}");
            return false;
        }

        var layoutWorkspace = this.GetWorkspace(modeName, workspaceName, actionType);
        if (layoutWorkspace is null)
        {
            Tracer.Error("No workspace found for " + workspaceName);
            return false;
        }

        layoutWorkspace.SetPressActionName((DeviceControlCode)controlIndex, action);

        // Saving happens only after the write succeeds, and it is keyed by the resolved
        // workspace's Name rather than by the workspaceName argument.
        this.Save(ProfileLayout10ItemType.Workspace, layoutWorkspace.Name);
        return true;
    }

    /// <summary>
    /// Follows the same flow for encoders, but actionType also picks the slot. Touch and FnTouch
    /// set the press action, while Encoder, FnEncoder and any unlisted type set the rotate action.
    /// </summary>
    public Boolean ModifyEncoderPageControl(String modeName, String workspaceName, Int32 controlIndex, DeviceControlActionType actionType, String action)
    {
        if (!Zalbevan1DeviceControls.EncoderControlCodes.Contains((DeviceControlCode)controlIndex))
        {
            Tracer.Error($"The controlIndex should be a number belonging to the EncoderControlCodes, but it's {controlIndex}");
            return false;
        }

        var layoutWorkspace = this.GetWorkspace(modeName, workspaceName, actionType);
        if (layoutWorkspace is null)
        {
            Tracer.Error("No workspace found for " + workspaceName);
            return false;
        }

        if (ProfileLayout10.IsPressAction(actionType))
        {
            layoutWorkspace.SetPressActionName((DeviceControlCode)controlIndex, action);
        }
        else
        {
            layoutWorkspace.SetRotateActionName((DeviceControlCode)controlIndex, action);
        }

        this.Save(ProfileLayout10ItemType.Workspace, layoutWorkspace.Name);
        return true;
    }

    /// <summary>
    /// Returns null only when the mode name is unknown, and otherwise indexes the four-entry array
    /// directly. For example, FnEncoder with "custom1" gives Fn true and custom true, so the index
    /// is (1&lt;&lt;1)+1 = 3. A null workspaceName throws, because StartsWith is called on it.
    /// </summary>
    public ProfileLayoutWorkspace10? GetWorkspace(String modeName, String workspaceName, DeviceControlActionType actionType)
    {
        if (!this.TryGetLayoutMode(modeName, out var layoutMode))
        {
            return null;
        }

        var isFnPressed = ProfileLayout10.IsFnPressed(actionType);
        var customMode = ProfileLayout10.IsCustomMode(workspaceName);
        var workspaceIndex = ProfileState10.GetWorkspaceIndex(isFnPressed, customMode);
        return layoutMode.Workspaces[workspaceIndex];
    }

    /// <summary>
    /// This overload is for callers that already know both flags, so it skips the action-type test
    /// and the name test.
    /// </summary>
    public ProfileLayoutWorkspace10? GetWorkspace(String modeName, Boolean isFnPressed, Boolean isCustomMode)
    {
        if (!this.TryGetLayoutMode(modeName, out var layoutMode))
        {
            return null;
        }

        var workspaceIndex = ProfileState10.GetWorkspaceIndex(isFnPressed, isCustomMode);
        return layoutMode.Workspaces[workspaceIndex];
    }

    /// <summary>
    /// Builds the mode through the SupportedDevices factory and registers it with AddLayoutMode
    /// before returning it, so the caller gets a mode that is already attached to this layout.
    /// </summary>
    public override ProfileLayoutMode CreateLayoutMode(DeviceType deviceType, String modeName)
    {
        var layoutMode = SupportedDevices.CreateProfileLayoutMode(deviceType, modeName);
        this.AddLayoutMode(layoutMode);
        return layoutMode;
    }

    /// <summary>
    /// Sums the replacements over all modes. The foreach casts each entry, so every mode in
    /// LayoutModes has to be a ProfileLayoutMode10, or an InvalidCastException is thrown.
    /// </summary>
    protected override Int32 ReplaceAction(Func<String, Boolean> predicate, String newActionName)
    {
        var replaceCount = 0;

        foreach (ProfileLayoutMode10 p in this.LayoutModes)
        {
            replaceCount += this.ReplaceActionFromLayoutMode(p, predicate, newActionName);
        }

        return replaceCount;
    }

    private Int32 ReplaceActionFromLayoutMode(ProfileLayoutMode10 mode, Func<String, Boolean> predicate, String newActionName)
    {
        var replaceCount = 0;

        // Mode
        var workspaces = mode.Workspaces;
        for (var i = 0; i < workspaces.Length; i++)
        {
            var workspace = workspaces[i];
            replaceCount += this.ReplaceActionFromWorkspace(workspace, predicate, newActionName);
        }

        return replaceCount;
    }

    /// <summary>
    /// Press and rotate slots are tested independently, so a control whose two names both match
    /// adds two to the count. Null or empty names are skipped and never passed to the predicate.
    /// </summary>
    private Int32 ReplaceActionFromWorkspace(ProfileLayoutWorkspace10 workspace, Func<String, Boolean> predicate, String newActionName)
    {
        var replaceCount = 0;

        // Workspace
        for (var i = DeviceControlCode.Invalid; i < DeviceControlCode.BuiltInEnd; i++)
        {
            if (workspace.TryGetPressActionName(i, out var actionName))
            {
                if (!string.IsNullOrEmpty(actionName) && predicate(actionName))
                {
                    workspace.SetPressActionName(i, newActionName);
                    replaceCount++;
                }
            }

            // The continue statements only end this iteration early, since nothing follows this
            // block in the loop body.
            if (workspace.TryGetRotateActionName(i, out actionName))
            {
                if (string.IsNullOrEmpty(actionName))
                {
                    continue;
                }

                if (!predicate(actionName))
                {
                    continue;
                }

                workspace.SetRotateActionName(i, newActionName);
                replaceCount++;
                continue;
            }
        }

        return replaceCount;
    }

    /// <summary>
    /// Works like ReplaceAction, but the callback decides for each name and supplies the
    /// replacement through its out parameter. Only names for which it returns true are rewritten
    /// and counted.
    /// </summary>
    protected override Int32 ForEachAction(ProfileLayout.ForEachActionFunc func)
    {
        var forEachActionCount = 0;

        foreach (ProfileLayoutMode10 p in this.LayoutModes)
        {
            forEachActionCount += this.ForEachActionInLayoutMode(p, func);
        }

        return forEachActionCount;
    }

    private Int32 ForEachActionInLayoutMode(ProfileLayoutMode10 mode, ProfileLayout.ForEachActionFunc func)
    {
        var forEachActionCount = 0;

        // Mode
        var workspaces = mode.Workspaces;
        for (var i = 0; i < workspaces.Length; i++)
        {
            var workspace = workspaces[i];
            forEachActionCount += this.ForEachActionInWorkspace(workspace, func);
        }

        return forEachActionCount;
    }

    /// <summary>
    /// Uses the same per-control walk as ReplaceActionFromWorkspace: empty names are skipped, and
    /// press and rotate changes are counted separately.
    /// </summary>
    private Int32 ForEachActionInWorkspace(ProfileLayoutWorkspace10 workspace, ProfileLayout.ForEachActionFunc func)
    {
        var forEachActionCount = 0;

        // Workspace
        for (var i = DeviceControlCode.Invalid; i < DeviceControlCode.BuiltInEnd; i++)
        {
            if (workspace.TryGetPressActionName(i, out var actionName))
            {
                if (!string.IsNullOrEmpty(actionName) && func(actionName, out var newActionName))
                {
                    workspace.SetPressActionName(i, newActionName);
                    forEachActionCount++;
                }
            }

            if (workspace.TryGetRotateActionName(i, out actionName))
            {
                if (string.IsNullOrEmpty(actionName))
                {
                    continue;
                }

                if (!func(actionName, out var newActionName))
                {
                    continue;
                }

                workspace.SetRotateActionName(i, newActionName);
                forEachActionCount++;
                continue;
            }
        }

        return forEachActionCount;
    }

    /// <summary>
    /// Typed wrapper over the base generic lookup, so callers get a ProfileLayoutMode10 directly.
    /// </summary>
    public Boolean TryGetLayoutMode(String modeName, out ProfileLayoutMode10? layoutMode)
    {
        return this.TryGetLayoutMode<ProfileLayoutMode10>(modeName, out layoutMode);
    }

    /// <summary>
    /// True only for FnEncoder and FnTouch, which select the odd workspace indexes 1 and 3.
    /// </summary>
    private static Boolean IsFnPressed(DeviceControlActionType deviceControlActionType)
    {
        switch (deviceControlActionType)
        {
            case DeviceControlActionType.FnEncoder:
            case DeviceControlActionType.FnTouch:
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// The default branch also returns false, so any type other than Touch or FnTouch is treated as
    /// a rotate action.
    /// </summary>
    private static Boolean IsPressAction(DeviceControlActionType deviceControlActionType)
    {
        switch (deviceControlActionType)
        {
            case DeviceControlActionType.Encoder:
            case DeviceControlActionType.FnEncoder:
                return false;

            case DeviceControlActionType.Touch:
            case DeviceControlActionType.FnTouch:
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Plain prefix test with String.StartsWith(string), which is case-sensitive, so "Custom1" does
    /// not count as custom.
    /// </summary>
    public static Boolean IsCustomMode(String workspaceName)
    {
        return workspaceName.StartsWith("custom");
    }
}
