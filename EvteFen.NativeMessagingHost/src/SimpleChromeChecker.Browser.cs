namespace EvteFen
{
    using System;
    using System.Diagnostics;
    using System.Linq;

    public partial class SimpleChromeChecker
    {
        /// <summary>Process names of the Chromium browsers that start this host (Chrome, Chromium, Edge), any case.</summary>
        private static readonly String[] BrowserProcessNames = { "chrome", "google chrome", "chromium", "chromium-browser", "msedge", "microsoft edge" };

        /// <summary>True for a running browser process; a process that ended meanwhile or can't be read is not one.</summary>
        private static bool IsChromeProcess(Process process)
        {
            try
            {
                return !process.HasExited && BrowserProcessNames.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is NotSupportedException)
            {
                return false;
            }
        }
    }
}
