namespace Zalbevan
{
    using System;

    /// <summary>
    /// Names shared by the service and the plugin API: the generic plugin and its actions, group separators,
    /// assemblies, folders and files. Values written in plain sight in the program are used as they are; the
    /// others are plain names.
    /// </summary>
    public static class CommonStrings
    {
        public const String GenericPluginName = EvteFen.ServiceStrings.GenericPluginName;

        /// <summary>Joins group names into a path: "Audio" + separator + "Mix" is the subgroup Mix of Audio.</summary>
        public const String SubgroupSeparator = "###";

        public const String EmptyGroupDisplayName = "";

        /// <summary>The first characters of the name of a profile action that holds in all applications.</summary>
        public const String ProfileActionGlobalProperty = EvteFen.ServiceStrings.ProfileActionGlobalIndicator;

        // Action names of the generic plugin
        public const String CommandActionName = "Command";
        public const String AdjustmentActionName = "Adjustment";
        public const String CommandStartActionName = "CommandStart";
        public const String AdjustmentStartActionName = "AdjustmentStart";
        public const String CommandFolderActionName = "CommandFolder";
        public const String AdjustmentFolderActionName = "AdjustmentFolder";
        public const String FunctionButtonActionName = "FunctionButton";
        public const String ShiftButtonActionName = "ShiftButton";
        // The action that opens a plugin's dynamic folder, as the folder wrapper adds it (PluginWrapperDynamicFolders).
        public const String DynamicFolderActivate = "Button folder";
        public const String DynamicFolderBack = "DynamicFolderBack";
        public const String GenericPageActionGoToPage = EvteFen.ServiceStrings.DeviceChangePageKey;
        public const String GenericPageActionGoToNextPage = "GoToNextPage";
        public const String GenericPageActionGoToPreviousPage = "GoToPreviousPage";
        public const String GenericPageActionGoToFirstPage = "GoToFirstPage";
        public const String GenericPageActionGoToLastPage = "GoToLastPage";
        public const String GenericPageActionBack = "Back";

        // Action names of the generic plugin that the service runs itself (service: ActionExecutor)
        public const String GenericMacroName = EvteFen.ServiceStrings.Macro;
        public const String GenericMacroCommandName = EvteFen.ServiceStrings.MacroCommand;
        public const String GenericMacroAdjustment = EvteFen.ServiceStrings.MacroAdjustment;
        public const String GenericMacroAdjustmentDescending = "MacroAdjustmentDescending";
        public const String GenericDeviceMacroName = "DeviceMacro";
        public const String GenericDeviceMacroCommandName = "DeviceMacroCommand";
        public const String GenericDeviceMacroAdjustment = "DeviceMacroAdjustment";
        public const String GenericDeviceMacroAdjustmentDescending = "DeviceMacroAdjustmentDescending";
        public const String GenericProfileActionName = EvteFen.ServiceStrings.ProfileAction;
        public const String GenericProfileModeAction = "ProfileMode";
        public const String GenericMultiActionName = "MultiAction";
        public const String GenericCancelMultiActionName = "CancelMultiAction";
        public const String GenericLockUnlockActionName = "LockUnlockApplication";
        public const String GenericToggleLockName = "ToggleLock";
        public const String GenericLockAppName = "LockApplication";
        public const String GenericUnlockAppName = "UnlockApplication";
        public const String GenericLockDefaultAppName = "LockDefaultApplication";
        public const String GenericFollowAppName = "FollowActiveApplication";
        public const String GenericActivateAppAction = GenericActions.ActivatePluginApplicationName;
        public const String GenericConfigurationAction = "OpenConfiguration";
        public const String GenericZalbevanAppAction = "OpenZalbevanApplication";
        public const String GenericSleepName = "Sleep";

        // Assemblies whose types the service reads back from its files
        public const String PluginApiAssemblyName = "Zalbevan";
        public const String ZalbevanSharedAssemblyName = "Zalbevan";
        public const String EvteFenAssemblyName = "EvteFen";

        // Folders and files
        public const String DefaultProfileFileName = "Default";
        public const String ZalbevanPackageResourcesDirectoryName = "Localization";
        public const String ZalbevanPackageLocalizationStringsFileExtension = ".xliff";

        // Messages
        public const String UrlIsNotValid = "The URL is not valid";
        public const String UrlArgumentsNotValid = "The URL's arguments are not valid";
    }
}
