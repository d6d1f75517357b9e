namespace EvteFen
{
    using System.Collections.Generic;

    // Contains library packages and their items
    public class LibraryPackageContent
    {
        // Library package information
        public LibraryPackageInfo LibraryPackageInfo { get; }

        // List of the library package file items
        public List<LibraryPackageItem> LibraryPackageItems { get; } = new List<LibraryPackageItem>();

        /// <summary>
        /// The info is fixed at construction. The item list starts empty and is never replaced, so
        /// callers fill it in place.
        /// </summary>
        public LibraryPackageContent(LibraryPackageInfo libraryPackageInfo)
        {
            this.LibraryPackageInfo = libraryPackageInfo;
        }
    }
}
