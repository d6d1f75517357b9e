namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The folder a plugin was installed into and what it holds besides the plugin's code:
    /// metadata, translations, action icon templates, action symbols and profiles.
    /// </summary>
    public class PluginPackage
    {
        public const String MetadataDirectoryName = "metadata";

        public const String LocalizationDirectoryName = "Localization";

        public const String ActionIconTemplatesDirectoryName = "actionicons";

        public const String ActionSymbolsDirectoryName = "actionsymbols";

        public const String ProfilesDirectoryName = "profiles";

        public const String ProfileFileExtension = ".zalbevanprofile";

        private readonly Plugin _plugin;

        public PluginPackage(Plugin plugin)
        {
            this._plugin = plugin;
        }

        /// <summary>
        /// Null until the service tells the plugin where its package is.
        /// </summary>
        public String PluginPackageDirectoryPath { get; private set; }

        public String PluginMetadataDirectoryPath => this.GetSubdirectoryPath(PluginPackage.MetadataDirectoryName);

        public String ActionIconTemplatesDirectoryPath => this.GetSubdirectoryPath(Path.Combine(PluginPackage.MetadataDirectoryName, PluginPackage.ActionIconTemplatesDirectoryName));

        public DirectoryInfo LocalizationDirectoryInfo => this.GetSubdirectoryPath(PluginPackage.LocalizationDirectoryName) is { } path ? new DirectoryInfo(path) : null;

        /// <summary>
        /// Set by the service for packages it signed or trusts.
        /// </summary>
        public Boolean IsSigned { get; private set; }

        /// <summary>
        /// The profile file names to look for, most specific first: the template (or "Default")
        /// for the device type, then for any device.
        /// </summary>
        public static IEnumerable<String> EnumerateProfileFileNames(DeviceType deviceType, String templateName = null)
        {
            var baseName = String.IsNullOrEmpty(templateName) ? CommonStrings.DefaultProfileFileName : templateName;
            if (deviceType != DeviceType.None)
            {
                yield return $"{baseName}_{deviceType}{PluginPackage.ProfileFileExtension}";
            }

            yield return $"{baseName}{PluginPackage.ProfileFileExtension}";
        }

        public String FindProfileFilePath(DeviceType deviceType, String templateName)
        {
            var directoryPath = this.GetSubdirectoryPath(PluginPackage.ProfilesDirectoryName);
            return directoryPath == null ? null : PluginPackage.EnumerateProfileFileNames(deviceType, templateName).Select(n => Path.Combine(directoryPath, n)).FirstOrDefault(File.Exists);
        }

        public String FindDefaultProfileFilePath(DeviceType deviceType) => this.FindProfileFilePath(deviceType, null);

        /// <summary>
        /// The symbol (small image, often SVG) of an action or one of its parameters:
        /// actionsymbols/action[.parameter].svg or .png.
        /// </summary>
        public Boolean TryGetActionSymbolBitmap(String actionName, String parameterName, ref BitmapImage bitmap)
        {
            var directoryPath = this.GetSubdirectoryPath(Path.Combine(PluginPackage.MetadataDirectoryName, PluginPackage.ActionSymbolsDirectoryName));
            if (directoryPath == null || String.IsNullOrEmpty(actionName))
            {
                return false;
            }

            var baseNames = String.IsNullOrEmpty(parameterName) ? new[] { actionName } : new[] { $"{actionName}.{parameterName}", actionName };
            foreach (var baseName in baseNames)
            {
                foreach (var extension in new[] { ".svg", ".png" })
                {
                    if (BitmapImage.TryCreateFromFile(Path.Combine(directoryPath, PluginPackage.ToFileName(baseName) + extension), out var image))
                    {
                        bitmap = image;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// An image the package holds for the action (actionicons/name.png).
        /// </summary>
        public Boolean TryGetActionIcon(ActionString actionString, out BitmapImage bitmap)
        {
            bitmap = null;
            var directoryPath = this.ActionIconTemplatesDirectoryPath;
            return directoryPath != null && actionString != null
                && BitmapImage.TryCreateFromFile(Path.Combine(directoryPath, PluginPackage.ToFileName(actionString.ActionName) + ".png"), out bitmap);
        }

        private static String ToFileName(String name) => String.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

        private String GetSubdirectoryPath(String relativePath)
        {
            if (String.IsNullOrEmpty(this.PluginPackageDirectoryPath))
            {
                return null;
            }

            var path = Path.Combine(this.PluginPackageDirectoryPath, relativePath);
            return Directory.Exists(path) ? path : null;
        }

        // Called by the service through reflection.
        private void SetPluginDirectoryPath(String pluginDirectoryPath) => this.PluginPackageDirectoryPath = pluginDirectoryPath;

        // Called by the service through reflection for plugins that come as a package folder only.
        private Boolean IsValidPackage(String pluginDirectoryPath)
        {
            this.PluginPackageDirectoryPath = pluginDirectoryPath;
            return Directory.Exists(Path.Combine(pluginDirectoryPath, PluginPackage.MetadataDirectoryName));
        }

        // Called by the service through reflection: a package without metadata folder gets one.
        private void CreateDefaultPluginPackageFile(String pluginDirectoryPath)
        {
            this.PluginPackageDirectoryPath = pluginDirectoryPath;
            Directory.CreateDirectory(Path.Combine(pluginDirectoryPath, PluginPackage.MetadataDirectoryName));
        }
    }
}
