namespace EvteFen
{
    using System;

    /// <summary>Names of the service's message-server channels that are not set elsewhere.</summary>
    public static class MessageChannelNames
    {
        public const String Core = "core";

        public const String LogiEventTracing = "event-tracing";
    }

    /// <summary>
    /// Names of the events the core channel and the control bus send, and of the request parameters
    /// they read.
    /// </summary>
    public static class MessageCommands
    {
        // Core channel: handshake and login.
        public const String CommandParameterMinimumProtocolVersion = "minimumProtocolVersion";
        public const String CommandParameterMaximumProtocolVersion = "maximumProtocolVersion";
        public const String CommandParameterIsLoggedIn = "isLoggedIn";
        public const String DeepLinkUrl = "url";

        // Core channel: events to the client.
        public const String Login = "Login";
        public const String RequestLogin = "RequestLogin";
        public const String RequestLogout = "RequestLogout";
        public const String RequestOverlaySettings = "RequestOverlaySettings";
        public const String SendConfigurationWindow = "SendConfigurationWindow";

        // Control bus: request parameters.
        public const String InstallLibraryPackage = "filePath";
        public const String UninstallLibraryPackage = "filePath";
        public const String CommandParameterDelay = "delay";
        public const String CommandParameterEnabled = "enabled";
        public const String Url = "url";

        // Control bus: events to the client.
        public const String InstallPluginFinished = "InstallPluginFinished";
        public const String ReinstallPluginFinished = "ReinstallPluginFinished";
        public const String DeveloperModeChanged = "DeveloperModeChanged";
    }

    /// <summary>A plugin installation or reinstallation requested over the control bus has finished.</summary>
    public class ControlBusPluginInstallationFinishedEventArgs
    {
        public ControlBusPluginInstallationFinishedEventArgs(String pluginName, Int32 errorCode)
        {
            this.PluginName = pluginName;
            this.ErrorCode = errorCode;
        }

        public String PluginName { get; }

        public Int32 ErrorCode { get; }
    }

    /// <summary>The plugin developer mode has changed.</summary>
    public class ControlBusDeveloperModeChangedEventArgs
    {
        public ControlBusDeveloperModeChangedEventArgs(Boolean isDeveloperMode, Boolean arePluginsReloaded)
        {
            this.IsDeveloperMode = isDeveloperMode;
            this.ArePluginsReloaded = arePluginsReloaded;
        }

        public Boolean IsDeveloperMode { get; }

        public Boolean ArePluginsReloaded { get; }
    }

    /// <summary>Replies of the control bus.</summary>
    public static class ControlBusModels
    {
        public class IsPluginInstalledModel
        {
            public String PluginName { get; set; }

            public Boolean IsPluginInstalled { get; set; }
        }

        public class SetDeveloperModeModel
        {
            public Boolean IsDeveloperMode { get; set; }

            public Boolean IsChanging { get; set; }
        }
    }

    /// <summary>Texts of the service's error replies and messages.</summary>
    public static partial class Strings
    {
        public const String ErrorProtocolVersionMismatch = "The client's protocol versions do not include the service's protocol version.";
    }
}
