/*
 * Upgrades profiles whose layout is a ProfileLayout20 and leaves other layouts untouched,
 * returning false for them. It copies the device type from the application info, then gives each
 * mode a workspace and a valid home workspace. It fills missing wheel page texts and resets
 * macros' supported modes to the layout's modes. Button and encoder arrays are padded to the
 * device's control counts, page navigation is added, and macro super group names are normalized. A
 * ConversionState passed by ref carries the profile, mode names and modified flag through the
 * static helpers.
 */
using System.Collections.Generic;
using System.Linq;
using Zalbevan;
using EvteFen;

/// <summary>
/// Brings a profile layout up to date: device type, workspaces, wheel page texts, control counts and macro settings.
/// </summary>
internal sealed class ProfileLayout20Upgrader : EvteFen.ApplicationProfileConverter
{
    /// <summary>
    /// Passed by ref to every helper so their writes to Modified reach the caller; a by-value copy
    /// would lose them.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct ConversionState
    {
        /// <summary>
        /// Filled just before FixSupportedModes, which assigns this same list instance to every
        /// macro it resets.
        /// </summary>
        public System.Collections.Generic.List<string> ModeNames;

        public bool Modified;

        public EvteFen.ApplicationProfile Profile;
    }

    protected override bool ConvertProfile(EvteFen.SupportedApplicationInfo applicationInfo, EvteFen.ApplicationProfile profile, string profilePath)
    {
        ProfileLayout20Upgrader.ConversionState state = default;
        state.Profile = profile;
        EvteFen.ProfileLayout20 layout = (state.Profile.Layout as EvteFen.ProfileLayout20);
        if (layout == null)
        {
            return false;
        }
        state.Modified = false;

        // The device type is overwritten unconditionally and does not by itself set Modified.
        state.Profile.DeviceType = applicationInfo.DeviceType;
        layout.DeviceType = applicationInfo.DeviceType;

        // Modes that are not ProfileLayoutMode20 are skipped; a created workspace is not counted
        // as a modification.
        foreach (EvteFen.ProfileLayoutMode mode in state.Profile.Layout.LayoutModes)
        {
            EvteFen.ProfileLayout20 modeLayout = (state.Profile.Layout as EvteFen.ProfileLayout20);
            if (modeLayout != null)
            {
                EvteFen.ProfileLayoutMode20 mode20 = (mode as EvteFen.ProfileLayoutMode20);
                if (mode20 != null && mode20.Workspaces.Count == 0)
                {
                    modeLayout.CreateWorkspace(mode20.ModeName, null);
                }
            }
        }

        foreach (EvteFen.ProfileLayoutMode20 mode in layout.LayoutModes)
        {
            // The home workspace is repaired when its name is empty or does not resolve. It falls
            // back to the first workspace, and with no workspaces only a warning is traced and the
            // name is kept.
            if (string.IsNullOrEmpty(mode.HomeWorkspaceName) || mode.GetWorkspace(mode.HomeWorkspaceName) == null)
            {
                if (mode.Workspaces.Count > 0)
                {
                    Zalbevan.Tracer.Trace($"Home Workspace for {mode.ModeName} is missing! Set home workspace as first found workspace");
                    mode.HomeWorkspaceName = mode.Workspaces[0].Name;
                    state.Modified = true;
                    continue;
                }
                Zalbevan.Tracer.Warning($"Home Workspace for {mode.ModeName} not found");
            }
        }

        foreach (EvteFen.ProfileLayoutMode mode in layout.LayoutModes)
        {
            foreach (EvteFen.ProfileLayoutWheelPage wheelPage in ((EvteFen.ProfileLayoutMode20)mode).WheelPages)
            {
                // Only pages using this template are touched; each text parameter is added
                // independently and existing values are kept.
                if (wheelPage.TemplateName.EqualsNoCase("s4LeftRightBtn"))
                {
                    if (!wheelPage.Parameters.ContainsKey("text1"))
                    {
                        wheelPage.SetParameter("text1", Zalbevan.ActionString.ToString(null, "ToggleLayoutTopLeftActionMacro"));
                        state.Modified = true;
                    }
                    if (!wheelPage.Parameters.ContainsKey("text2"))
                    {
                        wheelPage.SetParameter("text2", Zalbevan.ActionString.ToString(null, "ToggleLayoutTopRightActionMacro"));
                        state.Modified = true;
                    }
                }
            }
        }

        // Mode names are taken after the workspace steps, in layout order, for comparison with
        // each macro's supported modes.
        state.ModeNames = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(state.Profile.Layout.LayoutModes, mode => mode.ModeName));

        FixSupportedModes(state.Profile.MacroCommands, ref state);
        FixSupportedModes(state.Profile.MacroAdjustments, ref state);

        System.Collections.Generic.List<EvteFen.ProfileLayoutButton> buttons = new System.Collections.Generic.List<EvteFen.ProfileLayoutButton>();
        System.Collections.Generic.List<EvteFen.ProfileLayoutEncoder> encoders = new System.Collections.Generic.List<EvteFen.ProfileLayoutEncoder>();

