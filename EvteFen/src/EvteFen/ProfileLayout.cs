/*
 * Keeps the per-device layout of an application profile: its device type, its profile flags and a
 * list of layout modes looked up by name without regard to case. Derived classes store the actual
 * action assignments and supply ForEachAction and ReplaceAction. Every removal helper here builds
 * a string predicate and passes it to ReplaceAction with a null replacement. Save raises the
 * Modified event; SaveIf raises it only after a successful change.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.Linq;

public abstract class ProfileLayout
{
    private DeviceType deviceType;
    private ApplicationProfileFlags profileFlags;
    /// <summary>
    /// AddLayoutMode keeps mode names unique, but assigning LayoutModes replaces the whole list
    /// without that check.
    /// </summary>
    private List<ProfileLayoutMode> layoutModes = new();
    private EventHandler<ApplicationProfileLayoutModifiedEventArgs> modified;

    public DeviceType DeviceType
    {
        get => this.deviceType;
        set => this.deviceType = value;
    }

    public ApplicationProfileFlags ProfileFlags
    {
        get => this.profileFlags;
        set => this.profileFlags = value;
    }

    public List<ProfileLayoutMode> LayoutModes
    {
        get => this.layoutModes;
        set => this.layoutModes = value;
    }

    public event EventHandler<ApplicationProfileLayoutModifiedEventArgs> Modified
    {
        add => this.modified += value;
        remove => this.modified -= value;
    }

    public ProfileLayout()
    {
    }

    public ProfileLayout(DeviceType deviceType, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
    {
        this.DeviceType = deviceType;
        this.ProfileFlags = profileFlags;
        // A null modes array leaves the layout with no modes.
        if (modes != null)
        {
            for (var i = 0; i < modes.Length; i++)
            {
                var applicationMode = modes[i];
                // Each mode is created for this device type by SupportedDevices, and then takes
                // the parent mode name from its ApplicationMode.
                var layoutMode = SupportedDevices.CreateProfileLayoutMode(deviceType, applicationMode.Name);
                layoutMode.ParentModeName = applicationMode.ParentModeName;
                this.AddLayoutMode(layoutMode);
            }
        }
    }

    public abstract ProfileLayoutMode CreateLayoutMode(DeviceType deviceType, String modeName);

    //
    // Events
    //

    internal void Save(Object elementType, String elementName)
    {
        // With no subscribers the null-conditional call makes this do nothing.
        this.modified?.Invoke(this, new ApplicationProfileLayoutModifiedEventArgs(elementType, elementName));
    }

    /// <summary>
    /// Returns success unchanged, so callers can report the result and raise Modified in one step.
    /// </summary>
    protected Boolean SaveIf(Boolean success, Object elementType, String elementName)
    {
        if (success)
        {
            this.Save(elementType, elementName);
        }
        return success;
    }

    //
    // Layout modes
    //

    public Boolean TryGetLayoutMode(String modeName, out ProfileLayoutMode layoutMode) =>
        (layoutMode = this.LayoutModes.FirstOrDefault(l => l.ModeName.EqualsNoCase(modeName))) != null;

    /// <summary>
    /// TryGetLayoutMode takes the first mode whose ModeName equals modeName ignoring case; null
    /// means no match.
    /// </summary>
    public ProfileLayoutMode GetLayoutMode(String modeName)
    {
        if (!this.TryGetLayoutMode(modeName, out var layoutMode))
        {
            return null;
        }
        return layoutMode;
    }

    public Boolean TryGetLayoutMode<TLayoutMode>(String modeName, out TLayoutMode layoutMode)
        where TLayoutMode : ProfileLayoutMode
    {
        // A mode that exists but is not a TLayoutMode gives false and null, the same as a missing
        // mode.
        if (this.TryGetLayoutMode(modeName, out var mode))
        {
            layoutMode = mode as TLayoutMode;
            return layoutMode != null;
        }
        layoutMode = null;
        return false;
    }

    public TLayoutMode GetLayoutMode<TLayoutMode>(String modeName)
            where TLayoutMode : ProfileLayoutMode => this.GetLayoutMode(modeName) as TLayoutMode;

    internal void AddLayoutMode(ProfileLayoutMode layoutMode)
    {
        // A duplicate name (case ignored) is logged and dropped, so the mode added first is kept.
        if (this.TryGetLayoutMode(layoutMode.ModeName, out var mode))
        {
            Tracer.Warning("ApplicationProfileLayout.AddLayoutMode: '" + layoutMode.ModeName + "' mode already exists");
            return;
        }
        this.LayoutModes.Add(layoutMode);
    }

    //
    // Actions
    //

    public Int32 RemoveExactAction(String actionName)
    {
        var generatedActionName = ServiceHelpers.CreateAdjustmentAsCommandActionName(actionName);
        // Two passes run, one for the plain name and one for its adjustment-as-command form; the
        // result is the sum of both removal counts.
        return this.RemoveAction(action => action.EqualsNoCase(actionName)) + this.RemoveAction(action => action.EqualsNoCase(generatedActionName));
    }

    public Int32 RemoveActionWithParameter(String actionName, String partialActionParameter)
    {
        // For actionName "Foo" this is "{Foo|". It is matched anywhere in the action, not only at
        // the start, and the parameter text must also occur.
        var exactActionName = "{" + actionName + "|";
        var partialActionName = ServiceHelpers.CreateAdjustmentAsCommandActionName(exactActionName);
        return this.RemoveAction(action => (action.ContainsNoCase(exactActionName) || action.ContainsNoCase(partialActionName)) && action.ContainsNoCase(partialActionParameter));
    }

    public Int32 RemovePluginActions(String pluginName)
    {
        var pluginPrefix = "{" + pluginName + "|";
        // The pipe is added after the conversion, not before it.
        var pluginAdjustmentPrefix = ServiceHelpers.CreateAdjustmentAsCommandActionName("{" + pluginName) + "|";
        return this.RemoveAction(action => action.StartsWithNoCase(pluginPrefix)) + this.RemoveAction(action => action.StartsWithNoCase(pluginAdjustmentPrefix));
    }

    /// <summary>
    /// Removal is a replacement with null; the derived ReplaceAction decides how a cleared slot is
    /// stored and what it counts.
    /// </summary>
    private Int32 RemoveAction(Func<String, Boolean> predicate) => this.ReplaceAction(predicate, null);

    public Int32 ReplaceExactAction(String oldActionName, String newActionName)
    {
        return this.ReplaceAction(action => action.EqualsNoCase(oldActionName), newActionName);
    }

    protected abstract Int32 ReplaceAction(Func<String, Boolean> predicate, String newActionName);

    /// <summary>
    /// By default nothing is unassigned and false is returned.
    /// </summary>
    public virtual Boolean CleanupPluginActions(Func<String, String, Boolean> shouldActionBeUnassigned) => false;

    //
    // Other
    //

    public Int32 ForEachAssignedAction(ForEachActionFunc func) => this.ForEachAction(func);

    protected abstract Int32 ForEachAction(ForEachActionFunc func);

    /// <summary>
    /// The callback only reads each action's plugin name and never asks for a change.
    /// </summary>
    public List<String> GetUsedPluginNames()
    {
        var pluginNames = new HashSetNoCase();

        this.ForEachAssignedAction((String actionName, out String modifiedActionName) =>
        {
            var actionString = new ActionString(actionName);
            pluginNames.Add(actionString.PluginName);

            modifiedActionName = null;            // Just get the plugins, don't do any modifications
            return false;
        });

        return pluginNames.ToList();
    }

    /// <summary>
    /// Callback invoked for each assigned action; modifiedActionName carries a replacement name,
    /// and GetUsedPluginNames passes null with false when nothing should change.
    /// </summary>
    public delegate Boolean ForEachActionFunc(String actionName, out String modifiedActionName);
}
