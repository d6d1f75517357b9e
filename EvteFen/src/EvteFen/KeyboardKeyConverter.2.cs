/*
 * Converts keyboard shortcut and modifier actions in an application profile into profile actions
 * backed by one shared keyboard-key command, and rewrites macros to match. Load must run first: it
 * captures the active keyboard layout and creates the shared command that every converted action
 * points at. ConvertProfile stores the profile in a field that the other methods then read. It
 * converts actions assigned in the layout first, then macros. Each conversion builds a serialized
 * keyboard-key parameter, adds a new profile action, and moves the old action's color, image and
 * metadata onto the new name.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class KeyboardKeyConverter : ApplicationProfileConverter
    {
        private const string KeyboardKeyActionDisplayNamePrefix = "$@Generic___@KeyboardKey";
        private const string KeyboardShortcutActionDisplayNamePrefix = "$@Generic___@KeyboardShortcut___";
        private const string KeyboardModifierActionDisplayNamePrefix = "$@Generic___@KeyboardModifier___";

        /// <summary>
        /// Layout id captured in Load and embedded in every keyboard-key parameter this converter
        /// creates.
        /// </summary>
        private uint _keyboardLayoutIdentifier;
        /// <summary>
        /// Single command instance shared by every profile action built in CreateProfileAction.
        /// </summary>
        private PluginAction _wheelShortcutAction;
        private ApplicationProfile _profile;

        protected override Boolean Load()
        {
            // Uses the active layout of the native keyboard when the host object is available,
            // otherwise an embedded fallback value.
            _keyboardLayoutIdentifier = (UInt32)(this.EvteFen?.NativeApi.GetNativeKeyboard().GetActiveKeyboardLayout() ?? EmbeddedData.GetIntValue(198));
            _wheelShortcutAction = new KeyboardKeyCommand();
            return _wheelShortcutAction != null;
        }

        protected override Boolean Unload()
        {
            _wheelShortcutAction = null;
            return true;
        }

        protected override Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, String profileDirectoryPath)
        {
            _profile = profile;
            // The non-short-circuit | makes macros convert even when assigned actions already did,
            // and the result is true if either pass changed something.
            return ConvertAssignedActions() | ConvertMacros();
        }

        private Boolean ConvertAssignedActions()
        {
            // ForEachAssignedAction hands each assigned action to ConvertAssignedAction and
            // returns how many it replaced.
            var convertedActions = _profile.Layout.ForEachAssignedAction(ConvertAssignedAction);
            Tracer.Verbose($"{nameof(KeyboardKeyConverter)} converted {convertedActions} assigned actions to KeyboardKeys.");
            return convertedActions > 0;
        }

        /// <summary>
        /// Handles only shortcut and modifier commands; any other assigned action returns false
        /// with a null output, so the layout keeps it unchanged.
        /// </summary>
        private Boolean ConvertAssignedAction(String assignedAction, out String convertedAction)
        {

            // Maps modifier text to display text. For example, "Ctrl+Alt" gives "Ctrl+Option" on
            // Windows and "Option" elsewhere, and "Ctrl+Win" gives "Command+Windows" on Windows
            // and "Command" elsewhere.
            String GetModifierDisplayName(String action)
            {
                switch (action)
                {
                    case "Ctrl":
                    case "Ctrl}":
                    case "{Ctrl":
                        return "Command";

                    case "Win":
                    case "Win}":
                    case "{Win":
                        return "Windows";

                    case "Ctrl+Alt":
                    case "Alt+Ctrl":
                        return (Helpers.IsWindows() ? "Ctrl+" : "") + "Option";

                    case "Ctrl+Win":
                    case "Win+Ctrl":
                        return "Command" + (Helpers.IsWindows() ? "+Windows" : "");

                    default:
                        return action.MakeDisplayName();
                }
            }

            if (assignedAction.StartsWithNoCase(ProfileLayout.KeyboardShortcutCommandName))
            {
                var shortcutKey = assignedAction.Substring(ProfileLayout.KeyboardShortcutCommandName.Length);
                // If the remainder starts with the shortcut prefix, only that prefix is stripped;
                // otherwise each '+' is swapped for KeyNames.KeySeparator before the display name
                // is built.
                shortcutKey = shortcutKey.StartsWithNoCase(ProfileLayout.KeyboardShortcutPrefix) ? shortcutKey.Substring(ProfileLayout.KeyboardShortcutPrefix.Length) : shortcutKey.Replace("+", KeyboardExtensions.KeyNames.KeySeparator);
                var displayName = $"{KeyboardShortcutActionDisplayNamePrefix}{shortcutKey.MakeDisplayName()}{KeyboardExtensions.KeyNames.ModifierSuffix}";
                // The assigned action serves as both the string to parse and the old name, so its
                // metadata moves to the new action.
                return ConvertKeyboardShortcutToProfileAction(displayName, "", ProfileLayout.PresetsDirectoryName, GenericActions.MacroSuperGroupName, assignedAction, assignedAction, out convertedAction);
            }

            if (assignedAction.StartsWithNoCase(ProfileLayout.KeyboardModifierCommandName))
            {
                var modifierDisplayName = assignedAction.Substring(ProfileLayout.KeyboardModifierCommandName.Length);
                var displayName = $"{KeyboardModifierActionDisplayNamePrefix}{GetModifierDisplayName(modifierDisplayName)}{KeyboardExtensions.KeyNames.ModifierSuffix}";
                return ConvertKeyboardModifier(displayName, "", ProfileLayout.ModifiersDirectoryName, GenericActions.MacroSuperGroupName, assignedAction, out convertedAction);
            }

            convertedAction = null;
            return false;
        }

        /// <summary>
        /// Runs four passes over the profile, then remaps the layout. Single-action shortcut macros
        /// become standalone profile actions. Shortcut steps inside multi-action macros,
        /// multi-command states and adjustments are replaced in place by editor commands.
        /// </summary>
        private Boolean ConvertMacros()
        {
            var macroNamesToDelete = new List<String>();
            var convertedMacroActions = new DictionaryNoCase<String>();
            foreach (var macroCommand in _profile.MacroCommands)
            {
                // Only macros whose one action is a keyboard shortcut qualify; the macro's action
                // name is mapped to the new action and the macro is queued for deletion.
                if (macroCommand is ApplicationProfileMacroCommand apmc && apmc.Actions.Count == 1
                    && apmc.Actions[0].StartsWithNoCase(ProfileLayout.KeyboardShortcutCommandName))
                {
                    var shortcutOrModifier = apmc.Actions[0];
                    if (ConvertKeyboardShortcutToProfileAction(apmc, shortcutOrModifier, out var convertedMacroAction))
                    {
                        convertedMacroActions[macroCommand.GetActionName()] = convertedMacroAction;
                        macroNamesToDelete.Add(macroCommand.Name);
                    }
                }
            }

            var convertedMacros = 0;
            foreach (var macroCommand in _profile.MacroCommands)
            {
                // Count > 1 keeps single-action macros, already handled above, out of this pass.
                if (macroCommand is ApplicationProfileMacroCommand apmc && apmc.Actions.Count > 1
                    && ConvertMacroActions(apmc.Actions, apmc.ActionEditorCommands))
                {
                    convertedMacros += 1;
                }
            }
            foreach (var macroCommand in _profile.MacroCommands)
            {
                if (macroCommand is ApplicationProfileMacroMultiCommand apmmc)
                {
                    foreach (var apmmcState in apmmc.States)
                    {
                        if (ConvertMacroActions(apmmcState.Actions, apmmcState.ActionEditorCommands))
                        {
                            convertedMacros += 1;
                        }
                    }
                }
            }
            foreach (var apma in _profile.MacroAdjustments)
            {
                // The | operators run all four lists, so each list is rewritten even after an
                // earlier one matched; the adjustment is counted once.
                if (ConvertMacroActions(apma.ActionsBefore, apma.ActionEditorCommands)
                    | ConvertMacroActions(apma.ActionsLeft, apma.ActionEditorCommands)
                    | ConvertMacroActions(apma.ActionsRight, apma.ActionEditorCommands)
                    | ConvertMacroActions(apma.ActionsReset, apma.ActionEditorCommands))
                {
                    convertedMacros += 1;
                }
            }

            // The dictionary's TryGetValue serves as the converter, replacing each assigned action
            // that names a converted macro with its new action. The layout walk is skipped when
            // nothing was mapped.
            var replacedShortCutsOrModifiers = convertedMacroActions.Count == 0 ? 0 : _profile.Layout.ForEachAssignedAction(convertedMacroActions.TryGetValue);
            // Deletion waits until the loops over MacroCommands have finished, so that collection
            // is not changed while it is being enumerated.
            foreach (var macroName in macroNamesToDelete)
            {
                _profile.DeleteMacroCommand(macroName);
            }
            Tracer.Verbose($"{nameof(KeyboardKeyConverter)} converted {convertedMacros} macros, {convertedMacroActions.Count} macro actions, and replaced {replacedShortCutsOrModifiers} assigned actions to KeyboardKeys.");
            return replacedShortCutsOrModifiers > 0 || convertedMacros > 0 || convertedMacroActions.Count > 0;
        }

        /// <summary>
        /// Rewrites the list in place. Each shortcut step that parses becomes a new editor command
        /// with a fresh GUID name, and the list slot is overwritten with that name. The command is
        /// appended to editorActions, the list that holds each macro's editor commands.
        /// </summary>
        private Boolean ConvertMacroActions(List<String> actions, List<MacroActionEditorCommand> editorActions)
        {
            var converted = false;
            for (var i = 0; i < actions.Count; i++)
            {
                var action = actions[i];
                if (action.StartsWithNoCase(ProfileLayout.KeyboardShortcutCommandName) && TryConvertActionNameToKeyboardKeyParameter(action, out var keyboardKeyParameter))
                {
                    var editorAction = new MacroActionEditorCommand();
                    editorAction.Name = Helpers.NewGuid();
                    editorAction.TemplateName = GenericActions.KeyboardKeyActionName;
                    editorAction.ActionParameters = new Dictionary<String, String> { { ActionEditorKeyboardKeyParameter.Name, keyboardKeyParameter } };
                    editorActions.Add(editorAction);
                    actions[i] = editorAction.Name;
                    converted = true;
                }
            }
            return converted;
        }

        /// <summary>
        /// Takes the display fields from the macro and uses the macro's action name as the old
        /// name, so the macro's metadata follows the new action.
        /// </summary>
        private Boolean ConvertKeyboardShortcutToProfileAction(ApplicationProfileMacro macro, String keyboardShortcut, out String convertedMacroAction)
        {
            return ConvertKeyboardShortcutToProfileAction(macro.DisplayName, macro.Description, macro.GroupName, macro.SuperGroupName, keyboardShortcut, macro.GetActionName(), out convertedMacroAction);
        }

        /// <summary>
        /// Returns the name of the added profile action; when the shortcut does not parse, nothing
        /// is added and no metadata moves.
        /// </summary>
        private Boolean ConvertKeyboardShortcutToProfileAction(String displayName, String description, String groupName, String superGroupName, String actionName, String previousActionName, out String convertedAction)
        {
            if (TryConvertActionNameToKeyboardKeyParameter(actionName, out var keyboardKeyParameter))
            {
                convertedAction = AddProfileAction(displayName, description, groupName, superGroupName, keyboardKeyParameter.ToString());
                RenameActionMetadata(previousActionName, null, convertedAction);
                return true;
            }
            convertedAction = null;
            return false;
        }
        /// <summary>
        /// Needs a valid action string with a parameter that parses as a keyboard key. The result
        /// is that key, the stored layout id and the key's display name, serialized to a string.
        /// </summary>
        private Boolean TryConvertActionNameToKeyboardKeyParameter(String keyboardShortcut, out String keyboardKeyParameter)
        {
            var actionString = new ActionString(keyboardShortcut);
            if (actionString.IsValid && actionString.HasParameter
                && KeyboardExtensions.TryParseKeyboardKey(actionString.ActionParameter, out var keyboardKey))
            {
                var parameter = new ActionEditorKeyboardKeyParameter(keyboardKey, _keyboardLayoutIdentifier, keyboardKey.GetDisplayName(), null);
                keyboardKeyParameter = parameter.ToString();
                return true;
            }
            keyboardKeyParameter = null;
            return false;
        }

        /// <summary>
        /// The parameter must parse as a virtual key code that also maps to a modifier key.
        /// Otherwise the call returns false and adds nothing.
        /// </summary>
        private Boolean ConvertKeyboardModifier(String displayName, String description, String groupName, String superGroupName, String keyboardModifier, out String convertedAction)
        {
            var actionString = new ActionString(keyboardModifier);
            if (actionString.IsValid && actionString.HasParameter
                && KeyboardExtensions.TryParseVirtualKeyCode(actionString.ActionParameter, out var keyCode)
                && KeyboardExtensions.TryConvertVirtualKeyCodeToModifierKey(keyCode, out var modifier))
            {
                // The key code is left at its default, so only the modifier is carried in the key.
                var keyboardKeyParameter = new ActionEditorKeyboardKeyParameter(new KeyboardKey(default(VirtualKeyCode), modifier), _keyboardLayoutIdentifier, modifier.GetDisplayName(), null);
                convertedAction = AddProfileAction(displayName, description, groupName, superGroupName, keyboardKeyParameter.ToString());
                RenameActionMetadata(keyboardModifier, null, convertedAction);
                return true;
            }
            convertedAction = null;
            return false;
        }

        /// <summary>
        /// Wraps the serialized key parameter under ActionEditorKeyboardKeyParameter.Name in a
        /// case-insensitive dictionary, then returns the name the profile assigns to the added
        /// action.
        /// </summary>
        private String AddProfileAction(String displayName, String description, String groupName, String superGroupName, String parameter)
        {
            var actionParameters = new ActionEditorActionParameters
            {
                Parameters = new StringDictionaryNoCase { { ActionEditorKeyboardKeyParameter.Name, parameter } }
            };
            var profileAction = CreateProfileAction(displayName, description, groupName, superGroupName, actionParameters);
            return _profile.AddProfileAction(profileAction);
        }

        public ApplicationProfileAction CreateProfileAction(String displayName, String description, String groupName, String superGroupName, ActionEditorActionParameters actionParameters)
        {
            // Every action created here refers to _wheelShortcutAction, so calling this after
            // Unload or before Load passes a null command.
            return new ApplicationProfileCommand(_wheelShortcutAction, GenericActions.KeyboardKeyActionName, displayName, description, groupName, superGroupName, actionParameters);
        }

        /// <summary>
        /// Moves rather than copies: each color, image and metadata entry is written under the new
        /// name, then removed from the old one.
        /// </summary>
        private void RenameActionMetadata(String actionName, String parameter, String newActionName)
        {
            if (_profile.TryGetActionColor(actionName, parameter, out var color))
            {
                _profile.SetActionColor(newActionName, parameter, color);
                _profile.DeleteActionColor(actionName, parameter);
            }
            if (_profile.TryGetActionImage(actionName, parameter, out var image))
            {
                _profile.SetActionImage(newActionName, parameter, image);
                _profile.DeleteActionImage(actionName, parameter);
            }
            ActionString.SetStateName(actionName, parameter);

            foreach (var metadataName in _profile.EnumerateActionMetadataNames(actionName))
            {
                if (_profile.TryGetActionMetadata(actionName, metadataName, out var metadataValue))
                {
                    _profile.SetActionMetadata(newActionName, metadataName, metadataValue);
                    _profile.DeleteActionMetadata(actionName, metadataName);
                }
            }
        }

        /// <summary>
        /// Fixed name, group and display strings describing the shared command that converted
        /// profile actions point to.
        /// </summary>
        private class KeyboardKeyCommand : ActionEditorCommand
        {
            public KeyboardKeyCommand() : base((DeviceType)UInt32.MaxValue)
            {
                Name = "$@Generic___@KeyPad";
                SuperGroupName = GenericActions.DesktopSuperGroupName;
                Description = "";
                GroupName = "$@Generic___@Shortcuts";
                DisplayName = "$@Generic___@KeyboardKey";
            }
        }
    }
}
