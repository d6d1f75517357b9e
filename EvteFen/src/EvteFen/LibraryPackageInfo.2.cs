/*
 * Describes a library package through read-only properties, built in one of three ways: from
 * explicit values, from the metadata of an installed package, or from a marketplace listing. The
 * metadata route also resolves icon files on disk and keeps only paths that exist, so each icon
 * property it sets is either an existing file path or null. The marketplace route fills only type,
 * name, display name, version, description, author and the largest icon, leaving the rest null,
 * and always marks the package as available in the marketplace.
 */
namespace EvteFen
{
    #region Usings

    using System;
    using System.IO;

    using Newtonsoft.Json;

    #endregion

    public class LibraryPackageInfo
    {
        #region Private Fields
        
        /// <summary>
        /// Lacking a modifier, these two fields are private like the rest; only the constructors
        /// assign them.
        /// </summary>
        LibraryPackageType _type;
        String _name;
        private String _displayName;
        private String _version;
        private String _description;
        private String _author;
        private String _copyright;
        private String _license;
        private String _licenseUrl;
        private String _url;
        private String _sourceCodeUrl;
        private String _moreContentUrl;
        private String _icon16x16;
        private String _icon32x32;
        private String _icon48x48;
        private String _icon256x256;
        private Boolean _isAvailableInMarketplace;

        #endregion

        #region Public Properties

        public LibraryPackageType Type => this._type;

        public String Name => this._name;

        public String DisplayName => this._displayName;

        public String Version => this._version;

        public String Description => this._description;

        public String Author => this._author;

        public String Copyright => this._copyright;

        public String License => this._license;

        public String LicenseUrl => this._licenseUrl;

        /// <summary>
        /// Backed by _url, which the metadata constructor fills from the metadata's HomePageUrl.
        /// </summary>
        public String HomePageUrl => this._url;

        /// <summary>
        /// Backed by _sourceCodeUrl, which the metadata constructor fills from the metadata's
        /// SupportPageUrl.
        /// </summary>
        public String SupportPageUrl => this._sourceCodeUrl;

        public String MoreContentUrl => this._moreContentUrl;

        public String Icon16x16 => this._icon16x16;

        public String Icon32x32 => this._icon32x32;

        public String Icon48x48 => this._icon48x48;

        public String Icon256x256 => this._icon256x256;

        public Boolean IsAvailableInMarketplace => this._isAvailableInMarketplace;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Copies every argument unchanged; unlike the metadata constructor, icon paths are not
        /// checked against the file system.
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
            String url,
            String sourceCodeUrl,
            String moreContentUrl,
            String icon16x16,
            String icon32x32,
            String icon48x48,
            String icon256x256,
            Boolean isAvailableInMarketplace)
        {
            this._type = type;
            this._name = name;
            this._displayName = displayName;
            this._version = version;
            this._description = description;
            this._author = author;
            this._copyright = copyright;
            this._license = license;
            this._licenseUrl = licenseUrl;
            this._url = url;
            this._sourceCodeUrl = sourceCodeUrl;
            this._moreContentUrl = moreContentUrl;
            this._icon16x16 = icon16x16;
            this._icon32x32 = icon32x32;
            this._icon48x48 = icon48x48;
            this._icon256x256 = icon256x256;
            this._isAvailableInMarketplace = isAvailableInMarketplace;
        }

        internal LibraryPackageInfo(LibraryPackageMetadata libraryPackageMetadata, Boolean isAvailableInMarketplace)
        {
            this._type = libraryPackageMetadata.GetPackageType();

            this._name = libraryPackageMetadata.Name;
            this._displayName = libraryPackageMetadata.DisplayName;
            this._version = libraryPackageMetadata.Version;
            this._description = libraryPackageMetadata.Description;
            this._author = libraryPackageMetadata.Author;
            this._copyright = libraryPackageMetadata.Copyright;
            this._license = libraryPackageMetadata.License;
            this._licenseUrl = libraryPackageMetadata.LicenseUrl;
            this._url = libraryPackageMetadata.HomePageUrl;
            this._sourceCodeUrl = libraryPackageMetadata.SupportPageUrl;
            this._moreContentUrl = libraryPackageMetadata.MoreContentUrl;

            var packageDirectoryPath = libraryPackageMetadata.GetPackageDirectoryPath();

            // Icons are resolved only when the package directory exists; otherwise all four icon
            // fields stay null.
            if (Directory.Exists(packageDirectoryPath))
            {
                this._icon16x16 = GetIconPath(packageDirectoryPath, libraryPackageMetadata.Icon16x16, 16);
                this._icon32x32 = GetIconPath(packageDirectoryPath, libraryPackageMetadata.Icon32x32, 32);
                this._icon48x48 = GetIconPath(packageDirectoryPath, libraryPackageMetadata.Icon48x48, 48);
                this._icon256x256 = GetIconPath(packageDirectoryPath, libraryPackageMetadata.Icon256x256, 256);
            }

            this._isAvailableInMarketplace = isAvailableInMarketplace;
        }

        internal LibraryPackageInfo(MarketplacePackageInfo marketplacePackageInfo)
        {
            this._type = marketplacePackageInfo.Type;
            this._name = marketplacePackageInfo.PackageId;
            this._displayName = marketplacePackageInfo.DisplayName;
            this._version = marketplacePackageInfo.Version;
            this._description = marketplacePackageInfo.Description;
            this._author = marketplacePackageInfo.Author;
            this._icon256x256 = marketplacePackageInfo.Icon;
            this._isAvailableInMarketplace = true;
        }

        #endregion

        /// <summary>
        /// Builds the icon path under the package's metadata directory and returns it only if the
        /// file exists, else null. With no file name given it uses a default: size 48 gives
        /// icon_48x48.png, looked up as packageDir/MetadataDirectoryName/icon_48x48.png.
        /// </summary>
        private static String GetIconPath(String packageDirectoryPath, String iconFilename, Int32 size)
        {
            if (string.IsNullOrEmpty(iconFilename))
            {
                iconFilename = $"icon_{size}x{size}.png";
            }

            // A rooted iconFilename makes Path.Combine discard the earlier segments, so the lookup
            // then uses that path as given.
            var iconPath = Path.Combine(packageDirectoryPath, LibraryPackageMetadata.MetadataDirectoryName, iconFilename);

            return File.Exists(iconPath) ? iconPath : null;
        }
    }
}
