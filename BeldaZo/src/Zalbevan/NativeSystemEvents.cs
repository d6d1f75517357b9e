#if PLATFORM_OSX
namespace Zalbevan
{
    using System;
    using System.Diagnostics;

    using AppKit;

    using Foundation;

    public class NativeSystemEvents : INativeSystemEvents, IDisposable
    {
        private const String _template = "{Reason}: {Notification.Name}";

        private NSObject _lockedObserver;

        private NSObject _unlockedObserver;

        private NSObject[] _workspaceObservers;

        private EventHandler<NSNotificationEventArgs> _powerOffHandler;

        private EventHandler<NSNotificationEventArgs> _sleepDisplayHandler;

        private EventHandler<NSNotificationEventArgs> _sleepSysHandler;

        private EventHandler<NSNotificationEventArgs> _wakeDisplayHandler;

        private EventHandler<NSNotificationEventArgs> _wakeSysHandler;

        private EventHandler<NativeSystemPowerModeEventArgs> _systemPowerModeChanged;

        private EventHandler<NativeSystemLockedEventArgs> _systemLockChanged;

        private EventHandler<NativeSystemSessionEndingEventArgs> _sessionEnding;

        private Boolean _isDisposed;

        public event EventHandler<NativeSystemPowerModeEventArgs> SystemPowerModeChanged { add => Helpers.ThreadSafeEventAdd(ref this._systemPowerModeChanged, value); remove => Helpers.ThreadSafeEventRemove(ref this._systemPowerModeChanged, value); }

        public event EventHandler<NativeSystemLockedEventArgs> SystemLockChanged { add => Helpers.ThreadSafeEventAdd(ref this._systemLockChanged, value); remove => Helpers.ThreadSafeEventRemove(ref this._systemLockChanged, value); }

        public event EventHandler<NativeSystemSessionEndingEventArgs> SessionEnding { add => Helpers.ThreadSafeEventAdd(ref this._sessionEnding, value); remove => Helpers.ThreadSafeEventRemove(ref this._sessionEnding, value); }

        public void StartListening()
        {
            // AppKit notifications
            this._sleepSysHandler += this.OnSleep;
            this._sleepDisplayHandler += this.OnDisplayOff;
            this._wakeSysHandler += this.OnWake;
            this._wakeDisplayHandler += this.OnWake;
            this._powerOffHandler += this.OnSessionEnding;

            // The observers' tokens are kept: StopListening removes the observers by them (taking the handlers out
            // of the fields left the observers, with the handlers they were given, reporting after it).
            this._workspaceObservers = new[]
            {
                NSWorkspace.Notifications.ObserveWillSleep(this._sleepSysHandler),
                NSWorkspace.Notifications.ObserveScreensDidSleep(this._sleepDisplayHandler),
                NSWorkspace.Notifications.ObserveDidWake(this._wakeSysHandler),
                NSWorkspace.Notifications.ObserveScreensDidWake(this._wakeDisplayHandler),
                NSWorkspace.Notifications.ObserveWillPowerOff(this._powerOffHandler),
            };

            // Screen lock/unlock via distributed notification center
            var center = NSDistributedNotificationCenter.DefaultCenter;
            this._lockedObserver = center.AddObserver(new NSString("com.apple.screenIsLocked"), this.OnScreenLocked);
            this._unlockedObserver = center.AddObserver(new NSString("com.apple.screenIsUnlocked"), this.OnScreenUnlocked);
        }

        public void StopListening()
        {
            // AppKit notifications
            this._sleepSysHandler -= this.OnSleep;
            this._sleepDisplayHandler -= this.OnDisplayOff;
            this._wakeSysHandler -= this.OnWake;
            this._wakeDisplayHandler -= this.OnWake;
            this._powerOffHandler -= this.OnSessionEnding;
            Array.ForEach(this._workspaceObservers ?? new NSObject[0], observer => observer.Dispose());
            this._workspaceObservers = null;

            // Distributed notifications (none before StartListening or after an earlier StopListening)
            var center = NSDistributedNotificationCenter.DefaultCenter;
            if (this._lockedObserver != null)
            {
                center.RemoveObserver(this._lockedObserver);
            }
            if (this._unlockedObserver != null)
            {
                center.RemoveObserver(this._unlockedObserver);
            }

            this._lockedObserver?.Dispose();
            this._unlockedObserver?.Dispose();
            this._lockedObserver = null;
            this._unlockedObserver = null;
        }

        private void OnWake(Object sender, NSNotificationEventArgs e)
        {
            Tracer.Trace(_template.Replace("{Notification.Name}", e.Notification.Name).Replace("{Reason}", "System woke up"));
            var handler = this._systemPowerModeChanged;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new NativeSystemPowerModeEventArgs(false));
            }
        }

        private void OnSleep(Object sender, NSNotificationEventArgs e)
        {
            Tracer.Trace(_template.Replace("{Notification.Name}", e.Notification.Name).Replace("{Reason}", "System about to sleep..."));
            var handler = this._systemPowerModeChanged;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new NativeSystemPowerModeEventArgs(true));
            }
        }

        private void OnDisplayOff(Object sender, NSNotificationEventArgs e)
        {
            Tracer.Trace(_template.Replace("{Notification.Name}", e.Notification.Name).Replace("{Reason}", "Display off"));
            var handler = this._systemPowerModeChanged;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new NativeSystemPowerModeEventArgs(true));
            }
        }

        private void OnScreenLocked(NSNotification notification)
        {
            Tracer.Trace(_template.Replace("{Notification.Name}", notification.Name).Replace("{Reason}", "Screen locked"));
            var handler = this._systemLockChanged;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new NativeSystemLockedEventArgs(true));
            }
        }

        private void OnScreenUnlocked(NSNotification notification)
        {
            Tracer.Trace(_template.Replace("{Notification.Name}", notification.Name).Replace("{Reason}", "Screen unlocked"));
            var handler = this._systemLockChanged;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new NativeSystemLockedEventArgs(false));
            }
        }

        private void OnSessionEnding(Object sender, NSNotificationEventArgs e)
        {
            Tracer.Trace(_template.Replace("{Notification.Name}", e.Notification.Name).Replace("{Reason}", "Session ending"));
            var handler = this._sessionEnding;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new NativeSystemSessionEndingEventArgs(SessionEndReason.Logoff));
            }
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (this._isDisposed)
            {
                return;
            }

            this.StopListening();

            this._isDisposed = true;
        }

        ~NativeSystemEvents()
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
#endif
