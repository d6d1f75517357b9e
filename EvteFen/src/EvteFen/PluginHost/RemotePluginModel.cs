/*
 * Defines plain data models that carry plugin and action metadata between the host and a remote
 * plugin. Each model has a parameterless constructor and settable properties so it can be built
 * empty, and most also have a constructor that copies values in. PluginActionModel and
 * PluginActionParameterModel share their common fields through the generic PluginActionBaseModel,
 * which in turn takes name, display name and description from BaseModel. PluginActionInfoModel and
 * PluginActionImageChangedEventModel are the types PluginHostMessageHandler unpacks from replies
 * and events.
 */
namespace EvteFen.PluginHost
{
    using System.Collections.Generic;

    using Zalbevan;

    public class PluginActionImageChangedEventModel
    {
        public String ActionName { get; set; }

        public Boolean AffectsAllParameters { get; set; }

        public PluginActionImageChangedEventModel()
        { }

        public PluginActionImageChangedEventModel(PluginActionImageChangedEventArgs e)
        {
            this.ActionName = e.ActionName;
            this.AffectsAllParameters = e.AffectsAllParameters;
        }
    }

    public class BaseModel
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public BaseModel()
        { }

        public BaseModel(String name, String displayName, String description)
        {
            this.Name = name;
            this.DisplayName = displayName;
            this.Description = description;
        }
    }

    /// <summary>
    /// TClass is bound to the action type itself, so one base model serves both PluginAction and
    /// PluginActionParameter, and the copy constructor accepts only a PluginActionBase of that same
    /// type.
    /// </summary>
    public class PluginActionBaseModel<TClass> : BaseModel where TClass : PluginActionBase<TClass>
    {
        public Boolean IsCommand { get; set; }

        public String GroupName { get; set; }

        public Boolean Localize { get; set; }

        public ZalbevanOperatingSystem SupportedOs { get; set; }

        public DeviceType SupportedDevices { get; set; }

        public List<String> SupportedModes { get; set; }

        public PluginActionBaseModel()
        {
            // Defaults for a model built empty are an empty group name, localization on, a fixed
            // SupportedOs value and SupportedDevices with every bit set, while SupportedModes
            // stays null.
            this.GroupName = "";
            this.Localize = true;
            this.SupportedOs = (ZalbevanOperatingSystem)0xF;
            this.SupportedDevices = (DeviceType)UInt32.MaxValue;
        }

        public PluginActionBaseModel(PluginActionBase<TClass> pluginAction) : base(pluginAction.Name, pluginAction.DisplayName, pluginAction.Description)
        {
            this.IsCommand = pluginAction.IsCommand;
            this.GroupName = pluginAction.GroupName;
            this.Localize = pluginAction.Localize;
            this.SupportedOs = pluginAction.SupportedOs;
            this.SupportedDevices = pluginAction.SupportedDevices;
            // ToList copies the modes into a new list so the model does not share the action's
            // collection; a null collection stays null.
            this.SupportedModes = pluginAction.SupportedModes?.ToList();
        }
    }

    public class PluginActionInfoModel
    {
        public String IconText { get; set; }

        /// <summary>
        /// Base64 text of the icon, decoded by TryGetActionInfo in PluginHostMessageHandler.
        /// </summary>
        public String IconBytes { get; set; }

        public PluginActionInfoModel()
        { }
    }

    public class PluginActionModel : PluginActionBaseModel<PluginAction>
    {
        public Boolean HasParameter { get; set; }

        public String ProfileActionType { get; set; }

        public Boolean IsResetCommand { get; set; }

        public Boolean HasReset { get; set; }

        public String ResetCommandName { get; set; }

        public Boolean IsWidget { get; set; }

        public Boolean IsMultiState { get; set; }

        public List<PluginActionStateModel> States { get; set; }

        public PluginActionModel()
        { }

        public PluginActionModel(PluginAction pluginAction) : base(pluginAction)
        {
            this.HasParameter = pluginAction.HasParameter;
            this.ProfileActionType = pluginAction.ProfileActionType;
            this.IsResetCommand = pluginAction.IsResetAction();
            this.HasReset = pluginAction.HasReset;
            this.ResetCommandName = pluginAction.GetResetActionName();
            this.IsWidget = pluginAction.IsWidget;

            // IsMultiState and States are filled only for the two multistate command types,
            // checked in this order; any other action leaves them false and null.
            if (pluginAction is PluginMultistateDynamicCommand multistateCommand)
            {
                this.IsMultiState = true;
                this.States = multistateCommand.States.Select(state => new PluginActionStateModel(state)).ToList();
            }
            else if (pluginAction is MultistateActionEditorCommand multistateEditorCommand)
            {
                this.IsMultiState = true;
                this.States = multistateEditorCommand.States.Select(state => new PluginActionStateModel(state)).ToList();
            }
        }
    }

    public class PluginActionParameterModel : PluginActionBaseModel<PluginActionParameter>
    {
        public PluginActionParameterModel()
        { }

        public PluginActionParameterModel(PluginActionParameter pluginActionParameter) : base(pluginActionParameter)
        { }
    }

    public class PluginActionStateModel : BaseModel
    {
        public PluginActionStateModel()
        { }

        public PluginActionStateModel(PluginMultistateDynamicCommandState pluginActionState) : base(pluginActionState.Name, pluginActionState.DisplayName, pluginActionState.Description)
        { }
    }
}
