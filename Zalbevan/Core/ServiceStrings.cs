/*
 * Holds the string names the service uses with its message server and clients: channels, event
 * names, request parameters, the names of its own plugins, modes and actions, and log and user
 * messages. It also gives predicates that recognise those names. Every name test goes through
 * EqualsNoCase or StartsWithNoCase, so matches ignore case, and each ActionString overload returns
 * false for null before it reads PluginName or ActionName. The adjustment-as-command helpers build
 * on one another: IsAdjustmentAsCommand checks the prefix, TryGetAdjustmentAsCommandActionName
 * cuts the prefix off, and TryExtractAdjustmentAsCommand and ExtractAdjustmentAsCommand hand the
 * cut name back through their ref argument.
 */
namespace EvteFen
{
    using System;
    using Zalbevan;

    /// <summary>
    /// The service's names: message server and channels, the events it sends, request parameters, the names of
    /// its own plugins and actions, and the rules on action names built from them. Values written in plain sight
    /// in the program are used as they are; the others are plain names.
    /// </summary>
    public static partial class ServiceStrings
    {
        // Message server and channels
        public const String MessageServerName = "ZalbevanMessageServer";
        /// <summary>
        /// The plugin management channel name is dotted, while the event sources channel below is
        /// lower case with a hyphen, so the two channel names follow different spelling rules.
        /// </summary>
        public const String PluginManagementChannelName = "Zalbevan.PluginManagementMessageHandler";
        public const String EventSourcesChannelName = "event-sources";

        // Events sent to clients
        public const String PluginLoadedEvent = "plugin-loaded";
        /// <summary>
        /// Several events have two constants, one in kebab case or Pascal case and one with an On
        /// prefix; for plugin loading the values differ by a hyphen, so the two never compare
        /// equal, even ignoring case.
        /// </summary>
        public const String PluginUnloadedEvent = "plugin-unloaded";
        public const String OnPluginLoaded = "PluginLoaded";
        public const String OnPluginUnloaded = "PluginUnloaded";
        /// <summary>
        /// Camel case, unlike the Pascal case of the On... names around it.
        /// </summary>
        public const String PluginStatusChanged = "pluginStatusChanged";
        public const String UnsafePluginAllowRequestedEvent = "unsafe-plugins-allow-requested";
        public const String UnsafePluginAllowedEvent = "unsafe-plugins-status-changed";
        public const String DeveloperModeChanged = "developerModeChanged";
        public const String ParsePluginPackageFileRequest = "parse-plugin-package-file-request";
        public const String OnParsePluginPackageFileRequest = "ParsePluginPackageFileRequest";
        public const String InstallPluginFromMarketplaceRequest = "install-plugin-from-marketplace-request";
        public const String OnInstallPluginFromMarketplaceRequest = "InstallPluginFromMarketplaceRequest";
        /// <summary>
        /// PluginInstallationStartedEvent and OnPluginInstallationStarted hold the identical
        /// string, as do the two Finished constants below, so either name can be used for the same
        /// event.
        /// </summary>
        public const String PluginInstallationStartedEvent = "PluginInstallationStarted";
        public const String PluginInstallationFinishedEvent = "PluginInstallationFinished";
        public const String OnPluginInstallationStarted = "PluginInstallationStarted";
        public const String OnPluginInstallationFinished = "PluginInstallationFinished";
        /// <summary>
        /// The constant name says ApplicationList, but the value is
        /// "ApplicationsToCloseListChanged", the same string as
        /// OnPluginApplicationsToCloseListChanged on the next line.
        /// </summary>
        public const String PluginApplicationListChangedEvent = "ApplicationsToCloseListChanged";
        public const String OnPluginApplicationsToCloseListChanged = "ApplicationsToCloseListChanged";
        public const String OnPluginAdjustmentValueChanged = "PluginAdjustmentValueChanged";
        /// <summary>
        /// The four action editor names here and the four On... names below differ only in the case
        /// of their first letter. An EqualsNoCase comparison therefore treats each pair as equal,
        /// while an ordinal comparison does not.
        /// </summary>
        public const String ActionEditorListboxItemsChanged = "ActionEditorListboxItemsChanged";
        public const String ActionEditorControlsInvalidated = "ActionEditorControlsInvalidated";
        public const String ActionEditorControlValueChanged = "ActionEditorControlValueChanged";
        public const String ActionEditorControlPropertyValueChanged = "ActionEditorControlPropertyValueChanged";
        public const String OnActionEditorListboxItemsChanged = "actionEditorListboxItemsChanged";
        public const String OnActionEditorControlsInvalidated = "actionEditorControlsInvalidated";
        public const String OnActionEditorControlValueChanged = "actionEditorControlValueChanged";
        public const String OnActionEditorControlPropertyValueChanged = "actionEditorControlPropertyValueChanged";
        public const String ProfileActionEditorStarted = "ProfileActionEditorStarted";
        /// <summary>
        /// The event source names use a slash between the object and what happened to it, unlike
        /// the hyphenated event names above.
        /// </summary>
        public const String EventSourcesEventSourceArrivedEvent = "event-source/arrived";
        public const String EventSourcesEventSourceModifiedEvent = "event-source/modified";
        public const String EventSourcesEventSourceDepartedEvent = "event-source/departed";
        public const String EventSourcesEventRaisedEvent = "event/raised";

