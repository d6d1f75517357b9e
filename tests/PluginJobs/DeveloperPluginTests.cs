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
                WaitForVersion(service, "1.0.0");

                var metadataPath = Path.Combine(buildDirectory, "metadata", "LibraryPackage.yaml");
                File.WriteAllText(metadataPath, File.ReadAllText(metadataPath).Replace("version: 1.0.0", "version: 1.0.1"));
                Assert.True((Boolean)service.Call("processZalbevanUrl", new { url = "zalbevan://plugin/ZbJobsDev/reload" }));
                WaitForVersion(service, "1.0.1");

                // Uninstalled, the developer's plugin loses its link; its folder stays the developer's.
                Assert.True((Boolean)service.Call("uninstallPlugin", new { pluginName = "ZbJobsDev" }));
                var stopwatch = Stopwatch.StartNew();
                while (File.Exists(Path.Combine(pluginsDirectory, "ZbJobsDev.lplug")))
                {
                    Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), $"the link is not removed. Output:\n{service.Output}");
                    Thread.Sleep(200);
                }

                Assert.True(File.Exists(metadataPath));
            }
        }

        private static void WaitForVersion(ConfigApiService service, String version)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!((JArray)service.Call("getPlugins", new { deviceType = "ZalbevanCt" })).OfType<JObject>().Any(plugin => "ZbJobsDev".Equals((String)plugin["Name"]) && version.Equals((String)plugin["Version"])))
            {
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), $"ZbJobsDev {version} is not listed. Output:\n{service.Output}");
                Thread.Sleep(200);
            }
        }
    }
}
