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
    /// Running a plugin action on demand (the configuration API's RunPluginAction, open to test clients where the
    /// service's test network host resolves: the setting points it at this machine), on a service of its own: a remote
    /// plugin's command and adjustment, run in its host process, which records them in its plugin folder, and the
    /// generic plugin's key action, which the service posts to macOS (the Mac stand-in's record).
    /// In the ConfigApi collection: one service at a time.
    /// </summary>
    [Collection("ConfigApi")]
    public sealed class ActionOnDemandTests
    {
        [Fact]
        public void RemotePluginCommandAndAdjustment_RunOnDemand_InTheirHostProcess()
        {
            var rootDirectory = Path.Combine(Path.GetTempPath(), "zb-pluginjobs-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var dataDirectory = Path.Combine(rootDirectory, "data");
            var runtimePath = Path.Combine(dataDirectory, "Server", "DotNet", "v10", "dotnet");
            Directory.CreateDirectory(Path.GetDirectoryName(runtimePath));
            File.CreateSymbolicLink(runtimePath, Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? Environment.ProcessPath);
            File.WriteAllText(Path.Combine(dataDirectory, "Settings.json"), "{ \"Service\": { \"InsideNetworkHostName\": \"localhost\" } }");

            using (var service = new ConfigApiService(rootDirectory) { KeepFiles = false })
            {
                service.Call("installPluginFromFile", new { fileName = PluginPackageFile.CreateRemote(rootDirectory, "ZbJobsActions", Path.Combine(AppContext.BaseDirectory, "RemotePluginHost.dll")) });
                String[] actionNames = null;
                service.WaitUntil(() => (actionNames = ActionNames(service, "ZbJobsActions")).Length >= 2, "the remote plugin's actions are listed");

                Assert.True((Boolean)service.Call("runPluginAction", new { actionName = actionNames.Single(name => name.Contains("Count")) }));
                Assert.True((Boolean)service.Call("runPluginAction", new { actionName = actionNames.Single(name => name.Contains("Level")), diff = 3 }));
                // An action is found by its name in any case.
                Assert.True((Boolean)service.Call("runPluginAction", new { actionName = actionNames.Single(name => name.Contains("Level")).ToLowerInvariant(), diff = 1 }));

                var log = Path.Combine(dataDirectory, "Plugins", "ZbJobsActions", "actions.log");
                service.WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Length >= 3, $"the host runs the actions ({String.Join(", ", actionNames)})");

                var lines = File.ReadAllLines(log);
                Assert.Contains(lines, line => line.StartsWith("executeCommand Count") && line.EndsWith("count=1"));
                Assert.Contains(lines, line => line.StartsWith("executeAdjustment Level") && line.EndsWith("level=3"));
                Assert.Contains(lines, line => line.StartsWith("executeAdjustment Level") && line.EndsWith("level=4"));

                // The generic plugin's key action, with the key as the action editor keeps it, posts the shortcut to macOS.
                var shortcut = new ActionEditorKeyboardKeyParameter(new KeyboardKey(VirtualKeyCode.C, ModifierKey.Command), 0, null, null).ToString();
                Assert.True((Boolean)service.Call("runPluginAction", new { actionName = ActionString.ToString(GenericActions.PluginName, GenericActions.KeyboardKeyName, shortcut) }));
                var record = Path.Combine(service.TempDirectory, "MacHost.record");
                service.WaitUntil(() => File.Exists(record) && File.ReadAllText(record).Contains("KeyDown keycode=8 flags=0x100008"), "the shortcut is posted");
            }
        }

        /// <summary>The names of the plugin's actions; none while it is not loaded yet.</summary>
        private static String[] ActionNames(ConfigApiService service, String pluginName)
        {
            var response = service.Send("getPluginActions", new { pluginName });
            return (Boolean)response["Failed"] ? new String[0] : ((JArray)response["Data"]["PluginActionModels"]).Select(action => (String)action["Name"]).ToArray();
        }
    }
}
