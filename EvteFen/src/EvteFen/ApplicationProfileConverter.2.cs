/*
 * Wraps derived Load and Unload hooks so that any exception is traced with the converter's type
 * name and reported as false. It also rewrites an application profile to target the default
 * application and default plugin. In that rewrite, the old native plugin moves to the additional
 * plugin list and the root layout mode and macro modes become "Default". Each press-or-rotate
 * control action and each macro action list entry passes through TryConvertAction. Static helpers
 * offer the same page, macro-mode and action-list conversions without an instance. ConvertProfile
 * is the override point and returns false in the base.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using EvteFen = global::Zalbevan.EvteFen;

    public abstract partial class ApplicationProfileConverter
    {
        /// <summary>
        /// Taken from the runtime type in the constructor, so a derived converter is traced under
        /// its own class name.
        /// </summary>
        private readonly String m_strName;
        /// <summary>
        /// Stays null until DoLoad assigns it; GetPlugin and ConvertToDefaultProfile dereference
        /// it.
        /// </summary>
        private Zalbevan.EvteFen m_EvteFen;
        private Boolean m_boSilentMode;

        protected String Name => m_strName;

        protected EvteFen EvteFen
        {
            get => m_EvteFen;
            private set => m_EvteFen = value;
        }

        protected Boolean SilentMode
        {
            get => m_boSilentMode;
            private set => m_boSilentMode = value;
        }

        public ApplicationProfileConverter()
        {
            // GetType returns the concrete derived type here, not this abstract class.
            m_strName = this.GetType().Name;
        }

        /// <summary>
        /// The host must be set before Load runs, because derived Load code and GetPlugin read
        /// EvteFen.
        /// </summary>
        public Boolean DoLoad(Zalbevan.EvteFen evteFen)
        {
            // The assignment sits inside the try so that a throwing derived Load gives false
            // instead of propagating.
            try
            {
                this.EvteFen = evteFen;

                return this.Load();
            }
            catch (Exception ex)
            {
                Tracer.Error("Exception thrown while loading converter '" + this.Name + "'.", ex);

                return false;
            }
        }

        /// <summary>
        /// Unload exceptions are traced and turned into false in the same way; the host reference
        /// is left in place.
        /// </summary>
        public Boolean DoUnload()
        {
            try
            {
                return this.Unload();
            }
            catch (Exception ex)
            {
                Tracer.Error("Exception thrown while unloading converter '" + this.Name + "'.", ex);

                return false;
            }
        }

        /// <summary>
        /// Defaults to success, so a converter with nothing to prepare loads without overriding
        /// this.
        /// </summary>
        protected virtual Boolean Load()
        {
            return true;
        }

        protected virtual Boolean Unload()
        {
            return true;
        }

        /// <summary>
        /// The base converts nothing and reports false; derived converters override this.
        /// </summary>
        protected virtual Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, String profileDirectoryPath)
        {
            return false;
        }

        /// <summary>
        /// Returns null when the plugin manager has no plugin with this name, so callers must check
        /// the result.
        /// </summary>
        protected Plugin GetPlugin(String pluginName)
        {
            if (!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
            {
                return null;
            }

            return plugin;
        }

        /// <summary>
        /// Fails, leaving the profile untouched, when the layout is not a ProfileLayout20 or its
        /// first mode is not a ProfileLayoutMode20. Only that first, root mode's pages and the
        /// layout's two navigator pages are converted. On success it stamps the modification time
        /// and returns true.
        /// </summary>
        protected Boolean ConvertToDefaultProfile(ApplicationProfile profile)
        {
            if (!(profile.Layout is ProfileLayout20 layout))
            {
                Tracer.Warning("Application profile does not have a layout.");

                return false;
            }

            var mode = (layout.LayoutModes[0] as ProfileLayoutMode20);
            if (mode == null)
            {
                Tracer.Warning("Could not find root profile layout mode.");

                return false;
            }

            // Read before any profile field changes, so a failure in this call leaves the profile
            // as it was.
            var applicationName = this.EvteFen.ProfileManager.GetDefaultApplicationName();

            // Add previous plugin to additional plugins.

            String pluginName = null;

            // The old native plugin name must be captured here, because it is overwritten with the
            // default plugin name just below.
            if (!profile.NativePluginName.IsNullOrEmpty())
            {
                pluginName = profile.NativePluginName;
            }

            profile.ApplicationName = applicationName;
            profile.NativePluginName = ServiceStrings.GetDefaultPluginName();

            // ContainsNoCase keeps a case-variant duplicate out: with native "Foo" and additional
            // list ["foo"], nothing is added.
            if (!pluginName.IsNullOrEmpty() && !profile.AdditionalNativePluginNames.ContainsNoCase(pluginName))
            {
                profile.AdditionalNativePluginNames.Add(pluginName);
            }

            // Ensure that the new default plugin is not an additional plugin as well.

            if (profile.AdditionalNativePluginNames.ContainsNoCase(profile.NativePluginName))
            {
                // Without this, the new default plugin could stay listed as both native and
                // additional if the profile already carried it as an additional plugin.
                profile.AdditionalNativePluginNames.RemoveNoCase(profile.NativePluginName);
            }

            // Remove then Add leaves "Default" at the end of the list; macros without the default
            // mode name are unchanged.
            void ConvertMacro(ApplicationProfileMacro macro) {
                if (macro.SupportedModes.ContainsNoCase(ServiceStrings.DefaultModeName)) {
                    macro.SupportedModes.RemoveNoCase(ServiceStrings.DefaultModeName);
                    macro.SupportedModes.Add("Default");
                }
            }

            // A null list is skipped; entries that TryConvertAction rejects stay as they were.
            void ConvertActions(List<String> actions) {
                if (actions != null) {
                    for (var i = 0; i < actions.Count; i++) {
                        if (TryConvertAction(actions[i], out var convertedString)) {
                            actions[i] = convertedString;
                        }
                    }
                }
            }

            // Change layout init mode.

            mode.ModeName = "Default";

            // Convert layout navigator.

            ConvertPageControls(layout.RoundPage);
            // The round and square pages belong to the layout rather than to a mode, so they are
            // converted once here.
            ConvertPageControls(layout.SquarePage);

            // Convert layout pages.

            foreach (var touchPage in mode.TouchPages) {
                // Only the root mode's touch and encoder pages are visited; any later entries in
                // LayoutModes are left as they are.
                ConvertPageControls(touchPage);
            }

            foreach (var encoderPage in mode.EncoderPages) {
                ConvertPageControls(encoderPage);
            }

            // Convert macros.

            foreach (var macroCommandBase in profile.MacroCommands) {
                ConvertMacro(macroCommandBase);

                // A single command holds one action list and a multi command one per state;
                // continue skips the multi-command test once matched.
                if (macroCommandBase is ApplicationProfileMacroCommand macroCommand) {
                    ConvertActions(macroCommand.Actions);
                    continue;
                }

                if (macroCommandBase is ApplicationProfileMacroMultiCommand multiCommand) {
                    foreach (var state in multiCommand.States) {
                        ConvertActions(state.Actions);
                    }
                }
            }

            foreach (var macroAdjustment in profile.MacroAdjustments) {
                // Adjustments carry four separate action lists, each converted independently
                // below.
                ConvertMacro(macroAdjustment);

                ConvertActions(macroAdjustment.ActionsBefore);
                ConvertActions(macroAdjustment.ActionsLeft);
                ConvertActions(macroAdjustment.ActionsRight);
                ConvertActions(macroAdjustment.ActionsReset);
            }

            // Reached only on the success path, so failed conversions leave the timestamp
            // unchanged.
            profile.LastModifiedTimeUtc = DateTime.UtcNow;

            return true;
        }

        /// <summary>
        /// Appends one CRLF-terminated line with UTC time, converter name and software version; a
        /// null history is treated as empty, and the result is always true.
        /// </summary>
        private Boolean AddConversionHistoryLine(ApplicationProfile profile)
        {
            var history = profile.ConversionHistory ?? "";

            history += $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {Name} {Helpers.ZalbevanSoftwareVersion}\r\n";

            profile.ConversionHistory = history;

            return true;
        }

        /// <summary>
        /// Only the PressOrRotate action of each control is considered; controls with no action or
        /// an unconvertible one keep their current action.
        /// </summary>
        internal static void ConvertPageControls<T>(ProfileLayoutPage<T> page) where T : ProfileLayoutControl
        {
            foreach (var control in page.Controls)
            {
                var action = control.GetAction(DeviceControlActionType.PressOrRotate);

                if (action == null || !TryConvertAction(action, out var convertedAction))
                {
                    continue;
                }

                control.SetAction(DeviceControlActionType.PressOrRotate, convertedAction);
            }
        }

        /// <summary>
        /// Static counterpart of the local ConvertMacro in ConvertToDefaultProfile, with the same
        /// remove-then-append behaviour.
        /// </summary>
        internal static void ConvertMacroModes(ApplicationProfileMacro macro) {
            if (macro.SupportedModes.ContainsNoCase(ServiceStrings.DefaultModeName)) {
                macro.SupportedModes.RemoveNoCase(ServiceStrings.DefaultModeName);
                macro.SupportedModes.Add("Default");
            }
        }

        /// <summary>
        /// Rewrites the list in place; a null list is ignored.
        /// </summary>
        internal static void ConvertActionList(List<String> actions)
        {
            if (actions == null) {
                return;
            }

            for (var i = 0; i < actions.Count; i++) {
                if (!TryConvertAction(actions[i], out var convertedString)) {
                    continue;
                }

                actions[i] = convertedString;
            }
        }

        /// <summary>
        /// Only actions whose parameter starts with Mode=Imported_ are converted, compared without
        /// regard to case. The new parameter is "Mode=" plus the text after the Mode=Imported_
        /// prefix. For example, "Mode=Imported_A" gives "Mode=A". Any other action
        /// gives false and a null output.
        /// </summary>
        internal static Boolean TryConvertAction(String actionString, out String convertedString)
        {
            // The do/while(false) lets each failed check break to the single exit below that nulls
            // the output.
            do {
                var action = new ActionString(actionString);
                if (!action.HasParameter) {
                    break;
                }

                if (!action.ActionParameter.StartsWithNoCase("Mode=Imported_"))
                {
                    break;
                }

                // Plugin and action names are carried over unchanged; only the parameter is
                // rebuilt.
                convertedString = ActionString.ToString(action.PluginName, action.ActionName, "Mode=" + action.ActionParameter.Substring("Mode=Imported_".Length));

                return true;
            }
            while (false);

            convertedString = null;

            return false;
        }
    }
}
