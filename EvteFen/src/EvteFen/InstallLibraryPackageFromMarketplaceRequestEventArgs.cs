namespace EvteFen
{
    using System;

    // Argument of a event handler that is invoked when a library package installation from
    // the marketplace is requested by the service.
    // A library package containing plugins and profiles is at issue when speaking of a library package.
    public class InstallLibraryPackageFromMarketplaceRequestEventArgs : EventArgs
    {
        private readonly String _clientId;
        private readonly MarketplacePackageInfo _packageInfo;
        private readonly Boolean _isPluginPackageSigned;
        private readonly Boolean _isSecurityUpdateRequired;

        /// <summary>
        /// Passed through as given; it is not checked or used here.
        /// </summary>
        public String ClientId => _clientId;

        // A package info object that identifies the package to install
        public MarketplacePackageInfo PackageInfo => _packageInfo;

        // Tells if the plugin package being installed is signed
        public Boolean IsPluginPackageSigned => _isPluginPackageSigned;

        // Tells if the installation is done to update an insecure plugin version in cases where the plugin
        // code signing is mandatory
        public Boolean IsSecurityUpdateRequired => _isSecurityUpdateRequired;

        // Creates the arguments for InstallLibraryPackageFromMarketplaceRequestedEvent
        public InstallLibraryPackageFromMarketplaceRequestEventArgs(String clientId, MarketplacePackageInfo packageInfo, Boolean isPluginPackageSigned, Boolean isSecurityUpdateRequired)
        {
            // All four values are stored unchanged. The two flags are independent, so any
            // combination can reach handlers.
            _clientId = clientId;
            _packageInfo = packageInfo;
            _isPluginPackageSigned = isPluginPackageSigned;
            _isSecurityUpdateRequired = isSecurityUpdateRequired;
        }
    }
}
