namespace EvteFen
{
    using System;

    // Information about a single library package file
    public class LibraryPackageItem
    {
        private readonly String _filePath;
        private readonly String _displayName;

        // Path to the file within the package
        public String FilePath => _filePath;

        // User friendly name of the file
        public String DisplayName => _displayName;

        /// <summary>
        /// Both values are stored as given; FilePath is relative to the package, not to the file
        /// system.
        /// </summary>
        public LibraryPackageItem(String filePath, String displayName)
        {
            _filePath = filePath;
            _displayName = displayName;
        }
    }
}
