namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    using YamlDotNet.Serialization;

    /// <summary>
    /// The metadata of a plugin package: besides what every library package has, how the plugin
    /// runs (native .NET assembly, virtual or remote), where its assembly is for each operating
    /// system, the systems and devices it supports, the lowest software version it needs, the
    /// applications it serves (process and bundle name patterns) and its installation needs.
    /// </summary>
    public class PluginLibraryPackageMetadata : LibraryPackageMetadata
    {
        public const String PackageExtension = ".lplug4";

        public const String NativePluginType = "native";

        public const String VirtualPluginType = "virtual";

        public const String RemotePluginType = "remote";

        /// <summary>The file of the plugin's largest icon, in the package's icons directory.</summary>
        public const String Icon256x256FileName = "Icon256x256.png";

        /// <summary>native (an assembly the service loads), virtual (actions defined in files) or remote (its own process).</summary>
        public String PluginType { get; set; } = NativePluginType;

        public String PluginFileName { get; set; }

        /// <summary>For a remote plugin: the runtime that hosts it (see <see cref="PluginRuntimeType"/>).</summary>
        public String PluginRuntime { get; set; }

        /// <summary>For a remote plugin: its entry point, relative to the package directory or absolute.</summary>
        public String EntryPoint { get; set; }

        public String PluginFolderWin { get; set; } = "bin/win";

        public String PluginFolderMac { get; set; } = "bin/mac";

        /// <summary>Windows, Mac or both; none given means both.</summary>
        public List<String> SupportedOperatingSystems { get; set; } = new List<String>();

        /// <summary>Device families; none given means every device.</summary>
        public List<String> SupportedDevices { get; set; } = new List<String>();

        public String MinimumZalbevanVersion { get; set; }

        /// <summary>Whether the plugin serves an application (rather than the whole system).</summary>
        public Boolean IsApplicationPlugin { get; set; }

        /// <summary>Whether the plugin uses only the application API, so that it works with any application.</summary>
        public Boolean IsUniversalPlugin { get; set; }

        /// <summary>Patterns (regular expressions) of the process names of the applications the plugin serves.</summary>
        public List<String> ApplicationProcessNames { get; set; } = new List<String>();

        /// <summary>Patterns (regular expressions) of the addresses of the web pages the plugin serves.</summary>
        public List<String> ApplicationBrowserUrls { get; set; } = new List<String>();

        /// <summary>Patterns (regular expressions) of the bundle names of the applications the plugin serves.</summary>
        public List<String> ApplicationBundleNames { get; set; } = new List<String>();

        public Boolean RequiresAdminInstall { get; set; }

        public Boolean RequiresAdminUninstall { get; set; }

        public Boolean RequireApplicationCloseOnInstall { get; set; }

        public Boolean HasHapticMapping { get; set; }

        public Boolean RequestsUserFeedback { get; set; }

        public UInt32 BackgroundColor { get; set; }

        public UInt32 ForegroundColor { get; set; }

        public UInt32 TextColor { get; set; }

        public Int32 DelayBetweenKeyDownAndUp { get; set; }

        public Int32 DelayBetweenShortcuts { get; set; }

        public Boolean SendKeyUpEvent { get; set; } = true;

        /// <summary>The accounts (sign-in services) the plugin declares, as written in the metadata.</summary>
        public List<Dictionary<String, Object>> Accounts { get; set; }

        /// <summary>Issues found in the package when it was checked (by the marketplace or the installer).</summary>
        public List<PluginIssue> Issues { get; set; } = new List<PluginIssue>();

        /// <summary>Whether the metadata names the plugin and, for a native plugin, its assembly.</summary>
        [YamlIgnore]
        public Boolean IsMetadataValid => !String.IsNullOrEmpty(this.Name) && (!this.IsNativePlugin || !String.IsNullOrEmpty(this.PluginFileName ?? this.Name));

        [YamlIgnore]
        public Boolean IsNativePlugin => String.Equals(this.PluginType, NativePluginType, StringComparison.OrdinalIgnoreCase);

        [YamlIgnore]
        public Boolean IsVirtualPlugin => String.Equals(this.PluginType, VirtualPluginType, StringComparison.OrdinalIgnoreCase);

        [YamlIgnore]
        public Boolean IsRemotePlugin => String.Equals(this.PluginType, RemotePluginType, StringComparison.OrdinalIgnoreCase);

        public PluginRuntimeType GetPluginRuntime()
            => Enum.TryParse<PluginRuntimeType>(this.PluginRuntime, true, out var runtimeType) ? runtimeType : PluginRuntimeType.Unknown;

        /// <summary>The plugin's assembly for the running operating system.</summary>
        public String GetPluginFilePath(String pluginDirectoryPath)
        {
            var folder = Helpers.IsWindows() ? this.PluginFolderWin : this.PluginFolderMac;
            var fileName = String.IsNullOrEmpty(this.PluginFileName) ? this.Name + ".dll" : this.PluginFileName;
            return Path.Combine(pluginDirectoryPath, folder ?? "", fileName);
        }

        public Boolean IsOperatingSystemSupported()
        {
            if (this.SupportedOperatingSystems == null || this.SupportedOperatingSystems.Count == 0)
            {
                return true;
            }

            var names = Helpers.IsWindows() ? new[] { "win", "windows" } : new[] { "mac", "macos", "osx" };
            return this.SupportedOperatingSystems.Any(os => names.Any(name => name.Equals(os?.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        public Boolean IsOsSupported() => this.IsOperatingSystemSupported();

        public DeviceType GetSupportedDevices()
        {
            if (this.SupportedDevices == null || this.SupportedDevices.Count == 0)
            {
                return DeviceType.All;
            }

            var deviceTypes = DeviceType.None;
            foreach (var device in this.SupportedDevices)
            {
                if (Enum.TryParse<DeviceType>(device?.Trim(), true, out var deviceType))
                {
                    deviceTypes |= deviceType;
                }
            }

            return deviceTypes;
        }

        /// <summary>False when the plugin needs a newer software version than the running one, which it returns.</summary>
        public Boolean SupportsRunningVersion(Version runningVersion, out Version minimumVersion)
        {
            minimumVersion = System.Version.TryParse(this.MinimumZalbevanVersion, out var version) ? version : null;
            return minimumVersion == null || runningVersion == null || runningVersion >= minimumVersion;
        }

        public KeyboardShortcutSettings GetKeyboardShortcutSettings() => new KeyboardShortcutSettings
        {
            DelayBetweenKeyDownAndUp = this.DelayBetweenKeyDownAndUp,
            DelayBetweenShortcuts = this.DelayBetweenShortcuts,
            SendKeyUpEvent = this.SendKeyUpEvent,
        };

        public Boolean AreApplicationPatternsAvailable()
            => this.ApplicationProcessNames?.Count > 0 || this.ApplicationBundleNames?.Count > 0;

        public Boolean MatchesApplication(NativeApplication application)
            => application != null && (Matches(this.ApplicationProcessNames, application.ProcessName) || Matches(this.ApplicationBundleNames, application.BundleName));

        /// <summary>Whether a running process (by name, or by the file name of its executable) is an application of the plugin.</summary>
        public Boolean MatchesApplication(String processName, String processFilePath, String bundleName = null)
            => Matches(this.ApplicationProcessNames, processName)
            || (!String.IsNullOrEmpty(processFilePath) && Matches(this.ApplicationProcessNames, Path.GetFileNameWithoutExtension(processFilePath)))
            || Matches(this.ApplicationBundleNames, bundleName);

        /// <summary>Whether a web page (by its address) is an application of the plugin.</summary>
        public Boolean MatchesBrowserUrl(String browserUrl) => Matches(this.ApplicationBrowserUrls, browserUrl);

        private static Boolean Matches(IEnumerable<String> patterns, String name)
        {
            if (String.IsNullOrEmpty(name) || patterns == null)
            {
                return false;
            }

            foreach (var pattern in patterns.Where(pattern => !String.IsNullOrEmpty(pattern)))
            {
                try
                {
                    if (Regex.IsMatch(name, "^(?:" + pattern + ")$", RegexOptions.IgnoreCase))
                    {
                        return true;
                    }
                }
                catch (ArgumentException ex)
                {
                    Tracer.Warning(ex, $"PluginLibraryPackageMetadata: invalid application pattern '{pattern}'");
                }
            }

            return false;
        }
    }
}

namespace EvteFen
{
    using System;

    /// <summary>Plugin packages as the plugin installer makes and installs them.</summary>
    public static class PluginApiPackageMetadata
    {
        public const String PackageExtension = ".lplug";
    }
}
