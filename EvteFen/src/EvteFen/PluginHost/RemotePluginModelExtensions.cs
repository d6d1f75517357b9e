/*
 * Converts models received from a remote plugin into the host's plugin mode, action, parameter and
 * event-argument objects.
 */
namespace EvteFen.PluginHost
{
    using System.Linq;

    public static class RemotePluginModelExtensions
    {
        public static PluginMode ToPluginMode(this PluginModeModel model, string pluginName)
        {
            // Sub-modes convert recursively and all inherit the given plugin name; a null SubModes
            // list stays null.
            var subModes = model.SubModes?.Select(a => a.ToPluginMode(pluginName)).ToArray();
            return new PluginMode(pluginName, model.Name, model.DisplayName, model.Description, model.IsCustomizable, model.ParentModeName, subModes);
        }

        public static PluginAction ToPluginAction(this PluginActionModel model)
        {
            // Two constructor arguments are passed as null. Localization, supported modes,
            // supported operating systems and the profile action type are applied through setters
            // after construction.
            var pluginAction = new PluginAction(model.IsCommand, model.Name, model.DisplayName, model.Description, model.GroupName, model.HasParameter, model.HasReset, null, null, model.SupportedDevices);
            pluginAction.SetLocalize(model.Localize);
            pluginAction.SetSupportedModes(model.SupportedModes);
            pluginAction.SetSupportedOs(model.SupportedOs);
            pluginAction.MakeProfileAction(model.ProfileActionType);
            return pluginAction;
        }

        public static PluginActionParameter ToPluginActionParameter(this PluginActionParameterModel model)
        {
            // Here localization, devices and operating systems go through the constructor, and
            // only supported modes are set afterwards.
            var pluginActionParameter = new PluginActionParameter(model.Name, model.DisplayName, model.Description, model.GroupName, null, model.Localize, model.SupportedDevices, model.SupportedOs);
            pluginActionParameter.SetSupportedModes(model.SupportedModes);
            return pluginActionParameter;
        }

        public static PluginActionImageChangedEventArgs ToEventArgs(this PluginActionImageChangedEventModel model)
            => new PluginActionImageChangedEventArgs(model.ActionName, model.AffectsAllParameters);
    }
}
