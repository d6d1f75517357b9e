namespace EvteFen
{
    using System;

    // Event arguments of the library package installation started event.
    // The event is sent when a library package installation is started
    public class LibraryPackageInstallationStartedEventArgs : LibraryPackageEventArgs
    {
        private readonly String _clientId;

        public String ClientId => _clientId;

        public LibraryPackageInstallationStartedEventArgs(String clientId, LibraryPackageType libraryPackageType, String libraryPackageName)
            : base(libraryPackageType, libraryPackageName)
        {
            // Carried unchanged, as in the finished event arguments.
            _clientId = clientId;
        }
    }
}
