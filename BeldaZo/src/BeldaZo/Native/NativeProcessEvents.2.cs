namespace BeldaZo.Native
{
    using System;
    using AppKit;
    using Foundation;
    using Zalbevan;
    using Zalbevan.Macos;

    /// <summary>
    /// Reports application launch, activation and quit from NSWorkspace notifications as process
    /// events; nothing is reported until Start is called.
    /// </summary>
    public class NativeProcessEvents : INativeProcessEvents
    {
        private NSObject _didLaunchApplicationObserver;

        private NSObject _didActivateApplicationObserver;

        private NSObject _didTerminateApplicationObserver;

        public event EventHandler<NativeProcessEventArgs> ProcessStarted;

        public event EventHandler<NativeProcessEventArgs> ProcessActivated;

        public event EventHandler<NativeProcessEventArgs> ProcessExited;

        public void Start()
        {
            this._didLaunchApplicationObserver = NSWorkspace.Notifications.ObserveDidLaunchApplication((f, e) =>
            {
                // The handler is copied to a local so a subscriber removed between the null check
                // and the dispatch cannot cause a null call.
                var handler = this.ProcessStarted;
                if (handler != null)
                {
                    // Only the process id and bundle identifier are filled in; the second and
                    // third arguments are always 0 and null here.
                    Helpers.BeginInvoke(handler, this, new NativeProcessEventArgs((UInt32)e.Application.ProcessIdentifier, 0, null, e.Application.BundleIdentifier));
                }
            });

            this._didActivateApplicationObserver = NSWorkspace.Notifications.ObserveDidActivateApplication((f, e) =>
            {
                var handler = this.ProcessActivated;
                if (handler != null)
                {
                    Helpers.BeginInvoke(handler, this, new NativeProcessEventArgs((UInt32)e.Application.ProcessIdentifier, NativeProcessStatus.Activated, null, e.Application.BundleIdentifier));
                }
            });

            this._didTerminateApplicationObserver = NSWorkspace.Notifications.ObserveDidTerminateApplication((f, e) =>
            {
                var handler = this.ProcessExited;
                if (handler != null)
                {
                    Helpers.BeginInvoke(handler, this, new NativeProcessEventArgs((UInt32)e.Application.ProcessIdentifier, NativeProcessStatus.Exited, null, e.Application.BundleIdentifier));
                }
            });
        }

        /// <summary>
        /// Disposing an observer removes it from the notification center, so no further events are
        /// raised after this; calling Stop twice is harmless because the fields are cleared.
        /// </summary>
        public void Stop()
        {
            this._didLaunchApplicationObserver?.Dispose();
            this._didActivateApplicationObserver?.Dispose();
            this._didTerminateApplicationObserver?.Dispose();

            this._didLaunchApplicationObserver = null;
            this._didActivateApplicationObserver = null;
            this._didTerminateApplicationObserver = null;
        }

        private Boolean disposed = false;

        protected virtual void Dispose(Boolean disposing)
        {
            if (this.disposed)
            {
                return;
            }

            // The finalizer path skips Stop because the observer objects may already have been
            // finalized.
            if (disposing)
            {
                this.Stop();
            }

            this.disposed = true;
        }

        ~NativeProcessEvents()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
