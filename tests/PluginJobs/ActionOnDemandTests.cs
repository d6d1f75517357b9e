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
    /// plugin's command, adjustment and the adjustment's reset, run in its host process, which records them in its plugin
    /// folder, and the generic plugin's key action and a virtual plugin's reset, which the service posts to macOS (the Mac
    /// stand-in's record).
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
                JToken[] actions = null;
                service.WaitUntil(() => (actions = PluginActions(service, "ZbJobsActions")).Length >= 2, "the remote plugin's actions are listed");
                var actionNames = actions.Select(action => (String)action["Name"]).ToArray();
                // Level is listed as an adjustment, and its reset command beside it.
                Assert.Equal("Count:True Level:False $Reset$Level:True", String.Join(" ", actions.Select(action => new ActionString((String)action["Name"]).ActionName + ":" + action["IsCommand"])));

                Assert.True((Boolean)service.Call("runPluginAction", new { actionName = actionNames.Single(name => name.Contains("Count")) }));
                Assert.True((Boolean)service.Call("runPluginAction", new { actionName = actionNames.Single(name => name.EndsWith("___Level")), diff = 3 }));
                // An action is found by its name in any case.
                Assert.True((Boolean)service.Call("runPluginAction", new { actionName = actionNames.Single(name => name.EndsWith("___Level")).ToLowerInvariant(), diff = 1 }));

                var log = Path.Combine(dataDirectory, "Plugins", "ZbJobsActions", "actions.log");
                service.WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Length >= 3, $"the host runs the actions ({String.Join(", ", actionNames)})");

                var lines = File.ReadAllLines(log);
                Assert.Contains(lines, line => line.StartsWith("executeCommand Count") && line.EndsWith("count=1"));
                Assert.Contains(lines, line => line.StartsWith("executeAdjustment Level") && line.EndsWith("level=3"));
                Assert.Contains(lines, line => line.StartsWith("executeAdjustment Level") && line.EndsWith("level=4"));

                // Level's reset, run as listed, reaches the host, which sets Level back to 0.
                Assert.True((Boolean)service.Call("runPluginAction", new { actionName = actionNames.Single(name => name.Contains("$Reset$")) }));
                service.WaitUntil(() => File.ReadAllLines(log).Contains("executeCommand $Reset$Level  level=0"), "the host resets Level");

                // An application profile's adjustment made of Level (with its reset command), and the generic plugin's
                // profile-action templates that getPluginProfileData2 gives for the profile.
                var ids = new JObject { ["deviceType"] = "ZalbevanCt", ["applicationName"] = "zbjobs.app" };
                ids["profileName"] = (String)service.Call("createNewApplicationProfile", new { deviceType = "ZalbevanCt", processOrBundleName = "zbjobs.app", applicationDisplayName = "zbjobs.app", profileDisplayName = "Actions" });
                service.Call("createProfileAdjustment", new JObject(ids) { ["actionName"] = actionNames.Single(name => name.EndsWith("___Level")), ["parameterName"] = "", ["displayName"] = "Level", ["description"] = "d" });
                var templates = service.Call("getPluginProfileData2", new JObject(ids) { ["pluginName"] = GenericActions.PluginName })["ProfileActionTemplates"];
                Assert.Equal(new[] { "Generic___command", "Generic___keystroke", "Generic___sendtext" }, templates.Select(template => (String)(template as JObject)?["Name"]).OrderBy(name => name, StringComparer.Ordinal));
                // The profile's own lists give the default plugin's template once (the default plugin is no additional plugin).
                Assert.Single(service.Call("getProfileData2", ids)["ProfileActionTemplates"], template => (String)template["Name"] == "DefaultMac___ExecuteAppleScript");

                // The generic plugin's key action, with the key as the action editor keeps it, posts the shortcut to macOS.
                var shortcut = new ActionEditorKeyboardKeyParameter(new KeyboardKey(VirtualKeyCode.C, ModifierKey.Command), 0, null, null).ToString();
                Assert.True((Boolean)service.Call("runPluginAction", new { actionName = ActionString.ToString(GenericActions.PluginName, GenericActions.KeyboardKeyName, shortcut) }));
                var record = Path.Combine(service.TempDirectory, "MacHost.record");
                service.WaitUntil(() => File.Exists(record) && File.ReadAllText(record).Contains("KeyDown keycode=8 flags=0x100008"), "the shortcut is posted");

                // A virtual plugin's adjustment with a reset shortcut: its reset, as listed, posts that shortcut (Ctrl+L).
                service.Call("installPluginFromFile", new { fileName = PluginPackageFile.CreateVirtual(rootDirectory, "ZbJobsVirtual") });
                String reset = null;
                service.WaitUntil(() => (reset = PluginActions(service, "ZbJobsVirtual").Select(action => (String)action["Name"]).FirstOrDefault(name => name.Contains("$Reset$"))) != null, "the virtual plugin's reset is listed");
                Assert.True((Boolean)service.Call("runPluginAction", new { actionName = reset }));
                service.WaitUntil(() => File.ReadAllText(record).Contains("KeyDown keycode=37 flags=0x40001"), "the reset shortcut is posted");
            }
        }

        /// <summary>The plugin's actions as getPluginActions lists them; none while it is not loaded yet.</summary>
        private static JToken[] PluginActions(ConfigApiService service, String pluginName)
        {
            var response = service.Send("getPluginActions", new { pluginName });
            return (Boolean)response["Failed"] ? new JToken[0] : ((JArray)response["Data"]["PluginActionModels"]).ToArray();
        }
    }
}
