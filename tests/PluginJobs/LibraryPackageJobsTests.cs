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
    /// Library packages left for the service in its shared data folder (Zalbevan/) are installed by its library
    /// package manager when it starts. In the ConfigApi collection: one service at a time.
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
                var stopwatch = Stopwatch.StartNew();
                while (!((JArray)service.Call("getPlugins", new { deviceType = "ZalbevanCt" })).OfType<JObject>().Any(plugin => "ZbJobsDropped".Equals((String)plugin["Name"])))
                {
                    Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), $"the dropped package's plugin is not listed. Output:\n{service.Output}");
                    Thread.Sleep(200);
                }

                Assert.False(File.Exists(package));
                Assert.Contains(service.DataFiles("LibraryPackage.yaml"), path => path.Contains(Path.DirectorySeparatorChar + "ZbJobsDropped" + Path.DirectorySeparatorChar));
            }
        }
    }
}
