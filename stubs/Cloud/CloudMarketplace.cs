// Part of the cloud stand-in (CloudServer.cs): the marketplace list, made from the package files in the
// data folder's marketplace/ (zip packages, each carrying its metadata YAML in its metadata folder; an icon <package file name>.png
// beside it is offered as the package's icon). Name, type and version come from the package's YAML; a
// version with a "-suffix" is a prerelease, listed only when prereleases are asked for; of several versions
// of a package the newest is listed.
namespace Zalbevan.Stubs.Cloud
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    public static class CloudMarketplace
    {
        public static List<PackageInfo> ReadPackages(String directory, String filesBaseUrl, Boolean includePrereleases)
        {
            var packages = new List<PackageInfo>();
            if (!Directory.Exists(directory))
            {
                return packages;
            }

            foreach (var file in Directory.GetFiles(directory).Where(f => !f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f))
            {
                var yaml = ReadMetadataYaml(file);
                if (yaml == null)
                {
                    Console.WriteLine($"marketplace: no metadata in {file}");
                    continue;
                }

                var fields = ReadTopLevelFields(yaml);
                var version = fields.GetValueOrDefault("version");
                if (version == null || (!includePrereleases && version.Contains('-')))
                {
                    continue;
                }

                var fileName = Path.GetFileName(file);
                var iconName = fileName + ".png";
                packages.Add(new PackageInfo
                {
                    PackageName = fields.GetValueOrDefault("name") ?? Path.GetFileNameWithoutExtension(file),
                    Type = fields.GetValueOrDefault("type"),
                    Version = version,
                    Icon = File.Exists(Path.Combine(directory, iconName)) ? filesBaseUrl + Uri.EscapeDataString(iconName) : null,
                    InstallationLink = filesBaseUrl + Uri.EscapeDataString(fileName),
                    InstallationFile = filesBaseUrl + Uri.EscapeDataString(fileName),
                    Yaml = yaml,
                    Published = File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                });
            }

            return packages
                .GroupBy(p => p.PackageName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(p => ParseVersion(p.Version)).First())
                .ToList();
        }

        private static String ReadMetadataYaml(String packageFile)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(packageFile))
                {
                    // The metadata YAML sits in the package's metadata folder (or at its top).
                    var entry = zip.Entries
                        .Where(e => e.FullName.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase))
                        .Select(e => (Entry: e, Depth: e.FullName.Count(c => c == '/' || c == '\\')))
                        .Where(e => e.Depth <= 1)
                        .OrderByDescending(e => e.Depth)
                        .Select(e => e.Entry)
                        .FirstOrDefault();
                    if (entry == null)
                    {
                        return null;
                    }

                    using (var reader = new StreamReader(entry.Open()))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>The "key: value" lines at the top level of the YAML (keys without case).</summary>
        private static Dictionary<String, String> ReadTopLevelFields(String yaml)
        {
            var fields = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in yaml.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                var separator = line.IndexOf(':');
                if (line.Length == 0 || Char.IsWhiteSpace(line[0]) || line[0] == '#' || separator <= 0)
                {
                    continue;
                }

                var value = line.Substring(separator + 1).Trim().Trim('"', '\'');
                if (value.Length > 0)
                {
                    fields.TryAdd(line.Substring(0, separator).Trim(), value);
                }
            }

            return fields;
        }

        private static Version ParseVersion(String version) => Version.TryParse(version.Split('-')[0], out var parsed) ? parsed : new Version(0, 0);

        /// <summary>One entry of the list, named as the service reads it (MarketplacePackageInfo.PackageInfo).</summary>
        public sealed class PackageInfo
        {
            public String PackageName { get; set; }

            public String Type { get; set; }

            public String Version { get; set; }

            public String Icon { get; set; }

            public String InstallationLink { get; set; }

            public String InstallationFile { get; set; }

            public String Yaml { get; set; }

            public String[] Categories { get; set; }

            public String Published { get; set; }
        }
    }
}
