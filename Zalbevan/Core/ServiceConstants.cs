namespace Zalbevan
{
    using System;

    /// <summary>The service's paths.</summary>
    public static class ServiceConstants
    {
        /// <summary>The folder, next to the binaries, of the plugins that come with the service.</summary>
        public const String PluginsDirectory = "PluginsDefault";

        /// <summary>The folder, in the data directory, of the plugins a developer links in.</summary>
        public const String PluginsSubdirectory = "Plugins";

        /// <summary>A plugin's embedded profile: groups are the profile name, the device type number and the OS.</summary>
        public const String PathApplicationProfilesJson = @"ApplicationProfiles[./\\]([^/\\]+)[./\\](\d+)[./\\](Windows|Mac)\.json$";

        public const String PATH_DEFAULT_ACTION_SYMBOL_IMAGE = "DefaultActionSymbol.png";
    }
}
