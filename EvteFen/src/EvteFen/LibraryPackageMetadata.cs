/*
 * Reads and writes a package's description as a camelCase YAML file at
 * metadata/LibraryPackage.yaml, taken from an installed package directory or straight out of a zip
 * package file. Its loose string fields are turned into a package type and a version only when
 * asked. Every read path ends in TryReadFromString, which rejects blank text and any result
 * without a name, so a true return always carries a named object. The reading methods and the
 * instance WriteToDirectory catch their exceptions, log a warning and report failure through their
 * Boolean result instead of throwing.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.IO.Compression;

    using YamlDotNet.Serialization;
    using YamlDotNet.Serialization.NamingConventions;

    /// <summary>
    /// The description every library package carries (plugins, profiles, icon packs ...): a YAML
    /// file in the package's metadata directory that names the package, its kind and version, its
    /// author and links, and its icons.
    /// </summary>
    public class LibraryPackageMetadata
    {
        /// <summary>
        /// Joined with the package root by GetMetadataFilePath and also used as the folder part of
        /// the zip entry name.
        /// </summary>
        public const String MetadataDirectoryName = "metadata";

        public const String MetadataFileName = "LibraryPackage.yaml";

        public const String PackagePreviewFileName = "PackagePreview.json";

        /// <summary>The metadata directory as a package's own files name it.</summary>
        public const String PackageMetadataDirectoryName = MetadataDirectoryName;

        /// <summary>The directory of the package's icons, in its metadata directory.</summary>
        public const String PackageIconsDirectoryName = "icons";

        /// <summary>
        /// Set only by a successful TryReadFromDirectory or WriteToDirectory, so it stays null for
        /// metadata read from a zip or a string.
        /// </summary>
        private String _packageDirectoryPath;

        /// <summary>
        /// Kept as free text so that any value still deserializes; GetPackageType maps it to the
        /// enum.
        /// </summary>
        public String Type { get; set; }

        public String Name { get; set; }

        public String DisplayName { get; set; }

        /// <summary>
        /// Kept as text; GetVersion parses it, so a malformed value loads fine and only yields null
        /// there.
        /// </summary>
        public String Version { get; set; }

        public String Description { get; set; }

        public String Author { get; set; }

        public String Copyright { get; set; }

        public String License { get; set; }

        public String LicenseUrl { get; set; }

        public String HomePageUrl { get; set; }

        public String SupportPageUrl { get; set; }

        public String MoreContentUrl { get; set; }

        public String Icon16x16 { get; set; }

        public String Icon32x32 { get; set; }

        public String Icon48x48 { get; set; }

        public String Icon256x256 { get; set; }

        /// <summary>
        /// Matching ignores case, so any casing of a member name gives that member; null, empty or
        /// text that is neither a member name nor a number gives Unknown.
        /// </summary>
        public LibraryPackageType GetPackageType()
            => Enum.TryParse<LibraryPackageType>(this.Type, true, out var packageType) ? packageType : LibraryPackageType.Unknown;

        /// <summary>
        /// Unknown is shown as the generic word "Package"; every other kind is shown by its enum
        /// member name.
        /// </summary>
        public String GetPackageTypeDisplayName() => this.GetPackageType() switch
        {
            LibraryPackageType.Unknown => "Package",
            var packageType => packageType.ToString(),
        };

        /// <summary>The version, or null when it is missing or not a version number.</summary>
        public Version GetVersion() => System.Version.TryParse(this.Version, out var version) ? version : null;

        /// <summary>The directory the metadata was read from; null when it was not read from a directory.</summary>
        public String GetPackageDirectoryPath() => this._packageDirectoryPath;

        /// <summary>Where a package of this kind and name is installed.</summary>
        public String GetTargetPackageDirectoryPath() => LibraryPackageHelpers.GetPackageDirectoryPath(this.GetPackageType(), this.Name);

        /// <summary>
        /// For example, a root of "Pkgs/Foo" gives "Pkgs/Foo/metadata/LibraryPackage.yaml", with
        /// the platform's separator.
        /// </summary>
        public static String GetMetadataFilePath(String packageDirectoryPath) => Path.Combine(packageDirectoryPath, MetadataDirectoryName, MetadataFileName);

        public static Boolean TryReadFromDirectory(String packageDirectoryPath, out LibraryPackageMetadata metadata)
            => TryReadFromDirectory<LibraryPackageMetadata>(packageDirectoryPath, out metadata);

        /// <summary>
        /// Generic so that subclasses with extra YAML fields can be read the same way.
        /// </summary>
        public static Boolean TryReadFromDirectory<T>(String packageDirectoryPath, out T metadata) where T : LibraryPackageMetadata
        {
            metadata = null;
            try
            {
                var filePath = GetMetadataFilePath(packageDirectoryPath);
                // A missing file returns false without a warning; only exceptions such as I/O
                // errors reach the catch and are logged.
                if (!File.Exists(filePath) || !TryReadFromString(File.ReadAllText(filePath), out metadata))
                {
                    return false;
                }

                // Recorded only after a successful parse, so a failed read never leaves a path
                // behind.
                metadata._packageDirectoryPath = packageDirectoryPath;
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"LibraryPackageMetadata: cannot read the metadata of '{packageDirectoryPath}'");
                metadata = null;
                return false;
            }
        }

        /// <summary>Reads the metadata from a package file (a zip archive) without extracting it.</summary>
        public static Boolean TryReadFromPackage(String packageFilePath, out LibraryPackageMetadata metadata)
            => TryReadFromPackage<LibraryPackageMetadata>(packageFilePath, out metadata);

        public static Boolean TryReadFromPackage<T>(String packageFilePath, out T metadata) where T : LibraryPackageMetadata
        {
            metadata = null;
            try
            {
                using var archive = ZipFile.OpenRead(packageFilePath);
                // Tries the forward-slash entry name first and falls back to a backslash name,
                // covering archives written with either separator.
                var entry = archive.GetEntry(MetadataDirectoryName + "/" + MetadataFileName) ?? archive.GetEntry(MetadataDirectoryName + "\\" + MetadataFileName);
                if (entry == null)
                {
                    return false;
                }

                using var reader = new StreamReader(entry.Open());
                // The archive path is not recorded, so GetPackageDirectoryPath returns null for
                // metadata read this way.
                return TryReadFromString(reader.ReadToEnd(), out metadata);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"LibraryPackageMetadata: cannot read the metadata of package '{packageFilePath}'");
                metadata = null;
                return false;
            }
        }

        /// <summary>A package's metadata needs at least a name.</summary>
        public static Boolean TryReadFromString<T>(String yaml, out T metadata) where T : LibraryPackageMetadata
        {
            metadata = null;
            // Null or whitespace-only text fails before any deserializer is built, and without a
            // warning.
            if (String.IsNullOrWhiteSpace(yaml))
            {
                return false;
            }

            try
            {
                // Keys are matched in camelCase (displayName, licenseUrl, icon16x16), and unknown
                // keys are ignored, so files with extra fields still load into the base type.
                var deserializer = new DeserializerBuilder()
                    .WithNamingConvention(CamelCaseNamingConvention.Instance)
                    .IgnoreUnmatchedProperties()
                    .Build();
                metadata = deserializer.Deserialize<T>(yaml);
                // A document that deserializes to null, or one with no name, counts as a failure,
                // and the out value is reset so callers never get a half-read object.
                if (metadata == null || String.IsNullOrEmpty(metadata.Name))
                {
                    metadata = null;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "LibraryPackageMetadata: cannot parse the package metadata");
                metadata = null;
                return false;
            }
        }

        public static Boolean WriteToDirectory(LibraryPackageMetadata metadata, String packageDirectoryPath) => metadata.WriteToDirectory(packageDirectoryPath);

        public Boolean WriteToDirectory(String packageDirectoryPath)
        {
            try
            {
                var filePath = GetMetadataFilePath(packageDirectoryPath);
                IoHelpers.EnsureFileDirectoryExists(filePath);
                var serializer = new SerializerBuilder()
                    .WithNamingConvention(CamelCaseNamingConvention.Instance)
                    .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
                    .Build();
                File.WriteAllText(filePath, serializer.Serialize(this));
                // Recorded only after the file is written, matching what a later read from this
                // directory would set.
                this._packageDirectoryPath = packageDirectoryPath;
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"LibraryPackageMetadata: cannot write the metadata to '{packageDirectoryPath}'");
                return false;
            }
        }
    }
}
