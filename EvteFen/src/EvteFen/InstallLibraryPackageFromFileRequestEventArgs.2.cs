/*
 * Event data for a request to install a library package from a file; it holds the package info
 * passed in, stored as is and fixed after construction.
 */
namespace EvteFen
{
    #region Usings

    using System;

    #endregion

    public class InstallLibraryPackageFromFileRequestEventArgs : EventArgs
    {
        #region Private Fields

        private readonly LibraryPackageInfo _packageInfo;

        #endregion

        #region Public Properties

        public LibraryPackageInfo PackageInfo => this._packageInfo;

        #endregion

        #region Constructors

        public InstallLibraryPackageFromFileRequestEventArgs(LibraryPackageInfo packageInfo)
        {
            this._packageInfo = packageInfo;
        }

        #endregion
    }
}
