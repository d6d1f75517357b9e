/*
 * Describes a package offered by the marketplace. The nested PackageInfo and StatusInfo are plain
 * settable shapes. The constructor merges a PackageInfo, an icon string and plugin library
 * metadata into one object. Id, version, categories and download location come from the package
 * info, and type, names, description, author, homepage and plugin flags come from the metadata.
 * After construction only DownloadUrl can be changed.
 */
namespace EvteFen
{
    using System;

    public class MarketplacePackageInfo
    {
        /// <summary>
        /// One shared array instance is handed to every package that lists no categories.
        /// </summary>
        public static readonly String[] DefaultCategories = { "uncategorized" };

        public class PackageInfo
        {
            public String PackageName { get; set; }
            public String Type { get; set; }
            public String Version { get; set; }
            public String Icon { get; set; }
            public String InstallationLink { get; set; }
            public String InstallationFile { get; set; }
            public String Yaml { get; set; }
            public String[] Categories { get; set; }
            public String Published { get; set; }
        }

        public class StatusInfo
        {
            public String Type { get; set; }
            public String Title { get; set; }
            public String Status { get; set; }
            public String TraceId { get; set; }
        }

        public String PackageId { get; }
        public LibraryPackageType Type { get; }
        public String DisplayName { get; }
        public String Description { get; }
        public String Version { get; }
        public String Icon { get; }
        public String Author { get; }
        public String HomepageUrl { get; }
        public Boolean IsApplicationPlugin { get; }
        public Boolean IsUniversalPlugin { get; }
        public String[] Categories { get; }

        /// <summary>
        /// Starts as the package's InstallationFile and can be replaced later through the public
        /// setter.
        /// </summary>
        private String downloadUrl;
        public String DownloadUrl
        {
            get { return this.downloadUrl; }
            set { this.downloadUrl = value; }
        }

        public MarketplacePackageInfo(MarketplacePackageInfo.PackageInfo packageInfo, String icon, PluginLibraryPackageMetadata metadata)
        {
            this.PackageId = packageInfo.PackageName;
            // Matching lowercases the metadata type, so "Plugin" becomes "plugin" and maps to
            // LibraryPackageType.Plugin. An unrecognised value only logs a warning, and Type keeps
            // its default enum value.
            switch (((LibraryPackageMetadata)metadata).Type.ToLower())
            {
                case "enhancement":
                    this.Type = LibraryPackageType.Enhancement;
                    break;
                case "firmware":
                    this.Type = LibraryPackageType.Firmware;
                    break;
                case "plugin":
                    this.Type = LibraryPackageType.Plugin;
                    break;
                default:
                    Tracer.Warning($"Unknown package type '{((LibraryPackageMetadata)metadata).Type}' found for package '{packageInfo.PackageName}'");
                    break;
            }

            this.DisplayName = ((LibraryPackageMetadata)metadata).DisplayName;
            this.Description = ((LibraryPackageMetadata)metadata).Description;
            this.Version = packageInfo.Version;
            this.Icon = icon;
            this.Author = ((LibraryPackageMetadata)metadata).Author;
            this.HomepageUrl = ((LibraryPackageMetadata)metadata).HomePageUrl;
            this.IsApplicationPlugin = metadata.IsApplicationPlugin;
            this.IsUniversalPlugin = metadata.IsUniversalPlugin;
            // A null or zero-length array becomes DefaultCategories, so [] turns into
            // ["uncategorized"]. A non-empty array is stored as the same reference.
            this.Categories = packageInfo.Categories is { Length: > 0} ? packageInfo.Categories : DefaultCategories;
            // The value is taken from InstallationFile, not InstallationLink.
            this.DownloadUrl = packageInfo.InstallationFile;
        }
    }
}
