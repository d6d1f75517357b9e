/*
 * Aligns a profile with the default native plugin of the running platform and prunes what that
 * plugin no longer supports. When the main plugin name is the other platform's default, it is
 * swapped for this platform's. The other platform's default is dropped from the additional names,
 * and this platform's default is added if missing. A generated application name is rewritten the
 * same way. Layout modes are then synced with the plugin's modes. Blank actions are stripped and
 * commands and adjustments are rewrapped as legacy profile actions. Every step ORs into one flag
 * that tells the caller whether anything changed.
 */
using System.Collections.Generic;
using Zalbevan;
using EvteFen;

/// <summary>
/// Points an application profile at the default native plugin of this platform and removes modes and actions that no longer apply.
/// </summary>
internal sealed class NativePluginProfileConverter : EvteFen.ApplicationProfileConverter
{
    protected override bool ConvertProfile(EvteFen.SupportedApplicationInfo applicationInfo, EvteFen.ApplicationProfile profile, string profilePath)
    {
        // The result of Fix seeds the modified flag, so a change made there is reported even if no
        // later step changes anything.
        bool modified = profile.Fix(applicationInfo);

        EvteFen.ProfileLayout layout = profile.Layout;
        string pluginName = ServiceStrings.GetDefaultPluginName();
        // On Windows this is the Mac default name, on any other platform the Windows default; it
        // is the name being migrated away from.
        string otherPluginName = Zalbevan.Helpers.IsWindows() ? ServiceStrings.DefaultPluginNameMac : ServiceStrings.DefaultPluginNameWin;

        if (profile.NativePluginName.EqualsNoCase(otherPluginName))
        {
            profile.NativePluginName = pluginName;
            modified = true;
        }
        if (profile.AdditionalNativePluginNames.ContainsNoCase(otherPluginName))
        {
            profile.AdditionalNativePluginNames.RemoveNoCase(otherPluginName);
            modified = true;
        }
        if (!profile.HasPlugin(pluginName))
        {
            profile.AdditionalNativePluginNames.Add(pluginName);
            modified = true;
        }

        // Only an application name equal, ignoring case, to the one generated from the other
        // platform's plugin is rewritten; custom names are kept.
        string otherApplicationName = ServiceStrings.MakeApplicationName(otherPluginName);
        if (profile.ApplicationName.EqualsNoCase(otherApplicationName))
        {
            profile.ApplicationName = ServiceStrings.MakeApplicationName(pluginName);
            modified = true;
        }

        System.Collections.Generic.List<string> modesToRemove = new System.Collections.Generic.List<string>();
        // Modes are synced only when the native plugin resolves and is enabled; an unknown or
        // disabled plugin leaves the layout modes as they are.
        if (profile.HasNativePlugin && EvteFen.PluginManager.TryGetPlugin(profile.NativePluginName, out Zalbevan.Plugin plugin) && plugin.IsEnabled)
        {
            Zalbevan.PluginMode[] pluginModes = Zalbevan.PluginExtensions.GetFlatModes(plugin);
            for (int index = 0; index < pluginModes.Length; index++)
            {
                Zalbevan.PluginMode pluginMode = pluginModes[index];
                // Layout modes exist only for leaf plugin modes; a missing one is created for the
                // profile's device type and linked to its parent mode.
                if (!pluginMode.HasSubModes && !profile.Layout.TryGetLayoutMode(pluginMode.Name, out EvteFen.ProfileLayoutMode _))
                {
                    modified = true;
                    Zalbevan.Tracer.Trace($"Plugin Mode {pluginMode.Name} is missing in profile! Adding default mode and workspace");
                    profile.Layout.CreateLayoutMode(profile.DeviceType, pluginMode.Name).ParentModeName = pluginMode.ParentName;
                }
            }
            // Removals are only collected here and applied after the loops, because removing from
            // the list while enumerating it would throw.
            foreach (EvteFen.ProfileLayoutMode layoutMode in layout.LayoutModes)
            {
                if (!plugin.TryGetModeOrSubMode(layoutMode.ModeName, out Zalbevan.PluginMode _))
                {
                    modesToRemove.Add(layoutMode.ModeName);
                }
            }
            // This pass drops modes the plugin knows but that have sub-modes, matching the
            // leaf-only rule above; it never overlaps the previous pass, which took only unknown
            // names.
            foreach (EvteFen.ProfileLayoutMode layoutMode in layout.LayoutModes)
            {
                if (plugin.TryGetModeOrSubMode(layoutMode.ModeName, out Zalbevan.PluginMode pluginMode) && pluginMode.HasSubModes)
                {
                    modesToRemove.Add(layoutMode.ModeName);
                }
            }
        }
        // A profile without a native plugin keeps only the default mode, matched ignoring case.
        if (!profile.HasNativePlugin)
        {
            foreach (EvteFen.ProfileLayoutMode layoutMode in layout.LayoutModes)
            {
                if (!layoutMode.ModeName.EqualsNoCase(ServiceStrings.DefaultModeName))
                {
                    modesToRemove.Add(layoutMode.ModeName);
                }
            }
        }

        // Modified is set for each collected name even if RemoveAll finds nothing; RemoveAll drops
        // every mode whose name matches ignoring case.
        foreach (string modeName in modesToRemove)
        {
            modified = true;
            layout.LayoutModes.RemoveAll(new System.Predicate<EvteFen.ProfileLayoutMode>(layoutMode => layoutMode.ModeName.EqualsNoCase(modeName)));
        }

        // RemoveExactAction returns a count, so any removed blank action marks the profile
        // modified.
        modified |= layout.RemoveExactAction("BlankAction") > 0;
        modified |= ConvertLegacyProfileActions(profile);
        return modified;
    }

    private bool ConvertLegacyProfileActions(EvteFen.ApplicationProfile profile)
    {
        // The non-short-circuit | makes sure the adjustments are converted even when the commands
        // already reported a change.
        return this.ConvertLegacyProfileActions(profile, profile.ProfileCommands) | this.ConvertLegacyProfileActions(profile, profile.ProfileAdjustments);
    }

    /// <summary>
    /// Wraps every action that is not yet a legacy profile action in a legacy copy, and has
    /// ReplaceAction point references from the old name to the new one. Deletion and insertion wait
    /// until enumeration ends, since both change the list being iterated. Example: two plain
    /// actions and one legacy action give two deletions and two additions, and the legacy action is
    /// left alone. Returns true if any action was converted.
    /// </summary>
    private bool ConvertLegacyProfileActions(EvteFen.ApplicationProfile profile, System.Collections.Generic.List<EvteFen.ApplicationAction> actions)
    {
        bool modified = false;
        System.Collections.Generic.List<string> removedActionNames = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<EvteFen.ApplicationAction> addedActions = new System.Collections.Generic.List<EvteFen.ApplicationAction>();

        foreach (EvteFen.ApplicationAction action in actions)
        {
            if (action.IsLegacyProfileAction)
            {
                continue;
            }
            EvteFen.ApplicationAction legacyAction = global::EvteFen.ApplicationAction.CreateLegacyProfileAction(action);
            removedActionNames.Add(action.Name);
            addedActions.Add(legacyAction);
            profile.ReplaceAction(action.Name, legacyAction.Name);
            modified = true;
        }
        foreach (string actionName in removedActionNames)
        {
            profile.DeleteProfileAction(actionName, actions);
        }
        foreach (EvteFen.ApplicationAction addedAction in addedActions)
        {
            profile.AddProfileAction(addedAction, false, actions);
        }
        return modified;
    }
}
