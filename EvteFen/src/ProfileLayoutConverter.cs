/*
 * Upgrades a profile whose layout is a `ProfileLayout20` and reports whether it changed anything;
 * any other layout type is returned unchanged as false. It stamps the app's device type on the
 * profile and ensures every mode has a workspace and a valid home workspace. It also fills in
 * setup actions on button wheel pages, pads pages up to the device's control counts, and
 * normalizes macro modes and super group names. The local functions capture `modifiedProfile` and
 * `modeNames` by closure, so their changes feed the single return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalbevan;
using EvteFen;

internal sealed class ProfileLayoutConverter : ApplicationProfileConverter
{
    protected override Boolean ConvertProfile(SupportedApplicationInfo supportedApp, ApplicationProfile profile, String profileAssemblyName)
    {
        var modifiedProfile = false;

        // Convert layout
        if (!(profile.Layout is ProfileLayout20 layout20))
        {
            return modifiedProfile;
        }

        // The device type is set before the control counts below are looked up from
        // `layout20.DeviceType`. This assignment does not set the changed flag.
        profile.DeviceType = supportedApp.DeviceType;
        layout20.DeviceType = supportedApp.DeviceType;

        // Add mode home workspace if missing
        foreach (var layoutMode in profile.Layout.LayoutModes)
        {
            if (!(profile.Layout is ProfileLayout20 newLayout20))
            {
                continue;
            }

            if (!(layoutMode is ProfileLayoutMode20 newLayoutMode20))
            {
                continue;
            }

            if (newLayoutMode20.Workspaces.Count > 0)
            {
                continue;
            }

            // A mode with no workspaces gets one created with a null name.
            newLayout20.CreateWorkspace(newLayoutMode20.ModeName, null);
        }

        // The loop's explicit cast assumes every mode is a `ProfileLayoutMode20`; any other mode
        // type would throw `InvalidCastException`.
        foreach (ProfileLayoutMode20 layoutMode in layout20.LayoutModes)
        {
            // A home workspace counts as valid only if it is named and that name resolves to an
            // existing workspace. Otherwise the first workspace is used, and a mode with none only
            // logs a warning.
            if (!String.IsNullOrEmpty(layoutMode.HomeWorkspaceName) && layoutMode.GetWorkspace(layoutMode.HomeWorkspaceName) != null)
            {
                continue;
            }

            if (layoutMode.Workspaces.Count > 0)
            {
                Tracer.Trace($"LayoutMode '{layoutMode.ModeName}' has no home workspace name; setting current workspace as default");
                layoutMode.HomeWorkspaceName = layoutMode.Workspaces[0].Name;
                modifiedProfile = true;
                continue;
            }

            Tracer.Warning($"LayoutMode '{layoutMode.ModeName}' has no home workspace");
        }

        // Wheel setup button action parameter migration
        foreach (ProfileLayoutMode20 layoutMode20 in layout20.LayoutModes)
        {
            foreach (var wheelPage in layoutMode20.WheelPages)
            {
                // Only `ButtonPage` wheel pages are migrated, and existing parameter values are
                // never overwritten.
                if (!wheelPage.TemplateName.EqualsNoCase("ButtonPage"))
                {
                    continue;
                }

                if (!wheelPage.Parameters.ContainsKey("setupButtonAction"))
                {
                    wheelPage.SetParameter("setupButtonAction", ActionString.ToString("Zalbevan.WheelButtonSetup", null));
                    modifiedProfile = true;
                }

                if (!wheelPage.Parameters.ContainsKey("setupButtonPressedAction"))
                {
                    wheelPage.SetParameter("setupButtonPressedAction", ActionString.ToString("Zalbevan.WheelButtonPressedSetup", null));
                    modifiedProfile = true;
                }
            }
        }

        // The list is built once, and the same instance is assigned to every macro below, so
        // changing one macro's `SupportedModes` list later would change all of them.
        var modeNames = profile.Layout.LayoutModes.Select(x => x.ModeName)
                               .ToList();

        // Convert all macros
        ConvertMacros(profile.MacroCommands);
        ConvertMacros(profile.MacroAdjustments);

        // These lists are scratch buffers reused across pages. Each use clears them, and `ToArray`
        // copies the contents out.
        var buttonControls = new List<ProfileLayoutButton>();
        var encoderControls = new List<ProfileLayoutEncoder>();

        // Add control instances if missing
        CreateMissingControls(layout20.RoundPage, SupportedDevices.GetNumberOfRoundButtons(layout20.DeviceType), buttonControls);
        CreateMissingControls(layout20.SquarePage, SupportedDevices.GetNumberOfSquareButtons(layout20.DeviceType), buttonControls);
        foreach (var layoutMode in layout20.LayoutModes)
        {
            if (!(layoutMode is ProfileLayoutMode20 layoutMode20))
            {
                continue;
            }

            CreateMissingControlsOnPages(layoutMode20.TouchPages, SupportedDevices.GetNumberOfTouchButtons(layout20.DeviceType), buttonControls);
            CreateMissingControlsOnPages(layoutMode20.EncoderPages, SupportedDevices.GetNumberOfEncoders(layout20.DeviceType), encoderControls);
        }

        if (PageNavigationHelper.HasPageNavigationOnTouchPages(layout20))
        {
            foreach (var layoutMode in layout20.LayoutModes)
            {
                // The `as` cast passes null for a mode that is not a `ProfileLayoutMode20`.
                PageNavigationHelper.AddPageNavigationToTouchPages(layout20, layoutMode as ProfileLayoutMode20);
            }
        }

        // Fix macro super group names
        MakeSureOnlySupportedModesAreUsed(profile.MacroCommands);
        MakeSureOnlySupportedModesAreUsed(profile.MacroAdjustments);

        return modifiedProfile;

        void ConvertMacros<T>(List<T> macros)
            where T : ApplicationProfileMacro
        {
            foreach (var macro in macros)
            {
                // Only the count is compared, and a null list gives a null count that never
                // matches. Example: with 3 modes, a macro listing any 3 names is kept, while a
                // macro listing 2 names or none is replaced.
                if (macro.SupportedModes?.Count == modeNames.Count)
                {
                    continue;
                }

                // Replace supported modes with new mode names
                macro.SupportedModes = modeNames;
                modifiedProfile = true;
            }
        }

        void CreateMissingControlsOnPages<TControl, TPage>(List<TPage> pages, Int32 numberOfControls, List<TControl> controls)
            where TControl : ProfileLayoutControl
            where TPage : ProfileLayoutPage<TControl>
        {
            foreach (var page in pages)
            {
                CreateMissingControls(page, numberOfControls, controls);
            }
        }

        void CreateMissingControls<TControl, TPage>(TPage page, Int32 numberOfControls, List<TControl> controls)
            where TControl : ProfileLayoutControl
            where TPage : ProfileLayoutPage<TControl>
        {
            // Pages are only padded, never truncated. Example: a device needing 15 controls on a
            // page holding 12 gives `missingCount` 3, so the 12 existing controls keep their order
            // and 3 new instances are appended.
            var missingCount = numberOfControls - page.Controls.Length;
            if (missingCount <= 0)
            {
                return;
            }

            controls.Clear();
            controls.AddRange(page.Controls);

            for (var i = 0; i < missingCount; i++)
            {
                controls.Add(Helpers.CreateInstance<TControl>());
            }

            page.Controls = controls.ToArray();

            modifiedProfile = true;
        }

        void MakeSureOnlySupportedModesAreUsed<T>(List<T> macros)
            where T : ApplicationProfileMacro
        {
            // This iterates the macros that are passed in.
            foreach (var macro in macros)
            {
                // An empty super group name falls back to the generic macro super group.
                if (macro.SuperGroupName.IsNullOrEmpty())
                {
                    macro.SuperGroupName = GenericActions.MacroSuperGroupName;
                    modifiedProfile = true;
                    continue;
                }

                //Remove ':' from Midi Mode.
                if (macro.SuperGroupName.EqualsNoCase("Midi:"))
                {
                    macro.SuperGroupName = GenericActions.MidiSuperGroupName;
                    modifiedProfile = true;
                }
                else if (macro.SuperGroupName.EqualsNoCase(GenericActions.MidiSuperGroupName))
                {
                    // A name that matches case-insensitively but differs in casing, such as an
                    // all-lowercase form, is rewritten to the constant's exact spelling. An exact
                    // match is left alone so it is not flagged as a change.
                    if (!macro.SuperGroupName.EqualsExactly(GenericActions.MidiSuperGroupName))
                    {
                        macro.SuperGroupName = GenericActions.MidiSuperGroupName;
                        modifiedProfile = true;
                    }
                }
            }
        }
    }
}
