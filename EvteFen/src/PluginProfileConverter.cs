/*
 * Brings an application profile in line with the current default plugin and returns whether
 * anything changed. The result starts from what `profile.Fix` reports, and each later step can
 * only set it to true. The steps run in this order: it renames the legacy plugin and application
 * names, makes sure the default plugin is listed, and syncs the layout modes with the native
 * plugin's leaf modes. It then removes explicit `HostApplication` actions and rewrites profile
 * commands and adjustments as legacy profile actions.
 */
using System;
using System.Collections.Generic;

using Zalbevan;
using EvteFen;

internal sealed class PluginProfileConverter : ApplicationProfileConverter
{
    protected override Boolean ConvertProfile(SupportedApplicationInfo supportedApp, ApplicationProfile profile, String profileAssemblyName)
    {
        var modifiedProfile = profile.Fix(supportedApp);

        var defaultPluginName = ServiceStrings.GetDefaultPluginName();
        var layout = profile.Layout;

        // The legacy name to migrate away from is picked by the platform check, so only one of the
        // two legacy constants is handled per run.
        var defaultPluginNameLegacy = Helpers.IsWindows() ? ServiceStrings.DefaultPluginNameMac : ServiceStrings.DefaultPluginNameWin;

        // Rename native plugin if it's using the old name
        if (profile.NativePluginName.EqualsNoCase(defaultPluginNameLegacy))
        {
            profile.NativePluginName = defaultPluginName;

            modifiedProfile = true;
        }

        // If additionalNativePluginName contain the legacy default name, remove it from the list
        if (profile.AdditionalNativePluginNames.ContainsNoCase(defaultPluginNameLegacy))
        {
            // Removal is case-insensitive, matching the `ContainsNoCase` test above.
            profile.AdditionalNativePluginNames.RemoveNoCase(defaultPluginNameLegacy);
            modifiedProfile = true;
        }

        // Add the default plugin name to additionalNativePluginName if it's not already there
        if (!profile.HasPlugin(defaultPluginName))
        {
            profile.AdditionalNativePluginNames.Add(defaultPluginName);
            modifiedProfile = true;
        }

        // Rename the application name accordingly
        var appName = ServiceStrings.MakeApplicationName(defaultPluginNameLegacy);
        // Only an application name built from the legacy plugin name is rewritten; custom names
        // are kept.
        if (profile.ApplicationName.EqualsNoCase(appName))
        {
            profile.ApplicationName = ServiceStrings.MakeApplicationName(defaultPluginName);
            modifiedProfile = true;
        }

        // Remove unused (none existing) layout modes
        var layoutModeNamesToRemove = new List<String>();

        if (profile.HasNativePlugin && EvteFen.PluginManager.TryGetPlugin(profile.NativePluginName, out var nativePlugin))
        {
            // Add sub-mode if they are missing
            foreach (var mode in nativePlugin.GetFlatModes())
            {
                // Modes with sub-modes are skipped here and removed further down, so the layout
                // ends up holding only leaf modes.
                if (mode.HasSubModes)
                {
                    continue;
                }

                if (profile.Layout.TryGetLayoutMode(mode.Name, out _))
                {
                    continue;
                }

                modifiedProfile = true;
                Tracer.Trace($"Profile layout is missing mode '{mode.Name}'; adding to profile");
                // The new layout mode records its parent so the sub-mode hierarchy is kept.
                profile.Layout.CreateLayoutMode(profile.DeviceType, mode.Name).ParentModeName = mode.ParentName;
            }

            PluginMode existingMode = default;
            foreach (var layoutMode in layout.LayoutModes)
            {
                // A layout mode that matches neither a mode nor a sub-mode of the plugin is
                // removed.
                if (!nativePlugin.TryGetModeOrSubMode(layoutMode.ModeName, out existingMode))
                {
                    layoutModeNamesToRemove.Add(layoutMode.ModeName);
                }
            }

            PluginMode modeOrSubMode = default;
            foreach (var layoutMode in layout.LayoutModes)
            {
                if (!nativePlugin.TryGetModeOrSubMode(layoutMode.ModeName, out modeOrSubMode))
                {
                    continue;
                }

                // Leaf modes are kept. A mode that has sub-modes is queued for removal, because
                // its sub-modes get their own layout modes.
                if (!modeOrSubMode.HasSubModes)
                {
                    continue;
                }

                layoutModeNamesToRemove.Add(layoutMode.ModeName);
            }
        }

        // With no native plugin, every layout mode except the default mode is queued for removal.
        if (!profile.HasNativePlugin)
        {
            foreach (var layoutMode in layout.LayoutModes)
            {
                if (!layoutMode.ModeName.EqualsNoCase(ServiceStrings.DefaultModeName))
                {
                    layoutModeNamesToRemove.Add(layoutMode.ModeName);
                }
            }
        }

        // A name may be queued twice, which does no harm: `RemoveAll` matches case-insensitively
        // and a second pass removes nothing. The flag is still set for each queued name.
        foreach (var layoutModeName in layoutModeNamesToRemove)
        {
            modifiedProfile = true;
            layout.LayoutModes.RemoveAll(x => x.ModeName.EqualsNoCase(layoutModeName));
        }

        // Remove any explicit use of the "HostApplication" action
        modifiedProfile |= layout.RemoveExactAction("Zalbevan.HostApplication") > 0;

        // Convert profile action types for older profiles
        modifiedProfile |= this.ConvertLegacyProfileActions(profile);

        return modifiedProfile;
    }

    /// <summary>
    /// The non-short-circuit `|` makes sure adjustments are converted even when commands already
    /// changed something.
    /// </summary>
    private Boolean ConvertLegacyProfileActions(ApplicationProfile profile) => this.ConvertLegacyProfileActions(profile, profile.ProfileCommands) | this.ConvertLegacyProfileActions(profile, profile.ProfileAdjustments);

    /// <summary>
    /// Replaces each action in `actions` that is not yet a legacy profile action with a legacy
    /// copy. References to the old name are redirected across the profile through `ReplaceAction`.
    /// </summary>
    private Boolean ConvertLegacyProfileActions(ApplicationProfile profile, List<ApplicationAction> actions)
    {
        var modifiedProfile = false;
        var actionNamesToRemove = new List<String>();
        var newActions = new List<ApplicationAction>();

        foreach (var action in actions)
        {
            // Actions that are already converted are skipped, so running the conversion again
            // changes nothing.
            if (action.IsLegacyProfileAction)
            {
                continue;
            }

            var actionCopy = ApplicationAction.CreateLegacyProfileAction(action);

            newActions.Add(actionCopy);
            actionNamesToRemove.Add(action.Name);

            profile.ReplaceAction(action.Name, actionCopy.Name);
            modifiedProfile = true;
        }

        // Deletion and addition are deferred until the loop ends, because changing `actions` while
        // enumerating it would throw. All old names are deleted before any copy is added.
        foreach (var actionName in actionNamesToRemove)
        {
            profile.DeleteProfileAction(actionName, actions);
        }

        foreach (var action in newActions)
        {
            profile.AddProfileAction(action, false, actions);
        }

        return modifiedProfile;
    }
}
