/*
 * Rewrites legacy send-text actions in an application profile into profile commands built on one
 * send-text command template. ConvertProfile stores the profile in _profile and then runs three
 * passes over it: stand-alone profile commands, actions assigned to the layout, and macros. Each
 * pass recognises legacy entries by a name prefix, creates a replacement through AddProfileAction,
 * points references at the new name, moves colour, image and metadata from the old name, and
 * deletes old entries only after enumeration has finished. A macro step that sits inside a longer
 * sequence is instead converted in place into an inline action-editor command.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class SendTextConverter : ApplicationProfileConverter
    {
        private const string ActionDisplayNameFormat = "$@Generic___@SendText";

        private const string CommandName = "$@Generic___@TypeText___";
        private const string CommandParameterName = "text";

        private const string UseClipboardParameterName = "useClipboard";
        private const string UseClipboardParameterValue = "false";

        private const string KeyboardGroupName = "Keyboard";

        /// <summary>
        /// Created by Load and used as the template for every command that AddProfileAction builds,
        /// so Load must run before any conversion.
        /// </summary>
        private PluginAction _profileCommand;
        /// <summary>
        /// Set at the start of ConvertProfile and read by every helper, so the helpers always work
        /// on the profile most recently passed in.
        /// </summary>
        private ApplicationProfile _profile;

        protected override Boolean Load()
        {
            this._profileCommand = new SendTextCommand();
            return this._profileCommand != null;
        }

        protected override Boolean Unload()
        {
            this._profileCommand = null;
            return true;
        }

        protected override Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, String profileDirectoryPath)
        {
            this._profile = profile;
            // The non-short-circuit | makes all three passes run even when an earlier one has
            // already reported a change. The result is true if any of them changed the profile.
            return this.ConvertProfileActions() | this.ConvertAssignedActions() | this.ConvertMacros();
        }

        private Boolean ConvertProfileActions()
        {
            return this.ConvertProfileActions(this._profile.ProfileCommands);
        }

        private Boolean ConvertProfileActions(List<ApplicationAction> commands)
        {
            var replacedActionNames = new List<String>();
            var newActionName = default(String);

            foreach (var profileCommand in commands)
            {
                if (!TryGetProfileActionText(profileCommand, out var parameterValue))
                {
                    continue;
                }

                // A command without its own display name is named after its text, or "Send Text"
                // when that text is empty.
                var displayName = profileCommand.DisplayName.IsNullOrEmpty() ? MakeDisplayName(parameterValue) : profileCommand.DisplayName;
                newActionName = this.AddProfileAction(displayName, profileCommand.Description, parameterValue);
                // References to the legacy name are redirected before the command itself is
                // removed below, so nothing is left pointing at a deleted action.
                this._profile.ReplaceAction(profileCommand.Name, newActionName);
                replacedActionNames.Add(profileCommand.Name); // add to list because we can't delete while enumerating through collection
            }

            // Delete the legacy actions
            foreach (var replacedActionName in replacedActionNames)
            {
                this._profile.DeleteProfileAction(replacedActionName, commands);
            }

            Tracer.Verbose($"{replacedActionNames.Count} legacy action(s) replaced");
            // True only when at least one command was replaced, which tells ConvertProfile that
            // the profile changed.
            return replacedActionNames.Count > 0;
        }

        /// <summary>
        /// Accepts only non-null actions whose name starts with LegacyActionPrefix. For example,
        /// LegacyActionPrefix followed by Hello yields the text Hello. A remainder that begins with
        /// LegacyProfileActionParameterPrefix is rejected.
        /// </summary>
        private static Boolean TryGetProfileActionText(ApplicationAction action, out String text)
        {
            text = null;

            if (action == null || action.Name.IsNullOrEmpty() || !action.Name.StartsWithNoCase(GenericActions.LegacyActionPrefix))
            {
                return false;
            }

            if (action.IsLegacyProfileAction)
            {
                // This should be an obsolete scenario, but account for it just in case
                text = action.LegacyProfileActionParameter ?? "";
                // A missing parameter becomes an empty string, which later gives the default
                // display name.
                return true;
            }

            // Extract escaped text that follows the legacy action prefix
            var value = action.Name.Substring(GenericActions.LegacyActionPrefix.Length);
            if (value.StartsWithNoCase(ApplicationAction.LegacyProfileActionParameterPrefix))
            {
                // Don't convert because value contains a legacy profile command
                return false;
            }

            text = value;
            return true;
        }

        private Boolean ConvertAssignedActions()
        {
            // ConvertAssignedAction is passed as the callback for each assigned action. The
            // returned count is only logged and compared with zero.
            var replacedActionCount = this._profile.Layout.ForEachAssignedAction(this.ConvertAssignedAction);
            Tracer.Verbose($"{replacedActionCount} legacy action(s) replaced");
            return replacedActionCount > 0;
        }

        /// <summary>
        /// On success, newName holds the name of a newly added profile action that also takes over
        /// the old name's colour, image and metadata. On failure, newName is null.
        /// </summary>
        private Boolean ConvertAssignedAction(String name, out String newName)
        {
            if (!TryGetText(name, out var text))
            {
                newName = null;
                return false;
            }

            newName = this.AddProfileAction(MakeDisplayName(text), "", text);
            this.RenameActionMetadata(name, null, newName);
            return true;
        }

        private Boolean ConvertMacros()
        {
            var macroCommandsToDelete = new List<String>();
            // Maps each converted macro's action name to its new profile action name, ignoring
            // case, so that the layout pass can repoint buttons.
            var macroCommandsToReplace = new DictionaryNoCase<String>();

            foreach (var macroCommand in this._profile.MacroCommands)
            {
                // Only simple macros with exactly one step, where that step is a send-text action,
                // qualify. Each one becomes an ordinary profile action that keeps the macro's
                // display name, description and groups.
                if (!(macroCommand is ApplicationProfileMacroCommand simpleMacroCommand) ||
                    simpleMacroCommand.Actions.Count != 1 ||
                    !TryGetText(simpleMacroCommand.Actions[0], out var parameterValue))
                {
                    continue;
                }

                var newName = this.AddProfileAction(macroCommand.DisplayName, macroCommand.Description, parameterValue, macroCommand.GroupName, macroCommand.SuperGroupName);

                macroCommandsToReplace[macroCommand.GetActionName()] = newName;
                this.RenameActionMetadata(macroCommand.GetActionName(), null, newName);

                macroCommandsToDelete.Add(macroCommand.Name); // add to list because we can't delete while enumerating through collection
            }

            // Simple macros with more than one step, and every state of a multi-state macro, are
            // converted step by step in place. Single-step simple macros are left out because the
            // first loop already dealt with the eligible ones.
            var replacedActionCount = 0;
            {
                foreach (var macroCommand in this._profile.MacroCommands)
                {
                    if (macroCommand is ApplicationProfileMacroCommand simpleMacroCommand &&
                        simpleMacroCommand.Actions.Count > 1 &&
                        this.ConvertMacroActions(simpleMacroCommand.Actions, simpleMacroCommand.ActionEditorCommands))
                    {
                        replacedActionCount++;
                    }
                }

                foreach (var macroCommand in this._profile.MacroCommands)
                {
                    if (macroCommand is ApplicationProfileMacroMultiCommand multiMacroCommand)
                    {
                        foreach (var multiMacroState in multiMacroCommand.States)
                        {
                            if (this.ConvertMacroActions(multiMacroState.Actions, multiMacroState.ActionEditorCommands))
                            {
                                replacedActionCount++;
                            }
                        }
                    }
                }
            }

            foreach (var macroAdjustment in this._profile.MacroAdjustments)
            {
                // The | again forces all four step lists of an adjustment to be checked. The
                // adjustment is counted once, however many of its lists changed.
                if (this.ConvertMacroActions(macroAdjustment.ActionsBefore, macroAdjustment.ActionEditorCommands) |
                    this.ConvertMacroActions(macroAdjustment.ActionsLeft, macroAdjustment.ActionEditorCommands) |
                    this.ConvertMacroActions(macroAdjustment.ActionsRight, macroAdjustment.ActionEditorCommands) |
                    this.ConvertMacroActions(macroAdjustment.ActionsReset, macroAdjustment.ActionEditorCommands))
                {
                    replacedActionCount++;
                }
            }

            // The layout pass is skipped when no macro was converted. Otherwise the dictionary
            // lookup serves as the rename callback, so buttons bound to a converted macro point to
            // its new profile action.
            var updatedAssignedActionCount = macroCommandsToReplace.Count == 0 ? 0 : this._profile.Layout.ForEachAssignedAction(macroCommandsToReplace.TryGetValueSafe);

            // Now we can delete
            foreach (var macroCommandName in macroCommandsToDelete)
            {
                this._profile.DeleteMacroCommand(macroCommandName);
            }

            Tracer.Verbose($"{macroCommandsToReplace.Count} action(s) migrated from macros into profile commands, {updatedAssignedActionCount} button(s) updated");

            // Any one of the three kinds of change counts as a conversion.
            return macroCommandsToReplace.Count > 0 || replacedActionCount > 0 || updatedAssignedActionCount > 0;
        }

        /// <summary>
        /// Both lists are edited in place. Each send-text step gets a new inline command appended
        /// to actionEditorActions, and the step entry is overwritten with that command's name.
        /// Steps that are not send-text actions stay as they are.
        /// </summary>
        private Boolean ConvertMacroActions(List<String> actions, List<MacroActionEditorCommand> actionEditorActions)
        {
            var commandsReplaced = false;

            for (var i = 0; i < actions.Count; i++)
            {
                if (!TryGetText(actions[i], out var parameterValue))
                {
                    continue;
                }

                // Migrate the send text command inline
                var actionEditorCommand = new MacroActionEditorCommand
                {
                    TemplateName = CommandName,
                    ActionParameters = new Dictionary<String, String> { [CommandParameterName] = parameterValue, [UseClipboardParameterName] = UseClipboardParameterValue }
                };

                // Remove the link to the old command, replace with link to new command
                actionEditorActions.Add(actionEditorCommand);
                // The same new GUID becomes both the command's Name and the step entry, which
                // links the step to the inline command.
                actions[i] = actionEditorCommand.Name = Helpers.NewGuid();

                commandsReplaced = true;
            }

            return commandsReplaced;
        }

        /// <summary>
        /// Works like TryGetProfileActionText but uses SendTextActionPrefix. A null or empty
        /// string, a missing prefix, or a remainder that starts with
        /// LegacyProfileActionParameterPrefix all return false with a null parameter.
        /// </summary>
        private static Boolean TryGetText(String text, out String commandParameter)
        {
            if (!text.IsNullOrEmpty() && text.StartsWithNoCase(GenericActions.SendTextActionPrefix))
            {
                var actionName = text.Substring(GenericActions.SendTextActionPrefix.Length);

                if (!actionName.StartsWithNoCase(ApplicationAction.LegacyProfileActionParameterPrefix))
                {
                    commandParameter = actionName;
                    return true;
                }
            }

            commandParameter = null;
            return false;
        }

        private static String MakeDisplayName(String text)
        {
            return text.IsNullOrEmpty() ? "Send Text" : text;
        }

        private String AddProfileAction(String displayName, String description, String text)
        {
            // Commands converted without their own groups are placed in the macros group under the
            // macro super group.
            return this.AddProfileAction(displayName, description, text, GenericActions.GroupNameMacros, GenericActions.MacroSuperGroupName);
        }

        private String AddProfileAction(String displayName, String description, String text, String groupName, String superGroupName)
        {
            // The command is built from the shared send-text template, with the text as its
            // parameter and clipboard use turned off. The name returned by the profile's
            // AddProfileAction is what callers use for all further references.
            var profileCommand = new ApplicationProfileCommand(
                this._profileCommand,
                KeyboardGroupName,
                displayName,
                description,
                groupName,
                superGroupName,
                new ActionEditorActionParameters
                {
                    Parameters = new StringDictionaryNoCase
                    {
                        [CommandParameterName] = text,
                        [UseClipboardParameterName] = UseClipboardParameterValue,
                    }
                });
            return this._profile.AddProfileAction(profileCommand);
        }

        /// <summary>
        /// Moves the colour and image for the given state, and every metadata entry, from the old
        /// action name to the new one, deleting each from the old name. Every caller here passes a
        /// null state name.
        /// </summary>
        private void RenameActionMetadata(String oldActionName, String stateName, String newActionName)
        {
            if (this._profile.TryGetActionColor(oldActionName, stateName, out var actionColor))
            {
                this._profile.SetActionColor(newActionName, stateName, actionColor);
                this._profile.DeleteActionColor(oldActionName, stateName);
            }

            if (this._profile.TryGetActionImage(oldActionName, stateName, out var actionImage))
            {
                this._profile.SetActionImage(newActionName, stateName, actionImage);
                this._profile.DeleteActionImage(oldActionName, stateName);
            }

            foreach (var actionMetadataName in this._profile.EnumerateActionMetadataNames(oldActionName))
            {
                if (this._profile.TryGetActionMetadata(oldActionName, actionMetadataName, out var actionMetadataValue))
                {
                    this._profile.SetActionMetadata(newActionName, actionMetadataName, actionMetadataValue);
                }

                // The metadata entry is removed from the old name even when its value could not be
                // read.
                this._profile.DeleteActionMetadata(oldActionName, actionMetadataName);
            }
        }

        /// <summary>
        /// The single template behind every converted command. Its names and description come from
        /// string resources, and its super group matches the default that AddProfileAction uses.
        /// </summary>
        private class SendTextCommand : ActionEditorCommand
        {
            public SendTextCommand()
                : base(DeviceType.All)
            {
                this.Name = StringResources.GetString(60807);
                this.DisplayName = StringResources.GetString(60503);
                this.GroupName = StringResources.GetString(60517);
                this.SuperGroupName = GenericActions.MacroSuperGroupName;
                this.Description = StringResources.GetString(60540);
            }
        }
    }
}
