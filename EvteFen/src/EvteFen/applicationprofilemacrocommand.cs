/*
 * Command macros in two forms: a single command with one action list, and a multi-state command
 * whose states each have their own actions and editor commands. Both share a base that marks them
 * as commands, with IsMultiState telling the two apart. MacroActionEditorCommand holds a name, a
 * template name and a parameter dictionary.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ApplicationProfileMacroCommandBase : ApplicationProfileMacro
    {
        public Boolean IsMultiState { get; set; }

        public ApplicationProfileMacroCommandBase()
        {
            // Setting this makes GetActionName use the command prefix for every command form.
            this.IsCommand = true;
        }
    }

    public class MacroActionEditorCommand
    {
        public String Name { get; set; }

        public String TemplateName { get; set; }

        public Dictionary<String, String> ActionParameters { get; set; } = new Dictionary<String, String>();
    }

    public class ApplicationProfileMacroCommand : ApplicationProfileMacroCommandBase
    {
        public List<String> Actions { get; set; }

        public ApplicationProfileMacroCommand()
        {
            this.Actions = new List<String>();
            // IsMultiState is false here and true in ApplicationProfileMacroMultiCommand, so it
            // tells the two forms apart.
            this.IsMultiState = false;
        }
    }

    public class ApplicationProfileMacroMultiCommandState
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public List<String> Actions { get; set; } = new List<String>();

        public List<MacroActionEditorCommand> ActionEditorCommands { get; set; } = new List<MacroActionEditorCommand>();
    }

    public class ApplicationProfileMacroMultiCommand : ApplicationProfileMacroCommandBase
    {
        public List<ApplicationProfileMacroMultiCommandState> States { get; set; }

        public ApplicationProfileMacroMultiCommand()
        {
            this.States = new List<ApplicationProfileMacroMultiCommandState>();
            this.IsMultiState = true;
        }

        public Boolean TryGetState(String stateName, out ApplicationProfileMacroMultiCommandState state)
        {
            // The lookup is case-insensitive and returns the first match, so a later state with
            // the same name is never returned.
            state = this.States.FirstOrDefault(commandState => commandState.Name.EqualsNoCase(stateName));
            // When no state matches, state is null and the result is false.
            return state != null;
        }
    }
}
