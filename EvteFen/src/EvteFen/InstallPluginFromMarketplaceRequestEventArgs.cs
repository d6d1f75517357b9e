/*
 * Builds the event data for a request to install a plugin package, filled from the package's
 * metadata and then adjusted for where the package came from. The private constructor copies the
 * descriptive fields from metadata. The two factory methods then use an object initializer, which
 * runs after the constructor, to set the properties with private setters. For a marketplace
 * package, the package info's name and version replace the metadata's; for a local file, the
 * metadata's name and version stay.
 */
namespace EvteFen;

using System;

public class InstallPluginFromMarketplaceRequestEventArgs : EventArgs
{
    public String ClientId { get; }
    public String PackageFileName { get; private set; }
    public String PackageId { get; private set; }
    public Boolean IsApplicationPlugin { get; }
    public Boolean IsUniversalPlugin { get; }
    public String DisplayName { get; }
    public String Description { get; }
    public String Version { get; private set; }
    public String Icon { get; }
    public String Author { get; }
    public String HomepageUrl { get; }
    public Boolean RequiresAdminInstall { get; }
    public Boolean RequiresAdminUninstall { get; }
    public Boolean RequireApplicationCloseOnInstall { get; }
    public Boolean IsPluginPackageSigned { get; private set; }
    public Boolean IsSecurityUpdateRequired { get; private set; }

    /// <summary>
    /// PackageId starts as metadata.Name and Version as metadata.Version. PackageFileName,
    /// IsPluginPackageSigned and IsSecurityUpdateRequired are left unset here; only the factories
    /// fill them.
    /// </summary>
    private InstallPluginFromMarketplaceRequestEventArgs(String clientId, PluginLibraryPackageMetadata metadata, String icon)
    {
        this.ClientId = clientId;
        this.PackageId = metadata.Name;
        this.IsApplicationPlugin = metadata.IsApplicationPlugin;
        this.IsUniversalPlugin = metadata.IsUniversalPlugin;
        this.DisplayName = metadata.DisplayName;
        this.Description = metadata.Description;
        this.Version = metadata.Version;
        this.Icon = icon;
        this.Author = metadata.Author;
        this.HomepageUrl = metadata.HomePageUrl;
        this.RequiresAdminInstall = metadata.RequiresAdminInstall;
        this.RequiresAdminUninstall = metadata.RequiresAdminUninstall;
        this.RequireApplicationCloseOnInstall = metadata.RequireApplicationCloseOnInstall;
    }

    /// <summary>
    /// Path.GetFileName keeps only the last path segment of the installation file, so
    /// packages/Foo.pkg gives Foo.pkg. PackageId and Version come from packageInfo even when the
    /// metadata says otherwise.
    /// </summary>
    public static InstallPluginFromMarketplaceRequestEventArgs FromMarketplacePackage(String clientId, PluginLibraryPackageMetadata metadata, String icon, MarketplacePackageInfo.PackageInfo packageInfo, Boolean isPluginPackageSigned, Boolean isSecurityUpdateRequired)
    {
        return new InstallPluginFromMarketplaceRequestEventArgs(clientId, metadata, icon)
        {
            PackageId = packageInfo.PackageName,
            Version = packageInfo.Version,
            PackageFileName = System.IO.Path.GetFileName(packageInfo.InstallationFile),
            IsPluginPackageSigned = isPluginPackageSigned,
            IsSecurityUpdateRequired = isSecurityUpdateRequired
        };
    }

    /// <summary>
    /// The file name is stored exactly as passed, with no path trimming. PackageId and Version stay
    /// as read from the metadata.
    /// </summary>
    public static InstallPluginFromMarketplaceRequestEventArgs FromLocalFile(String clientId, PluginLibraryPackageMetadata metadata, String icon, String packageFileName, Boolean isPluginPackageSigned, Boolean isSecurityUpdateRequired)
    {
        return new InstallPluginFromMarketplaceRequestEventArgs(clientId, metadata, icon)
        {
            PackageFileName = packageFileName,
            IsPluginPackageSigned = isPluginPackageSigned,
            IsSecurityUpdateRequired = isSecurityUpdateRequired
        };
    }
}
