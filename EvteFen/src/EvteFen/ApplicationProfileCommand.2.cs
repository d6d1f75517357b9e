/*
 * Models a profile command built either from a command template (plain or multistate) or as the
 * reset command of an adjustment template. The full constructor picks the path from the template's
 * IsCommand flag, and only the adjustment path sets IsResetCommand, AdjustmentName and a
 * reset-specific display name.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    #region ApplicationProfileCommand

    public class ApplicationProfileCommand : ApplicationProfileAction
    {
        public bool IsResetCommand { get; set; }

        public String AdjustmentName { get; set; }

        public List<PluginMultistateDynamicCommandState> States { get; set; }

        /// <summary>
        /// Only marks the object as a command; IsResetCommand stays false and States and
        /// AdjustmentName stay null.
        /// </summary>
        public ApplicationProfileCommand() => base.IsCommand = true;

        public ApplicationProfileCommand(
            PluginAction profileActionTemplate, 
            String profileActionTemplateName, 
            String displayName, 
            String description, 
            String groupName, 
            String superGroupName, 
            ActionEditorActionParameters actionParameters)
            : base(profileActionTemplate, profileActionTemplateName, displayName, description, groupName, superGroupName, actionParameters)
        {
            base.IsCommand = true;

            if (profileActionTemplate.IsCommand == true)
            {
                // Multistate actions have different icons and names
                this.IsMultiState = profileActionTemplate.IsMultiStateAction();

                if (this.IsMultiState == true)
                {
                    var states = profileActionTemplate.GetStates();

                    // The null-conditional call leaves States null when the template returns no
                    // states; otherwise States is a new list copied from the returned sequence.
                    this.States = states?.ToList();
                }

                // Returning here keeps command templates out of the reset path below, so
                // IsResetCommand stays false for them.
                return;
            }

            // Adjustments have reset commands
            if (profileActionTemplate.HasReset == false)
            {
                // A non-command template without a reset has no command to offer, so construction
                // fails instead of producing an empty entry.
                throw new ArgumentException("Reset actions need reset actions!");
            }

            this.IsResetCommand = true;
            this.AdjustmentName = profileActionTemplateName;
            // Replaces the display name passed to the base constructor with the template's reset
            // name.
            base.DisplayName = profileActionTemplate.GetResetDisplayName();
        }
    }
    #endregion
}
