/*
 * Profile action that acts as a command, set up from a plugin action template. The constructor
 * picks one of two kinds. Command templates stay commands and, when multistate, copy the
 * template's states. Any other template must support reset and becomes a reset command for that
 * adjustment, named after it.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ApplicationProfileCommand : ApplicationProfileAction
    {
        /// <summary>
        /// True when this command resets an adjustment rather than running a plugin command.
        /// </summary>
        private Boolean _isResetCommand;
        /// <summary>
        /// Name of the adjustment to reset; set only by the reset branch of the constructor.
        /// </summary>
        private String _adjustmentName;
        /// <summary>
        /// States of a multistate command; null unless the template is multistate.
        /// </summary>
        private List<PluginMultistateDynamicCommandState> _states;

        public Boolean IsResetCommand
        {
            get => this._isResetCommand;
            set => this._isResetCommand = value;
        }

        public String AdjustmentName
        {
            get => this._adjustmentName;
            set => this._adjustmentName = value;
        }

        public List<PluginMultistateDynamicCommandState> States
        {
            get => this._states;
            set => this._states = value;
        }

        /// <summary>
        /// Leaves every field at its default: not a reset command, no adjustment name and no
        /// states.
        /// </summary>
        public ApplicationProfileCommand()
        {
        }

        public ApplicationProfileCommand(PluginAction profileActionTemplate,
                                         String profileActionTemplateName,
                                         String displayName,
                                         String description,
                                         String groupName,
                                         String superGroupName,
                                         ActionEditorActionParameters actionParameters)
            : base(profileActionTemplate,
                   profileActionTemplateName,
                   displayName,
                   description,
                   groupName,
                   superGroupName,
                   actionParameters)
        {
            // Every action built by this constructor is a command, whatever the template is.
            this.IsCommand = true;

            if (profileActionTemplate.IsCommand)
            {
                this.IsMultiState = profileActionTemplate.IsMultiStateAction();
                if (this.IsMultiState)
                {
                    var states = profileActionTemplate.GetStates();
                    // ToList gives this action its own list; null states from the template leave
                    // States null.
                    this.States = states?.ToList();
                }
            }
            else
            {
                if (!profileActionTemplate.HasReset)
                {
                    // Non-command templates without reset cannot become commands, so construction
                    // fails here.
                    throw new ArgumentException("PluginDynamicAdjustment object is expected to have reset enabled");
                }

                this.IsResetCommand = true;
                this.AdjustmentName = profileActionTemplateName;
                // Replaces the display name passed to the base constructor with the template's
                // reset display name.
                this.DisplayName = profileActionTemplate.GetResetDisplayName();
            }
        }
    }
}
