/*
 * Resolves where plugins live on disk and reads their package metadata. Names that
 * ServiceStrings.IsSystemPluginName accepts resolve under the binary directory; all other names
 * resolve under the data directory. Reading by name also checks, ignoring case, that the
 * metadata's own name matches the requested name. Enumeration scans only the data directory, so
 * plugins under the binary root are not listed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvteFen
{
    public static class InstalledPlugins
    {
        /// <summary>
        /// Both roots are computed once, when the class is first used; DirectoryPath exposes only
        /// the data root.
        /// </summary>
        private static readonly String _dataDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), ServiceStrings.PluginsFolderName);

        private static readonly String _binaryDirectoryPath = Path.Combine(Helpers.GetZalbevanBinaryDirectory(), ServiceStrings.PluginsFolderName);

        public const String DirectoryName = "Plugins";

        public static String DirectoryPath => _dataDirectoryPath;

        public static String GetPluginDirectoryPath(String pluginName)
        {
            var rootDirectoryPath = ServiceStrings.IsSystemPluginName(pluginName) ? _binaryDirectoryPath : _dataDirectoryPath;
            return IoHelpers.CombinePathSafe(rootDirectoryPath, pluginName);
        }

        public static String GetPluginMetadataFilePath(String pluginName)
            => Path.Combine(
                GetPluginDirectoryPath(pluginName),
                LibraryPackageMetadata.MetadataDirectoryName,
                LibraryPackageMetadata.MetadataFileName);

        /// <summary>
        /// Returns false both when no readable metadata exists and when the name inside it differs.
        /// In the mismatch case metadata is still set, so callers should use it only on true.
        /// </summary>
        public static Boolean TryReadPluginMetadataFromName(String pluginName, out PluginLibraryPackageMetadata metadata)
        {

            pluginName.CheckNullArgument(nameof(pluginName));

            if (TryReadPluginMetadataFromPath(GetPluginDirectoryPath(pluginName), out metadata) == false)
            {
                return false;
            }

            // Should never happen...
            if (pluginName.EqualsNoCase(metadata.Name) == false)
            {
                Tracer.Error($"Incorrect Zalbevan360.json package metadata found in directory '{pluginName}' - name field='{metadata.Name}'");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A lazy iterator: the existence check and the directory scan run only when the result is
        /// enumerated. Subfolders without readable metadata are skipped after a logged warning.
        /// </summary>
        public static IEnumerable<PluginLibraryPackageMetadata> EnumerateInstalledPluginMetadata()
        {
            if (Directory.Exists(_dataDirectoryPath) == false)
            {
                yield break;
            }

            foreach (var directoryPath in Directory.EnumerateDirectories(_dataDirectoryPath))
            {
                if (TryReadPluginMetadataFromPath(directoryPath, out var metadata))
                {
                    yield return metadata;
                }
            }
        }

        /// <summary>
        /// Treats a successful read that still yields null as a failure, so a true result
        /// guarantees non-null metadata.
        /// </summary>
        private static Boolean TryReadPluginMetadataFromPath(String directoryPath, out PluginLibraryPackageMetadata metadata)
        {
            directoryPath.CheckNullArgument(nameof(directoryPath));

            // Read and verify metadata
            if (LibraryPackageMetadata.TryReadFromDirectory(directoryPath, out metadata) == false || metadata == null)
            {
                Tracer.Warning($"Failed to read {nameof(LibraryPackageMetadata)} from {nameof(directoryPath)}='{directoryPath}'");
                return false;
            }

            return true;
        }
    }
}
