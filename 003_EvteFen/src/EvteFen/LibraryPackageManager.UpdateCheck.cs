namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Zalbevan;

    public partial class LibraryPackageManager
    {
        /// <summary>
        /// Checks the installed packages and loaded plugins for newer marketplace versions. With
        /// false the marketplace list the service already has is used (as after a plugin load);
        /// with true it is fetched first.
        /// </summary>
        public void StartLibraryPackageUpdateCheck(Boolean updateMarketplaceInfo)
        {
            if (updateMarketplaceInfo)
            {
                this.StartLibraryPackageUpdateCheck();
                return;
            }

            Helpers.StartNewTask(() =>
            {
                Tracer.Trace("Starting library package update check against the known marketplace list.");
                var libraryPackageInfos = this.GetLibraryPackageList();
                var updatedPlugins = new List<LibraryPackageInfo>();
                foreach (var info in libraryPackageInfos)
                {
                    this.CheckForUpdate(info.Type, info.Name, info.Version, ref updatedPlugins);
                }

                foreach (var plugin in this.EvteFen.PluginManager.Plugins)
                {
                    // A plugin installed as a library package was checked above.
                    if (libraryPackageInfos.Any(x => x.Type == LibraryPackageType.Plugin && x.Name.EqualsNoCase(plugin.Name)))
                    {
                        continue;
                    }

                    this.CheckForUpdate(LibraryPackageType.Plugin, plugin.Name, plugin.Info.Version, ref updatedPlugins);
                }

                Tracer.Trace($"Finished library package update check. Found {updatedPlugins.Count} updates");
                if (updatedPlugins.Count > 0 && this.LibraryPackageUpdatesAvailable is { } updatesAvailable)
                {
                    Helpers.BeginInvoke(updatesAvailable, this, new LibraryPackageUpdatesAvailableEventArgs(updatedPlugins));
                }
            }, TaskCreationOptions.LongRunning);
        }
    }
}
