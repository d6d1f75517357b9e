namespace Zalbevan
{
    using System;

    /// <summary>
    /// The kinds of editor a parameter of an action is picked with.
    /// </summary>
    public enum PluginActionParameterType
    {
        List = 0,
        DelayHintSlider = 1,
    }

    /// <summary>
    /// One value that an action with parameters can be assigned with; Name is the value passed to
    /// the action.
    /// </summary>
    public class PluginActionParameter : PluginActionBase<PluginActionParameter>
    {
        public PluginActionParameter(String name, String displayName, String groupName)
            : this(name, displayName, null, groupName, null, true, DeviceType.All, ZalbevanOperatingSystem.All)
        {
        }

        public PluginActionParameter(String name, String displayName, String description, String groupName, String superGroupName, Boolean localize, DeviceType supportedDevices, ZalbevanOperatingSystem supportedOs)
        {
            this.Name = name;
            this.DisplayName = String.IsNullOrEmpty(displayName) ? name : displayName;
            this.Description = description;
            this.GroupName = groupName;
            this.SuperGroupName = superGroupName;
            this.SupportedDevices = supportedDevices;
            this.SetLocalize(localize);
            this.SetSupportedOs(supportedOs);
        }

        public PluginActionParameterType Type { get; set; } = PluginActionParameterType.List;

        /// <summary>
        /// The value that goes into the action string.
        /// </summary>
        public String Value => this.Name;
    }

    /// <summary>
    /// A parameter of an adjustment with the limits of its value.
    /// </summary>
    public class PluginAdjustmentParameter : PluginActionParameter
    {
        public PluginAdjustmentParameter(String name, String displayName, String groupName, Double? adjustmentMinValue, Double? adjustmentMaxValue)
            : base(name, displayName, groupName)
        {
            this.AdjustmentMinValue = adjustmentMinValue;
            this.AdjustmentMaxValue = adjustmentMaxValue;
        }

        public Double? AdjustmentMinValue { get; }

        public Double? AdjustmentMaxValue { get; }
    }
}
