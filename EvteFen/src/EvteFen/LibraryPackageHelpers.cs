namespace EvteFen
{
    using System;
    using System.IO;

    /// <summary>
    /// Where installed library packages live: plugins in the installed-plugins directory, every other
    /// kind in a directory of its own under &lt;data&gt;/Library, one directory per package name.
    /// </summary>
    public static class LibraryPackageHelpers
    {
        /// <summary>The product's directory in a common data directory, where an installer drops packages to install.</summary>
        public const String ZalbevanDirectory = "Zalbevan";

        public const String LibraryDirectoryName = "Library";

        public static String GetRootDirectoryPath(LibraryPackageType libraryPackageType) => libraryPackageType switch
        {
            LibraryPackageType.Plugin or LibraryPackageType.Plugins or LibraryPackageType.ZalbevanPlugin => InstalledPlugins.DirectoryPath,
            _ => Path.Combine(Helpers.GetZalbevanDataDirectory(), LibraryDirectoryName, libraryPackageType.ToString()),
        };

        public static String GetPackageDirectoryPath(LibraryPackageType libraryPackageType, String libraryPackageName)
            => Path.Combine(GetRootDirectoryPath(libraryPackageType), libraryPackageName);

        /// <summary>The package kind named in a URL or request, ignoring case; false for an unknown name.</summary>
        public static Boolean TryGetLibraryPackageType(this String name, out LibraryPackageType libraryPackageType)
            => Enum.TryParse(name, true, out libraryPackageType) && Enum.IsDefined(libraryPackageType) && libraryPackageType != LibraryPackageType.Unknown;
    }
}
