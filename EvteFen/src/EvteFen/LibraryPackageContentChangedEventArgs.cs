namespace EvteFen
{
    using System;

    // Event arguments of the library package content changed event.
    // The event is sent when a library package contents are replaced by a new package
    public class LibraryPackageContentChangedEventArgs : LibraryPackageEventArgs
    {
        /// <summary>
        /// Adds nothing to the base; the type alone tells handlers that the content was replaced.
        /// </summary>
        public LibraryPackageContentChangedEventArgs(LibraryPackageType libraryPackageType, String libraryPackageName)
            : base(libraryPackageType, libraryPackageName)
        { }
    }
}
