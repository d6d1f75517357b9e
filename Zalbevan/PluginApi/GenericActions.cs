namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The actions of the generic plugin, which every profile has: keys, pauses, macros (the
    /// profile's own commands and adjustments), page, workspace and folder changes, haptics, and
    /// activating a plugin's application. The service runs most of them itself; the generic
    /// plugin declares them.
    /// </summary>
    public static class GenericActions
    {
        public const String PluginName = global::EvteFen.ServiceStrings.GenericPluginName;

        public const String DesktopSuperGroupName = "Desktop";

        public const String NavigationSuperGroupName = "Navigation";

        public const String MacroSuperGroupName = "Macros";

        public const String MidiSuperGroupName = "MIDI";

        public const String MacroName = global::EvteFen.ServiceStrings.Macro;

        /// <summary>
        /// A profile's own command (macro); its parameter names it.
        /// </summary>
        public const String CommandName = global::EvteFen.ServiceStrings.Command;

        /// <summary>
        /// A profile's own adjustment (macro adjustment); its parameter names it.
        /// </summary>
        public const String AdjustmentName = global::EvteFen.ServiceStrings.CommandAdjustment;

        /// <summary>
        /// The generic plugin's macro action, which ApplicationProfileMacro.GetActionName gives the
        /// macro's name as its parameter (Generic___MacroCommand___name), as ActionExecutor reads it.
        /// </summary>
        public const String MacroCommandName = PluginName + ActionString.PluginNamePartSeparator + global::EvteFen.ServiceStrings.MacroCommand;

        public const String MacroAdjustmentName = PluginName + ActionString.PluginNamePartSeparator + global::EvteFen.ServiceStrings.MacroAdjustment;

        /// <summary>
        /// Waits the parameter's milliseconds (between the steps of a macro).
        /// </summary>
        public const String CommandPauseName = CommonStrings.GenericSleepName;

        public const String HapticName = global::EvteFen.ServiceStrings.HapticName;

        public const String KeyboardKeyName = "KeyboardKey";

        public const String GenericFolderActionName = "OpenFolder";

        public const String PageChangeName = global::EvteFen.ServiceStrings.DeviceChangePageKey;

        public const String WorkspaceChangeName = global::EvteFen.ServiceStrings.WorkspaceAction;

        /// <summary>
        /// Activates (or starts) the application of the plugin named by the parameter.
        /// </summary>
        public const String ActivatePluginApplicationName = "ActivatePluginApplication";

        private const Char ParameterSeparator = '/';

        private static Func<IEnumerable<PluginInfo>> _getActivatablePlugins;

        private static readonly PluginAction[] Actions = new[]
        {
            new PluginAction(true, KeyboardKeyName, "Keyboard Key", "Sends a key with modifiers", null, true, false, null, DesktopSuperGroupName, DeviceType.All),
            new PluginAction(true, CommandPauseName, "Pause", "Waits before the next step of a macro", null, true, false, null, MacroSuperGroupName, DeviceType.All),
            new PluginAction(true, CommandName, "Command", "Runs a command of the profile", null, true, false, null, MacroSuperGroupName, DeviceType.All),
            new PluginAction(false, AdjustmentName, "Adjustment", "Turns an adjustment of the profile", null, true, false, null, MacroSuperGroupName, DeviceType.All),
            new PluginAction(true, CommonStrings.GenericProfileActionName, "Profile Action", "Runs an action the profile made from a template", null, true, false, null, DesktopSuperGroupName, DeviceType.All),
            new PluginAction(true, CommonStrings.GenericMacroCommandName, "Macro", "Runs a macro", MacroName, true, false, null, MacroSuperGroupName, DeviceType.All),
            new PluginAction(false, CommonStrings.GenericMacroAdjustment, "Macro Adjustment", "Turns a macro adjustment", MacroName, true, false, null, MacroSuperGroupName, DeviceType.All),
            new PluginAction(true, PageChangeName, "Change Page", "Opens a page (mode/workspace/page)", null, true, false, null, NavigationSuperGroupName, DeviceType.All),
            new PluginAction(true, WorkspaceChangeName, "Change Workspace", "Opens a workspace (mode/workspace)", null, true, false, null, NavigationSuperGroupName, DeviceType.All),
            new PluginAction(true, GenericFolderActionName, "Open Folder", "Opens a folder of the profile", null, true, false, null, NavigationSuperGroupName, DeviceType.All),
            new PluginAction(true, HapticName, "Haptic", "Plays a haptic waveform", null, true, false, null, DesktopSuperGroupName, DeviceType.All),
            new PluginAction(true, ActivatePluginApplicationName, "Activate Application", "Activates or starts a plugin's application", "Applications", true, false, null, DesktopSuperGroupName, DeviceType.All),
        }
        // The generic actions the service runs itself once it finds them here (ActionExecutor, the device states' fallbacks).
        .Concat(new[]
        {
            CommonStrings.GenericPageActionGoToNextPage, CommonStrings.GenericPageActionGoToPreviousPage, CommonStrings.GenericPageActionGoToFirstPage, CommonStrings.GenericPageActionGoToLastPage,
            CommonStrings.GenericPageActionBack, CommonStrings.DynamicFolderBack, CommonStrings.GenericProfileModeAction, CommonStrings.GenericZalbevanAppAction, CommonStrings.GenericConfigurationAction,
            CommonStrings.GenericLockUnlockActionName, CommonStrings.GenericUnlockAppName, CommonStrings.GenericLockDefaultAppName, CommonStrings.GenericFollowAppName,
            CommonStrings.GenericDeviceMacroName, CommonStrings.GenericDeviceMacroCommandName, "Keyboard.Mode",
        }.Select(name => new PluginAction(true, name, null, null, null, true, false, null, NavigationSuperGroupName, DeviceType.All)))
        .Concat(new[] { CommonStrings.GenericDeviceMacroAdjustment, CommonStrings.GenericDeviceMacroAdjustmentDescending }
            .Select(name => new PluginAction(false, name, null, null, null, true, false, null, MacroSuperGroupName, DeviceType.All)))
        .ToArray();

        /// <summary>
        /// Gives the generic actions the plugins whose applications can be activated.
        /// </summary>
        public static void Init(Func<IEnumerable<PluginInfo>> getActivatablePlugins) => _getActivatablePlugins = getActivatablePlugins;

        public static PluginAction[] GetActions(Boolean isCommand) => Actions.Where(a => a.IsCommand == isCommand).ToArray();

        /// <summary>
        /// The parameters an action offers; null for actions whose parameter is typed in.
        /// </summary>
        public static PluginActionParameter[] GetActionParameters(String actionName)
        {
            if (String.Equals(actionName, ActivatePluginApplicationName, StringComparison.OrdinalIgnoreCase))
            {
                return (_getActivatablePlugins?.Invoke() ?? Enumerable.Empty<PluginInfo>())
                    .Select(p => new PluginActionParameter(p.Name, p.DisplayName, "Applications"))
                    .ToArray();
            }

            return null;
        }

        /// <summary>
        /// True for a generic command without group (the ones shown on their own).
        /// </summary>
        public static Boolean IsEmptyGroupNameCommand(String actionName)
        {
            var name = new ActionString(actionName);
            return (String.IsNullOrEmpty(name.PluginName) || String.Equals(name.PluginName, PluginName, StringComparison.OrdinalIgnoreCase))
                && Actions.Any(a => a.IsCommand && String.IsNullOrEmpty(a.GroupName) && String.Equals(a.Name, name.ActionName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Splits "mode/workspace".
        /// </summary>
        public static Boolean TrySplitWorkspaceChangeParameter(String actionParameter, out String modeName, out String workspaceName)
        {
            modeName = null;
            workspaceName = null;
            var parts = actionParameter?.Split(ParameterSeparator);
            if (parts == null || parts.Length != 2 || parts.Any(String.IsNullOrEmpty))
            {
                return false;
            }

            modeName = parts[0];
            workspaceName = parts[1];
            return true;
        }

        /// <summary>
        /// Splits "mode/workspace/page", or "mode/page" in the current workspace.
        /// </summary>
        public static Boolean TrySplitPageChangeParameter(String actionParameter, String currentWorkspaceName, out String modeName, out String workspaceName, out String pageName)
        {
            modeName = null;
            workspaceName = null;
            pageName = null;
            var parts = actionParameter?.Split(ParameterSeparator);
            if (parts == null || parts.Any(String.IsNullOrEmpty))
            {
                return false;
            }

            switch (parts.Length)
            {
                case 3:
                    modeName = parts[0];
                    workspaceName = parts[1];
                    pageName = parts[2];
                    return true;
                case 2:
                    modeName = parts[0];
                    workspaceName = currentWorkspaceName;
                    pageName = parts[1];
                    return true;
                default:
                    return false;
            }
        }
    }
}
