namespace Zalbevan.Tests.PluginJobs
{
    using System;
    using System.IO;
    using System.Linq;

    using AppKit;

    using Newtonsoft.Json.Linq;

    using Xunit;

    /// <summary>
    /// The check for applications to close before a plugin is installed (startPluginApplicationsCheck of the
    /// configuration API), from the service's start in this process as tests/Service start it: the applications
    /// that run are those of the stand-in of Apple's frameworks in this process, which a service in a process of
    /// its own doesn't see.
    /// </summary>
    [Collection(nameof(Zalbevan.Tests.Service.ServiceStartTests))]
    public class PluginApplicationsCheckTests
    {
        [Fact]
        public void RunningApplicationOfAPackageThatNeedsItClosed_IsListed_AndItsQuitIsToldToTheClient()
        {
            var directory = Directory.CreateTempSubdirectory("zb-apps-check-").FullName;
            var package = PluginPackageFile.CreateVirtual(directory, "ZbJobsCloseApp", moreYaml: "requireApplicationCloseOnInstall: true\napplicationBundleNames:\n  - com.example.zbjobs.editor\n");
            try
            {
                Service.ServiceStartTests.RunService(service =>
                {
                    var editor = NSWorkspace.SharedWorkspace.LaunchApplication(4711, "com.example.zbjobs.editor", "ZbJobs Editor", "/Applications/ZbJobs Editor.app");
                    using var client = new ConfigApi.ConfigApiService(Int32.Parse(File.ReadAllText(global::EvteFen.ZalbevanWebSocketServer.GetPortFileName()).Trim()));

                    // The check reads the package file that the plugin name parameter names.
                    var applications = client.Call("startPluginApplicationsCheck", new JObject { ["pluginName"] = package });
                    Assert.Equal("com.example.zbjobs.editor", (String)applications.Single()["BundleName"]);

                    editor.Terminate();
                    var changed = client.NextEvent(global::EvteFen.ServiceStrings.OnPluginApplicationsToCloseListChanged, 20000);
                    Assert.Empty(changed["Data"]["Applications"]);
                });
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
