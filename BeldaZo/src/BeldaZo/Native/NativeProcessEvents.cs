namespace BeldaZo.Native;

using System;

using AppKit;

using Foundation;

using Zalbevan;

/// <summary>
/// Forwards NSWorkspace launch, activate and terminate notifications as events; Start adds the
/// observers, and Stop or Dispose removes them.
/// </summary>
public class NativeProcessEvents : INativeProcessEvents, IDisposable
{
    private NSObject _notificationDidLaunchApplication;
    private NSObject _notificationDidActivateApplication;
    private NSObject _notificationDidTerminateApplication;
    private Boolean _disposed;

    // IDisposable

    ~NativeProcessEvents() => this.Dispose(false);

    // INativeProcessEvents

    public event EventHandler<NativeProcessEventArgs> ProcessStarted;
    public event EventHandler<NativeProcessEventArgs> ProcessActivated;
    public event EventHandler<NativeProcessEventArgs> ProcessExited;

    // IDisposable

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    // INativeProcessEvents

    public void Start()
    {
        // Start is meant to run once per Stop: a second call replaces these fields, and Stop then
        // removes only the newest observers.
        this._notificationDidLaunchApplication = NSWorkspace.Notifications.ObserveDidLaunchApplication(
            (_, e) =>
            {
                // The delegate is copied to a local so that the null check and the call both use
                // the same handler, even if a subscriber leaves in between.
                var handler = this.ProcessStarted;
                if (handler != null)
                {
                    Helpers.BeginInvoke(handler, this, new NativeProcessEventArgs(e.Application.ProcessIdentifier, NativeProcessStatus.Started, null, e.Application.BundleIdentifier));
                }
            }
        );

        this._notificationDidActivateApplication = NSWorkspace.Notifications.ObserveDidActivateApplication(
            (_, e) =>
            {
                var handler = this.ProcessActivated;
                if (handler != null)
                {
                    // Each event tells its own status (activation and exit told Started too).
                    Helpers.BeginInvoke(handler, this, new NativeProcessEventArgs(e.Application.ProcessIdentifier, NativeProcessStatus.Activated, null, e.Application.BundleIdentifier));
                }
            }
        );

        this._notificationDidTerminateApplication = NSWorkspace.Notifications.ObserveDidTerminateApplication(
            (_, e) =>
            {
                var handler = this.ProcessExited;
                if (handler != null)
                {
                    Helpers.BeginInvoke(handler, this, new NativeProcessEventArgs(e.Application.ProcessIdentifier, NativeProcessStatus.Exited, null, e.Application.BundleIdentifier));
                }
            }
        );
    }

    public void Stop()
    {
        // Disposing an observer token unregisters it, and the null-conditional calls let Stop run
        // before Start.
        this._notificationDidLaunchApplication?.Dispose();
        this._notificationDidActivateApplication?.Dispose();
        this._notificationDidTerminateApplication?.Dispose();

        // Clearing the fields keeps a later Stop or Dispose from disposing the same tokens again.
        this._notificationDidLaunchApplication = null;
        this._notificationDidActivateApplication = null;
        this._notificationDidTerminateApplication = null;
    }

    protected virtual void Dispose(Boolean disposing)
    {
        if (this._disposed)
        {
            return;
        }

        // The observers are touched only on the explicit Dispose path, because from the finalizer
        // they may already have been collected.
        if (disposing)
        {
            this.Stop();
        }

        this._disposed = true;
    }
}
