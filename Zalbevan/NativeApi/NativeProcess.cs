namespace Zalbevan
{
    using System;

    /// <summary>
    /// A running process as the native layer reports it.
    /// </summary>
    public class NativeProcess
    {
        public NativeProcess(Int32 processId, Int32 parentProcessId, String processName, String processFilePath)
        {
            this.ProcessId = processId;
            this.ParentProcessId = parentProcessId;
            this.ProcessName = processName;
            this.ProcessFilePath = processFilePath;
        }

        public Int32 ProcessId { get; }

        /// <summary>-1 where the platform does not report it.</summary>
        public Int32 ParentProcessId { get; }

        /// <summary>The process name, or on macOS the application's bundle identifier.</summary>
        public String ProcessName { get; }

        public String ProcessFilePath { get; }

        public override String ToString() => $"{this.ProcessName} ({this.ProcessId})";
    }
}
