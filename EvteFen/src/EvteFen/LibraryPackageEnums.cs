namespace EvteFen
{
    /// <summary>
    /// Kinds of library packages (plugins, profiles, layouts, media ...) that the library package manager
    /// installs, backs up and reports; the names are those the packages and the cloud store use.
    /// </summary>
    public enum LibraryPackageType
    {
        Unknown,
        Plugin,
        Plugins,
        ZalbevanPlugin,
        ProfilePlugin,
        AssetsPlugins,
        PluginFramework,
        Profile,
        Profiles,
        ProfilesDb,
        Application,
        Layouts,
        Extension,
        Media,
        Wallpaper,
        BaseLibrary,
        Backup,
        Store,
        Custom,
    }

    /// <summary>What is done with a library package.</summary>
    public enum LibraryPackageOperation
    {
        Install,
        Uninstall,
    }

    /// <summary>What is done with a plugin package by the plugin installer.</summary>
    public enum PluginInstallationOperation
    {
        Download,
        Install,
        Reinstall,
        Uninstall,
    }
}
