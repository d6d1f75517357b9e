namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A command of a plugin that tells, per device kind, which action a new profile of the
    /// plugin's application binds to the device (the command itself when the name is null).
    /// </summary>
    public abstract class PluginDynamicCommandBase : PluginDynamicCommand
    {
        protected PluginDynamicCommandBase(String displayName, String description, String groupName, DeviceType supportedDevices)
            : base(displayName, description, groupName, supportedDevices)
        {
        }

        /// <summary>
        /// The bindings of the command; none unless the command declares them.
        /// </summary>
        public virtual PluginDynamicActionConfiguration GetPluginDynamicActionConfiguration() => new PluginDynamicActionConfiguration();
    }

    public class PluginDynamicActionConfiguration
    {
        /// <summary>
        /// Per device kind the name of the plugin's action that a new profile binds (null: the
        /// command itself).
        /// </summary>
        public Dictionary<DeviceType, String> ActionMappings { get; } = new Dictionary<DeviceType, String>();
    }
}
