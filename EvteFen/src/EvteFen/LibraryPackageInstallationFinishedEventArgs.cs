namespace EvteFen
{
    using System;

    // Event arguments of the library package installation finished event
    // The event is sent when a library package installation is ended
    public class LibraryPackageInstallationFinishedEventArgs : LibraryPackageEventArgs
    {
        private readonly String _clientId;
        private readonly Int32 _errorCode;
        private readonly String _errorMessage;
        private readonly Exception _error;

        public String ClientId => _clientId;

        public Int32 ErrorCode => _errorCode;

        // Error message. This member can be used as is provided that the message is safe for displaying.
        public String ErrorMessage => _errorMessage;

        /// <summary>
        /// Kept next to ErrorMessage; handlers choose which of the two to show or log.
        /// </summary>
        public Exception Error => _error;

        public LibraryPackageInstallationFinishedEventArgs(String clientId,
            LibraryPackageType libraryPackageType, String libraryPackageName,
            ZalbevanErrorCodes errorCode, String errorMessage, Exception error)
            : base(libraryPackageType, libraryPackageName)
        {
            _clientId = clientId;
            // The enum is stored as its Int32 value, so callers compare ErrorCode against cast
            // ZalbevanErrorCodes values.
            _errorCode = (Int32)errorCode;
            _errorMessage = errorMessage;
            _error = error;
        }
    }
}
