/*
 * Event data for the start of a package installation, adding the requesting client's id to the
 * package type and name kept by the base class; nothing is validated.
 */
namespace EvteFen
{
    #region Usings

    using System;

    #endregion

    public class LibraryPackageInstallationStartedEventArgs : LibraryPackageEventArgs
    {
        #region Private Fields
        
        private readonly String _clientId;

        #endregion

        #region Public Properties

        public String ClientId => this._clientId;

        #endregion

        #region Constructors

        public LibraryPackageInstallationStartedEventArgs(String clientId, LibraryPackageType libraryPackageType, String libraryPackageName)
            : base(libraryPackageType, libraryPackageName)
        {
            this._clientId = clientId;
        }

        #endregion
    }
}
