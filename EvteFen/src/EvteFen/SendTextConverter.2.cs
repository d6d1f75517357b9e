/*
 * Rewrites send-text actions in one application profile as profile commands built from a single
 * type-text editor command. ConvertProfile stores the profile in a field, then runs three passes:
 * profile commands, layout assignments and macros. Each pass that finds a text calls
 * AddProfileAction, which creates a command with a "text" parameter and "useClipboard" set to
 * "false" and returns the profile's name for it. Callers then put that name where the old one was,
 * and RenameActionMetadata moves the old name's color, image and metadata to it. Load must run
 * before ConvertProfile, because AddProfileAction reads _sourceCommand.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    public class SendTextConverter : ApplicationProfileConverter
    {
        #region Private Classes

        /// <summary>
        /// Template passed as the source command of every profile command created here, for all
        /// device types.
        /// </summary>
        private class SendTextEditorCommand : ActionEditorCommand
        {
            public SendTextEditorCommand() : base(DeviceType.All)
            {
                this.Name = "$@TypeText___";
                this.SuperGroupName = GenericActions.MacroSuperGroupName;
                this.DisplayName = "$@$SPCSendText";
                this.Description = "$@$SPCSendText_desc";
                this.GroupName = "$@Keyboard";
            }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// ConvertedActionNamePart is the name part given to the new commands.
        /// ConvertedActionNamePrefix is the prefix TryGetText matches in assigned and macro action
        /// names.
        /// </summary>
        private const String ConvertedActionNamePart = "$@Generic___@SendText";
        private const String ConvertedActionNamePrefix = "$@Generic___@TypeText___";

        private const String ActionParameterNameText = "text";
        private const String ActionParameterNameUseClipboard = "useClipboard";

        private const String DefaultUseClipboardValue = "false";
        private const String DefaultConvertedActionGroupName = "Keyboard";

        /// <summary>
        /// Set by Load and cleared by Unload.
        /// </summary>
        private PluginAction _sourceCommand;
        /// <summary>
        /// Replaced on each ConvertProfile call and read by every private method, so only one
        /// profile is converted at a time.
        /// </summary>
        private ApplicationProfile _profile;

        #endregion

        #region Protected Methods

        protected override Boolean Load()
        {
            this._sourceCommand = new SendTextEditorCommand();

            return this._sourceCommand != null;
        }

        protected override Boolean Unload()
        {
            this._sourceCommand = null;

            return true;
        }

        protected override Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, String profileDirectoryPath)
        {
            this._profile = profile;

            // Non-short-circuiting | makes all three passes run even when an earlier one converts
            // something. The result is true if any pass changed the profile.
            return this.ConvertProfileActions() | this.ConvertAssignedActions() | this.ConvertMacros();
        }

        #endregion

        #region Private Methods - Profile Actions

        private Boolean ConvertProfileActions()
        {
            return this.ConvertProfileActions(this._profile.ProfileCommands);
        }

        /// <summary>
        /// Deletion is deferred to a second loop because DeleteProfileAction receives the same list
        /// the first loop is enumerating. Each matching action is replaced with a new command
        /// before its old name is deleted.
        /// </summary>
        private Boolean ConvertProfileActions(List<ApplicationAction> actions)
        {
            String convertedActionName = null;
            var actionNamesToDelete = new List<String>();

            foreach (var actionInfo in actions)
            {
                if (!TryGetProfileActionText(actionInfo, out var text))
                {
                    continue;
                }

                // An empty display name falls back to the text, and to "NewAction" when the text
                // is empty too.
                var convertedActionDisplayName = actionInfo.DisplayName.IsNullOrEmpty() ? MakeDisplayName(text) : actionInfo.DisplayName;

                // Add new Profile Action
                convertedActionName = this.AddProfileAction(convertedActionDisplayName, actionInfo.Description, text);
                // Replace command name in the action
                this._profile.ReplaceAction(actionInfo.Name, convertedActionName);
                // Delete old action name
                actionNamesToDelete.Add(actionInfo.Name);
            }

            foreach (var actionNameToDelete in actionNamesToDelete)
            {
                this._profile.DeleteProfileAction(actionNameToDelete, actions);
            }

            Tracer.Verbose($"{actionNamesToDelete.Count} Profile Actions Converted");

            // True only if at least one action was converted.
            return actionNamesToDelete.Count > 0;
        }

        private static Boolean TryGetProfileActionText(ApplicationAction actionInfo, out String text)
        {
            text = null;

            if (actionInfo == null || actionInfo.Name.IsNullOrEmpty() || !actionInfo.Name.StartsWithNoCase("$@Generic" + ActionString.PluginNamePartSeparator))
            {
                return false;
            }

            if (actionInfo.IsLegacyProfileAction)
            {
                text = actionInfo.LegacyProfileActionParameter ?? "";
                return true;
            }

            var actionName = actionInfo.Name.Substring(("$@Generic" + ActionString.PluginNamePartSeparator).Length);

            // Skip Legacy Format
            if (actionName.StartsWithNoCase(ApplicationAction.LegacyProfileActionParameterPrefix))
            {
                return false;
            }

            // Otherwise new command action name
            text = actionName;

            return true;
        }

        #endregion

        #region Private Methods - Assigned Actions

        private Boolean ConvertAssignedActions()
        {
            // ConvertAssignedAction is the callback for each assigned action, and the returned
            // number is logged and used as the count of converted assignments.
            var convertedActions = this._profile.Layout.ForEachAssignedAction(this.ConvertAssignedAction);

            Tracer.Verbose($"{convertedActions} Assigned Actions Converted");

            return convertedActions > 0;
        }

        /// <summary>
        /// For a matching name, creates a profile command whose display name comes from the text
        /// and whose description is empty. It moves the stateless (null state) metadata to the new
        /// name and returns that name through the out parameter. It returns false and a null name
        /// for any other action.
        /// </summary>
        private Boolean ConvertAssignedAction(String actionName, out String convertedActionName)
        {
            if (!TryGetText(actionName, out var text))
            {
                convertedActionName = null;
                return false;
            }

            // Add new Profile Action
            convertedActionName = this.AddProfileAction(MakeDisplayName(text), "", text);

            this.RenameActionMetadata(actionName, null, convertedActionName);

            return true;
        }

        #endregion

        #region Private Methods - Macros

        private Boolean ConvertMacros()
        {
            // Maps each converted macro's action name (from GetActionName, not its Name) to the
            // new command name. This map is used to redirect layout assignments later.
            var convertedActionNames = new DictionaryNoCase<String>();
            var actionNamesToDelete = new List<String>();

            foreach (var macroCommandBase in this._profile.MacroCommands)
            {
                // Only macros with exactly one action that TryGetText accepts become profile
                // commands. Macros with more actions are handled by the next loop instead. A
                // single-action macro whose action doesn't match is left as it is.
                if (!(macroCommandBase is ApplicationProfileMacroCommand macroCommand) || macroCommand.Actions.Count != 1 || !TryGetText(macroCommand.Actions[0], out var text))
                {
                    continue;
                }

                // The new command keeps the macro's display name, description, group and super
                // group, not the default Keyboard group.
                var convertedActionName = this.AddProfileAction(macroCommand.DisplayName, macroCommand.Description, text, macroCommand.GroupName, macroCommand.SuperGroupName);

                // Rename metadata
                this.RenameActionMetadata(macroCommand.GetActionName(), null, convertedActionName);

                // Add converted action name
                convertedActionNames[macroCommand.GetActionName()] = convertedActionName;
                // Delete old action name at the end
                actionNamesToDelete.Add(macroCommand.Name);
            }

            var convertedNestedActions = 0;

            // Multi-action macros keep their structure. Each matching step inside them is replaced
            // in place by ConvertMacroActions.
            foreach (var macroCommandBase in this._profile.MacroCommands)
            {
                if (!(macroCommandBase is ApplicationProfileMacroCommand macroCommand) || macroCommand.Actions.Count <= 1)
                {
                    continue;
                }

                if (this.ConvertMacroActions(macroCommand.Actions, macroCommand.ActionEditorCommands))
                {
                    convertedNestedActions++;
                }
            }

            // States - may be more than 1
            foreach (var macroCommandBase in this._profile.MacroCommands)
            {
                if (!(macroCommandBase is ApplicationProfileMacroMultiCommand macroCommand))
                {
                    continue;
                }
                foreach (var state in macroCommand.States)
                {
                    if (this.ConvertMacroActions(state.Actions, state.ActionEditorCommands))
                    {
                        convertedNestedActions++;
                    }
                }
            }

            foreach (var adjustment in this._profile.MacroAdjustments)
            {
                // Non-short-circuiting | makes all four action lists of an adjustment convert. The
                // adjustment is counted once if any of them changed.
                if (this.ConvertMacroActions(adjustment.ActionsBefore, adjustment.ActionEditorCommands) |
                    this.ConvertMacroActions(adjustment.ActionsLeft, adjustment.ActionEditorCommands) |
                    this.ConvertMacroActions(adjustment.ActionsRight, adjustment.ActionEditorCommands) |
                    this.ConvertMacroActions(adjustment.ActionsReset, adjustment.ActionEditorCommands))
                {
                    convertedNestedActions++;
                }
            }

            // OUTER CONVERT ACTIONS
            var convertedOuterActions = convertedActionNames.Count == 0 ? 0 : this._profile.Layout.ForEachAssignedAction((String actionName, out String convertedActionName) => convertedActionNames.TryGetValueSafe(actionName, out convertedActionName));

            // Macros are deleted only after the layout remap, which still needs their old action
            // names.
            foreach (var actionNameToDelete in actionNamesToDelete)
            {
                this._profile.DeleteMacroCommand(actionNameToDelete);
            }

            Tracer.Verbose($"{convertedActionNames.Count} Macros Converted, {convertedOuterActions} Outer Actions Converted");

            return convertedActionNames.Count > 0 || convertedNestedActions > 0 || convertedOuterActions > 0;
        }

        private Boolean ConvertMacroActions(List<String> actionNames, List<MacroActionEditorCommand> actionEditorCommands)
        {
            var changed = false;

            for (var i = 0; i < actionNames.Count; i++)
            {
                // Check action is ours
                if (!TryGetText(actionNames[i], out var text))
                {
                    continue;
                }

                // Add ActionEditorCommand for the action
                var actionEditorCommand = new MacroActionEditorCommand
                {
                    Name = Helpers.NewGuid(),
                    TemplateName = "$@TypeText___",
                    ActionParameters = new Dictionary<String, String>
                    {
                        [ActionParameterNameText] = text,
                        [ActionParameterNameUseClipboard] = DefaultUseClipboardValue,
                    },
                };

                // Update Macro's action command to the command that we just added
                actionNames[i] = actionEditorCommand.Name;
                actionEditorCommands.Add(actionEditorCommand);

                changed = true;
            }

            return changed;
        }

        #endregion

        /// <summary>
        /// Null or empty names and names without ConvertedActionNamePrefix (compared without case)
        /// are rejected. For example, the prefix followed by "abc" gives "abc", and the bare prefix
        /// gives an empty text and true. A rest that starts with the legacy parameter prefix is
        /// rejected with text set to null.
        /// </summary>
        private static Boolean TryGetText(String actionName, out String text)
        {
            if (actionName.IsNullOrEmpty() || !actionName.StartsWithNoCase(ConvertedActionNamePrefix))
            {
                text = null;
                return false;
            }

            text = actionName.Substring(ConvertedActionNamePrefix.Length);

            if (text.StartsWithNoCase(ApplicationAction.LegacyProfileActionParameterPrefix))
            {
                text = null;
                return false;
            }

            return true;
        }

        private static String MakeDisplayName(String text)
        {
            return text.IsNullOrEmpty() ? "NewAction" : text;
        }

        /// <summary>
        /// Defaults to the "Keyboard" group and the macro super group, for profile actions and
        /// assigned actions.
        /// </summary>
        private String AddProfileAction(String displayName, String description, String text)
        {
            return this.AddProfileAction(displayName, description, text, DefaultConvertedActionGroupName, GenericActions.MacroSuperGroupName);
        }

        private String AddProfileAction(String displayName, String description, String text, String groupName, String superGroupName)
        {
            var actionParameters = new ActionEditorActionParameters
            {
                Parameters = new StringDictionaryNoCase
                {
                    [ActionParameterNameText] = text,
                    [ActionParameterNameUseClipboard] = DefaultUseClipboardValue,
                },
            };

            var action = new ApplicationProfileCommand(this._sourceCommand, ConvertedActionNamePart, displayName, description, groupName, superGroupName, actionParameters);

            // Returns the name the profile gives the new command, which callers use as the
            // replacement action name.
            return this._profile.AddProfileAction(action);
        }

        /// <summary>
        /// For each of the color, the image and every metadata entry, the value is written under
        /// the new name first and then deleted from the old one. Color and image are moved only for
        /// the given state, and callers here always pass null.
        /// </summary>
        private void RenameActionMetadata(String parameter, String stateName, String convertedName)
        {
            if (this._profile.TryGetActionColor(parameter, stateName, out var color))
            {
                this._profile.SetActionColor(convertedName, stateName, color);
                this._profile.DeleteActionColor(parameter, stateName);
            }

            if (this._profile.TryGetActionImage(parameter, stateName, out var image))
            {
                this._profile.SetActionImage(convertedName, stateName, image);
                this._profile.DeleteActionImage(parameter, stateName);
            }

            foreach (var metadataName in this._profile.EnumerateActionMetadataNames(parameter))
            {
                if (!this._profile.TryGetActionMetadata(parameter, metadataName, out var metadata))
                {
                    continue;
                }

                this._profile.SetActionMetadata(convertedName, metadataName, metadata);
                this._profile.DeleteActionMetadata(parameter, metadataName);
            }
        }
    }
}
