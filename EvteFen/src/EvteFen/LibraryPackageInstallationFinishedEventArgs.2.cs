/*
 * Event data for the end of a package installation, carrying the requesting client's id together
 * with the outcome: an error code, a message and the exception, each stored as given.
 */
namespace EvteFen
{
    #region Usings

    using System;

    #endregion

    public class LibraryPackageInstallationFinishedEventArgs : LibraryPackageEventArgs
    {
        #region Private Fields
        
        private readonly String _clientId;
        private readonly Int32 _errorCode;
        private readonly String _errorMessage;
        private readonly Exception _error;

        #endregion

        #region Public Properties

        public String ClientId => this._clientId;

        public Int32 ErrorCode => this._errorCode;

        public String ErrorMessage => this._errorMessage;

        public Exception Error => this._error;

        #endregion

        #region Constructors

        public LibraryPackageInstallationFinishedEventArgs(String clientId, LibraryPackageType libraryPackageType, String libraryPackageName, ZalbevanErrorCodes errorCode, String errorMessage, Exception error)
            : base(libraryPackageType, libraryPackageName)
        {
            this._clientId = clientId;
            // The enum is stored as its Int32 value, so consumers compare ErrorCode against casts
            // of ZalbevanErrorCodes members.
            this._errorCode = (Int32)errorCode;
            this._errorMessage = errorMessage;
            this._error = error;
        }

        #endregion
    }
}
