namespace Zalbevan.Tests.PluginJobs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using Newtonsoft.Json.Linq;

    using Xunit;

    using Zalbevan.Stubs.Cloud;
    using Zalbevan.Tests.ConfigApi;

    /// <summary>
    /// Library packages and the marketplace, each on a service of its own: a package left in the service's shared data
    /// folder (Zalbevan/) installed when it starts; a plugin reinstalled from the marketplace that the cloud stand-in
    /// (stubs/Cloud) serves from a folder made for the test, once the update check found its newer version; a marketplace
    /// plugin listed with the installed application its patterns match (a bundle in the Applications folder of the service's
    /// home). In the ConfigApi collection: one service at a time.
    /// </summary>
    [Collection("ConfigApi")]
    public sealed class LibraryPackageJobsTests
    {
        [Fact]
        public void LibraryPackageLeftInTheSharedFolder_IsInstalledAtStart_AndItsFileRemoved()
        {
            var rootDirectory = Path.Combine(Path.GetTempPath(), "zb-pluginjobs-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var dropDirectory = Path.Combine(rootDirectory, "common", "Zalbevan");
            Directory.CreateDirectory(dropDirectory);
            Directory.CreateDirectory(Path.Combine(rootDirectory, "data"));
            var package = PluginPackageFile.CreateVirtual(dropDirectory, "ZbJobsDropped");
            Directory.Delete(Path.Combine(dropDirectory, "ZbJobsDropped-1.0.0"), true);

            using (var service = new ConfigApiService(rootDirectory) { KeepFiles = false })
            {
                WaitForVersion(service, "ZbJobsDropped", "1.0.0");

                Assert.False(File.Exists(package));
                Assert.Contains(service.DataFiles("LibraryPackage.yaml"), path => path.Contains(Path.DirectorySeparatorChar + "ZbJobsDropped" + Path.DirectorySeparatorChar));
            }
        }

        [Fact]
        public void InstalledPlugin_IsReinstalledFromTheMarketplace_WithItsMarketplaceVersion()
        {
            var rootDirectory = Path.Combine(Path.GetTempPath(), "zb-pluginjobs-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var marketplaceDirectory = Path.Combine(rootDirectory, "cloud", "marketplace");
            Directory.CreateDirectory(marketplaceDirectory);
            PluginPackageFile.CreateVirtual(marketplaceDirectory, "ZbJobsMarket", "1.0.1");
            Directory.Delete(Path.Combine(marketplaceDirectory, "ZbJobsMarket-1.0.1"), true);

            using (var cloud = new CloudServer(Path.Combine(rootDirectory, "cloud"), Path.Combine(rootDirectory, "inbox")))
            {
                cloud.Start(ConfigApiService.FreePort());
                var service = StartWithCloud(Path.Combine(rootDirectory, "service"), cloud.BaseUrl);
                using (service)
                {
                    service.Call("installPluginFromFile", new { fileName = PluginPackageFile.CreateVirtual(rootDirectory, "ZbJobsMarket", "1.0.0") });
                    WaitForVersion(service, "ZbJobsMarket", "1.0.0");

                    // The update check finds the marketplace's newer version.
                    Assert.True((Boolean)service.Call("startLibraryPackageUpdateCheck"));
                    JObject updates;
                    do
                    {
                        updates = service.NextEvent("libraryPackageUpdatesAvailable", 30000);
                    }
                    while (!updates["Data"]["Updates"].Any(update => (String)update["Name"] == "ZbJobsMarket"));
                    Assert.Equal("1.0.1", (String)updates["Data"]["Updates"].First(update => (String)update["Name"] == "ZbJobsMarket")["Version"]);

                    Assert.True((Boolean)service.Call("processZalbevanUrl", new { url = "zalbevan://plugin/ZbJobsMarket/reinstall" }));
                    WaitForVersion(service, "ZbJobsMarket", "1.0.1");
                }
            }

            Directory.Delete(rootDirectory, true);
        }

        [Fact]
        public void MarketplacePlugin_OfAnInstalledApplication_IsListedWithIt()
        {
            var rootDirectory = Path.Combine(Path.GetTempPath(), "zb-pluginjobs-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var marketplaceDirectory = Path.Combine(rootDirectory, "cloud", "marketplace");
            Directory.CreateDirectory(marketplaceDirectory);
            PluginPackageFile.CreateVirtual(marketplaceDirectory, "ZbJobsPainter", moreYaml: "applicationBundleNames:\n  - com\\.example\\.zbpainter\n");
            PluginPackageFile.CreateVirtual(marketplaceDirectory, "ZbJobsSculptor", moreYaml: "applicationBundleNames:\n  - com\\.example\\.zbsculptor\n");
            Directory.Delete(Path.Combine(marketplaceDirectory, "ZbJobsPainter-1.0.0"), true);
            Directory.Delete(Path.Combine(marketplaceDirectory, "ZbJobsSculptor-1.0.0"), true);

            // The painter's bundle in the Applications folder of the service's home; no sculptor is installed.
            var home = Path.Combine(rootDirectory, "home");
            var contents = Path.Combine(home, "Applications", "ZbPainter.app", "Contents");
            Directory.CreateDirectory(contents);
            File.WriteAllText(Path.Combine(contents, "Info.plist"),
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict>" +
                "<key>CFBundleIdentifier</key><string>com.example.zbpainter</string><key>CFBundleShortVersionString</key><string>2.1</string>" +
                "<key>CFBundleName</key><string>ZbPainter</string><key>CFBundleDisplayName</key><string>ZbPainter</string></dict></plist>");

            using (var cloud = new CloudServer(Path.Combine(rootDirectory, "cloud"), Path.Combine(rootDirectory, "inbox")))
            {
                cloud.Start(ConfigApiService.FreePort());
                using (var service = StartWithCloud(Path.Combine(rootDirectory, "service"), cloud.BaseUrl, home))
                {
                    // The marketplace list comes after the service's start.
                    JArray listed = null;
                    service.WaitUntil(() => (listed = (JArray)service.Call("getPluginsForInstalledApplications")).Count > 0, "a plugin listed for the installed applications");

                    var item = Assert.Single(listed);
                    Assert.Equal("ZbJobsPainter", (String)item["PluginInfo"]["Name"]);
                    Assert.Equal(("ZbPainter", "com.example.zbpainter"), ((String)item["ApplicationInfo"]["DisplayName"], (String)item["ApplicationInfo"]["BundleName"]));
                }
            }

            Directory.Delete(rootDirectory, true);
        }

        /// <summary>
        /// The service with its cloud address pointed at the cloud stand-in and, if given, its own home folder (the service
        /// takes both from its environment).
        /// </summary>
        private static ConfigApiService StartWithCloud(String rootDirectory, String cloudBaseUrl, String home = null)
        {
            var environment = new Dictionary<String, String> { [global::EvteFen.ServiceHelpers.CloudBaseUrlVariable] = cloudBaseUrl };
            if (home != null)
            {
                environment["HOME"] = home;
            }

            return new ConfigApiService(rootDirectory, environment);
        }

        /// <summary>Waits until the catalogue lists the plugin in that version.</summary>
        internal static void WaitForVersion(ConfigApiService service, String pluginName, String version)
            => service.WaitUntil(() => ((JArray)service.Call("getPlugins", new { deviceType = "ZalbevanCt" })).OfType<JObject>().Any(plugin => pluginName.Equals((String)plugin["Name"]) && version.Equals((String)plugin["Version"])), $"{pluginName} {version} is listed");
    }
}
