/*
 * Rewrites layout assignments that point at a plugin's adjustment into profile adjustments built
 * from that plugin's action definition. An assignment qualifies either when it names the
 * adjustment directly or when it wraps the adjustment as a command name; the wrapped form is also
 * produced for the replacement. The original action's color, image and icon are copied to the new
 * name, not moved.
 */
namespace EvteFen
{
    using System;
    using System.Linq;

    public class PluginAdjustmentToProfileAdjustmentConverter : ApplicationProfileConverter
    {
        private ApplicationProfile _profile;

        protected override Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, String profileDirectoryPath)
        {
            _profile = profile;

            var convertedAdjustments = _profile.Layout.ForEachAssignedAction(ConvertAssignedAdjustment);
            Tracer.Verbose($"{nameof(PluginAdjustmentToProfileAdjustmentConverter)} converted {convertedAdjustments} assigned actions from plugin adjustments to profile adjustments.");

            return convertedAdjustments > 0;
        }

        /// <summary>
        /// First tries the assigned name itself as a virtual plugin adjustment, then its unwrapped
        /// command form. Any other name returns false with a null output.
        /// </summary>
        private Boolean ConvertAssignedAdjustment(String assignedActionName, out String convertedAssignedActionName)
        {
            var actionString = new ActionString(assignedActionName);
            if (actionString.IsVirtualPluginAdjustment())
            {
                return ConvertVirtualPluginAdjustmentToProfileAdjustment(actionString, false, out convertedAssignedActionName);
            }
            if (ServiceStrings.TryGetAdjustmentAsCommandActionName(actionString, out var commandNameOfAdjustment))
            {
                var commandStringOfAdjustment = new ActionString(commandNameOfAdjustment);
                if (commandStringOfAdjustment.IsVirtualPluginAdjustment())
                {
                    return ConvertVirtualPluginAdjustmentToProfileAdjustment(commandStringOfAdjustment, true, out convertedAssignedActionName);
                }
            }
            convertedAssignedActionName = null;
            return false;
        }

        private Boolean ConvertVirtualPluginAdjustmentToProfileAdjustment(ActionString pluginAdjustment, Boolean forceCommandName, out String convertedProfileAdjustment)
        {
            // Requires the plugin, a non-command action and the named parameter to exist; the
            // parameter supplies the display name, description and groups.
            if (this.EvteFen.PluginManager.TryGetPlugin(pluginAdjustment.PluginName, out var plugin)
                && plugin.TryGetAction(pluginAdjustment.ActionName, out var action) && !action.IsCommand
                && plugin.TryGetActionParameter(pluginAdjustment.ActionName, pluginAdjustment.ActionParameter, out var actionParameter))
            {
                // CreateProfileAction can yield several actions; only the first adjustment among
                // them is kept, and when there is none the call returns false.
                var convertedProfileAction = _profile.CreateProfileAction(action, $"{pluginAdjustment}", actionParameter.DisplayName, actionParameter.Description, actionParameter.GroupName, actionParameter.SuperGroupName, null)
                    .FirstOrDefault(paction => paction is ApplicationProfileAdjustment) as ApplicationProfileAdjustment;
                if (convertedProfileAction != null)
                {
                    convertedProfileAction.ClickRateLimit = EmbeddedData.GetIntValue(139);
                    // When the source was a wrapped command name, the new adjustment name is
                    // wrapped back so the layout slot keeps its command form.
                    convertedProfileAdjustment = forceCommandName ? ServiceHelpers.CreateAdjustmentAsCommandActionName(convertedProfileAction.Name) : convertedProfileAction.Name;
                    CopyActionMetadata(pluginAdjustment.ActionName, null, convertedProfileAdjustment);
                    return true;
                }
            }
            convertedProfileAdjustment = null;
            return false;
        }

        /// <summary>
        /// Only sets values under the new name; entries under the plugin action name are left in
        /// place. The icon is looked up without a parameter.
        /// </summary>
        private void CopyActionMetadata(String actionName, String parameter, String newActionName)
        {
            if (_profile.TryGetActionColor(actionName, parameter, out var color))
            {
                _profile.SetActionColor(newActionName, parameter, color);
            }
            if (_profile.TryGetActionImage(actionName, parameter, out var image))
            {
                _profile.SetActionImage(newActionName, parameter, image);
            }
            if (_profile.TryGetActionIcon(actionName, out var icon))
            {
                _profile.SetActionIcon(newActionName, icon);
            }
        }
    }
}
