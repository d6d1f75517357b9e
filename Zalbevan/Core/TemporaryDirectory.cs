namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>A new empty directory in the program's temp directory, deleted with everything in it on Dispose.</summary>
    public class TemporaryDirectory : IDisposable
    {
        public TemporaryDirectory()
        {
            this.DirectoryPath = Path.Combine(Helpers.GetZalbevanTempDirectory(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.DirectoryPath);
        }

        public String DirectoryPath { get; }

        public String MakeFilePath(String fileName) => Path.Combine(this.DirectoryPath, fileName);

        /// <summary>The path of a new file name in the directory (the file is not created).</summary>
        public String GetTempFileName() => this.MakeFilePath(Guid.NewGuid().ToString("N") + ".tmp");

        public Boolean CopyAllFrom(String sourceDirectoryPath) => IoHelpers.CopyDirectory(sourceDirectoryPath, this.DirectoryPath, true);

        public Boolean CopyAllTo(String targetDirectoryPath) => IoHelpers.CopyDirectory(this.DirectoryPath, targetDirectoryPath, true);

        public void Delete() => IoHelpers.DeleteDirectory(this.DirectoryPath);

        public void Dispose() => IoHelpers.DeleteDirectory(this.DirectoryPath);
    }
}
