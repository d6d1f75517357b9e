namespace EvteFen.Devices
{
    using System;

    public static class SupportedApplicationExtensions
    {
        /// <summary>
        /// True for the application that stands for every application without a profile of its
        /// own (named as the profile manager names it on this platform).
        /// </summary>
        public static Boolean IsDefaultApplication(this SupportedApplication application)
            => application != null && application.Name.EqualsNoCase(Helpers.IsWindows() ? "Default.Win" : "Default.Mac");
    }
}
