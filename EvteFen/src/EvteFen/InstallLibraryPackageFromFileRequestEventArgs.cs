namespace EvteFen
{
    using System;

    // Argument of a event handler that is invoked when a library package installation is requested by the service.
    // A library package containing plugins and profiles is at issue when speaking of a library package.
    public class InstallLibraryPackageFromFileRequestEventArgs : EventArgs
    {
        // A package info object that identifies the package file
        private readonly LibraryPackageInfo _packageInfo;

        // A library package information object that identifies the package file
        public LibraryPackageInfo PackageInfo => _packageInfo;

        /// <summary>
        /// The info is stored as given and exposed read-only; null is not rejected.
        /// </summary>
        public InstallLibraryPackageFromFileRequestEventArgs(LibraryPackageInfo packageInfo)
        {
            _packageInfo = packageInfo;
        }
    }
}
