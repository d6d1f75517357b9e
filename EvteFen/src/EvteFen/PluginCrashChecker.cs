namespace EvteFen
{
    using System;
    using System.IO;

    /// <summary>
    /// Notices plugins that bring the service down while they load: a marker file is written before a
    /// plugin's assembly is loaded and removed after it; a marker found at the next start means the
    /// service ended during that load, and the plugin is then kept disabled until it is reinstalled.
    /// </summary>
    internal sealed class PluginCrashChecker : IDisposable
    {
        private readonly String _markerFilePath;

        public PluginCrashChecker(String pluginFilePath)
        {
            this._markerFilePath = GetMarkerFilePath(pluginFilePath);
            try
            {
                IoHelpers.EnsureFileDirectoryExists(this._markerFilePath);
                File.WriteAllText(this._markerFilePath, pluginFilePath);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"PluginCrashChecker: cannot write '{this._markerFilePath}'");
            }
        }

        public static Boolean DidPluginCrash(String pluginFilePath)
            => !String.IsNullOrEmpty(pluginFilePath) && File.Exists(GetMarkerFilePath(pluginFilePath));

        /// <summary>Forgets the crashes of a plugin file (by its file name), when the plugin is installed again.</summary>
        public static void DeleteCrashReports(String pluginFileName)
        {
            if (!String.IsNullOrEmpty(pluginFileName))
            {
                IoHelpers.DeleteFile(GetMarkerFilePath(pluginFileName));
            }
        }

        public void Dispose() => IoHelpers.DeleteFile(this._markerFilePath);

        private static String GetMarkerFilePath(String pluginFilePath)
            => Path.Combine(Helpers.GetZalbevanDataDirectory(), "PluginCrashReports", Path.GetFileName(pluginFilePath) + ".loading");
    }
}
