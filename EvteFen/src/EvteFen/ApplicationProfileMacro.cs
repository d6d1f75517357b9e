/*
 * Abstract base for the profile's command and adjustment macros. It holds their shared naming,
 * grouping, OS and mode settings, and builds the action name that refers to the macro.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public abstract class ApplicationProfileMacro
    {
        /// <summary>
        /// Subclasses reset this in their constructors, and GetActionName uses it to choose the
        /// action prefix.
        /// </summary>
        public Boolean IsCommand { get; set; } = true;

        /// <summary>
        /// Each new instance gets its own value from Zalbevan.Helpers.NewGuid() until a name is
        /// assigned.
        /// </summary>
        public String Name { get; set; } = Zalbevan.Helpers.NewGuid();

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public String GroupName { get; set; }

        public String SuperGroupName { get; set; }

        public ZalbevanOperatingSystem SupportedOs { get; set; } = ZalbevanOperatingSystem.All;

        public List<String> SupportedModes { get; set; } = new List<String>();

        public Boolean ShowAsSingleAction { get; set; } = false;

        public List<MacroActionEditorCommand> ActionEditorCommands { get; set; } = new List<MacroActionEditorCommand>();

        /// <summary>
        /// The prefix is GenericActions.CommandActionPrefix for commands and AdjustmentActionPrefix
        /// otherwise, so changing IsCommand changes the action name.
        /// </summary>
        public String GetActionName() => ActionString.ToString(this.IsCommand ? GenericActions.CommandActionPrefix : GenericActions.AdjustmentActionPrefix, this.Name);
    }
}
