namespace Zalbevan
{
    using System;

    /// <summary>
    /// Sleep and wake, screen lock and end of the user's session.
    /// </summary>
    public interface INativeSystemEvents
    {
        event EventHandler<NativeSystemPowerModeEventArgs> SystemPowerModeChanged;

        event EventHandler<NativeSystemLockedEventArgs> SystemLockChanged;

        event EventHandler<NativeSystemSessionEndingEventArgs> SessionEnding;

        void StartListening();

        void StopListening();
    }

    public class NativeSystemPowerModeEventArgs : EventArgs
    {
        /// <summary>isSystemSuspended: true when the system goes to sleep, false when it wakes up.</summary>
        public NativeSystemPowerModeEventArgs(Boolean isSystemSuspended) => this.IsSystemResumed = !isSystemSuspended;

        public Boolean IsSystemResumed { get; }
    }

    public class NativeSystemLockedEventArgs : EventArgs
    {
        public NativeSystemLockedEventArgs(Boolean isSystemLocked) => this.IsSystemLocked = isSystemLocked;

        public Boolean IsSystemLocked { get; }
    }

    public enum SessionEndReason
    {
        Logoff,
        SystemShutdown
    }

    public class NativeSystemSessionEndingEventArgs : EventArgs
    {
        public NativeSystemSessionEndingEventArgs(SessionEndReason reason) => this.Reason = reason;

        public SessionEndReason Reason { get; }
    }
}
