/*
 * Describes one action that an application offers to the control-panel service, built from a
 * plugin action, a plugin action parameter, a profile action or raw strings. The plugin-based
 * constructors chain down to the string constructor, which builds the full action name and sets
 * the display name and super group. The two CreateLegacyProfileAction factories make a copy with a
 * unique generated parameter and keep the caller's parameter in LegacyProfileActionParameter.
 */
namespace EvteFen
{
    using System;
    using System.Diagnostics;

    [DebuggerDisplay("IsCommand '{IsCommand}' Name '{Name}' Group '{GroupName}'")]
    public class ApplicationAction
    {
        /// <summary>
        /// Prepended to a fresh GUID to form the generated parameter of a legacy profile action, so
        /// each call yields a distinct action name.
        /// </summary>
        public static readonly string LegacyProfileActionParameterPrefix = "LegacyProfileActionParameter";

        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public String GroupName { get; set; }

        public String SuperGroupName { get; set; }

        public Boolean IsCommand { get; set; }

        public Boolean IsDynamicFolderCommand { get; set; }

        public Boolean IsWidget { get; set; }

        public Boolean IsResetCommand { get; set; }

        public String ResetCommandName { get; set; }

        public String ProfileActionType { get; set; }

        public Boolean IsLegacyProfileAction { get; set; }

        public String LegacyProfileActionParameter { get; set; }

        /// <summary>True when the action's name carries a parameter.</summary>
        public Boolean HasParameter => !String.IsNullOrEmpty(new ActionString(this.Name).ActionParameter);

        public Int32 ClickRateLimit { get; set; }

        /// <summary>
        /// Sets the same defaults as the string constructor: an empty super group, a command rather
        /// than an adjustment, and -1 for ClickRateLimit. All other members stay null or false, and
        /// the object-initializer factory below relies on this.
        /// </summary>
        public ApplicationAction()
        {
            this.SuperGroupName = "";
            this.IsCommand = true;
            this.ClickRateLimit = -1;
        }

        /// <summary>
        /// Plugin-level action with no parameter: passes null as the action parameter down the
        /// chain. The reset name is built only when the plugin action has a reset, otherwise it
        /// stays null.
        /// </summary>
        public ApplicationAction(String pluginName, PluginAction pluginAction) : this(
                pluginName,
                pluginAction.Name,
                null,
                pluginAction.DisplayName,
                pluginAction.Description,
                pluginAction.GroupName,
                pluginAction.SuperGroupName,
                pluginAction.IsCommand)
        {
            this.IsWidget = pluginAction.IsWidget;
            this.IsResetCommand = pluginAction.IsResetAction();
            this.ResetCommandName = pluginAction.HasReset
                    ? ActionString.ToString(pluginName, pluginAction.GetResetActionName())
                    : null;
            this.ProfileActionType = pluginAction.ProfileActionType;
        }

        /// <summary>
        /// Parameterized action: the parameter supplies the value, display name, description and
        /// groups, while IsCommand comes from the plugin action.
        /// </summary>
        public ApplicationAction(String pluginName, PluginAction pluginAction, PluginActionParameter pluginActionParameter) : this(
                pluginName,
                pluginAction.Name,
                pluginActionParameter.Value,
                pluginActionParameter.GetDisplayName(pluginAction),
                pluginActionParameter.Description,
                pluginActionParameter.GroupName,
                pluginActionParameter.SuperGroupName,
                pluginAction.IsCommand)
        {
            this.IsWidget = pluginAction.IsWidget;
            this.IsResetCommand = pluginAction.IsResetAction();
            // The reset name carries the same parameter value, so the reset targets the same
            // parameterized instance.
            this.ResetCommandName = pluginAction.HasReset
                    ? ActionString.ToString(pluginName, pluginAction.GetResetActionName(), pluginActionParameter.Value)
                    : null;
            this.ProfileActionType = pluginAction.ProfileActionType;
        }

        /// <summary>
        /// A null group or super group falls back to the plugin action's own; localization,
        /// supported devices and OS are always taken from the plugin action.
        /// </summary>
        public ApplicationAction(String pluginName,
                                 PluginAction pluginAction,
                                 String actionParameter,
                                 String displayName,
                                 String description,
                                 String groupName,
                                 String superGroupName) : this(pluginName,
                pluginAction,
                new PluginActionParameter(
                        actionParameter,
                        displayName,
                        description,
                        groupName ?? pluginAction.GroupName,
                        superGroupName ?? pluginAction.SuperGroupName,
                        pluginAction.Localize,
                        pluginAction.SupportedDevices,
                        pluginAction.SupportedOs
                ))
        {
        }