        // Request parameters
        public const String Id = "id";
        public const String PackageId = "packageId";
        public const String PackageName = "packageName";
        public const String PluginName = "pluginName";
        public const String CloudPluginId = "cloudPluginId";
        public const String DisplayName = "displayName";
        public const String Description = "description";
        public const String Cancel = "cancel";
        public const String CloseRequired = "closeRequired";
        /// <summary>
        /// The constant is named ActionGroupIndex, but the parameter it names is just "index".
        /// </summary>
        public const String ActionGroupIndex = "index";
        public const String PixelCount = "pixelCount";
        public const String DebossRimPixelCount = "debossRimPixelCount";
        public const String BezelPixelCount = "bezelPixelCount";

        // Plugins
        public const String GenericPluginName = "Generic";
        /// <summary>
        /// GetDefaultPluginName picks one of these two by platform, but IsDefaultPluginName accepts
        /// both on any platform.
        /// </summary>
        public const String DefaultPluginNameMac = "DefaultMac";
        public const String DefaultPluginNameWin = "DefaultWin";
        public const String ServicePluginName = "Service";
        /// <summary>
        /// The values of MacroCommandPluginName and MacroAdjustmentPluginName equal MacroCommand
        /// and MacroAdjustment further down. The plugin name constants and the action name
        /// constants therefore hold the same text.
        /// </summary>
        public const String MacroCommandPluginName = "MacroCommand";
        public const String MacroAdjustmentPluginName = "MacroAdjustment";
        public const String MetaTranscriptionDemoPluginName = "MetaTranscriptionDemo";
        public const String TwitchDemoPluginName = "TwitchDemo";
        public const String YouTubeDemoPluginName = "YouTubeDemo";
        public const String MoodleDemoPluginName = "MoodleDemo";
        public const String OneClickInstallPluginName = "OneClickInstall";
        public const String GitHubReleasePluginName = "GitHubRelease";
        public const String LogiConnectPluginName = "LogiConnect";
        public const String DebugPluginName = "Debug";
        public const String LocalWebServerStreamingPluginName = "LocalWebServerStreaming";
        public const String TemplatePluginName = "Template";
        public const String PluginLocalizationTesting = "PluginLocalizationTesting";

        // Actions, modes and groups
        public const String DefaultModeName = "Default";
        public const String HomeModeName = "Home";
        /// <summary>
        /// IsMacroAction accepts these four action names, ignoring case.
        /// </summary>
        public const String Macro = "Macro";
        public const String MacroAction = "MacroAction";
        public const String MacroCommand = "MacroCommand";
        public const String MacroAdjustment = "MacroAdjustment";
        public const String Command = "Command";
        public const String CommandAdjustment = "CommandAdjustment";
        /// <summary>
        /// Lower case with an underscore. AddonTag below is defined as this same constant, so the
        /// two always hold the same text.
        /// </summary>
        public const String ProfileAction = "profile_action";
        public const String WorkspaceAction = "Workspace";
        public const String DeviceChangePageKey = "ChangePage";
        public const String DeviceEncoderPageChangeFormat = "ChangeEncoderPage";
        public const String DeviceWheelPageChangeFormat = "ChangeWheelPage";
        public const String DeviceLockAction = "Lock";
        public const String DynamicButtonPageAction = "DynamicButtonPage";
        public const String DynamicFolderAction = "dynamic_folder_execute";
        public const String ActionReference = "ActionReference";
        public const String AdjustmentAsCommand = "AdjustmentAsCommand";
        public const String AdjustmentAsCommandFolder = "AdjustmentAsCommandFolder";
        public const String GenericButtonActionId = "GenericButton";
        public const String GenericActionsGroupName = "Generic Actions";
        public const String HapticName = "Haptic";
        public const String ConstantIntegerName = "ConstantInteger";
        public const String AxisStatusName = "AxisStatus";
        public const String AddonTag = ProfileAction;
        public const String ProfileActionGlobalIndicator = "$";
        public const String ProfileActionSuperGroupSeparator = "/";

