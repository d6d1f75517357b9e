namespace EvteFen
{
    using System;
    using System.IO;

    public class LibraryPackageInfo
    {
        // Type of the library package
        public LibraryPackageType Type { get; }

        // Package name. The name is unique within package type
        public String Name { get; }

        // Package display name to be shown on user interface instead of the package name.
        public String DisplayName { get; }

        // Package version
        public String Version { get; }

        // Package description
        public String Description { get; }

        // Package author
        public String Author { get; }

        // Package copyright text
        public String Copyright { get; }

        // Package licence conditions and terms
        public String License { get; }

        // Link to the license (URL)
        public String LicenseUrl { get; }

        // Link to the for the project's homepage (URL)
        public String HomePageUrl { get; }

        // Link to support and feedback page (URL)
        public String SupportPageUrl { get; }

        // Link to more information and resources page (URL)
        public String MoreContentUrl { get; }

        // 16x16 pixel icon file path
        public String Icon16x16 { get; }

        // 32x32 pixel icon file path
        public String Icon32x32 { get; }

        // 48x48 pixel icon file path
        public String Icon48x48 { get; }

        // 256x256 pixel icon file path
        public String Icon256x256 { get; }

        // Flag tells if this library package is available for installation from the Zalbevan Marketplace
        public Boolean IsAvailableInMarketplace { get; }

        /// <summary>
        /// Every value is stored as given, with no checks or defaults.
        /// </summary>
        internal LibraryPackageInfo(
            LibraryPackageType type,
            String name,
            String displayName,
            String version,
            String description,
            String author,
            String copyright,
            String license,
            String licenseUrl,
            String homePageUrl,
            String supportPageUrl,
            String moreContentUrl,
            String icon16x16,
            String icon32x32,
            String icon48x48,
            String icon256x256,
            Boolean isAvailableInMarketplace)
        {
            this.Type = type;
            this.Name = name;
            this.DisplayName = displayName;
            this.Version = version;
            this.Description = description;
            this.Author = author;
            this.Copyright = copyright;
            this.License = license;
            this.LicenseUrl = licenseUrl;
            this.HomePageUrl = homePageUrl;
            this.SupportPageUrl = supportPageUrl;
            this.MoreContentUrl = moreContentUrl;
            this.Icon16x16 = icon16x16;
            this.Icon32x32 = icon32x32;
            this.Icon48x48 = icon48x48;
            this.Icon256x256 = icon256x256;
            this.IsAvailableInMarketplace = isAvailableInMarketplace;
        }

        // Built from library package metadata and package directory
        internal LibraryPackageInfo(LibraryPackageMetadata metadata, Boolean isAvailableInMarketplace)
        {
            // The type is set even when the package directory is gone.
            this.Type = metadata.GetPackageType();

            // Captured by GetIconPath below, so it must be set before the icon lookups.
            var packageDirectoryPath = metadata.GetPackageDirectoryPath();

            // If the package directory does not exist, it has been removed and the installation
            // metadata is obsolete
            if (Directory.Exists(packageDirectoryPath))
            {
                // Reached only when the directory exists. Otherwise all four icon paths stay null
                // while the other fields are still filled from the metadata.
                Icon16x16 = GetIconPath(metadata.Icon16x16, 16);
                Icon32x32 = GetIconPath(metadata.Icon32x32, 32);
                Icon48x48 = GetIconPath(metadata.Icon48x48, 48);
                Icon256x256 = GetIconPath(metadata.Icon256x256, 256);
            }

            this.Name = metadata.Name;
            this.DisplayName = metadata.DisplayName;
            this.Version = metadata.Version;
            this.Description = metadata.Description;
            this.Author = metadata.Author;
            this.Copyright = metadata.Copyright;
            this.License = metadata.License;
            this.LicenseUrl = metadata.LicenseUrl;
            this.HomePageUrl = metadata.HomePageUrl;
            this.SupportPageUrl = metadata.SupportPageUrl;
            this.MoreContentUrl = metadata.MoreContentUrl;

            this.IsAvailableInMarketplace = isAvailableInMarketplace;

            // Returns the icon local file path or null if the icon isn't found at the specified location
            String GetIconPath(String icon, Int32 size)
            {
                // Use the default icon if there is no icon specified
                if (String.IsNullOrEmpty(icon))
                {
                    // For example, size 48 gives "48x48.png" inside the metadata directory.
                    icon = $"{size}x{size}.png";
                }

                // If the icon value is a rooted path, Path.Combine drops the earlier parts and
                // that path is used as is.
                var iconFileName = Path.Combine(packageDirectoryPath, LibraryPackageMetadata.MetadataDirectoryName, icon);

                // The file is checked now, so a path is returned only if the icon existed at
                // construction time.
                return File.Exists(iconFileName) ? iconFileName : null;
            }
        }

        // Built from marketplace package information
        internal LibraryPackageInfo(MarketplacePackageInfo metadata)
        {
            this.Type = metadata.Type;
            this.Name = metadata.PackageId;
            this.DisplayName = metadata.DisplayName;
            this.Version = metadata.Version;
            this.Description = metadata.Description;
            this.Author = metadata.Author;
            this.Icon256x256 = metadata.Icon;
            // Always true for this source, whatever the marketplace info contains.
            this.IsAvailableInMarketplace = true;
        }
    }
}
