namespace Zalbevan.Tests.PluginJobs
{
    using System;
    using System.IO;
    using System.IO.Compression;

    /// <summary>
    /// A plugin package file made for the jobs: a zip (.lplug4) holding metadata/LibraryPackage.yaml and, for a
    /// virtual plugin, its action list virtual/actions.json (one command with a shortcut, one adjustment with its two
    /// shortcuts and a reset shortcut), for a native one its assembly; not signed.
    /// </summary>
    internal static class PluginPackageFile
    {
        /// <summary>A remote plugin: its host program (the entry point) runs on the service's .NET 10 plugin runtime.</summary>
        public static String CreateRemote(String directory, String pluginName, String entryPointPath)
            => Create(directory, pluginName, "1.0.0", $"pluginType: remote\npluginRuntime: DotNetV10\nentryPoint: {entryPointPath}\n", null);

        /// <summary>A native plugin: its assembly, beside the metadata, is loaded into the service.</summary>
        public static String CreateNative(String directory, String pluginName, String assemblyPath)
            => Create(directory, pluginName, "1.0.0", $"pluginType: native\npluginFileName: {Path.GetFileName(assemblyPath)}\npluginFolderMac: .\npluginFolderWin: .\n", null, assemblyPath);

        /// <param name="minimumVersion">The lowest software version the plugin runs on; null for any.</param>
        /// <param name="moreYaml">More lines of its metadata (application patterns, installation needs ...).</param>
        public static String CreateVirtual(String directory, String pluginName, String version = "1.0.0", String minimumVersion = null, String moreYaml = "")
            => Create(directory, pluginName, version, "pluginType: virtual\n" + (minimumVersion == null ? "" : $"minimumZalbevanVersion: {minimumVersion}\n") + moreYaml,
                "{ \"Languages\": [ \"en-US\" ], \"GroupNames\": [ \"Tests\" ], " +
                "\"Commands\": [ { \"Name\": \"Hello\", \"DisplayName\": \"Hello\", \"GroupName\": \"Tests\", \"Shortcuts\": { \"en-US\": \"Ctrl+H\" } } ], " +
                "\"Adjustments\": [ { \"Name\": \"Zoom\", \"DisplayName\": \"Zoom\", \"GroupName\": \"Tests\", \"ShortcutsLeft\": { \"en-US\": \"Ctrl+J\" }, " +
                "\"ShortcutsRight\": { \"en-US\": \"Ctrl+K\" }, \"ShortcutsReset\": { \"en-US\": \"Ctrl+L\" } } ] }");

        /// <summary>A library package of another kind: its metadata and one file of its content.</summary>
        public static String CreateLibrary(String directory, String type, String name, String contentFileName)
        {
            var contentDirectory = Path.Combine(directory, name + "-1.0.0");
            Directory.CreateDirectory(Path.Combine(contentDirectory, "metadata"));
            File.WriteAllText(Path.Combine(contentDirectory, "metadata", "LibraryPackage.yaml"), $"type: {type}\nname: {name}\ndisplayName: {name}\nversion: 1.0.0\n");
            File.WriteAllText(Path.Combine(contentDirectory, contentFileName), name);
            var packagePath = Path.Combine(directory, $"{name}-1.0.0.lplug4");
            File.Delete(packagePath);
            ZipFile.CreateFromDirectory(contentDirectory, packagePath);
            return packagePath;
        }

        private static String Create(String directory, String pluginName, String version, String pluginTypeYaml, String virtualActionsJson, String assemblyPath = null)
        {
            var contentDirectory = Path.Combine(directory, pluginName + "-" + version);
            Directory.CreateDirectory(Path.Combine(contentDirectory, "metadata"));
            File.WriteAllText(Path.Combine(contentDirectory, "metadata", "LibraryPackage.yaml"),
                "type: Plugin\n" +
                $"name: {pluginName}\n" +
                $"displayName: {pluginName} (made by the plugin job tests)\n" +
                $"version: {version}\n" +
                pluginTypeYaml +
                "supportedOperatingSystems:\n" +
                "  - mac\n" +
                "  - win\n");
            if (virtualActionsJson != null)
            {
                Directory.CreateDirectory(Path.Combine(contentDirectory, "virtual"));
                File.WriteAllText(Path.Combine(contentDirectory, "virtual", "actions.json"), virtualActionsJson);
            }

            if (assemblyPath != null)
            {
                File.Copy(assemblyPath, Path.Combine(contentDirectory, Path.GetFileName(assemblyPath)), true);
            }

            var packagePath = Path.Combine(directory, $"{pluginName}-{version}.lplug4");
            File.Delete(packagePath);
            ZipFile.CreateFromDirectory(contentDirectory, packagePath);
            return packagePath;
        }
    }
}
