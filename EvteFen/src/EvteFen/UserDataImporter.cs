/*
 * Copies user data from a source folder into a destination folder. Import creates an importer and
 * runs it, while the helpers copy either one subdirectory named by path fragments or the matching
 * top-level files. Every helper reads the two path fields, so those fields must be set before any
 * helper is called. GetDataImportedFilePath names a marker file kept in the source folder.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.IO.Compression;

    using Newtonsoft.Json;

    using Microsoft.Data.Sqlite;


    public partial class UserDataImporter
    {
        private String _sourcePath;
        private String _destinationPath;

        public static Boolean Import()
        {
            var importer = new UserDataImporter();
            return importer.Run();
        }

        /// <summary>
        /// The fragments form one relative path applied to both roots. For example, ("a", "b")
        /// copies source/a/b to destination/a/b. A missing source directory returns true, so absent
        /// data does not count as a failure.
        /// </summary>
        private Boolean ImportDirectory(params String[] pathFragments)
        {
            pathFragments.CheckNullOrEmptyArgument(nameof(pathFragments));

            var relativePath = Path.Combine(pathFragments);

            var source = Path.Combine(this._sourcePath, relativePath);
            if (!IoHelpers.DirectoryExists(source))
            {
                Tracer.Trace($"Can not import user data from [{source}] because the directory does not exist.");
                return true;
            }

            var destination = Path.Combine(this._destinationPath, relativePath);

            var result = IoHelpers.CopyDirectory(source, destination, true);
            Tracer.Trace($"Copy from [{source}] to [{destination}]: [{result}]");

            return result;
        }

        /// <summary>
        /// Only files directly in the source folder are matched. The result is always true, and
        /// failed copies only lower the count written to the trace.
        /// </summary>
        private Boolean ImportRootFiles(String filesPattern)
        {
            filesPattern.CheckNullOrEmptyArgument(nameof(filesPattern));

            var result = 0;

            var sourceDirectory = new DirectoryInfo(this._sourcePath);
            foreach (var sourceFileInfo in sourceDirectory.EnumerateFiles(filesPattern))
            {
                var destinationFilePath = Path.Combine(this._destinationPath, sourceFileInfo.Name);
                if (IoHelpers.CopyFile(sourceFileInfo.FullName, destinationFilePath, true))
                {
                    result += 1;
                }
            }

            Tracer.Trace($"Copied [{result}] root file(s) matching pattern [{filesPattern}].");

            return true;
        }

        private String GetDataImportedFilePath()
        {
            return Path.Combine(this._sourcePath, "data_imported.txt");
        }
    }

}