        // Messages
        public const String PluginMetadataReadingFailedFor = "Failed to read plugin metadata for ";
        public const String InvalidCharactersInPluginName = ": the plugin name has invalid characters";
        public const String PluginMetadataReplacedBy = ": replaced by ";
        public const String PluginMetadataWithinServiceDirectory = " within the service directory";
        public const String PluginMetadataFileNotRead = ": the metadata file cannot be read";
        public const String FailedToParsePluginPackageFile = "Failed to parse the plugin package file";
        public const String UnableCreateAction = "Unable to create the action";
        public const String ErrorLocatingActionParameters = "Cannot locate the action parameters";
        public const String ActionEditorPluginInvalidTemplateAction = "The plugin's template action is not valid";
        public const String ActionListIsNull = "The action list is missing";
        public const String ActionGroupNameIsNull = "The action group name is missing";
        public const String ExecutingNewStartupAction = "Executing new startup action";
        public const String ExecutingNewRegisteredAction = "Executing new registered action";
        public const String UpdateAvailableTitle = "Update available";
        public const String UpdateAvailableMessage = "A new version of the Zalbevan software is available.";

        /// <summary>
        /// A compile-time constant, so ActionString.PluginNamePartSeparator must itself be a const
        /// string. The prefix is 26 characters plus twice the separator's length, and
        /// TryGetAdjustmentAsCommandActionName cuts exactly that many characters from the front of
        /// a matching name.
        /// </summary>
        private const String AdjustmentAsCommandPrefix = AdjustmentAsCommand + ActionString.PluginNamePartSeparator + Command + ActionString.PluginNamePartSeparator;

        // Plugins

        /// <summary>The name of the default plugin of the platform the service runs on.</summary>
        public static String GetDefaultPluginName() => Helpers.IsWindows() ? DefaultPluginNameWin : DefaultPluginNameMac;

        /// <summary>
        /// EqualsNoCase is an extension over String.Equals, so a null name returns false rather
        /// than throwing.
        /// </summary>
        public static Boolean IsGenericPluginName(String pluginName) => pluginName.EqualsNoCase(GenericPluginName);

        /// <summary>
        /// Accepts both platform names wherever the service runs; for example, "defaultwin" is a
        /// default plugin name on a Mac too.
        /// </summary>
        public static Boolean IsDefaultPluginName(String pluginName) => pluginName.EqualsNoCase(DefaultPluginNameMac) || pluginName.EqualsNoCase(DefaultPluginNameWin);

        /// <summary>The service's own plugins: the generic plugin and the default plugins.</summary>
        public static Boolean IsSystemPluginName(String pluginName) => IsGenericPluginName(pluginName) || IsDefaultPluginName(pluginName);

        /// <summary>
        /// A null action string or a null PluginName both give false.
        /// </summary>
        public static Boolean IsGenericPlugin(ActionString actionString) => actionString != null && IsGenericPluginName(actionString.PluginName);

        /// <summary>
        /// Tests the ActionString's PluginName against both platform default names, with the same
        /// null handling as IsGenericPlugin.
        /// </summary>
        public static Boolean IsDefaultPlugin(ActionString actionString) => actionString != null && IsDefaultPluginName(actionString.PluginName);

        /// <summary>
        /// Only the null guard is added here; the comparison itself is ActionString.HasPluginName.
        /// </summary>
        public static Boolean HasPluginName(ActionString actionString, String pluginName) => actionString != null && actionString.HasPluginName(pluginName);

