namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Timers;
    using EvteFen = global::Zalbevan.EvteFen;
    
    /// <summary>
    /// Tracks running applications that plugin metadata says must close before installing. It
    /// re-checks on a timer and on process exit, and raises AplicationListChanged when the set
    /// changes. Tracking stops once the set is empty.
    /// </summary>
    public class PluginApplicationsToClose
    {
        private readonly EvteFen evteFen;
        private readonly INativeProcessEvents nativeProcessEvents;
        
        /// <summary>
        /// Signal stops this timer, and UpdateApplicationsList restarts it only after a change.
        /// While the list is unchanged, further updates come from process-exit events.
        /// </summary>
        private readonly Timer timer = new Timer(500.0);
        private readonly BackgroundTask updateAppsBackgroundTask;
        /// <summary>
        /// Treats two applications as equal when their executable path or bundle name matches,
        /// ignoring case.
        /// </summary>
        private readonly PluginApplicationComparer applicationsComparer = new PluginApplicationComparer();
        
        private List<string> packageNames;
        private string packageFilePath;
        private bool filtersStarted;
        private List<NativeApplication> applicationsToClose;
        private string clientId;
        
        public PluginApplicationsToClose(EvteFen evteFen)
        {
            this.evteFen = evteFen;
            this.nativeProcessEvents = this.evteFen?.NativeApi.GetNativeProcessEvents();
            this.updateAppsBackgroundTask = new BackgroundTask(this.UpdateApplicationsList, "Plugin applications to close");
        }

        public event EventHandler<PluginApplicationsToCloseEventArgs> AplicationListChanged;
        
        /// <summary>
        /// Builds process exclusion list from the list of packages
        /// </summary>
        /// <param name="clientId">The client identifier</param>
        /// <param name="packageNames">The list of package identifiers</param>
        /// <returns>List of non-system applications and services to close</returns>
        public List<NativeApplication> Start(string clientId, IEnumerable<string> packageNames)
        {
            // Ends any previous session first so handlers and the timer are never attached twice.
            this.Cancel();
            // A null path makes UpdateApplicationsList re-query by package names.
            this.packageFilePath = null;
            // Copied because Cancel clears this list, which must not empty the caller's
            // collection.
            this.packageNames = packageNames.ToList();
            this.applicationsToClose = this.GetApplicationsToClose(this.packageNames);
            return this.Start(clientId);
        }

        /// <summary>
        /// Builds process exclusion list from the list of packages
        /// </summary>
        /// <param name="clientId">The client identifier</param>
        /// <param name="packageFilePath">The path to file package</param>
        /// <returns>List of non-system applications and services to close</returns>
        public List<NativeApplication> Start(string clientId, string packageFilePath)
        {
            this.Cancel();
            this.packageFilePath = packageFilePath;
            this.applicationsToClose = this.GetApplicationsToClose(this.packageFilePath);
            return this.Start(clientId);
        }
        
        private List<NativeApplication> Start(string clientId)
        {
            this.clientId = clientId;
            // Monitoring starts only when something must close. An empty result is returned at
            // once and no event is raised.
            if (this.applicationsToClose.Count > 0)
            {
                this.filtersStarted = true;

                this.nativeProcessEvents.ProcessExited += this.OnProcessExited;
                this.timer.Elapsed += this.OnTimerElapsed;
                this.timer.Start();
                this.updateAppsBackgroundTask.Start();
            }

            // A copy is returned, so Cancel clearing the tracked list leaves the caller's list
            // intact.
            return new List<NativeApplication>(this.applicationsToClose);
        }

        /// <summary>
        /// Only the client that started tracking can cancel it. Ids are compared ignoring case.
        /// </summary>
        public void Cancel(string clientId)
        {
            if (this.clientId.EqualsNoCase(clientId))
            {
                Cancel();
            }
        }

        private void Cancel()
        {
            // Unsubscribing and stopping happen once per started session, so repeated calls are
            // harmless.
            if (this.filtersStarted)
            {
                this.nativeProcessEvents.ProcessExited -= this.OnProcessExited;
                this.timer.Elapsed -= this.OnTimerElapsed;
                this.timer.Stop();
                this.updateAppsBackgroundTask.Stop();
                this.applicationsToClose?.Clear();
                this.applicationsToClose = null;
                this.packageNames?.Clear();
                this.packageNames = null;
                this.clientId = null;
                this.filtersStarted = false;
            }
        }
        
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.Signal();
        }
        
        private void OnProcessExited(object sender, NativeProcessEventArgs args)
        {
            this.Signal();
        }
        
        private void Signal()
        {
            // Stopping the timer keeps ticks from piling up while the background update runs.
            this.timer.Stop();
            this.updateAppsBackgroundTask.Signal();
        }

        private void UpdateApplicationsList()
        {
            // A package file path takes precedence over package names.
            var updatedList = string.IsNullOrEmpty(this.packageFilePath) 
                ? this.GetApplicationsToClose(this.packageNames)
                : this.GetApplicationsToClose(this.packageFilePath);

            // raise event on removing the apps from the list to safely uninstall the package
            if (updatedList.Count == 0)
            {
                // The handler is copied to a local so an unsubscribe between the check and the
                // call cannot leave it null.
                var emptyListHandler = this.AplicationListChanged;
                if (emptyListHandler != null)
                {
                    Helpers.BeginInvoke(emptyListHandler, this, new PluginApplicationsToCloseEventArgs(this.clientId, new List<NativeApplication>()));
                }

                // The event args above already captured clientId, because Cancel sets it to null.
                this.Cancel();
                return;
            }

            // The comparison ignores order, so a reshuffled process list raises no event.
            if (!updatedList.SequenceEqualInAnyOrder(this.applicationsToClose, this.applicationsComparer))
            {
                var handler = this.AplicationListChanged;
                if (handler != null)
                {
                    Helpers.BeginInvoke(handler, this, new PluginApplicationsToCloseEventArgs(this.clientId, new List<NativeApplication>(updatedList)));
                }

                // The new list becomes the baseline for the next comparison.
                this.applicationsToClose = updatedList;
                this.timer.Start();
            }
        }
        
        /// <summary>
        /// Gets the applications which can not get closed automatically and client should warn the user to close them
        /// </summary>
        /// <param name="packageNames">The list of package names</param>
        /// <returns>The list of non-system applications to close</returns>
        private List<NativeApplication> GetApplicationsToClose(IEnumerable<string> packageNames)
        {
            var metadatasToStop = new List<PluginLibraryPackageMetadata>();

            foreach (var packageName in packageNames)
            {
                // Packages that are unknown or whose YAML cannot be read are skipped, as if they
                // needed nothing closed.
                if (!this.evteFen.LibraryPackageManager.TryGetPackageInfo(packageName, out var packageInfo))
                {
                    continue;
                }

                if (!LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(packageInfo.Yaml, out var metadata))
                {
                    continue;
                }
                        
                // if plugin doesn't require terminating any application, no need to lookup for them
                if (!metadata.RequireApplicationCloseOnInstall)
                {
                    continue;
                }
                
                metadatasToStop.Add(metadata);
            }
            
            return this.GetApplicationsToClose(metadatasToStop);
        }

        /// <summary>
        /// Extracts the plugin metadata from .lpx package and gets the list of non-system application to close
        /// </summary>
        /// <param name="packageFilePath">The path to file package</param>
        /// <returns>The list of non-system applications to close</returns>
        private List<NativeApplication> GetApplicationsToClose(string packageFilePath)
        {
            var metadatasToStop = new List<PluginLibraryPackageMetadata>();
            
            // An unreadable package yields an empty list, which the caller treats as nothing to
            // close.
            if (!LibraryPackageMetadata.TryReadFromPackage<PluginLibraryPackageMetadata>(packageFilePath, out var metadata))
            {
                return this.GetApplicationsToClose(metadatasToStop);
            }
            
            // if plugin doesn't require terminating any application, no need to lookup for them
            if (!metadata.RequireApplicationCloseOnInstall)
            {
                return this.GetApplicationsToClose(metadatasToStop);
            }
            
            metadatasToStop.Add(metadata);
            
            return this.GetApplicationsToClose(metadatasToStop);
        }
        
        /// <summary>
        /// Filters the running apps by patterns from metadata
        /// </summary>
        /// <param name="metadatasToStop">List of metadata to find the apps</param>
        /// <returns>The list of running applications matched by the metadata</returns>
        private List<NativeApplication> GetApplicationsToClose(List<PluginLibraryPackageMetadata> metadatasToStop)
        {
            // Skips querying running applications when no plugin requires closing anything.
            if (metadatasToStop.Count == 0)
            {
                Tracer.Trace("No plugins to process, returning empty list");
                return new List<NativeApplication>();
            }
            
            List<NativeApplication> applicationsToClose = new();
            
            var apps = this.evteFen.NativeApi.GetNativeMethods().GetRunningApplications();
            for (var i = 0; i < apps.Length; i++)
            {
                NativeApplication app = apps[i];
                
                // An app matching several plugins is added once per match, so the list can hold
                // duplicates.
                foreach (var metadata in metadatasToStop)
                {
                    if (!metadata.AreApplicationPatternsAvailable())
                    {
                        continue;
                    }

                    if (!metadata.MatchesApplication(app))
                    {
                        continue;
                    }
                    
                    applicationsToClose.Add(app);
                }
            }
            
            Tracer.Trace($"{applicationsToClose.Count} non-system apps to close");
            return applicationsToClose;
        }
        
        /// <summary>
        /// Default comparer of NativeApplication, assume that obj never be nulls
        /// </summary>
        private class PluginApplicationComparer : IEqualityComparer<NativeApplication>
        {
#pragma warning disable CS8766
            /// <summary>
            /// CS8766 concerns the nullability of the parameters, and the comparer assumes neither
            /// argument is null.
            /// </summary>
            public bool Equals(NativeApplication a, NativeApplication b) => a.GetExecutablePathOrBundleName().EqualsNoCase(b.GetExecutablePathOrBundleName());
#pragma warning restore CS8766

            public int GetHashCode(NativeApplication obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.GetExecutablePathOrBundleName() ?? string.Empty);
        }
    }
}
