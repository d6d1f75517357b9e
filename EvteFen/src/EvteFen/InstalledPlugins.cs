/*
 * Locates installed plugin folders and reads their package metadata. Names that ServiceStrings
 * marks as system plugins resolve under the binary directory, and all others under the data
 * directory. TryGetPluginDirectoryPath is the shared first step for the lookups by name. Its
 * failures are logged and turned into false or null results. Reading by name also requires the
 * metadata's own name to match the requested one.
 */
namespace EvteFen;

using Zalbevan;

using System;
using System.Collections.Generic;
using System.IO;

public static class InstalledPlugins
{
    public const String DirectoryName = "Plugins";

    /// <summary>
    /// Both roots are computed once, when the type is first initialized.
    /// </summary>
    public static String DirectoryPath { get; } = Path.Combine(Helpers.GetZalbevanDataDirectory(), InstalledPlugins.DirectoryName);

    private static readonly String SystemPluginDirectoryPath = Path.Combine(Helpers.GetZalbevanBinaryDirectory(), InstalledPlugins.DirectoryName);

    public static Boolean TryGetPluginDirectoryPath(String pluginName, out String pluginDirectoryPath)
    {
        var pluginsDirectoryPath = ServiceStrings.IsSystemPluginName(pluginName) ? InstalledPlugins.SystemPluginDirectoryPath : InstalledPlugins.DirectoryPath;

        // A null result from CombinePathSafe counts as failure, which the error message ties to an
        // invalid plugin name.
        pluginDirectoryPath = IoHelpers.CombinePathSafe(pluginsDirectoryPath, pluginName);
        if (pluginDirectoryPath != null)
        {
            return true;
        }

        Tracer.Error($"{ServiceStrings.PluginMetadataReadingFailedFor}{pluginName}{ServiceStrings.InvalidCharactersInPluginName}");
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null wherever TryGetPluginDirectoryPath would return false.
    /// </summary>
    public static String GetPluginDirectoryPath(String pluginName)
    {
        if (InstalledPlugins.TryGetPluginDirectoryPath(pluginName, out var pluginDirectoryPath))
        {
            return pluginDirectoryPath;
        }

        return null;
    }

    public static String GetPluginMetadataFilePath(String pluginName)
    {
        if (InstalledPlugins.TryGetPluginDirectoryPath(pluginName, out var pluginDirectoryPath))
        {
            // Builds the path only; it does not check whether the file exists.
            return Path.Combine(pluginDirectoryPath, LibraryPackageMetadata.MetadataDirectoryName, LibraryPackageMetadata.MetadataFileName);
        }

        return null;
    }

    public static Boolean TryReadPluginMetadataFromName(String pluginName, out PluginLibraryPackageMetadata metadata)
    {
        pluginName.CheckNullArgument(nameof(pluginName));

        if (!InstalledPlugins.TryGetPluginDirectoryPath(pluginName, out var pluginDirectoryPath))
        {
            metadata = null;
            return false;
        }

        if (!InstalledPlugins.TryReadPluginMetadataFromPath(pluginDirectoryPath, out metadata))
        {
            return false;
        }

        // The comparison ignores case, so folder "foo" with metadata name "Foo" passes, while
        // "Foo" with "Bar" fails. On that failure the metadata out value is still set, so callers
        // must check the return value.
        if (!pluginName.EqualsNoCase(metadata.Name))
        {
            Tracer.Error($"{ServiceStrings.PluginMetadataReadingFailedFor}{pluginName}{ServiceStrings.PluginMetadataReplacedBy}{metadata.Name}{ServiceStrings.PluginMetadataWithinServiceDirectory}");

            return false;
        }

        return true;
    }

    /// <summary>
    /// The iterator is lazy, so the directory check runs only when enumeration starts. It walks
    /// only the data directory, skips folders whose metadata cannot be read, and does no name
    /// check.
    /// </summary>
    public static IEnumerable<PluginLibraryPackageMetadata> EnumerateInstalledPluginMetadata()
    {
        if (!Directory.Exists(InstalledPlugins.DirectoryPath))
        {
            yield break;
        }

        foreach (var pluginDirectoryPath in Directory.EnumerateDirectories(InstalledPlugins.DirectoryPath))
        {
            if (!InstalledPlugins.TryReadPluginMetadataFromPath(pluginDirectoryPath, out var metadata))
            {
                continue;
            }

            yield return metadata;
        }
    }

    private static Boolean TryReadPluginMetadataFromPath(String pluginDirectoryPath, out PluginLibraryPackageMetadata metadata)
    {
        pluginDirectoryPath.CheckNullArgument(nameof(pluginDirectoryPath));

        // A successful read that still yields null metadata also counts as failure and is logged
        // as a warning.
        if (!LibraryPackageMetadata.TryReadFromDirectory(pluginDirectoryPath, out metadata) || metadata == null)
        {
            Tracer.Warning($"{ServiceStrings.PluginMetadataReadingFailedFor}{pluginDirectoryPath}{ServiceStrings.PluginMetadataFileNotRead}");

            return false;
        }

        return true;
    }
}
