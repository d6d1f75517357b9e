namespace Zalbevan
{
    using System;

    /// <summary>
    /// How a plugin is doing, as shown to the user.
    /// </summary>
    public enum PluginStatus
    {
        Normal = 0,
        Error = 2,
        Disabled = 3,
        Broken = 4,
        NotInstalled = 5,
        NotConnected = 6,
        MissingDependencies = 7,
    }

    /// <summary>
    /// A plugin's status with the message and an optional link that tells the user what to do.
    /// </summary>
    public class PluginStatusMessage
    {
        public PluginStatusMessage(String pluginName, PluginStatus status, String message)
            : this(pluginName, status, message, null, null)
        {
        }

        public PluginStatusMessage(String pluginName, PluginStatus status, String message, String supportUrl, String supportUrlTitle)
        {
            this.PluginName = pluginName;
            this.Status = status;
            this.Message = message;
            this.SupportUrl = supportUrl;
            this.SupportUrlTitle = supportUrlTitle;
        }

        public String PluginName { get; }

        public PluginStatus Status { get; }

        public String Message { get; }

        public String SupportUrl { get; }

        public String SupportUrlTitle { get; }
    }
}
