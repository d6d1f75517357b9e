/*
 * Data classes for profile macros. The abstract base holds the settings every macro shares. Three
 * kinds derive from it: commands with one action list, multi-state commands whose named states
 * each carry their own actions, and adjustments with separate action lists for before, left, right
 * and reset. IsCommand decides which generic macro action prefix GetActionName puts before the
 * macro's Name.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public abstract class ApplicationProfileMacro
    {
        /// <summary>
        /// Each new macro gets a fresh Name from Helpers.NewGuid, is offered on all operating
        /// systems, and starts with empty lists rather than null.
        /// </summary>
        public ApplicationProfileMacro()
        {
            this.IsCommand = true;
            this.Name = Helpers.NewGuid();
            this.SupportedOs = ZalbevanOperatingSystem.All;
            this.SupportedModes = new List<string>();
            this.ActionEditorCommands = new List<MacroActionEditorCommand>();
        }

        public Boolean IsCommand { get; set; }

        public String Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string GroupName { get; set; }

        public string SuperGroupName { get; set; }

        public ZalbevanOperatingSystem SupportedOs { get; set; }

        public List<string> SupportedModes { get; set; }

        public Boolean ShowAsSingleAction { get; set; }

        public List<MacroActionEditorCommand> ActionEditorCommands { get; set; }

        /// <summary>
        /// The result pairs the command or adjustment macro action name, picked by IsCommand, with
        /// this macro's Name.
        /// </summary>
        public String GetActionName() => ActionString.ToString(this.IsCommand ? GenericActions.MacroCommandName : GenericActions.MacroAdjustmentName, this.Name);
    }

    public class ApplicationProfileMacroCommandBase : ApplicationProfileMacro
    {
        public ApplicationProfileMacroCommandBase()
        {
            this.IsCommand = true;
        }

        public Boolean IsMultiState { get; set; }
    }

    public class MacroActionEditorCommand
    {
        public string Name { get; set; }

        public string TemplateName { get; set; }

        public Dictionary<String, String> ActionParameters { get; set; } = new Dictionary<String, String>();
    }

    public class ApplicationProfileMacroCommand : ApplicationProfileMacroCommandBase
    {
        public ApplicationProfileMacroCommand()
        {
            this.Actions = new List<String>();
            this.IsMultiState = false;
        }

        public List<String> Actions { get; set; }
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
        public ApplicationProfileMacroMultiCommand()
        {
            this.States = new List<ApplicationProfileMacroMultiCommandState>();
            this.IsMultiState = true;
        }

        public List<ApplicationProfileMacroMultiCommandState> States { get; set; }

        /// <summary>
        /// Matches Name ignoring case. If several states share a name, the first one in States is
        /// returned.
        /// </summary>
        public Boolean TryGetState(string stateName, out ApplicationProfileMacroMultiCommandState state)
        {
            state = this.States.FirstOrDefault(candidate => candidate.Name.EqualsNoCase(stateName));

            return state != null;
        }
    }

    public class ApplicationProfileMacroAdjustment : ApplicationProfileMacro
    {
        public ApplicationProfileMacroAdjustment()
        {
            this.ActionsBefore = new List<string>();
            this.ActionsLeft = new List<string>();
            this.ActionsRight = new List<string>();
            this.ActionsReset = new List<string>();
            this.ClickRateLimit = 100;

            // Base constructors run first, so this false overrides the true set by
            // ApplicationProfileMacro. GetActionName then uses the adjustment name.
            this.IsCommand = false;
        }

        public List<string> ActionsBefore { get; set; }

        public List<string> ActionsLeft { get; set; }

        public List<string> ActionsRight { get; set; }

        public List<string> ActionsReset { get; set; }

        public int ClickRateLimit { get; set; }
    }
}
