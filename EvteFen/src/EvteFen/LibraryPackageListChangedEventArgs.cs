namespace EvteFen
{
    using System;

    // Event arguments of the library package list changed event.
    // The event is sent when a library package is installed or uninstalled
    public class LibraryPackageListChangedEventArgs : LibraryPackageEventArgs
    {
        private readonly LibraryPackageOperation _operation;

        public LibraryPackageOperation Operation => _operation;

        public LibraryPackageListChangedEventArgs(LibraryPackageType libraryPackageType, String libraryPackageName, LibraryPackageOperation operation)
            : base(libraryPackageType, libraryPackageName)
        {
            // The type, name and operation together tell which package was added or removed.
            _operation = operation;
        }
    }
}
