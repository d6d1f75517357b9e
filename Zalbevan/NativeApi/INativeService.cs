namespace Zalbevan
{
    using System;

    /// <summary>
    /// The service as an operating-system service: starting with the user's session, and the
    /// crash test of the main thread.
    /// </summary>
    public interface INativeService
    {
        Boolean IsServiceAutoStartupEnabled();

        void EnableServiceAutoStartup(Boolean enable);

        void PerformMarshalCrashTest();
    }
}
