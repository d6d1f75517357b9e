/*
 * Manages automatic startup of the plugin service on macOS through a launch agent property list in
 * the user's Library/LaunchAgents folder. The file path is computed once at construction. Enabling
 * fills an embedded template with the app bundle path and writes it, disabling deletes the file,
 * and the file merely existing counts as enabled.
 */
namespace BeldaZo.Native
{
    using System;
    using System.IO;
    using AppKit;
    using Zalbevan;
    using Zalbevan.Macos;

    public class NativeService : INativeService
    {

        private const String LaunchAgentPlistFileName = "com.garlanix.pluginservice.launch.plist";

        private readonly String _plistFullPath;

        public NativeService() => this._plistFullPath = this.GetLaunchAgentPlistFullPath();

        private String GetLaunchAgentPlistFullPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Library", "LaunchAgents", NativeService.LaunchAgentPlistFileName);

        public void EnableServiceAutoStartup(Boolean enable)
        {
            if (enable)
            {
                // An existing file is left untouched, so a path already written into it is not
                // refreshed here.
                if (this.IsServiceAutoStartupEnabled())
                {
                    // Service autostarup already enabled
                    return;
                }

                // The app bundle is looked up beside the parent of the binary directory, under
                // "app".
                String appPath = Path.Combine(Path.GetDirectoryName(Helpers.GetZalbevanBinaryDirectory()), "app", "logioptionsplus_pluginservice.app");

                String template = EmbeddedResources.ReadTextFile(EmbeddedResources.FindFile("com.garlanix.pluginservice.launch.plist"));

                template = template.Replace("{{PluginServicePath}}", appPath);

                // A failed write is only logged, so callers get no error and the service stays
                // disabled.
                if (!IoHelpers.WriteTextFile(this._plistFullPath, template))
                {
                    Tracer.Warning("Failed to create file: " + this._plistFullPath + ", URL: " + Constants.UrlSetupAutoLaunchFailed);
                }
                return;
            }

            // File.Delete does not treat an already missing file as an error, so disabling twice
            // is harmless.
            File.Delete(this._plistFullPath);
        }

        public Boolean IsServiceAutoStartupEnabled() => File.Exists(this._plistFullPath);

        public void PerformMarshalCrashTest()
        {
            Tracer.Warning("attempting to crash plugin service process using exception from main thread marshal");
            // The lambda runs later on the main thread, so the exception escapes there rather than
            // reaching this caller.
            NSApplication.SharedApplication.BeginInvokeOnMainThread(() => throw new NullReferenceException("PluginService crash test - fake exception raised from main thread marshal"));
        }
    }
}
