namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    using Zalbevan;

    /// <summary>
    /// The file of a plugin library package (a zip archive).
    /// </summary>
    public static class PluginLibraryPackageFile
    {
        public const String ExtensionFull = PluginLibraryPackageMetadata.PackageExtension;
    }

    /// <summary>
    /// An opened plugin library package: files are taken out of the archive into a temporary
    /// folder that goes with the package when it is disposed.
    /// </summary>
    public sealed class PluginLibraryPackage : IDisposable
    {
        private readonly ZipArchive _archive;

        private readonly PluginLibraryPackageMetadata _metadata;

        private String _extractDirectoryPath;

        private PluginLibraryPackage(ZipArchive archive, PluginLibraryPackageMetadata metadata)
        {
            this._archive = archive;
            this._metadata = metadata;
        }

        public String Name => this._metadata.Name;

        /// <summary>
        /// Null when the file is not a package with valid metadata.
        /// </summary>
        public static PluginLibraryPackage Open(String packageFilePath)
        {
            if (!LibraryPackageMetadata.TryReadFromPackage<PluginLibraryPackageMetadata>(packageFilePath, out var metadata) || !metadata.IsMetadataValid)
            {
                Tracer.Warning($"PluginLibraryPackage: '{packageFilePath}' is not a plugin package");
                return null;
            }

            return new PluginLibraryPackage(ZipFile.OpenRead(packageFilePath), metadata);
        }

        /// <summary>
        /// The default profile of the package for the device kind (profiles/Default_Device or
        /// profiles/Default).
        /// </summary>
        public Boolean TryExtractDefaultProfile(DeviceType deviceType, out String profileFilePath)
        {
            profileFilePath = PluginPackage.EnumerateProfileFileNames(deviceType)
                .Select(name => this.TryExtract(PluginPackage.ProfilesDirectoryName + "/" + name, out var path) ? path : null)
                .FirstOrDefault(path => path != null);
            return profileFilePath != null;
        }

        /// <summary>
        /// The plugin's assembly for the running operating system.
        /// </summary>
        public Boolean TryExtractPluginAssembly(out String assemblyFilePath)
        {
            assemblyFilePath = null;
            if (!this._metadata.IsNativePlugin)
            {
                return false;
            }

            var entryName = this._metadata.GetPluginFilePath("").Replace('\\', '/').TrimStart('/');
            if (!this.TryExtract(entryName, out var path))
            {
                return false;
            }

            // The assembly's neighbours (its dependencies) come out with it.
            var folder = entryName.Contains('/') ? entryName.Substring(0, entryName.LastIndexOf('/') + 1) : "";
            foreach (var entry in this._archive.Entries.Where(e => e.FullName.Replace('\\', '/').StartsWith(folder, StringComparison.OrdinalIgnoreCase) && !String.IsNullOrEmpty(e.Name)))
            {
                this.TryExtract(entry.FullName.Replace('\\', '/'), out _);
            }

            assemblyFilePath = path;
            return true;
        }

        public void Dispose()
        {
            this._archive.Dispose();
            if (this._extractDirectoryPath != null)
            {
                try
                {
                    Directory.Delete(this._extractDirectoryPath, true);
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, $"PluginLibraryPackage: cannot delete '{this._extractDirectoryPath}'");
                }
            }
        }

        private Boolean TryExtract(String entryName, out String filePath)
        {
            filePath = null;
            var entry = this._archive.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/').Equals(entryName, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                return false;
            }

            this._extractDirectoryPath ??= Directory.CreateTempSubdirectory("lplug").FullName;
            filePath = Path.GetFullPath(Path.Combine(this._extractDirectoryPath, entryName));
            if (!filePath.StartsWith(this._extractDirectoryPath, StringComparison.Ordinal))
            {
                // An entry that climbs out of the folder is not taken.
                filePath = null;
                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            entry.ExtractToFile(filePath, true);
            return true;
        }
    }

    /// <summary>
    /// The list of a package folder's files with their hashes (metadata/LibraryPackage.sha256, one
    /// "hash relative-path" a line), and the quick hash of a folder that approvals are bound to.
    /// </summary>
    public static class LibraryPackageHashFile
    {
        public const String HashFileName = "LibraryPackage.sha256";

        public static String GetHashFilePath(String directoryPath) => Path.Combine(directoryPath, LibraryPackageMetadata.MetadataDirectoryName, HashFileName);

        /// <summary>
        /// True when the folder has a hash list, every listed file is there with its hash, and no
        /// file is there that the list does not name.
        /// </summary>
        public static Boolean VerifyHashFile(String directoryPath)
        {
            try
            {
                var hashFilePath = GetHashFilePath(directoryPath);
                if (!File.Exists(hashFilePath))
                {
                    return false;
                }

                var listed = new Dictionary<String, String>(StringComparer.Ordinal);
                foreach (var line in File.ReadAllLines(hashFilePath).Where(l => !String.IsNullOrWhiteSpace(l)))
                {
                    var separator = line.IndexOf(' ');
                    if (separator <= 0)
                    {
                        return false;
                    }

                    listed[line.Substring(separator + 1).Trim()] = line.Substring(0, separator);
                }

                var files = EnumerateFiles(directoryPath).Where(f => !f.Equals(GetRelativeHashFilePath(), StringComparison.Ordinal)).ToList();
                return files.Count == listed.Count
                    && files.All(f => listed.TryGetValue(f, out var hash) && hash.Equals(HashFile(Path.Combine(directoryPath, f)), StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"LibraryPackageHashFile: cannot verify '{directoryPath}'");
                return false;
            }
        }

        /// <summary>
        /// An MD5 over the folder's file names, sizes and times of change: it changes when any
        /// file is added, removed or rewritten.
        /// </summary>
        public static Boolean TryCreateQuickHash(String directoryPath, out String hash)
        {
            hash = null;
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    return false;
                }

                var text = new StringBuilder();
                foreach (var file in EnumerateFiles(directoryPath))
                {
                    var info = new FileInfo(Path.Combine(directoryPath, file));
                    text.Append(file).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append('\n');
                }

                hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"LibraryPackageHashFile: cannot hash '{directoryPath}'");
                return false;
            }
        }

        private static String GetRelativeHashFilePath() => LibraryPackageMetadata.MetadataDirectoryName + "/" + HashFileName;

        private static IEnumerable<String> EnumerateFiles(String directoryPath)
            => Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(directoryPath, f).Replace('\\', '/'))
                .OrderBy(f => f, StringComparer.Ordinal);

        private static String HashFile(String filePath)
        {
            using var stream = File.OpenRead(filePath);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
    }
}
