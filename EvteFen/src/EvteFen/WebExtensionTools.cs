namespace EvteFen
{
    using System;

    /// <summary>Where the browsers' extension packages are: PluginPackageDirectoryName under the binary directory, each named after its plugin.</summary>
    public static class Tools
    {
        public const String PluginPackageDirectoryName = "WebExtensions";

        public const String PluginPackageFileSuffix = ".zip";
    }
}
