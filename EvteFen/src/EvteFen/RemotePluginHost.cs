/*
 * Resolves where a plugin runtime's files live and whether that runtime is installed, then traces
 * the result. The constructor must fill DirectoryPath and FilePath before calling CheckInstalled,
 * because the install check verifies the package hash file inside DirectoryPath. Only the Url
 * runtime type has known paths and an install check; every other type gets null paths and
 * IsInstalled false.
 */
namespace EvteFen
{
    using System;
    using System.Diagnostics;
    using System.IO;

    public class RemotePluginHost
    {
        public PluginRuntimeType RuntimeType { get; }

        public Boolean IsInstalled { get; private set; }

        public String DirectoryPath { get; private set; }

        public String FilePath { get; private set; }

        public RemotePluginHost(PluginRuntimeType pluginRuntimeType)
        {
            this.RuntimeType = pluginRuntimeType;

            this.PopulatePaths();
            this.CheckInstalled();

            Tracer.Trace($"Install status of [{this.RuntimeType}] runtime: {this.IsInstalled} at `{this.FilePath}`");
        }

        /// <summary>
        /// Public, so the status can be refreshed after construction; it overwrites IsInstalled and
        /// returns the new value.
        /// </summary>
        public Boolean CheckInstalled()
        {
            switch (this.RuntimeType)
            {
                case PluginRuntimeType.Url:
                    this.IsInstalled = LibraryPackageHashFile.VerifyHashFile(this.DirectoryPath);
                    break;
                default:
                    Tracer.Error($"Cannot determine installation of [{this.RuntimeType}] runtime");
                    this.IsInstalled = false;
                    break;
            }

            return this.IsInstalled;
        }
        private void PopulatePaths()
        {
            if (this.RuntimeType is PluginRuntimeType.Url)
            {
                var dataDirectoryPath = Helpers.GetZalbevanDataDirectory();

                // For Url, the executable is remote.exe in PluginData/remote under the data
                // directory from Helpers.
                this.DirectoryPath = Path.Combine(dataDirectoryPath, "PluginData", "remote");
                this.FilePath = Path.Combine(this.DirectoryPath, "remote.exe");

                return;
            }

            Tracer.Error($"Cannot determine paths for runtime [{this.RuntimeType}]");
            this.DirectoryPath = null;
            this.FilePath = null;
        }
    }
}
