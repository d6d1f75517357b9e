/*
 * Carries the data for a request to install a plugin, copying identity, display text, version and
 * admin/close flags from package metadata into read-only fields so handlers see a fixed snapshot.
 * There are two construction paths. The marketplace constructor chains to the metadata constructor
 * with a null package file name, then replaces the package id and version with those from the
 * marketplace package info. The metadata constructor keeps the metadata values and records a local
 * package file name.
 */
using System;

namespace EvteFen
{
    public class InstallPluginFromMarketplaceRequestEventArgs
        : EventArgs
    {
        private readonly String _clientId;
        private readonly String _packageFileName;
        private readonly String _packageId;
        private readonly Boolean _isApplicationPlugin;
        private readonly Boolean _isUniversalPlugin;
        private readonly String _displayName;
        private readonly String _description;
        private readonly String _version;
        private readonly String _icon;
        private readonly String _author;
        private readonly String _homepageUrl;
        private readonly Boolean _requiresAdminInstall;
        private readonly Boolean _requiresAdminUninstall;
        private readonly Boolean _requireApplicationCloseOnInstall;

        public String ClientId => this._clientId;

        public String PackageFileName => this._packageFileName;

        public String PackageId => this._packageId;

        public Boolean IsApplicationPlugin => this._isApplicationPlugin;

        public Boolean IsUniversalPlugin => this._isUniversalPlugin;

        public String DisplayName => this._displayName;

        public String Description => this._description;

        public String Version => this._version;

        public String Icon => this._icon;

        public String Author => this._author;

        public String HomepageUrl => this._homepageUrl;

        public Boolean RequiresAdminInstall => this._requiresAdminInstall;

        public Boolean RequiresAdminUninstall => this._requiresAdminUninstall;

        public Boolean RequireApplicationCloseOnInstall => this._requireApplicationCloseOnInstall;

        /// <summary>
        /// Runs after the chained constructor has filled every field from metadata. The two
        /// assignments below then overwrite the package id and version, which readonly fields allow
        /// inside a constructor, so the marketplace entry wins over metadata.Name and
        /// metadata.Version.
        /// </summary>
        public InstallPluginFromMarketplaceRequestEventArgs(String clientId, MarketplacePackageInfo.PackageInfo packageInfo, PluginLibraryPackageMetadata metadata, String icon)
            : this(clientId, metadata, icon, null)
        {
            this._packageId = packageInfo.PackageName;
            this._version = packageInfo.Version;
        }

        /// <summary>
        /// Reads metadata without a null check, so a null metadata throws NullReferenceException.
        /// The icon and packageFileName are stored as given, and PackageFileName stays null when
        /// this constructor is reached through the marketplace overload.
        /// </summary>
        public InstallPluginFromMarketplaceRequestEventArgs(String clientId, PluginLibraryPackageMetadata metadata, String icon, String packageFileName)
        {
            this._clientId = clientId;
            this._packageId = metadata.Name;
            this._isApplicationPlugin = metadata.IsApplicationPlugin;
            this._isUniversalPlugin = metadata.IsUniversalPlugin;
            this._displayName = metadata.DisplayName;
            this._description = metadata.Description;
            this._version = metadata.Version;
            this._icon = icon;
            this._author = metadata.Author;
            this._homepageUrl = metadata.HomePageUrl;
            this._requiresAdminInstall = metadata.RequiresAdminInstall;
            this._requiresAdminUninstall = metadata.RequiresAdminUninstall;
            this._requireApplicationCloseOnInstall = metadata.RequireApplicationCloseOnInstall;
            this._packageFileName = packageFileName;
        }
    }
}
