namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text.RegularExpressions;

    /// <summary>Which product this is (kind, version, copyright) and the product's other applications.</summary>
    public enum ZalbevanSoftwareType
    {
        Unknown = 0
    }

    public static partial class Helpers
    {
        public const String ZalbevanSoftwareCopyrightString = "Copyright © Zalbevan";

        private const String ZalbevanApplicationName = "Zalbevan";

        private const String OptionsPlusApplicationName = "Options+";

        private static readonly Version DefaultSoftwareVersion = new Version(6, 0, 0, 0);

        /// <summary>The running software's version: the entry program's version, or 6.0.0.0 where the build gives none.</summary>
        public static Version ZalbevanSoftwareVersion { get; } = GetSoftwareVersion();

        public static ZalbevanSoftwareType ZalbevanSoftwareType { get; private set; } = ZalbevanSoftwareType.Unknown;

        /// <summary>Internal (not public) builds trace more; this build is a public one.</summary>
        public static Boolean IsInternalVersion => false;

        public static void SetZalbevanSoftwareType(ZalbevanSoftwareType softwareType) => ZalbevanSoftwareType = softwareType;

        /// <summary>The assembly that holds the plugin API (this shared library).</summary>
        public static Assembly GetPluginApiAssembly() => typeof(Helpers).Assembly;

        /// <summary>A feature flag is a Boolean setting in the section "FeatureFlags".</summary>
        public static Boolean IsFeatureFlagSet(String flagName) => ZalbevanSettings.Instance.Get(flagName, false, "FeatureFlags");

        /// <summary>True when the Zalbevan desktop application is installed.</summary>
        public static Boolean IsZalbevanApplicationInstalled() => Directory.Exists(GetApplicationDirectoryPath(ZalbevanApplicationName));

        public static Boolean IsOptionsPlusApplicationInstalled() => Directory.Exists(GetApplicationDirectoryPath(OptionsPlusApplicationName));

        /// <summary>The installed Zalbevan desktop application's version ("" when it is not installed).</summary>
        public static String GetZalbevanApplicationVersion()
        {
            var applicationDirectoryPath = GetApplicationDirectoryPath(ZalbevanApplicationName);
            if (IsWindows())
            {
                var exeFilePath = Path.Combine(applicationDirectoryPath, ZalbevanApplicationName + ".exe");
                return IoHelpers.FileExists(exeFilePath) ? FileVersionInfo.GetVersionInfo(exeFilePath).ProductVersion ?? "" : "";
            }

            // The bundle's Info.plist: <key>CFBundleShortVersionString</key><string>version</string>
            var plist = IoHelpers.ReadTextFile(Path.Combine(applicationDirectoryPath, "Contents", "Info.plist"));
            var match = plist == null ? null : Regex.Match(plist, @"<key>CFBundleShortVersionString</key>\s*<string>([^<]*)</string>");
            return match?.Success == true ? match.Groups[1].Value.Trim() : "";
        }

        private static String GetApplicationDirectoryPath(String applicationName)
            => IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), applicationName)
                : Path.Combine("/Applications", applicationName + ".app");

        private static Version GetSoftwareVersion()
        {
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            return version == null || version == new Version(0, 0, 0, 0) ? DefaultSoftwareVersion : version;
        }
    }
}
