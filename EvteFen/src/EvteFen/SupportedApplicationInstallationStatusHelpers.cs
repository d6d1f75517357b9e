namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;

    /// <summary>Whether the application that an application entry stands for is installed.</summary>
    public static class SupportedApplicationInstallationStatusHelpers
    {
        public static SupportedApplicationInstallationStatus GetInstallationStatus(SupportedApplication application, EvteFen evteFen)
        {
            if (!application.HasNativePlugin)
            {
                // An entry made for a process or bundle the user picked, or the system-wide entry.
                return System.String.IsNullOrEmpty(application.ProcessOrBundleName)
                    ? SupportedApplicationInstallationStatus.System
                    : SupportedApplicationInstallationStatus.Installed;
            }

            var plugin = evteFen.PluginManager.GetPlugin(application.NativePluginName);
            if (plugin == null)
            {
                return SupportedApplicationInstallationStatus.Unknown;
            }

            if (plugin.HasNoApplication)
            {
                return SupportedApplicationInstallationStatus.NoApplication;
            }

            return plugin.IsApplicationInstalled()
                ? SupportedApplicationInstallationStatus.Installed
                : SupportedApplicationInstallationStatus.NotInstalled;
        }
    }
}
