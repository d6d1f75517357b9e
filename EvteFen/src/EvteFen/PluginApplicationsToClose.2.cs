/*
 * Tracks which running native applications must be closed before plugin packages whose metadata
 * sets RequireApplicationCloseOnInstall can be installed, matching them against each package's
 * application patterns. A public Start overload takes either package names, looked up through the
 * library package manager, or a package file path; it computes the first list and returns a copy.
 * While started, process-exit events and a ten-minute timer signal a background task that
 * recomputes the list and raises AplicationListChanged when it differs. Once no matching
 * applications remain, subscribers get an empty list and tracking stops; Cancel with the same
 * client id stops it early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace EvteFen
{
    public class PluginApplicationsToClose
    {
        private readonly EvteFen evteFen;

        private readonly INativeProcessEvents nativeProcessEvents;

        private readonly BackgroundTask backgroundTask;

        /// <summary>
        /// Fires every 600000 ms; it is stopped on each signal and restarted only after a recompute
        /// finds a changed list.
        /// </summary>
        private readonly System.Timers.Timer timer = new System.Timers.Timer(TimeSpan.FromMinutes(10).TotalMilliseconds);

        private readonly NativeApplicationComparer applicationEqualityComparer = new NativeApplicationComparer();

        /// <summary>
        /// Only one source is in use per session: UpdateApplicationsList reads packageFilePath when
        /// it is non-empty and packageNames otherwise.
        /// </summary>
        private List<string> packageNames;

        private string packageFilePath;

        private List<NativeApplication> applicationsToClose;

        private Boolean started;

        private String clientId;

        public event EventHandler<PluginApplicationsToCloseEventArgs> AplicationListChanged;

        public PluginApplicationsToClose(EvteFen evteFen)
        {
            this.evteFen = evteFen;
            this.nativeProcessEvents = this.evteFen?.NativeApi.GetNativeProcessEvents();
            // The background task runs UpdateApplicationsList; it is started in Start and woken by
            // Signal.
            this.backgroundTask = new BackgroundTask(this.UpdateApplicationsList, nameof(PluginApplicationsToClose));
        }

        public List<NativeApplication> Start(String clientId, IEnumerable<String> packageNames)
        {
            // Cancel first, so handlers, the timer and the lists from an earlier session are
            // dropped before the new source is stored.
            this.Cancel();
            this.packageNames = packageNames.ToList();
            this.applicationsToClose = this.GetApplicationsToClose(this.packageNames);
            return this.Start(clientId);
        }

        public List<NativeApplication> Start(String clientId, String packageFilePath)
        {
            this.Cancel();
            this.packageFilePath = packageFilePath;
            this.applicationsToClose = this.GetApplicationsToClose(this.packageFilePath);
            return this.Start(clientId);
        }

        private List<NativeApplication> Start(String clientId)
        {
            // Handlers are attached only on the transition into the started state, so they are
            // never attached twice.
            if (!this.started)
            {
                this.started = true;

                this.nativeProcessEvents.ProcessExited += this.OnProcessExited;

                this.timer.Elapsed += this.OnTimerElapsed;
                this.timer.Start();

                // The background task starts only when at least one application matched.
                if (this.applicationsToClose.Count > 0)
                {
                    this.backgroundTask.Start();
                }
            }

            // The stored id tags every AplicationListChanged event and gates the public Cancel.
            this.clientId = clientId;

            // A copy is returned, so callers cannot change the list that later recomputes compare
            // against.
            return new List<NativeApplication>(this.applicationsToClose);
        }

        public void Cancel(String clientId)
        {
            if (this.clientId.EqualsNoCase(clientId))
            {
                this.Cancel();
            }
        }

        /// <summary>
        /// Does nothing when not started. Otherwise it detaches both handlers, stops the task and
        /// timer, and resets all session state.
        /// </summary>
        private void Cancel()
        {
            if (!this.started)
            {
                return;
            }

            this.nativeProcessEvents.ProcessExited -= this.OnProcessExited;
            this.backgroundTask.Stop();

            this.timer.Stop();
            this.timer.Elapsed -= this.OnTimerElapsed;

            this.applicationsToClose?.Clear();
            this.applicationsToClose = null;

            this.packageNames?.Clear();
            this.packageNames = null;

            this.packageFilePath = null;
            this.clientId = null;

            this.started = false;
        }

        private void OnTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            this.Signal();
        }

        private void OnProcessExited(Object sender, NativeProcessEventArgs e)
        {
            this.Signal();
        }

        /// <summary>
        /// Stopping the timer keeps ticks from piling up while a recompute is pending.
        /// </summary>
        private void Signal()
        {
            this.timer.Stop();
            this.backgroundTask.Signal();
        }

        private void UpdateApplicationsList()
        {
            // A package file path takes priority over package names.
            var applications = String.IsNullOrEmpty(this.packageFilePath)
                ? this.GetApplicationsToClose(this.packageNames)
                : this.GetApplicationsToClose(this.packageFilePath);

            // With nothing left to close, subscribers get an empty list and the whole session is
            // torn down.
            if (applications.Count == 0)
            {
                this.AplicationListChanged?.BeginInvoke(this, new PluginApplicationsToCloseEventArgs(this.clientId, new List<NativeApplication>()));
                this.Cancel();
                return;
            }

            // The check ignores order and compares by executable path or bundle name. For example,
            // [A, B] against [b, a] counts as unchanged, so no event is raised and the timer stays
            // stopped.
            if (!applications.SequenceEqualInAnyOrder(this.applicationsToClose, this.applicationEqualityComparer))
            {
                this.AplicationListChanged?.BeginInvoke(this, new PluginApplicationsToCloseEventArgs(this.clientId, new List<NativeApplication>(applications)));
                this.applicationsToClose = applications;

                // The timer restarts only here. After an unchanged recompute, further refreshes
                // come only from process exits.
                this.timer.Start();
            }
        }

        /// <summary>
        /// A package is skipped when its info is not found, its Yaml cannot be read, or it does not
        /// require closing applications.
        /// </summary>
        private List<NativeApplication> GetApplicationsToClose(IEnumerable<String> packageNames)
        {
            var metadataList = new List<PluginLibraryPackageMetadata>();

            foreach (var packageName in packageNames)
            {
                if (!this.evteFen.LibraryPackageManager.TryGetPackageInfo(packageName, out MarketplacePackageInfo.PackageInfo packageInfo))
                {
                    continue;
                }

                if (!LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(packageInfo.Yaml, out var metadata))
                {
                    continue;
                }

                if (!metadata.RequireApplicationCloseOnInstall)
                {
                    continue;
                }

                metadataList.Add(metadata);
            }

            return this.GetApplicationsToClose(metadataList);
        }

        private List<NativeApplication> GetApplicationsToClose(String packageFilePath)
        {
            var metadataList = new List<PluginLibraryPackageMetadata>();

            PluginLibraryPackageMetadata metadata = null;
            if (LibraryPackageMetadata.TryReadFromPackage<PluginLibraryPackageMetadata>(packageFilePath, ref metadata))
            {
                if (metadata.RequireApplicationCloseOnInstall)
                {
                    metadataList.Add(metadata);
                }
            }

            return this.GetApplicationsToClose(metadataList);
        }

        /// <summary>
        /// Each running application is tested against every metadata entry. An application that
        /// matches two packages is added twice.
        /// </summary>
        private List<NativeApplication> GetApplicationsToClose(List<PluginLibraryPackageMetadata> metadataList)
        {
            if (metadataList.Count == 0)
            {
                Tracer.Trace("GetApplicationsToClose: there are no patterns");
                return new List<NativeApplication>();
            }

            var applications = new List<NativeApplication>();

            var runningApplications = this.evteFen.NativeApi.GetNativeMethods().GetRunningApplications();
            for (var i = 0; i < runningApplications.Length; i++)
            {
                var application = runningApplications[i];

                foreach (var metadata in metadataList)
                {
                    // Metadata without application patterns is skipped.
                    if (!metadata.AreApplicationPatternsAvailable())
                    {
                        continue;
                    }

                    if (!metadata.MatchesApplication(application))
                    {
                        continue;
                    }

                    applications.Add(application);
                }
            }

            Tracer.Trace("GetApplicationsToClose: found matching applications -> {0}", applications.Count);

            return applications;
        }

        /// <summary>
        /// Two applications are equal when their executable path or bundle name matches ignoring
        /// case. The hash maps a null name to an empty string.
        /// </summary>
        private class NativeApplicationComparer : IEqualityComparer<NativeApplication>
        {
            Boolean IEqualityComparer<NativeApplication>.Equals(NativeApplication x, NativeApplication y)
                => x.GetExecutablePathOrBundleName().EqualsNoCase(y.GetExecutablePathOrBundleName());

            Int32 IEqualityComparer<NativeApplication>.GetHashCode(NativeApplication obj)
                => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.GetExecutablePathOrBundleName() ?? String.Empty);
        }
    }
}
