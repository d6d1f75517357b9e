/*
 * Builds a read-only marketplace package description from a mutable PackageInfo record, a
 * separately supplied icon and plugin library metadata. The metadata type string is mapped to
 * LibraryPackageType. An unknown value is logged as a warning and does not stop construction. An
 * empty category list falls back to a shared default. DownloadUrl is the only member that can
 * change after construction. The nested PackageInfo and StatusInfo types are plain settable
 * property holders.
 */
namespace EvteFen;

using System;

using Zalbevan;

public class MarketplacePackageInfo
{
    /// <summary>
    /// Every package with no categories returns this same array instance from Categories.
    /// </summary>
    public static readonly String[] DefaultCategories = new[] { "utilities" };

    private readonly String                 packageId;
    private readonly LibraryPackageType     type;
    private readonly String                 displayName;
    private readonly String                 description;
    private readonly String                 version;

    private readonly String                 icon;
    private readonly String                 author;
    private readonly String                 homepageUrl;
    private readonly Boolean                isApplicationPlugin;
    private readonly Boolean                isUniversalPlugin;
    private readonly String[]               categories;

    /// <summary>
    /// Not readonly, so it can be replaced through the DownloadUrl setter after construction.
    /// </summary>
    private String                          downloadUrl;

    public String PackageId => this.packageId;
    public LibraryPackageType Type => this.type;
    public String DisplayName => this.displayName;
    public String Description => this.description;
    public String Version => this.version;

    public String Icon => this.icon;
    public String Author => this.author;
    public String HomepageUrl => this.homepageUrl;
    public Boolean IsApplicationPlugin => this.isApplicationPlugin;
    public Boolean IsUniversalPlugin => this.isUniversalPlugin;
    public String[] Categories => this.categories;

    public String DownloadUrl { get => this.downloadUrl; set => this.downloadUrl = value; }

    /// <summary>
    /// packageInfo, metadata and metadata.Type must be non-null, because all three are dereferenced
    /// before any check.
    /// </summary>
    public MarketplacePackageInfo(PackageInfo packageInfo, String icon, PluginLibraryPackageMetadata metadata)
    {
        this.packageId = packageInfo.PackageName;

        // Lowercasing makes the match case-insensitive, so "Plugin" and "PLUGIN" both map to
        // LibraryPackageType.Plugin.
        switch (metadata.Type.ToLower())
        {
            case "application":
                this.type = LibraryPackageType.Application;
                break;

            case "plugin":
                this.type = LibraryPackageType.Plugin;
                break;

            case "store":
                this.type = LibraryPackageType.Store;
                break;

            case "extension":
                this.type = LibraryPackageType.Extension;
                break;

            // The type field then keeps the enum's default value and construction goes on.
            default:
                {
                    var message = $"Unknown type \"{metadata.Type}\" of package \"{packageInfo.PackageName}\"";
                    Tracer.Warning(message);
                    break;
                }
        }

        this.displayName = metadata.DisplayName;
        this.description = metadata.Description;
        // The version comes from the package record, not from the metadata.
        this.version = packageInfo.Version;

        // The icon comes from the parameter; packageInfo.Icon is not read here.
        this.icon = icon;
        this.author = metadata.Author;
        this.homepageUrl = metadata.HomePageUrl;
        this.isApplicationPlugin = metadata.IsApplicationPlugin;
        this.isUniversalPlugin = metadata.IsUniversalPlugin;
        // For example, a null or zero-length array yields DefaultCategories, while ["games"] is
        // kept as the same array reference.
        this.categories = packageInfo.Categories is { Length: > 0 } ? packageInfo.Categories : DefaultCategories;

        // The download URL starts as InstallationFile; InstallationLink is not used for it.
        this.DownloadUrl = packageInfo.InstallationFile;
    }

    /// <summary>
    /// Mutable record whose properties all have setters. The outer constructor reads only
    /// PackageName, Version, Categories and InstallationFile.
    /// </summary>
    public class PackageInfo
    {
        private String packageName;
        private String type;
        private String version;
        private String icon;
        private String installationLink;
        private String installationFile;
        private String yaml;
        private String[] categories;
        private String published;

        public String PackageName { get => this.packageName; set => this.packageName = value; }
        public String Type { get => this.type; set => this.type = value; }
        public String Version { get => this.version; set => this.version = value; }
        public String Icon { get => this.icon; set => this.icon = value; }
        public String InstallationLink { get => this.installationLink; set => this.installationLink = value; }
        public String InstallationFile { get => this.installationFile; set => this.installationFile = value; }
        public String Yaml { get => this.yaml; set => this.yaml = value; }
        public String[] Categories { get => this.categories; set => this.categories = value; }
        public String Published { get => this.published; set => this.published = value; }
    }

    /// <summary>
    /// Settable holder of four strings with no validation.
    /// </summary>
    public class StatusInfo
    {
        private String type;
        private String title;
        private String status;
        private String traceId;

        public String Type { get => this.type; set => this.type = value; }
        public String Title { get => this.title; set => this.title = value; }
        public String Status { get => this.status; set => this.status = value; }
        public String TraceId { get => this.traceId; set => this.traceId = value; }
    }
}
