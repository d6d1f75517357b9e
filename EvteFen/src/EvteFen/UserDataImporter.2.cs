/*
 * Copies user data from the V1 data directory into the V2 data directory. Import builds a new
 * importer and returns the result of its Run. Both directory fields must hold paths before the
 * copy helpers run, because Path.Combine throws on a null part.
 */
namespace EvteFen
{
    using System;
    using System.IO;

    public partial class UserDataImporter
    {
        private String V1DataDirectory;
        private String V2DataDirectory;

        public static Boolean Import()
        {
            var importer = new UserDataImporter();
            return importer.Run();
        }

        private Boolean ImportDirectory(params String[] args)
        {
            ArrayExtensions.CheckNullOrEmptyArgument(args, nameof(args));

            // The parts join into one relative path, so ("a", "b") becomes "a\b" and is then
            // appended under each root.
            var directoryName = Path.Combine(args);
            var v1DirectoryPath = Path.Combine(this.V1DataDirectory, directoryName);
            var v2DirectoryPath = Path.Combine(this.V2DataDirectory, directoryName);
            if (!IoHelpers.DirectoryExists(v1DirectoryPath))
            {
                Tracer.Trace($"ImportUserData - ImportDirectory : directory '{v1DirectoryPath}' not found. Skipped.");
                // A missing source folder counts as success, so an absent optional folder does not
                // fail the import.
                return true;
            }

            var status = IoHelpers.CopyDirectory(v1DirectoryPath, v2DirectoryPath, recursive: true);

            Tracer.Trace($"ImportUserData - ImportDirectory : {status}, directory '{v1DirectoryPath}'.");

            return status;
        }

        private Boolean ImportRootFiles(String fileMatch)
        {
            StringExtensions.CheckNullOrEmptyArgument(fileMatch, nameof(fileMatch));

            var count = 0;
            var directory = new DirectoryInfo(V1DataDirectory);
            // The default search lists only files at the top level of the V1 directory that match
            // the wildcard pattern.
            foreach (var fileInfo in directory.EnumerateFiles(fileMatch))
            {
                var v2FilePath = Path.Combine(this.V2DataDirectory, fileInfo.Name);
                // Existing target files are overwritten. A failed copy is left out of the count.
                var status = IoHelpers.CopyFile(fileInfo.FullName, v2FilePath, true);
                if (status)
                {
                    count += 1;
                }
            }
            Tracer.Trace($"{count} copied using the filter '{fileMatch}'.");

            // Returns true whatever happened to individual copies; the count only reaches the
            // trace.
            return true;
        }

        /// <summary>
        /// Marker file kept in the V1 directory rather than the V2 one.
        /// </summary>
        private String GetDataImportedFilePath()
            => Path.Combine(this.V1DataDirectory, "Zalbevan_DataImported");
    }
}
