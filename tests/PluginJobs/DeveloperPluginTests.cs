namespace Zalbevan.Tests.PluginJobs
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using Newtonsoft.Json.Linq;

    using Xunit;

    using Zalbevan.Tests.ConfigApi;

    /// <summary>
    /// A developer's plugin, on a service of its own: the link file in the service's plugins folder names the folder
    /// the developer builds the plugin in; the service loads it from there at its start and again when it is reloaded,
    /// and an uninstall removes only the link.
    /// In the ConfigApi collection: one service at a time.
    /// </summary>
    [Collection("ConfigApi")]
    public sealed class DeveloperPluginTests
    {
        [Fact]
        public void DeveloperPlugin_IsLoadedFromTheFolderItsLinkNames_AndReloadedFromThereAfterAChange()
        {
            var rootDirectory = Path.Combine(Path.GetTempPath(), "zb-pluginjobs-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var pluginsDirectory = Path.Combine(rootDirectory, "data", "Plugins");
            Directory.CreateDirectory(pluginsDirectory);
            PluginPackageFile.CreateVirtual(rootDirectory, "ZbJobsDev");
            var buildDirectory = Path.Combine(rootDirectory, "ZbJobsDev-1.0.0");
            File.WriteAllText(Path.Combine(pluginsDirectory, "ZbJobsDev.lplug"), buildDirectory);

            using (var service = new ConfigApiService(rootDirectory) { KeepFiles = false })
            {
                LibraryPackageJobsTests.WaitForVersion(service, "ZbJobsDev", "1.0.0");

                var metadataPath = Path.Combine(buildDirectory, "metadata", "LibraryPackage.yaml");
                File.WriteAllText(metadataPath, File.ReadAllText(metadataPath).Replace("version: 1.0.0", "version: 1.0.1"));
                Assert.True((Boolean)service.Call("processZalbevanUrl", new { url = "zalbevan://plugin/ZbJobsDev/reload" }));
                LibraryPackageJobsTests.WaitForVersion(service, "ZbJobsDev", "1.0.1");

                // Uninstalled, the developer's plugin loses its link; its folder stays the developer's.
                Assert.True((Boolean)service.Call("uninstallPlugin", new { pluginName = "ZbJobsDev" }));
                service.WaitUntil(() => !File.Exists(Path.Combine(pluginsDirectory, "ZbJobsDev.lplug")), "the link is removed");

                Assert.True(File.Exists(metadataPath));
            }
        }
    }
}
