/*
 * Event data for a request to install a package from the marketplace. It pairs the requesting
 * client's id with the marketplace package info; both are set once in the constructor and exposed
 * read-only, with no null checks.
 */
namespace EvteFen
{
    #region Usings

    using System;

    #endregion

    public class InstallLibraryPackageFromMarketplaceRequestEventArgs : EventArgs
    {
        #region Private Fields

        private readonly String _clientId;
        private readonly MarketplacePackageInfo _packageInfo;

        #endregion

        #region Public Properties

        public String ClientId => this._clientId;

        public MarketplacePackageInfo PackageInfo => this._packageInfo;

        #endregion

        #region Constructors

        public InstallLibraryPackageFromMarketplaceRequestEventArgs(String clientId, MarketplacePackageInfo packageInfo)
        {
            this._clientId = clientId;
            this._packageInfo = packageInfo;
        }

        #endregion
    }
}
