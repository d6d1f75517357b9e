/*
 * Replaces layout assignments that point at virtual plugin adjustments with new profile
 * adjustments built from the plugin's own action parameter. ConvertProfile stores the profile and
 * walks the assigned actions. Each assignment is either a plain adjustment or an adjustment
 * wrapped as a command; the wrapper is removed before the check and put back around the new name.
 * Color, image and icon are copied to the new name and left on the old one.
 */
using Newtonsoft.Json;

using System;
using System.Linq;

namespace EvteFen
{
    public class PluginAdjustmentToProfileAdjustmentConverter : ApplicationProfileConverter
    {
        /// <summary>
        /// Profile being converted, set by ConvertProfile and read by the helpers.
        /// </summary>
        private ApplicationProfile convertingProfile;

        protected override Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, String profileDirectoryPath)
        {
            this.convertingProfile = profile;

            var assignedAdjustmentCount = this.convertingProfile.Layout.ForEachAssignedAction(this.ConvertAssignedAdjustment);

            Tracer.Verbose($"{assignedAdjustmentCount} assigned adjustments converted");

            return assignedAdjustmentCount > 0;
        }

        /// <summary>
        /// Tries the name first as a virtual plugin adjustment, then as an adjustment-as-command
        /// name; anything else returns false with a null name.
        /// </summary>
        private Boolean ConvertAssignedAdjustment(String actionName, out String newActionName)
        {
            var actionString = new ActionString(actionName);

            if (actionString.IsVirtualPluginAdjustment())
            {
                return this.ConvertVirtualPluginAdjustmentToProfileAdjustment(actionString, false, out newActionName);
            }

            if (ServiceStrings.TryGetAdjustmentAsCommandActionName(actionString, out var commandActionName))
            {
                actionString = new ActionString(commandActionName);

                if (actionString.IsVirtualPluginAdjustment())
                {
                    return this.ConvertVirtualPluginAdjustmentToProfileAdjustment(actionString, true, out newActionName);
                }
            }

            newActionName = null;

            return false;
        }

        /// <summary>
        /// Converts only when the plugin, its action and the parameter are all found and the action
        /// is not a command. The first adjustment among the created profile actions is kept; if
        /// none is created, nothing changes.
        /// </summary>
        private Boolean ConvertVirtualPluginAdjustmentToProfileAdjustment(ActionString action, Boolean isCommand, out String newActionName)
        {
            if (this.EvteFen.PluginManager.TryGetPlugin(action.PluginName, out var plugin)
                && plugin.TryGetAction(action.ActionName, out var actionBase)
                && !actionBase.IsCommand
                && plugin.TryGetActionParameter(action.ActionName, action.ActionParameter, out var actionParameter))
            {
                // convert to profile action
                if (this.convertingProfile.CreateProfileAction(actionBase, action.ToString(), actionParameter.DisplayName, actionParameter.Description, actionParameter.GroupName, actionParameter.SuperGroupName, null).FirstOrDefault(x => x is ApplicationProfileAdjustment) is ApplicationProfileAdjustment profileAdjustment)
                {
                    // Every adjustment made here gets the same fixed click rate limit of 150.
                    profileAdjustment.ClickRateLimit = 150;

                    // A command-style assignment gets the new adjustment name wrapped back into
                    // command form, so the assignment keeps that form.
                    newActionName = isCommand ? ServiceHelpers.CreateAdjustmentAsCommandActionName(profileAdjustment.Name) : profileAdjustment.Name;

                    // Metadata is looked up under the bare action name with no parameter.
                    this.CopyActionMetadata(action.ActionName, null, newActionName);

                    return true;
                }
            }

            newActionName = null;

            return false;
        }

        private void CopyActionMetadata(String actionName, String actionParameter, String newActionName)
        {
            // miscellaneous state
            if (this.convertingProfile.TryGetActionColor(actionName, actionParameter, out var actionColor))
            {
                this.convertingProfile.SetActionColor(newActionName, actionParameter, actionColor);
            }

            if (this.convertingProfile.TryGetActionImage(actionName, actionParameter, out var actionImage))
            {
                this.convertingProfile.SetActionImage(newActionName, actionParameter, actionImage);
            }

            if (this.convertingProfile.TryGetActionIcon(actionName, out var actionIcon))
            {
                this.convertingProfile.SetActionIcon(newActionName, actionIcon);
            }
        }
    }
}
