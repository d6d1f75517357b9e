namespace EvteFen
{
    using System;

    internal static class Constants
    {
        /// <summary>How long no browser process may be seen before the host ends itself.</summary>
        public const Int32 kChromeProcessCheckGracePeriodMilliseconds = 60000;

        /// <summary>How often the browser processes are listed.</summary>
        public const Int32 kChromeProcessCheckPollingIntervalMilliseconds = 15000;

        /// <summary>How long disposing the checker waits for its loop to end.</summary>
        public const Int32 kChromeProcessCheckShutdownMilliseconds = 100;

        /// <summary>The browser this host serves, whose web-extension channel it talks to.</summary>
        public const String BrowserName = "Chrome";
    }
}
