/*
 * Manages a per-user launch agent plist in the home directory's Library/LaunchAgents folder that
 * starts a service app bundle, and treats auto-startup as enabled exactly when that file exists.
 * Enabling fills a path placeholder in an embedded plist template and writes the result, while
 * disabling deletes the file. A separate method throws a test exception on the main run loop.
 */
namespace BeldaZo.Native;

using System;
using System.IO;

using AppKit;

using Zalbevan;

public class NativeService : INativeService
{
    private const String _plistFileName = "com.garlanix.pluginservice.launch.plist";
    private readonly String _plistFullPath;

    public NativeService()
    {
        // The path is computed once here, so every later call uses the home directory as it was at
        // construction.
        this._plistFullPath = this.GetLaunchAgentPlistFullPath();
    }

    private String GetLaunchAgentPlistFullPath()
    {
        // UserProfile is the home directory, so this gives ~/Library/LaunchAgents.
        var userLaunchAgentDirectoryFullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents");

        return Path.Combine(userLaunchAgentDirectoryFullPath, _plistFileName);
    }

    public void EnableServiceAutoStartup(Boolean enable)
    {
        if (enable)
        {
            // An existing plist is left as it is, so a file holding an older target path is not
            // rewritten.
            if (this.IsServiceAutoStartupEnabled())
            {
                return;
            }

            var targetProcessFullPath = Path.Combine(
                Path.GetDirectoryName(Helpers.GetZalbevanBinaryDirectory()), "Zalbevan Service", "Zalbevan Service.app");

            var plistFileContents = EmbeddedResources.ReadTextFile(EmbeddedResources.FindFile(_plistFileName));
            plistFileContents = plistFileContents.Replace("##TARGET-PROCESS-PATH##", targetProcessFullPath);

            // A failed write is only logged; callers get no exception and can detect it through
            // IsServiceAutoStartupEnabled.
            if (!IoHelpers.WriteTextFile(_plistFullPath, plistFileContents))
            {
                Tracer.Warning($"NativeService.EnableServiceAutoStartup Failed to write LaunchAgent file to: {_plistFullPath}");
                return;
            }
        }
        else
        {
            // File.Delete does not throw when the file is already absent, so disabling twice is
            // harmless.
            File.Delete(_plistFullPath);
        }
    }

    public Boolean IsServiceAutoStartupEnabled()
    {
        return File.Exists(_plistFullPath);
    }

    public void PerformMarshalCrashTest()
    {
        Tracer.Warning("SimulateMarshalCrash raising test exception on main thread");

        // The lambda is queued and runs later on the main thread, so the exception escapes to the
        // run loop rather than to this caller.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(() => throw new NullReferenceException("This is a test exception on the main thread NSRunLoop."));
    }
}