        // Round and square pages belong to the layout and touch and encoder pages to each mode;
        // one buttons list serves as scratch space for all button pages.
        FixPage(layout.RoundPage, global::EvteFen.SupportedDevices.GetNumberOfRoundButtons(layout.DeviceType), buttons, ref state);
        FixPage(layout.SquarePage, global::EvteFen.SupportedDevices.GetNumberOfSquareButtons(layout.DeviceType), buttons, ref state);

        foreach (EvteFen.ProfileLayoutMode mode in layout.LayoutModes)
        {
            EvteFen.ProfileLayoutMode20 mode20 = (mode as EvteFen.ProfileLayoutMode20);
            if (mode20 != null)
            {
                FixPages(mode20.TouchPages, global::EvteFen.SupportedDevices.GetNumberOfTouchButtons(layout.DeviceType), buttons, ref state);
                FixPages(mode20.EncoderPages, global::EvteFen.SupportedDevices.GetNumberOfEncoders(layout.DeviceType), encoders, ref state);
            }
        }
        // Navigation is added to every mode when the helper finds it on touch pages; this step
        // does not set Modified.
        if (global::EvteFen.PageNavigationHelper.HasPageNavigationOnTouchPages(layout))
        {
            foreach (EvteFen.ProfileLayoutMode mode in layout.LayoutModes)
            {
                global::EvteFen.PageNavigationHelper.AddPageNavigationToTouchPages(layout, (mode as EvteFen.ProfileLayoutMode20));
            }
        }
        FixMacroSuperGroups(state.Profile.MacroCommands, ref state);
        FixMacroSuperGroups(state.Profile.MacroAdjustments, ref state);
        return state.Modified;
    }

    /// <summary>
    /// Only counts are compared. With three modes, a macro listing two is reset, while one listing
    /// three different names is kept. A null SupportedModes gives a null count that never equals,
    /// so such macros are always reset.
    /// </summary>
    private static void FixSupportedModes<T>(System.Collections.Generic.List<T> macros, ref ProfileLayout20Upgrader.ConversionState state) where T : EvteFen.ApplicationProfileMacro
    {
        foreach (T macro in macros)
        {
            int? supportedModeCount = macro.SupportedModes?.Count;
            if (supportedModeCount == state.ModeNames.Count)
            {
                continue;
            }
            macro.SupportedModes = state.ModeNames;
            state.Modified = true;
        }
    }

    private static void FixPages<TControl, TPage>(System.Collections.Generic.List<TPage> pages, int controlCount, System.Collections.Generic.List<TControl> controls, ref ProfileLayout20Upgrader.ConversionState state) where TControl : EvteFen.ProfileLayoutControl where TPage : EvteFen.ProfileLayoutPage<TControl>
    {
        foreach (TPage page in pages)
        {
            FixPage(page, controlCount, controls, ref state);
        }
    }

    /// <summary>
    /// Pads a page with default-constructed controls up to controlCount and never truncates.
    /// Example: a count of 8 against 6 controls gives missingCount 2; the scratch list is cleared,
    /// gets the 6 existing controls plus 2 new ones, and ToArray replaces the page's array. Because
    /// of the Clear, reusing one list across pages is harmless.
    /// </summary>
    private static void FixPage<TControl, TPage>(TPage page, int controlCount, System.Collections.Generic.List<TControl> controls, ref ProfileLayout20Upgrader.ConversionState state) where TControl : EvteFen.ProfileLayoutControl where TPage : EvteFen.ProfileLayoutPage<TControl>
    {
        int missingCount = controlCount - page.Controls.Length;
        if (missingCount <= 0)
        {
            return;
        }
        controls.Clear();
        controls.AddRange(page.Controls);
        for (int index = 0; index < missingCount; index++)
        {
            controls.Add(Zalbevan.Helpers.CreateInstance<TControl>(new object[0]));
        }
        page.Controls = controls.ToArray();
        state.Modified = true;
    }

    /// <summary>
    /// An empty super group becomes the macro super group. "Midi" in any case becomes the Midi
    /// super group name. A name equal to that name ignoring case but spelled differently is
    /// rewritten to the exact spelling, and any other name is left alone.
    /// </summary>
    private static void FixMacroSuperGroups<T>(System.Collections.Generic.List<T> macros, ref ProfileLayout20Upgrader.ConversionState state) where T : EvteFen.ApplicationProfileMacro
    {
        foreach (T command in macros)
        {
            if (command.SuperGroupName.IsNullOrEmpty())
            {
                command.SuperGroupName = Zalbevan.GenericActions.MacroSuperGroupName;
                state.Modified = true;
                continue;
            }
            if (command.SuperGroupName.EqualsNoCase("Midi"))
            {
                command.SuperGroupName = Zalbevan.GenericActions.MidiSuperGroupName;
                state.Modified = true;
                continue;
            }
            if (!command.SuperGroupName.EqualsNoCase(Zalbevan.GenericActions.MidiSuperGroupName))
            {
                continue;
            }
            // An exact match needs no change, so Modified stays as it was.
            if (command.SuperGroupName.EqualsExactly(Zalbevan.GenericActions.MidiSuperGroupName))
            {
                continue;
            }
            command.SuperGroupName = Zalbevan.GenericActions.MidiSuperGroupName;
            state.Modified = true;
        }
    }
}
