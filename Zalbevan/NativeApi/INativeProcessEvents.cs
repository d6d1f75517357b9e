namespace Zalbevan
{
    using System;

    /// <summary>
    /// Applications started, brought to the front and ended by the user.
    /// </summary>
    public interface INativeProcessEvents : IDisposable
    {
        event EventHandler<NativeProcessEventArgs> ProcessStarted;

        event EventHandler<NativeProcessEventArgs> ProcessActivated;

        event EventHandler<NativeProcessEventArgs> ProcessExited;

        void Start();

        void Stop();
    }

    public enum NativeProcessStatus
    {
        Started,
        Activated,
        Exited
    }

    public class NativeProcessEventArgs : EventArgs
    {
        public NativeProcessEventArgs(Int32 processId, NativeProcessStatus status, String processFilePath, String processName)
        {
            this.ProcessId = processId;
            this.Status = status;
            this.ProcessFilePath = processFilePath;
            this.ProcessName = processName;
        }

        public Int32 ProcessId { get; }

        public NativeProcessStatus Status { get; }

        public String ProcessFilePath { get; }

        /// <summary>The process name, or on macOS the application's bundle identifier.</summary>
        public String ProcessName { get; }
    }
}