        /// <summary>The name of the application that a plugin brings.</summary>
        public static String MakeApplicationName(String pluginName) => "*" + pluginName;

        // Actions

        public static Boolean IsProfileAction(ActionString actionString) => actionString != null && actionString.ActionName.EqualsNoCase(ProfileAction);

        /// <summary>
        /// Compares only ActionName, never PluginName, against the four macro names; for example,
        /// an action named "macrocommand" matches.
        /// </summary>
        public static Boolean IsMacroAction(ActionString actionString)
            => actionString != null && (actionString.ActionName.EqualsNoCase(Macro) || actionString.ActionName.EqualsNoCase(MacroAction)
                || actionString.ActionName.EqualsNoCase(MacroCommand) || actionString.ActionName.EqualsNoCase(MacroAdjustment));

        // Adjustments used as commands: the adjustment's action name is the action parameter of AdjustmentAsCommand___Command,
        // where the callers read it (see ServiceHelpers.CreateAdjustmentAsCommandActionName).

        public static Boolean IsAdjustmentAsCommand(String actionString) => actionString.StartsWithNoCase(AdjustmentAsCommandPrefix);

        /// <summary>
        /// Unlike the string overload, which needs the full prefix with Command after it, this
        /// overload only tests that PluginName equals AdjustmentAsCommand. A PluginName of
        /// AdjustmentAsCommandFolder does not pass it, because the comparison is for equality, not
        /// for a prefix.
        /// </summary>
        public static Boolean IsAdjustmentAsCommand(ActionString actionString) => actionString != null && actionString.PluginName.EqualsNoCase(AdjustmentAsCommand);

        /// <summary>
        /// True for an exact match of PluginName with AdjustmentAsCommandFolder, ignoring case.
        /// </summary>
        public static Boolean IsAdjustmentAsCommandFolder(ActionString actionString) => actionString != null && actionString.PluginName.EqualsNoCase(AdjustmentAsCommandFolder);

        /// <summary>The adjustment's action name inside an adjustment-as-command name.</summary>
        public static Boolean TryGetAdjustmentAsCommandActionName(String actionString, out String adjustmentActionName)
        {
            // A null string fails StartsWithNoCase and gives null. A string that is exactly the
            // prefix gives an empty, non-null name, so the method then returns true.
            adjustmentActionName = IsAdjustmentAsCommand(actionString) ? actionString.Substring(AdjustmentAsCommandPrefix.Length) : null;
            // The return value is simply whether a name was cut out, so the out value is null
            // exactly when the method returns false.
            return adjustmentActionName != null;
        }

        /// <summary>
        /// A null action string reaches the string overload as null and returns false. Otherwise
        /// the test runs on the text from ActionString.ToString, so the result depends on that text
        /// holding the full name.
        /// </summary>
        public static Boolean TryGetAdjustmentAsCommandActionName(ActionString actionString, out String adjustmentActionName)
            => TryGetAdjustmentAsCommandActionName(actionString?.ToString(), out adjustmentActionName);

        /// <summary>Replaces an adjustment-as-command name by the adjustment's name; false if it is not one.</summary>
        public static Boolean TryExtractAdjustmentAsCommand(ref String actionName)
        {
            // On false the ref argument is left as it was, so callers can pass any action name and
            // read it back unchanged.
            if (TryGetAdjustmentAsCommandActionName(actionName, out var adjustmentActionName))
            {
                // Overwrites the caller's variable with the name that follows the prefix.
                actionName = adjustmentActionName;
                return true;
            }

            return false;
        }

        /// <summary>The adjustment inside an adjustment-as-command action (the action itself otherwise); actionName follows.</summary>
        public static ActionString ExtractAdjustmentAsCommand(ActionString actionString, ref String actionName)
        {
            if (TryGetAdjustmentAsCommandActionName(actionString, out var adjustmentActionName))
            {
                actionName = adjustmentActionName;
                // Returns a new ActionString built from the extracted name, not the one passed in.
                return new ActionString(adjustmentActionName);
            }

            // The same instance comes back when there is no match, and actionName is not touched
            // in that case.
            return actionString;
        }
    }
}