        public ApplicationAction(String pluginName,
                                 String actionName,
                                 String actionParameter,
                                 String displayName,
                                 String description,
                                 String groupName,
                                 String superGroupName,
                                 Boolean isCommand) : this(
                ActionString.ToString(pluginName, actionName, actionParameter),
                displayName,
                description,
                groupName,
                superGroupName,
                isCommand)
        {
        }

        /// <summary>
        /// Every other constructor ends here. The defaults set first are the same as the
        /// parameterless constructor's, and most of them are overwritten by the arguments.
        /// </summary>
        public ApplicationAction(String name,
                                 String displayName,
                                 String description,
                                 String groupName,
                                 String superGroupName,
                                 Boolean isCommand)
        {
            const String isDynamicFolderName = "DynamicFolder";
            this.SuperGroupName = "";
            this.IsCommand = true;
            const Int32 rateLimit = -1;
            this.ClickRateLimit = rateLimit;

            this.Name = name;
            // Newlines in the display name become spaces; a null display name stays null.
            this.DisplayName = displayName?.ReplaceNewLineWithSpaces();
            this.Description = description;
            this.GroupName = groupName;
            // Names that contain "DynamicFolder" are flagged as dynamic folder commands.
            this.IsDynamicFolderCommand = name.ContainsNoCase(isDynamicFolderName);
            // The super group is not copied directly: it is resolved from the parsed action name
            // together with the passed value.
            this.SuperGroupName = SuperGroups.GetSuperGroupName(new ActionString(name), superGroupName);
            this.IsCommand = isCommand;
        }

        public ApplicationAction(ApplicationProfileAction profileAction) : this(
                profileAction.Name,
                profileAction.DisplayName,
                profileAction.Description,
                profileAction.GroupName,
                profileAction.SuperGroupName,
                profileAction.IsCommand)
        {
            // Actions built from profile actions are always marked with the action-editor profile
            // type, whatever the profile action holds.
            this.ProfileActionType = PluginAction.ActionEditorProfileActionType;
        }

        /// <summary>
        /// The generated GUID parameter becomes part of the action name and the reset name, through
        /// the parameterized constructor. The caller's actionParameter is only kept in
        /// LegacyProfileActionParameter.
        /// </summary>
        public static ApplicationAction CreateLegacyProfileAction(String pluginName, PluginAction profileActionTemplate, String actionParameter, String displayName, String description, String groupName, String superGroupName)
        {
            var parameter = new PluginActionParameter(LegacyProfileActionParameterPrefix + Helpers.NewGuid(), displayName, description, groupName ?? profileActionTemplate.GroupName, superGroupName ?? profileActionTemplate.SuperGroupName, profileActionTemplate.Localize, profileActionTemplate.SupportedDevices, profileActionTemplate.SupportedOs);
            return new ApplicationAction(pluginName, profileActionTemplate, parameter) { IsLegacyProfileAction = true, LegacyProfileActionParameter = actionParameter };
        }

        /// <summary>
        /// Copies an existing action but swaps the parameter in its name for a newly generated one.
        /// The original parameter is read back from the unchanged original name.
        /// </summary>
        public static ApplicationAction CreateLegacyProfileAction(ApplicationAction applicationAction)
        {
            var parameter = LegacyProfileActionParameterPrefix + Helpers.NewGuid();
            var name = ActionString.SetActionParameter(applicationAction.Name, parameter);
            var actionString = new ActionString(applicationAction.Name);

            // The object initializer bypasses the string constructor, so display name and super
            // group are copied as they are, not recomputed. ClickRateLimit is not copied and stays
            // at the parameterless default of -1.
            return new ApplicationAction
            {
                Name = name,
                DisplayName = applicationAction.DisplayName,
                Description = applicationAction.Description,
                GroupName = applicationAction.GroupName,
                SuperGroupName = applicationAction.SuperGroupName,
                IsCommand = applicationAction.IsCommand,
                IsDynamicFolderCommand = applicationAction.IsDynamicFolderCommand,
                IsWidget = applicationAction.IsWidget,
                IsResetCommand = applicationAction.IsResetCommand,
                ResetCommandName = applicationAction.ResetCommandName,
                ProfileActionType = applicationAction.ProfileActionType,
                IsLegacyProfileAction = true,
                LegacyProfileActionParameter = actionString.ActionParameter
            };
        }
    }
}
