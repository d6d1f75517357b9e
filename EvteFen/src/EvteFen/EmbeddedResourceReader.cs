namespace EvteFen
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Loader;

    using Zalbevan;

    /// <summary>
    /// Reads the files embedded in an assembly file without running it: the assembly is read into
    /// a load context of its own, which goes away again with the reader.
    /// </summary>
    public sealed class EmbeddedResourceReader : IDisposable
    {
        private AssemblyLoadContext _loadContext;

        private Assembly _assembly;

        public Boolean Open(String assemblyFilePath)
        {
            try
            {
                this._loadContext = new AssemblyLoadContext(nameof(EmbeddedResourceReader), isCollectible: true);
                using var stream = File.OpenRead(assemblyFilePath);
                this._assembly = this._loadContext.LoadFromStream(stream);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"EmbeddedResourceReader: cannot read '{assemblyFilePath}'");
                return false;
            }
        }

        /// <summary>
        /// The name of the embedded file whose name ends with the file name (folders read as dots).
        /// </summary>
        public Boolean TryFindResourceFilePath(String fileName, ref String resourceFilePath)
        {
            var name = this._assembly?.FindFile(fileName);
            if (name == null)
            {
                return false;
            }

            resourceFilePath = name;
            return true;
        }

        public Boolean SaveResource(String resourceFilePath, String filePath)
        {
            try
            {
                using var resource = this._assembly?.GetManifestResourceStream(resourceFilePath);
                if (resource == null)
                {
                    return false;
                }

                using var file = File.Create(filePath);
                resource.CopyTo(file);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"EmbeddedResourceReader: cannot save '{resourceFilePath}'");
                return false;
            }
        }

        public void Dispose()
        {
            this._assembly = null;
            this._loadContext?.Unload();
            this._loadContext = null;
        }
    }

    /// <summary>
    /// Names of the profile store's folders.
    /// </summary>
    public static class ApplicationProfileDatabase
    {
        // The folder of a temporary directory that profiles of an archive are extracted into.
        public const String ExtractedProfilesDirectoryName = "ExtractedProfiles";
    }
}
