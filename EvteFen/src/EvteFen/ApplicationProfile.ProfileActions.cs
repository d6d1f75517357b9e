namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Zalbevan;

    public partial class ApplicationProfile
    {
        /// <summary>
        /// Changes a profile action: its texts and group (null keeps them), its place in its group
        /// (-1 keeps it) and its parameters (null keeps them). Returns the changed action, or null
        /// when the profile has no such action.
        /// </summary>
        public List<ApplicationProfileAction> ModifyProfileAction(String actionName, String displayName, String description, String groupName, Int32 newGroupIndex, ActionEditorActionParameters actionParameters)
        {
            var action = this.ProfileActions.FirstOrDefault(a => a.Name.EqualsNoCase(actionName));
            if (action == null)
            {
                Tracer.Warning($"{nameof(this.ModifyProfileAction)}: profile action '{actionName}' is not found.");
                return null;
            }

            action.DisplayName = displayName ?? action.DisplayName;
            action.Description = description ?? action.Description;
            action.GroupName = groupName ?? action.GroupName;
            action.ActionParameters = actionParameters ?? action.ActionParameters;

            if (newGroupIndex >= 0)
            {
                // The action moves to the index among the actions of its group (same super group),
                // the other actions keep their order.
                this.ProfileActions.Remove(action);
                var group = this.ProfileActions.Where(a => a.SuperGroupName.EqualsNoCase(action.SuperGroupName) && a.GroupName.EqualsNoCase(action.GroupName)).ToList();
                var index = newGroupIndex < group.Count ? this.ProfileActions.IndexOf(group[newGroupIndex]) : (group.Count > 0 ? this.ProfileActions.IndexOf(group[group.Count - 1]) + 1 : this.ProfileActions.Count);
                this.ProfileActions.Insert(index, action);
            }

            this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);
            return new List<ApplicationProfileAction> { action };
        }
    }
}
