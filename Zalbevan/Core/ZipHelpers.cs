/*
 * Creates, updates, lists and extracts zip archives with System.IO.Compression, reporting trouble
 * through a false or null return. Entries are written with forward-slash names through AddFile,
 * while FindEntry and ExtractToDirectory also accept backslashes by turning them into slashes.
 * Every read opens the archive through OpenRead, and ExtractTextFile builds on ExtractBinaryFile.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;

    // Also compiled by link into 002 (net48, with a reference to System.IO.Compression): depends on no
    // other shared type but Tracer and IoHelpers.

    /// <summary>Zip archives: creating, adding to, listing and extracting. Failures are logged, not thrown.</summary>
    public static class ZipHelpers
    {
        /// <summary>Creates a zip of a directory's files; with includeBaseDirectory, the entries sit under the directory's name.</summary>
        public static Boolean ZipDirectory(String zipFilePath, String directoryPath, Boolean includeBaseDirectory = false)
        {
            try
            {
                IoHelpers.EnsureFileDirectoryExists(zipFilePath);
                var directory = new DirectoryInfo(directoryPath);
                // With includeBaseDirectory, a directory named "b" puts every entry under "b/".
                var prefix = includeBaseDirectory ? directory.Name + "/" : "";
                // FileMode.Create replaces any existing zip at the path rather than adding to it.
                using (var stream = new FileStream(zipFilePath, FileMode.Create, FileAccess.Write))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // A missing directory still yields an empty archive and a true result.
                    if (directory.Exists)
                    {
                        var zipFullPath = Path.GetFullPath(zipFilePath);
                        // Only files are enumerated, so empty subdirectories get no entry.
                        foreach (var file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
                        {
                            // Skips the zip itself when it is written inside the directory being
                            // zipped, since it would otherwise be read while it is being written.
                            if (String.Equals(file.FullName, zipFullPath, StringComparison.Ordinal))
                            {
                                continue;
                            }

                            // Directory C:\a\b and file C:\a\b\x\y.txt give "x\y.txt", stored as
                            // "x/y.txt", or as "b/x/y.txt" with the base directory; TrimEnd keeps
                            // the +1 right when the directory path ends in a separator.
                            var relativePath = file.FullName.Substring(directory.FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1);
                            AddFile(archive, file.FullName, prefix + relativePath.Replace(Path.DirectorySeparatorChar, '/'));
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot zip directory '{directoryPath}' to '{zipFilePath}'");
                return false;
            }
        }

        /// <summary>Adds files that exist to the root of an archive (created if missing).</summary>
        public static Boolean AddFilesToExistingZipArchive(String zipFilePath, IEnumerable<String> filePaths)
        {
            try
            {
                // OpenOrCreate with Update mode lets one call either start a new archive or edit
                // an existing one; the changes are written when the archive is disposed.
                using (var stream = new FileStream(zipFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Update))
                {
                    // Paths that do not exist are skipped without a warning.
                    foreach (var filePath in filePaths.Where(File.Exists))
                    {
                        var entryName = Path.GetFileName(filePath);
                        // Deleting first makes the new file replace an entry of the same name;
                        // when two given paths share a file name, the later one wins.
                        archive.GetEntry(entryName)?.Delete();
                        AddFile(archive, filePath, entryName);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot add files to '{zipFilePath}'");
                return false;
            }
        }

        /// <summary>Names (paths) of the file entries in an archive, or null if it cannot be read.</summary>
        public static List<String> GetFileNames(String zipFilePath)
        {
            try
            {
                using (var archive = OpenRead(zipFilePath))
                {
                    // Directory entries end in "/" and are left out; an empty archive gives an
                    // empty list, unlike the null returned on failure.
                    return archive.Entries.Where(e => !e.FullName.EndsWith("/")).Select(e => e.FullName).ToList();
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot read zip file '{zipFilePath}'");
                return null;
            }
        }

        public static Byte[] ExtractBinaryFile(String zipFilePath, String entryName)
        {
            try
            {
                using (var archive = OpenRead(zipFilePath))
                {
                    // Null stands for both a missing entry and a read failure, and each is logged.
                    var entry = FindEntry(archive, entryName);
                    if (entry == null)
                    {
                        Tracer.Warning($"Zip file '{zipFilePath}' has no entry '{entryName}'");
                        return null;
                    }

                    using (var entryStream = entry.Open())
                    using (var memoryStream = new MemoryStream())
                    {
                        entryStream.CopyTo(memoryStream);
                        // The whole entry is held in memory before it is returned.
                        return memoryStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot extract '{entryName}' from '{zipFilePath}'");
                return null;
            }
        }

        public static String ExtractTextFile(String zipFilePath, String entryName)
        {
            var bytes = ExtractBinaryFile(zipFilePath, entryName);
            if (bytes == null)
            {
                return null;
            }

            // Decodes as UTF-8 unless a byte order mark names another encoding.
            using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>Extracts all entries into a directory, overwriting files; entries that would land outside it are refused.</summary>
        public static Boolean ExtractToDirectory(String zipFilePath, String directoryPath)
        {
            try
            {
                // The trailing separator makes the prefix test exact: with root C:\out\, a target
                // C:\outside\f.txt fails the test although it starts with C:\out.
                var root = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(root);
                using (var archive = OpenRead(zipFilePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Backslashes become slashes and leading slashes are removed, so "/x"
                        // lands under the root; ".." parts are resolved by GetFullPath and caught
                        // by the test below.
                        var targetPath = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/').TrimStart('/')));
                        if (!targetPath.StartsWith(root, StringComparison.Ordinal))
                        {
                            Tracer.Warning($"Zip file '{zipFilePath}' has an entry outside its directory: '{entry.FullName}'");
                            // Stops at the first such entry; entries already extracted stay on
                            // disk.
                            return false;
                        }

                        // Names ending in a separator are directory entries and only create the
                        // directory.
                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(targetPath);
                            continue;
                        }

                        // Parent directories are created for each file because an archive need not
                        // list them; FileMode.Create overwrites existing files.
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                        using (var entryStream = entry.Open())
                        using (var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                        {
                            entryStream.CopyTo(fileStream);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot extract '{zipFilePath}' to '{directoryPath}'");
                return false;
            }
        }

        /// <summary>
        /// The ZipArchive takes over the stream and closes it when disposed; FileShare.Read lets
        /// other readers open the file meanwhile.
        /// </summary>
        private static ZipArchive OpenRead(String zipFilePath) => new ZipArchive(new FileStream(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read);

        private static ZipArchiveEntry FindEntry(ZipArchive archive, String entryName)
        {
            var name = entryName.Replace('\\', '/');
            // Exact lookup first, then a case-insensitive match with backslashes normalized, so
            // "Dir\File.TXT" finds "dir/file.txt"; among several such matches the first in archive
            // order wins.
            return archive.GetEntry(name) ?? archive.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/').Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private static void AddFile(ZipArchive archive, String filePath, String entryName)
        {
            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            // FileShare.ReadWrite lets a file that is still open for writing elsewhere, such as a
            // log being appended to, be copied as it is at that moment.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var entryStream = entry.Open())
            {
                fileStream.CopyTo(entryStream);
            }
        }
    }
}
