/*
 * Rewrites keyboard-related entries of an application profile into profile actions that all wrap
 * one hidden keyboard-key action. Load reads the active native keyboard layout and creates that
 * action. ConvertProfile then stores the profile in a field that every helper reads and runs two
 * passes: one over assigned actions, one over macros. Assigned actions with the generic key or
 * modifier prefix become new profile actions, and single-shortcut macros become profile actions
 * whose assignments are redirected before the macros are deleted. Shortcut steps inside longer
 * macros, multi-state macros and adjustments become keyboard-key editor commands.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteFen
{
    public class KeyboardKeyConverter : ApplicationProfileConverter
    {
        /// <summary>
        /// Assigned action names that start with this prefix, ignoring case, become
        /// keyboard-shortcut profile actions; the text after the prefix only feeds the display
        /// name.
        /// </summary>
        private const String GenericKeyboardKeyPrefix = "$@Generic___@KeyboardKey";

        /// <summary>
        /// Marks a keyboard-shortcut step in a macro; the step's action parameter is parsed as a
        /// keyboard key.
        /// </summary>
        private const String GenericKeyboardShortcutPrefix = "$@Generic___@KeyboardShortcut___";

        /// <summary>
        /// Assigned action names with this prefix carry a virtual key code, which is converted only
        /// when it maps to a modifier key.
        /// </summary>
        private const String GenericKeyboardModifierPrefix = "$@Generic___@KeyboardModifier___";

        /// <summary>
        /// Layout handle read in Load and written into every keyboard key parameter this converter
        /// builds.
        /// </summary>
        private UInt32 nativeKeyboardLayout;

        /// <summary>
        /// Action wrapped by every created profile command; it is null before Load and after
        /// Unload, so conversion depends on Load having run.
        /// </summary>
        private Zalbevan.PluginAction keyboardKeyAction;

        /// <summary>
        /// Profile being converted, set at the start of ConvertProfile and read by every helper, so
        /// one instance works on one profile at a time.
        /// </summary>
        private ApplicationProfile convertingProfile;

        /// <summary>
        /// Reports success by whether the keyboard action was created.
        /// </summary>
        protected override Boolean Load()
        {
            // When EvteFen is null the layout falls back to 0. Every key parameter made later
            // uses this layout, read once per Load.
            this.nativeKeyboardLayout = (UInt32)(this.EvteFen?.NativeApi.GetNativeKeyboard().GetActiveKeyboardLayout() ?? (IntPtr)0);

            // hidden action
            this.keyboardKeyAction = new DesktopKeyboardCommand();

            return this.keyboardKeyAction != null;
        }

        protected override Boolean Unload()
        {
            this.keyboardKeyAction = null;

            return true;
        }

        protected override Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, String profileDirectoryPath)
        {
            this.convertingProfile = profile;

            // The non-short-circuit | makes the macro pass run even when the assigned-action pass
            // already changed something; the result is true if either pass did.
            return this.ConvertAssignedActions() | this.ConvertMacros();
        }

        private Boolean ConvertAssignedActions()
        {
            // ForEachAssignedAction calls ConvertAssignedAction on the layout's assigned actions;
            // the count it returns is logged as converted and decides the result.
            var assignedActionCount = this.convertingProfile.Layout.ForEachAssignedAction(this.ConvertAssignedAction);

            Tracer.Verbose($"{assignedActionCount} assigned actions converted");
            return assignedActionCount > 0;
        }

        /// <summary>
        /// Callback for ForEachAssignedAction: returns true with the replacement name for the
        /// generic key or modifier prefix, otherwise false with a null name.
        /// </summary>
        private Boolean ConvertAssignedAction(String actionName, out String newActionName)
        {
            if (actionName.StartsWithNoCase(GenericKeyboardKeyPrefix))
            {
                var keyCode = actionName.Substring(GenericKeyboardKeyPrefix.Length);

                // If the remainder starts with the action-name separator, the separator is
                // dropped; otherwise the plugin-name separator becomes the parameter start token.
                // The result only feeds MakeDisplayName, while the full original name is what gets
                // parsed.
                keyCode = keyCode.StartsWithNoCase(Constants.ActionNameSeparator) ? keyCode.Substring(Constants.ActionNameSeparator.Length) : keyCode.Replace(Constants.PluginNameSeparator, Constants.ActionNameStartParameterToken);

                // The original name is passed twice: once as the source of the key, once as the
                // old name whose color, image and metadata move to the new action.
                return this.ConvertKeyboardShortcutToProfileAction(String.Concat(Strings.KeyboardShortcutActionDisplayNamePrefix, keyCode.MakeDisplayName(), Strings.KeyboardShortcutActionDisplayNameSuffix), "", Strings.KeyboardDesktopGroupName, GenericActions.MacroSuperGroupName, actionName, actionName, out newActionName);
            }

            if (actionName.StartsWithNoCase(GenericKeyboardModifierPrefix))
            {
                var keyCode = actionName.Substring(GenericKeyboardModifierPrefix.Length);

                // The new modifier action has an empty description and sits in the modifier group;
                // the shortcut suffix closes its display name.
                return this.ConvertKeyboardModifier(String.Concat(Strings.KeyboardModifierActionDisplayNamePrefix, GetModifierDisplayName(keyCode), Strings.KeyboardShortcutActionDisplayNameSuffix), "", Strings.KeyboardModifierDesktopGroupName, GenericActions.MacroSuperGroupName, actionName, out newActionName);
            }

            newActionName = null;

            return false;

            // Gives the left and right variants of Shift, Control and Alt one shared name; any
            // code not listed falls back to MakeDisplayName.
            String GetModifierDisplayName(String keyCode)
            {
                switch (keyCode)
                {
                    case "ShiftLeft":
                    case "ShiftRight":
                        return "Shift";

                    case "ControlLeft":
                    case "ControlRight":
                        return "Control";

                    case "AltLeft":
                    case "AltRight":
                        return "Alt";

                    // The Meta keys get platform-specific names: MetaLeft reads Windows on Windows
                    // and Command elsewhere, MetaRight reads Win or Option.
                    case "MetaLeft":
                        if (Helpers.IsWindows())
                        {
                            return "Windows";
                        }
                        else
                        {
                            return "Command";
                        }
                    case "MetaRight":
                        if (Helpers.IsWindows())
                        {
                            return "Win";
                        }
                        else
                        {
                            return "Option";
                        }
                    default:
                        return keyCode.MakeDisplayName();
                }
            }
        }

        /// <summary>
        /// Converts shortcut macros in four passes, then rewires the layout. Returns true if any
        /// pass or the layout update changed something.
        /// </summary>
        private Boolean ConvertMacros()
        {
            var keyboardShortcutMacroCommandDict = new DictionaryNoCase<String>();
            var keyboardShortcutMacroNames = new List<String>();
            var macroActionsConvertedCount = 0;

            // Pass 1: a macro command whose only step is a shortcut becomes a standalone profile
            // action. Its old action name is mapped to the new one, and its name is queued for
            // deletion. Commands whose step fails to parse stay as they are.
            foreach (var commandBase in this.convertingProfile.MacroCommands)
            {
                if (commandBase is ApplicationProfileMacroCommand command
                    && command.Actions.Count == 1
                    && command.Actions[0].StartsWithNoCase(GenericKeyboardShortcutPrefix))
                {
                    // convert shortcut keys to Desktop/Keyboard actions
                    if (this.ConvertKeyboardShortcutToProfileAction(command, command.Actions[0], out var keyboardShortcutActionName))
                    {
                        keyboardShortcutMacroCommandDict[commandBase.GetActionName()] = keyboardShortcutActionName;
                        keyboardShortcutMacroNames.Add(commandBase.Name);
                    }
                }
            }

            // Pass 2: commands with two or more steps keep their macro, and their shortcut steps
            // are swapped in place for editor commands. A one-step command that failed pass 1 is
            // not revisited.
            foreach (var commandBase in this.convertingProfile.MacroCommands)
            {
                if (commandBase is ApplicationProfileMacroCommand command
                    && command.Actions.Count > 1
                    && this.ConvertMacroActions(command.Actions, command.ActionEditorCommands))
                {
                    macroActionsConvertedCount++;
                }
            }

            // Pass 3: every state of a multi-command is converted the same way, whatever its step
            // count, and each changed state adds one to the count.
            foreach (var commandBase in this.convertingProfile.MacroCommands)
            {
                if (commandBase is ApplicationProfileMacroMultiCommand multiCommand)
                {
                    foreach (var state in multiCommand.States)
                    {
                        if (this.ConvertMacroActions(state.Actions, state.ActionEditorCommands))
                        {
                            macroActionsConvertedCount++;
                        }
                    }
                }
            }

            // Pass 4: the non-short-circuit | converts all four step lists of an adjustment, and
            // the adjustment counts once if any list changed.
            foreach (var adjustment in this.convertingProfile.MacroAdjustments)
            {
                if (this.ConvertMacroActions(adjustment.ActionsBefore, adjustment.ActionEditorCommands)
                    | this.ConvertMacroActions(adjustment.ActionsLeft, adjustment.ActionEditorCommands)
                    | this.ConvertMacroActions(adjustment.ActionsRight, adjustment.ActionEditorCommands)
                    | this.ConvertMacroActions(adjustment.ActionsReset, adjustment.ActionEditorCommands))
                {
                    macroActionsConvertedCount++;
                }
            }

            // The case-insensitive dictionary's TryGetValue serves as the ForEachAssignedAction
            // callback. Each assignment whose name matches a converted macro is redirected to its
            // new profile action. The call is skipped when pass 1 converted nothing.
            var updatedAssignedActionCount = keyboardShortcutMacroCommandDict.Count == 0 ? 0 : this.convertingProfile.Layout.ForEachAssignedAction(keyboardShortcutMacroCommandDict.TryGetValue);

            // Deletion runs after the layout update, so by then the assignments already point at
            // the new actions.
            foreach (var keyboardShortcutMacroName in keyboardShortcutMacroNames)
            {
                // delete converted shortcut macro commands
                this.convertingProfile.DeleteMacroCommand(keyboardShortcutMacroName);
            }

            Tracer.Verbose($"{keyboardShortcutMacroCommandDict.Count} keyboard shortcut macro commands converted, {updatedAssignedActionCount} assigned actions updated");

            return keyboardShortcutMacroCommandDict.Count > 0 || macroActionsConvertedCount > 0 || updatedAssignedActionCount > 0;
        }

        /// <summary>
        /// Replaces each parseable shortcut step with the name of a new keyboard-key editor command
        /// and appends that command to the editor command list passed in. Other steps are left
        /// alone. Example: for a text step followed by a shortcut step, the first entry stays and
        /// the second becomes a fresh GUID name, and the method returns true.
        /// </summary>
        private Boolean ConvertMacroActions(List<String> macroActions, List<MacroActionEditorCommand> macroActionEditorCommands)
        {
            var anyActionChanged = false;

            for (Int32 i = 0; i < macroActions.Count; i++)
            {
                var macroAction = macroActions[i];
                var isUnknown = false;
                MacroActionEditorCommand macroActionEditorCommand = null;

                if (macroAction.StartsWithNoCase(GenericKeyboardShortcutPrefix))
                {
                    // convert keyboard shortcut
                    macroActionEditorCommand = new MacroActionEditorCommand();

                    // When the parameter doesn't parse, the editor command built above is dropped
                    // and the step keeps its original text.
                    if (this.TryConvertActionNameToKeyboardKeyParameter(macroAction, out var keyboardKey))
                    {
                        // A new GUID gives each replacement step a distinct editor command name.
                        macroActionEditorCommand.Name = Helpers.NewGuid();
                        macroActionEditorCommand.TemplateName = Constants.KeyboardKeyTemplateName;
                        macroActionEditorCommand.ActionParameters = new Dictionary<String, String>() { { Constants.KeyboardKeyParameterName, keyboardKey } };
                    }
                    else
                    {
                        isUnknown = true;
                    }
                }

                if (isUnknown)
                {
                    continue;
                }

                if (macroActionEditorCommand != null)
                {
                    // The step now refers to the editor command by name, so the command goes into
                    // the editor list that belongs with this step list.
                    macroActions[i] = macroActionEditorCommand.Name;
                    macroActionEditorCommands.Add(macroActionEditorCommand);

                    anyActionChanged = true;
                }
            }

            return anyActionChanged;
        }

        /// <summary>
        /// Overload for pass 1: takes the new action's display name, description and groups from
        /// the macro, and uses the macro's action name as the old name whose metadata moves.
        /// </summary>
        private Boolean ConvertKeyboardShortcutToProfileAction(ApplicationProfileMacro macro, String keyCodeActionName, out String profileActionName) => this.ConvertKeyboardShortcutToProfileAction(macro.DisplayName, macro.Description, macro.GroupName, macro.SuperGroupName, keyCodeActionName, macro.GetActionName(), out profileActionName);

        /// <summary>
        /// Creates the profile action only when the key parses; on failure the profile is untouched
        /// and the out name is null.
        /// </summary>
        private Boolean ConvertKeyboardShortcutToProfileAction(String displayName, String description, String groupName, String superGroupName, String keyCodeActionName, String oldActionName, out String profileActionName)
        {
            if (this.TryConvertActionNameToKeyboardKeyParameter(keyCodeActionName, out var keyboardKeyParameter))
            {
                profileActionName = this.AddProfileAction(displayName, description, groupName, superGroupName, keyboardKeyParameter.ToString());

                this.RenameActionMetadata(oldActionName, null, profileActionName);

                return true;
            }
            else
            {
                profileActionName = null;

                return false;
            }
        }

        /// <summary>
        /// Parses the action's parameter as a keyboard key and returns the serialized key parameter
        /// in keyCode, built with the layout read in Load. An invalid action string or one without
        /// a parameter yields false.
        /// </summary>
        private Boolean TryConvertActionNameToKeyboardKeyParameter(String actionName, out String keyCode)
        {
            var actionString = new ActionString(actionName);

            if (actionString.IsValid && actionString.HasParameter)
            {
                if (KeyboardExtensions.TryParseKeyboardKey(actionString.ActionParameter, out var keyboardKey))
                {
                    var keyboardKeyParameter = new ActionEditorKeyboardKeyParameter(keyboardKey, this.nativeKeyboardLayout, keyboardKey.GetDisplayName(), null);

                    keyCode = keyboardKeyParameter.ToString();

                    return true;
                }
            }

            keyCode = null;

            return false;
        }

        /// <summary>
        /// Succeeds only for a valid action string whose parameter parses as a virtual key code
        /// that maps to a modifier; any other key leaves the action unconverted.
        /// </summary>
        private Boolean ConvertKeyboardModifier(String displayName, String description, String groupName, String superGroupName, String keyCodeActionName, out String profileActionName)
        {
            var actionString = new ActionString(keyCodeActionName);

            if (actionString.IsValid)
            {
                if (actionString.HasParameter)
                {
                    if (KeyboardExtensions.TryParseVirtualKeyCode(actionString.ActionParameter, out var keyCode))
                    {
                        if (KeyboardExtensions.TryConvertVirtualKeyCodeToModifierKey(keyCode, out var keyModifier))
                        {
                            // the key represents a modifier key code, convert to a modifier key string
                            var keyboardKeyParameter = new ActionEditorKeyboardKeyParameter(new KeyboardKey(VirtualKeyCode.None, keyModifier), this.nativeKeyboardLayout, keyModifier.GetDisplayName(), null);

                            profileActionName = this.AddProfileAction(displayName, description, groupName, superGroupName, keyboardKeyParameter.ToString());

                            this.RenameActionMetadata(keyCodeActionName, null, profileActionName);

                            return true;
                        }
                    }
                }
            }

            profileActionName = null;

            return false;
        }

        /// <summary>
        /// Stores the serialized key under the action-data parameter name, builds a command bound
        /// to the keyboard action, and returns the name the profile gives it when added.
        /// </summary>
        private String AddProfileAction(String displayName, String description, String groupName, String superGroupName, String actionParameter)
        {
            var actionParameters = new ActionEditorActionParameters()
            {
                Parameters = new StringDictionaryNoCase()
                {
                    { Constants.ActionDataActionParameterName, actionParameter },
                }
            };

            var profileActionToDelete = this.CreateProfileAction(displayName, description, groupName, superGroupName, actionParameters);

            return this.convertingProfile.AddProfileAction(profileActionToDelete);
        }

        /// <summary>
        /// Public factory used by AddProfileAction; the command carries the generic plugin name and
        /// the action set in Load.
        /// </summary>
        public ApplicationProfileAction CreateProfileAction(String displayName, String description, String groupName, String superGroupName, ActionEditorActionParameters actionParameters) => new ApplicationProfileCommand(this.keyboardKeyAction, Constants.ManifestFileGenericPluginName, displayName, description, groupName, superGroupName, actionParameters);

        /// <summary>
        /// Moves color and image from the old name to the new one by setting, then deleting. Each
        /// named metadata entry is copied when readable, and the old entry is deleted either way.
        /// </summary>
        private void RenameActionMetadata(String oldActionName, String oldActionParameter, String newActionName)
        {
            // miscellaneous state
            if (this.convertingProfile.TryGetActionColor(oldActionName, oldActionParameter, out var actionColor))
            {
                this.convertingProfile.SetActionColor(newActionName, oldActionParameter, actionColor);
                this.convertingProfile.DeleteActionColor(oldActionName, oldActionParameter);
            }

            if (this.convertingProfile.TryGetActionImage(oldActionName, oldActionParameter, out var actionImage))
            {
                this.convertingProfile.SetActionImage(newActionName, oldActionParameter, actionImage);
                this.convertingProfile.DeleteActionImage(oldActionName, oldActionParameter);
            }

            ActionString.SetStateName(oldActionName, oldActionParameter);

            foreach (var metadataName in this.convertingProfile.EnumerateActionMetadataNames(oldActionName))
            {
                if (this.convertingProfile.TryGetActionMetadata(oldActionName, metadataName, out var metadata))
                {
                    this.convertingProfile.SetActionMetadata(newActionName, metadataName, metadata);
                }

                this.convertingProfile.DeleteActionMetadata(oldActionName, metadataName);
            }
        }

        /// <summary>
        /// Keyboard-key action created by Load and wrapped by every profile command this converter
        /// adds; it applies to all device types and has an empty description.
        /// </summary>
        private class DesktopKeyboardCommand : ActionEditorCommand
        {
            public DesktopKeyboardCommand()
                : base(DeviceType.All)
            {
                this.Name = Constants.KeyboardKeyActionName;
                this.DisplayName = Strings.KeyboardKeyActionDisplayName;
                this.GroupName = Strings.KeysGroupName;
                this.SuperGroupName = GenericActions.DesktopSuperGroupName;
                this.Description = "";
            }
        }
    }
}
