namespace EvteFen
{
    using System;

    // Base class for library package event arguments
    public abstract class LibraryPackageEventArgs : EventArgs
    {
        private readonly LibraryPackageType _libraryPackageType;
        private readonly String _libraryPackageName;

        // Type of the library package
        public LibraryPackageType LibraryPackageType => _libraryPackageType;

        // Library package name (unique identifier within the package type)
        public String LibraryPackageName => _libraryPackageName;

        /// <summary>
        /// Type and name are stored unchanged. Since names are unique only within a type, both are
        /// needed to identify a package.
        /// </summary>
        public LibraryPackageEventArgs(LibraryPackageType libraryPackageType, String libraryPackageName)
        {
            _libraryPackageType = libraryPackageType;
            _libraryPackageName = libraryPackageName;
        }
    }
}
