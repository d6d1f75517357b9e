/*
 * Wraps System.IO calls so that each failure is logged through Tracer as a warning and reported as
 * false or null instead of thrown, letting callers chain calls without try blocks. The write, copy
 * and move methods first create the target's directory through EnsureFileDirectoryExists. The
 * delete methods build on DeleteFile and DeleteEmptyDirectory, which treat an already missing
 * target as done and as not deleted, respectively. ReplaceInvalidFileNameChars and CombinePathSafe
 * share one set of forbidden characters to turn names that come from outside into single file
 * names.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;

    // Also compiled by link into 002 (net48): depends on no other shared type but Tracer.

    /// <summary>
    /// File system operations that do not throw: each logs its failure and answers false (or null).
    /// Text files are UTF-8; writing creates the file's directory first.
    /// </summary>
    public static class IoHelpers
    {
        /// <summary>
        /// Combines the platform's own invalid characters with the Windows ones, so a name cleaned
        /// on macOS or Linux, where the platform list is short, is also valid on Windows. Distinct
        /// drops the overlap.
        /// </summary>
        private static readonly Char[] InvalidFileNameChars = Path.GetInvalidFileNameChars()
            .Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).Distinct().ToArray();

        /// <summary>
        /// A null or empty path answers false without reaching File.Exists. Because these are
        /// extensions, they can be called on a null string.
        /// </summary>
        public static Boolean FileExists(this String filePath) => !String.IsNullOrEmpty(filePath) && File.Exists(filePath);

        public static Boolean DirectoryExists(this String directoryPath) => !String.IsNullOrEmpty(directoryPath) && Directory.Exists(directoryPath);

        public static Boolean CreateDirectory(String directoryPath) => EnsureDirectoryExists(directoryPath);

        /// <summary>
        /// Directory.CreateDirectory also creates missing parents and does nothing for an existing
        /// directory, so both cases answer true. A null, empty or invalid path throws inside the
        /// call and is logged as false.
        /// </summary>
        public static Boolean EnsureDirectoryExists(String directoryPath)
        {
            try
            {
                Directory.CreateDirectory(directoryPath);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot create directory '{directoryPath}'");
                return false;
            }
        }

        public static Boolean EnsureFileDirectoryExists(String filePath)
        {
            var directoryPath = Path.GetDirectoryName(filePath);
            // A bare file name such as "a.txt" has an empty directory part, meaning the current
            // directory, so nothing is created and the answer is true.
            return String.IsNullOrEmpty(directoryPath) || EnsureDirectoryExists(directoryPath);
        }

        public static Boolean TryGetDirectoryInfo(String directoryPath, out DirectoryInfo directoryInfo)
        {
            directoryInfo = null;
            try
            {
                // Unlike the DirectoryInfo overload below, this one creates a missing directory
                // before returning its info.
                if (EnsureDirectoryExists(directoryPath))
                {
                    directoryInfo = new DirectoryInfo(directoryPath);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot get directory '{directoryPath}'");
            }

            return directoryInfo != null;
        }

        public static Boolean IsDirectoryEmpty(String directoryPath)
        {
            try
            {
                // A missing directory counts as empty. An unreadable one answers false, as if it
                // held something.
                return !Directory.Exists(directoryPath) || !Directory.EnumerateFileSystemEntries(directoryPath).Any();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot read directory '{directoryPath}'");
                return false;
            }
        }

        /// <summary>Deletes a file; true if it is gone.</summary>
        public static Boolean DeleteFile(String filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    // Clears a read-only attribute first, since File.Delete refuses read-only
                    // files on Windows.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }

                // A file that does not exist is already gone, so this case is true too.
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot delete file '{filePath}'");
                return false;
            }
        }

        /// <summary>Deletes a directory with all its content; true if it is gone.</summary>
        public static Boolean DeleteDirectory(this String directoryPath)
        {
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot delete directory '{directoryPath}'");
                return false;
            }
        }

        /// <summary>Deletes a directory only if nothing is in it.</summary>
        public static Boolean DeleteEmptyDirectory(String directoryPath)
        {
            try
            {
                // Answers false when the directory is missing as well as when it holds anything.
                // This is what ends the parent walk in DeleteFileAndEmptyDirectories.
                if (Directory.Exists(directoryPath) && !Directory.EnumerateFileSystemEntries(directoryPath).Any())
                {
                    Directory.Delete(directoryPath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot delete directory '{directoryPath}'");
            }

            return false;
        }

        /// <summary>Deletes a file, then each parent directory that this leaves empty.</summary>
        public static Boolean DeleteFileAndEmptyDirectories(String filePath)
        {
            if (!DeleteFile(filePath))
            {
                return false;
            }

            var directoryPath = Path.GetDirectoryName(filePath);
            // Walks upward: for /a/b/c/f.txt it tries c, then b, then a. It stops at the first
            // directory that is not empty or not deleted, or when GetDirectoryName gives null or
            // empty at the root or at the start of a relative path. The answer is true even if no
            // directory was removed.
            while (!String.IsNullOrEmpty(directoryPath) && DeleteEmptyDirectory(directoryPath))
            {
                directoryPath = Path.GetDirectoryName(directoryPath);
            }

            return true;
        }

        /// <summary>Deletes everything inside a directory, keeping the directory.</summary>
        public static Boolean ClearDirectory(String directoryPath)
        {
            try
            {
                var directory = new DirectoryInfo(directoryPath);
                if (!directory.Exists)
                {
                    return true;
                }

                var result = true;
                foreach (var file in directory.GetFiles())
                {
                    // The &= lets the loop keep trying the remaining entries after a failure, so
                    // everything deletable is deleted while the answer still reports that some
                    // entry failed.
                    result &= DeleteFile(file.FullName);
                }

                foreach (var subdirectory in directory.GetDirectories())
                {
                    result &= DeleteDirectory(subdirectory.FullName);
                }

                return result;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot clear directory '{directoryPath}'");
                return false;
            }
        }

        /// <summary>
        /// On success, either branch ends with an existing, empty directory.
        /// </summary>
        public static Boolean ClearOrCreateDirectory(String directoryPath) => Directory.Exists(directoryPath) ? ClearDirectory(directoryPath) : EnsureDirectoryExists(directoryPath);

        public static Boolean CopyFile(String sourceFilePath, String targetFilePath, Boolean overwrite = false)
        {
            try
            {
                // The answer of this call is ignored. If the directory could not be made,
                // File.Copy throws and the failure is logged below.
                EnsureFileDirectoryExists(targetFilePath);
                File.Copy(sourceFilePath, targetFilePath, overwrite);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot copy file '{sourceFilePath}' to '{targetFilePath}'");
                return false;
            }
        }

        public static Boolean MoveFile(String sourceFilePath, String targetFilePath, Boolean overwriteTarget = false)
        {
            try
            {
                EnsureFileDirectoryExists(targetFilePath);
                // File.Move refuses an existing target, so the target is deleted first. This is
                // skipped when both paths name the same file, because deleting the target would
                // then delete the source.
                if (overwriteTarget && File.Exists(targetFilePath) && !String.Equals(Path.GetFullPath(sourceFilePath), Path.GetFullPath(targetFilePath), StringComparison.Ordinal))
                {
                    File.Delete(targetFilePath);
                }

                // Without overwriteTarget, an existing target makes File.Move throw, which is
                // logged as false.
                File.Move(sourceFilePath, targetFilePath);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot move file '{sourceFilePath}' to '{targetFilePath}'");
                return false;
            }
        }

        /// <summary>Copies the files of a directory (and, if recursive, its subdirectories), overwriting existing ones.</summary>
        public static Boolean CopyDirectory(String sourceDirectoryPath, String targetDirectoryPath, Boolean recursive)
        {
            try
            {
                var source = new DirectoryInfo(sourceDirectoryPath);
                if (!source.Exists)
                {
                    Tracer.Warning($"Cannot copy directory '{sourceDirectoryPath}': it does not exist");
                    return false;
                }

                Directory.CreateDirectory(targetDirectoryPath);
                foreach (var file in source.GetFiles())
                {
                    // Files already in the target are overwritten; target files that are not in
                    // the source are kept.
                    file.CopyTo(Path.Combine(targetDirectoryPath, file.Name), true);
                }

                if (recursive)
                {
                    foreach (var subdirectory in source.GetDirectories())
                    {
                        // The first failing subdirectory ends the copy with false; files copied
                        // before it stay in place.
                        if (!CopyDirectory(subdirectory.FullName, Path.Combine(targetDirectoryPath, subdirectory.Name), true))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot copy directory '{sourceDirectoryPath}' to '{targetDirectoryPath}'");
                return false;
            }
        }

        /// <summary>
        /// Gives null for a missing or unreadable file. A missing file is not logged; only a read
        /// failure is.
        /// </summary>
        public static String ReadTextFile(String filePath) => TryReadTextFile(filePath, out var text) ? text : null;

        public static Boolean TryReadTextFile(String filePath, out String text)
        {
            text = null;
            try
            {
                if (File.Exists(filePath))
                {
                    text = File.ReadAllText(filePath, Encoding.UTF8);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot read file '{filePath}'");
            }

            return false;
        }

        public static Boolean WriteTextFile(this String filePath, String text)
        {
            try
            {
                EnsureFileDirectoryExists(filePath);
                // UTF8Encoding(false) writes no byte order mark. An existing file is replaced, and
                // null text gives an empty file.
                File.WriteAllText(filePath, text ?? "", new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot write file '{filePath}'");
                return false;
            }
        }

        public static Boolean AppendTextFile(String filePath, String text)
        {
            try
            {
                EnsureFileDirectoryExists(filePath);
                // Creates the file when it is missing; no byte order mark is written.
                File.AppendAllText(filePath, text ?? "", new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot append to file '{filePath}'");
                return false;
            }
        }

        public static Boolean WriteBinaryFile(String filePath, Byte[] data)
        {
            try
            {
                EnsureFileDirectoryExists(filePath);
                // A null array writes an empty file.
                File.WriteAllBytes(filePath, data ?? new Byte[0]);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot write file '{filePath}'");
                return false;
            }
        }

        /// <summary>
        /// An existing file is truncated to zero bytes, not left as it is.
        /// </summary>
        public static Boolean CreateEmptyFile(String filePath) => WriteBinaryFile(filePath, new Byte[0]);

        /// <summary>Replaces each character not allowed in a file name on any platform by defaultChar; null removes them.</summary>
        public static String ReplaceInvalidFileNameChars(this String fileName, Char? defaultChar = '_')
        {
            // Null and empty names are returned unchanged.
            if (String.IsNullOrEmpty(fileName))
            {
                return fileName;
            }

            var result = new StringBuilder(fileName.Length);
            foreach (var c in fileName)
            {
                // For example, "a:b?c" gives "a_b_c" with the default and "abc" with null.
                if (Array.IndexOf(InvalidFileNameChars, c) < 0)
                {
                    result.Append(c);
                }
                else if (defaultChar.HasValue)
                {
                    result.Append(defaultChar.Value);
                }
            }

            return result.ToString();
        }

        /// <summary>The existing subdirectory of that name.</summary>
        public static Boolean TryGetDirectoryInfo(this DirectoryInfo directory, String name, out DirectoryInfo subdirectory)
        {
            // Only looks: unlike TryGetDirectoryInfo(String, out DirectoryInfo), it never creates
            // the directory, and subdirectory is null when the answer is false.
            subdirectory = new DirectoryInfo(Path.Combine(directory.FullName, name));
            if (subdirectory.Exists)
            {
                return true;
            }

            subdirectory = null;
            return false;
        }

        /// <summary>
        /// A missing directory answers false without enumerating anything.
        /// </summary>
        public static Boolean HasDirectories(this DirectoryInfo directory) => directory.Exists && directory.EnumerateDirectories().Any();

        /// <summary>The path of a file or directory of that name in the directory.</summary>
        public static String Combine(this DirectoryInfo directory, String name) => Path.Combine(directory.FullName, name);

        /// <summary>Combines a directory and a name that comes from outside, so that the result stays inside the directory.</summary>
        public static String CombinePathSafe(String directoryPath, String name)
        {
            // Separators are among the replaced characters, so "../x" becomes ".._x", a single
            // name with no separator. An empty name stays empty, and Path.Combine then gives the
            // directory itself.
            var fileName = ReplaceInvalidFileNameChars(name);
            // The two names that mean this directory and its parent contain no invalid character
            // and pass the replacement untouched, so their dots become underscores: "." gives "_"
            // and ".." gives "__".
            if (fileName == "." || fileName == "..")
            {
                fileName = fileName.Replace('.', '_');
            }

            return Path.Combine(directoryPath, fileName);
        }
    }
}
