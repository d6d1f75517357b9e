namespace Zalbevan.Tests.PluginJobs
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using Newtonsoft.Json.Linq;

    using Xunit;

    using Zalbevan.Tests.ConfigApi;

    using ServiceStrings = global::EvteFen.ServiceStrings;

    /// <summary>
    /// The plugin jobs from the service's start (ServiceHost, through the configuration API's fixture): a plugin
    /// package made for them installed from its file, listed, unloaded, reloaded, enabled and uninstalled, its approval as
    /// an unsigned plugin, developer mode, the colours of a plugin, a plugin's status change sent to the clients,
    /// action-editor sessions (shortcut recording on the plugin of stubs/ShortcutEditorPlugin), remote plugins, and
    /// library packages over the API and the control bus. In the ConfigApi
    /// collection: one service at a time owns the message server's and the control bus's names.
    /// </summary>
    [Collection("ConfigApi")]
    public sealed class PluginJobsTests : IClassFixture<PluginJobsTests.Service>
    {
        private const String DeviceType = "ZalbevanCt";

        private readonly ConfigApiService _service;

        public PluginJobsTests(Service service) => this._service = service.ConfigApi;

        /// <summary>One service for the class's tests, started as the configuration API's tests start it.</summary>
        public sealed class Service : IDisposable
        {
            public ConfigApiService ConfigApi { get; } = new ConfigApiService();

            public void Dispose() => this.ConfigApi.Dispose();
        }

        [Fact]
        public void PluginPackage_IsInstalledFromItsFileAndUninstalled()
        {
            var package = PluginPackageFile.CreateVirtual(this._service.RootDirectory, "ZbJobsInstall");

            // The package as the window shows it before it asks for the installation.
            var parsed = this._service.Call("parsePluginPackageFile", new { fileName = package });
            Assert.Equal(("ZbJobsInstall (made by the plugin job tests)", "1.0.0"), ((String)parsed["DisplayName"], (String)parsed["Version"]));

            var finished = this.Install(package, "ZbJobsInstall");
            Assert.Equal(0, (Int32)finished["Data"]["ErrorCode"]);
            Assert.Contains(this._service.DataFiles("LibraryPackage.yaml"), path => path.Contains(Path.DirectorySeparatorChar + "ZbJobsInstall" + Path.DirectorySeparatorChar));

            Assert.True((Boolean)this._service.Call("uninstallPlugin", new { pluginName = "ZbJobsInstall" }));
            WaitUntil(() => this.FindPlugin("ZbJobsInstall") == null, "the uninstalled plugin is no longer listed");
            Assert.DoesNotContain(this._service.DataFiles("LibraryPackage.yaml"), path => path.Contains(Path.DirectorySeparatorChar + "ZbJobsInstall" + Path.DirectorySeparatorChar));
        }

        [Fact]
        public void LibraryPackage_IsInstalledFromItsFile_ListedWithItsContent_AndDeleted()
        {
            var package = PluginPackageFile.CreateLibrary(this._service.RootDirectory, "PluginFramework", "ZbJobsFramework", "runtime.txt");
            var names = new { libraryPackageType = "PluginFramework", libraryPackageName = "ZbJobsFramework" };

            Assert.True((Boolean)this._service.Call("installLibraryPackageFromFile", new { fileName = package }));
            JObject finished;
            do
            {
                finished = this._service.NextEvent("libraryPackageInstallationFinished", 30000);
            }
            while ((String)finished["Data"]["LibraryPackageName"] != "ZbJobsFramework");
            Assert.Contains(this._service.Call("getLibraryPackageList", new { libraryPackageType = "PluginFramework" }), info => (String)info["Name"] == "ZbJobsFramework");
            Assert.Contains(this._service.Call("getLibraryPackageContent", names)["LibraryPackageItems"], item => ((String)item["FilePath"]).EndsWith("runtime.txt"));

            Assert.True((Boolean)this._service.Call("deleteLibraryPackage", names));
            Assert.Empty(this._service.Call("getLibraryPackageList", new { libraryPackageType = "PluginFramework" }));
        }

        [Fact]
        public void LibraryPackage_IsInstalledAndUninstalledOverTheControlBus()
        {
            var package = PluginPackageFile.CreateVirtual(this._service.RootDirectory, "ZbJobsControlBus");
            using var controlBus = new ZalbevanMessageSimpleClient { ChannelName = "ControlBus", MessageTimeout = 10 };
            Assert.True(controlBus.Connect(global::EvteFen.ControlBus.GetServerName(), "plugin jobs test"));
            Boolean Send(String command)
            {
                var request = new ZalbevanMessageRequest(command);
                request.Parameters["filePath"] = package;
                Assert.True(controlBus.SendAndReceiveMessage(request, out var response), $"{command} failed");
                return response.GetDataAsObject<Boolean>();
            }
            Boolean IsListed() => ((JArray)this._service.Call("getLibraryPackageList", new { libraryPackageType = "Plugin" })).Any(info => (String)info["Name"] == "ZbJobsControlBus");

            Assert.True(Send("InstallLibraryPackage"));
            Assert.True(IsListed());
            Assert.True(Send("UninstallLibraryPackage"));
            Assert.False(IsListed());
        }

        [Fact]
        public void Catalogue_ListsPlugins_UnloadsAndReloadsOne_SetsAndResetsItsColors()
        {
            Assert.NotNull(this.FindPlugin("DefaultMac"));
            var package = PluginPackageFile.CreateVirtual(this._service.RootDirectory, "ZbJobsCatalogue");
            this.Install(package, "ZbJobsCatalogue");

            this.ProcessUrl("zalbevan://plugin/ZbJobsCatalogue/unload");
            WaitUntil(() => this.FindPlugin("ZbJobsCatalogue") == null, "the unloaded plugin is no longer listed");
            this.ProcessUrl("zalbevan://plugin/ZbJobsCatalogue/reload");
            WaitUntil(() => this.FindPlugin("ZbJobsCatalogue") != null, "the reloaded plugin is listed again");

            var colors = this._service.Call("setPluginColors", new { pluginName = "DefaultMac", pixelCount = 0x00FF0000u, debossRimPixelCount = 0x0000FF00u, bezelPixelCount = 0x000000FFu });
            Assert.NotNull(colors);
            Assert.Equal(colors.ToString(), this._service.Call("getPluginColors", new { pluginName = "DefaultMac" }).ToString());
            var reset = this._service.Call("resetPluginColors", new { pluginName = "DefaultMac" });
            Assert.NotEqual(colors.ToString(), reset.ToString());
        }

        [Fact]
        public void PluginActionList_GivesThePluginsCommandsAsCommandsAndItsAdjustmentsAsActions()
        {
            using var pluginManagement = new Cloud.CloudServiceTests.ChannelMessages(ServiceStrings.PluginManagementChannelName);
            var sequenceNumber = pluginManagement.Send("GetActions", new[] { "DefaultMac" });
            var list = (JObject)pluginManagement.Take(message => message.SequenceNumber == sequenceNumber, "the action list").Data;
            Assert.Contains("DefaultMac___playpause", list["commands"].Select(item => (String)item["Name"]));
            Assert.Contains("DefaultMac___volume", list["actions"].Select(item => (String)item["Name"]));
            Assert.DoesNotContain("DefaultMac___playpause", list["actions"].Select(item => (String)item["Name"]));
        }

        [Fact]
        public void PluginOfOneDeviceType_IsOfferedAsAnAdditionalPluginForThatTypeOnly()
        {
            this.Install(PluginPackageFile.CreateVirtual(this._service.RootDirectory, "ZbJobsCtOnly", moreYaml: "supportedDevices:\n  - ZalbevanCt\n"), "ZbJobsCtOnly");

            Boolean IsOffered(String deviceType) => this._service.Call("getAdditionalNativePlugins", new { deviceType }).Any(plugin => (String)plugin["Name"] == "ZbJobsCtOnly");
            Assert.True(IsOffered(DeviceType));
            Assert.False(IsOffered("Zalbevan70"));
        }

        [Fact]
        public void PluginPackage_ForANewerSoftwareVersion_IsListedDisabled_AndIsEnabledOnceItRunsOnThisVersion()
        {
            var package = PluginPackageFile.CreateVirtual(this._service.RootDirectory, "ZbJobsTooNew", minimumVersion: "99.0.0");
            this.Install(package, "ZbJobsTooNew");

            var disabled = this.FindPlugin("ZbJobsTooNew");
            Assert.False((Boolean)disabled["IsEnabled"]);
            Assert.Contains("requires a higher version", (String)disabled["PluginStatus"]["Message"]);

            // The plugin in its folder no longer asks for a newer version: enabling loads it anew.
            var metadataPath = this._service.DataFiles("LibraryPackage.yaml").Single(path => path.Contains(Path.DirectorySeparatorChar + "ZbJobsTooNew" + Path.DirectorySeparatorChar));
            File.WriteAllLines(metadataPath, File.ReadAllLines(metadataPath).Where(line => !line.StartsWith("minimumZalbevanVersion")));
            Assert.True((Boolean)this._service.Call("enablePlugin", new { pluginName = "ZbJobsTooNew" }));
            WaitUntil(() => this.FindPlugin("ZbJobsTooNew") is JObject plugin && (Boolean)plugin["IsEnabled"], "the enabled plugin is listed enabled");
        }

        [Fact]
        public void VirtualPluginsActionList_SavedHalfWrittenOnce_ItsCorrectionIsTakenLater()
        {
            this.Install(PluginPackageFile.CreateVirtual(this._service.RootDirectory, "ZbJobsEdited"), "ZbJobsEdited");
            var actionsPath = this._service.DataFiles("actions.json").Single(path => path.Contains(Path.DirectorySeparatorChar + "ZbJobsEdited" + Path.DirectorySeparatorChar));
            var actions = File.ReadAllText(actionsPath);
            var log = Path.Combine(this._service.DataDirectory, "ZalbevanService.log");
            Int32 Failures() => File.ReadAllLines(log).Count(line => line.Contains("TryDeserializeAnyObjectFromFile Failed"));

            // The list is saved half-written: the service fails to read it once.
            var failures = Failures();
            File.WriteAllText(actionsPath, actions.Substring(0, actions.Length / 2));
            WaitUntil(() => Failures() > failures, "the half-written list is not read");

            // The list is saved whole, with its command renamed (again at each look): the service reads it again.
            WaitUntil(() =>
            {
                File.WriteAllText(actionsPath, actions.Replace("\"Hello\"", "\"Goodbye\""));
                return this._service.Call("getPluginActions", new { pluginName = "ZbJobsEdited" })["PluginActionModels"].Any(action => ((String)action["Name"]).Contains("Goodbye"));
            }, "the corrected list's command is listed");
        }

        [Fact]
        public void Catalogue_ListsADisabledPluginOnce()
        {
            this.Install(PluginPackageFile.CreateVirtual(this._service.RootDirectory, "ZbJobsListedOnce", minimumVersion: "99.0.0"), "ZbJobsListedOnce");

            var plugins = (JArray)this._service.Call("getPlugins", new { deviceType = DeviceType });
            Assert.False((Boolean)plugins.Single(plugin => (String)plugin["Name"] == "ZbJobsListedOnce")["IsEnabled"]);
        }

        [Fact]
        public void PluginThatCrashedOnLoad_IsListedDisabled_AndIsEnabledAgain()
        {
            this.Install(PluginPackageFile.CreateNative(this._service.RootDirectory, "ShortcutEditor", Path.Combine(AppContext.BaseDirectory, "ShortcutEditorPlugin.dll")), "ShortcutEditor");

            // The service ended while it loaded the plugin's assembly: the marker of that load is left behind.
            var crashReports = Path.Combine(this._service.DataDirectory, "PluginCrashReports");
            Directory.CreateDirectory(crashReports);
            File.WriteAllText(Path.Combine(crashReports, "ShortcutEditorPlugin.dll.loading"), "");
            // Its assembly is written anew (as its developer's build writes it): the service reloads the plugin.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ShortcutEditorPlugin.dll"), this._service.DataFiles("ShortcutEditorPlugin.dll").Single(), true);
            WaitUntil(() => this.FindPlugin("ShortcutEditor") is JObject plugin && !(Boolean)plugin["IsEnabled"], "the crashed plugin is listed disabled");

            Assert.True((Boolean)this._service.Call("enablePlugin", new { pluginName = "ShortcutEditor" }));
            WaitUntil(() => this.FindPlugin("ShortcutEditor") is JObject plugin && (Boolean)plugin["IsEnabled"], "the enabled plugin is listed enabled");
        }

        [Fact]
        public void DeveloperSupport_DeveloperModeIsPersisted_UnsafePluginApprovalIsAnswered()
        {
            this.Install(PluginPackageFile.CreateVirtual(this._service.RootDirectory, "ZbJobsUnsafe"), "ZbJobsUnsafe");

            // The developer profile of the service: a setting in the service's settings file. The plugin management clients
            // are told once the service has reloaded its plugins for it (the tests after this one find them loaded).
            using var pluginManagement = new Cloud.CloudServiceTests.ChannelMessages(ServiceStrings.PluginManagementChannelName);
            pluginManagement.Call("GetDeveloperMode");
            this.ProcessUrl("zalbevan://developer/profile-on");
            WaitUntil(() => this._service.DataFiles("Settings.json").Any(IsDeveloperModeOn), "developer mode is on in the settings");
            pluginManagement.Take(message => message.Name == ServiceStrings.DeveloperModeChanged, "the change of developer mode");

            // The outcome of an approval is told to the plugin management clients: the installed plugin is allowed, an unknown one not.
            pluginManagement.Send("AllowUnsafePlugins", new[] { "ZbJobsUnsafe", "ZbJobsNoSuchPlugin" });
            var outcome = (JObject)pluginManagement.Take(message => message.Name == ServiceStrings.UnsafePluginAllowedEvent, "the approval's outcome").Data;
            Assert.Equal(new[] { "ZbJobsUnsafe" }, outcome["allowedPaths"].Values<String>());
            Assert.Equal(new[] { "ZbJobsNoSuchPlugin" }, outcome["notAllowedPaths"].Values<String>());
        }

        [Fact]
        public void DeveloperMode_SetByTheUrlOrTheControlBus_IsReadTheSameByBothAndByTheServiceState()
        {
            using var controlBus = new ZalbevanMessageSimpleClient { ChannelName = "ControlBus", MessageTimeout = 10 };
            Assert.True(controlBus.Connect(global::EvteFen.ControlBus.GetServerName(), "plugin jobs test"));
            Boolean Send(String command, String enabled = null)
            {
                var request = new ZalbevanMessageRequest(command);
                if (enabled != null)
                {
                    request.Parameters["enabled"] = enabled;
                }

                Assert.True(controlBus.SendAndReceiveMessage(request, out var response), $"{command} failed");
                return (Boolean)JToken.FromObject(response.Data)["IsDeveloperMode"];
            }

            // A change of the mode reloads the plugins in the background; the plugin management clients are told once it is
            // over (the tests after this one find the plugins loaded). Turning on a mode that is on reloads nothing.
            using var pluginManagement = new Cloud.CloudServiceTests.ChannelMessages(ServiceStrings.PluginManagementChannelName);
            pluginManagement.Call("GetDeveloperMode");
            var wasOn = Send("GetDeveloperMode");
            this.ProcessUrl("zalbevan://developer/profile-on");
            WaitUntil(() => Send("GetDeveloperMode"), "the control bus reads developer mode on, set by the URL");
            Assert.True((Boolean)this._service.Call("getServiceState")["IsDeveloperMode"]);
            if (!wasOn)
            {
                pluginManagement.Take(message => message.Name == ServiceStrings.DeveloperModeChanged, "the reload for developer mode on");
            }

            Assert.False(Send("SetDeveloperMode", "false"));
            Assert.False((Boolean)this._service.Call("getServiceState")["IsDeveloperMode"]);
            pluginManagement.Take(message => message.Name == ServiceStrings.DeveloperModeChanged, "the reload for developer mode off");
        }

        [Fact]
        public void DeveloperPluginLinkedWhileTheServiceRuns_IsLoadedByAReload_AndItsUninstallRemovesTheLink()
        {
            PluginPackageFile.CreateVirtual(this._service.RootDirectory, "ZbJobsLinked");
            var buildDirectory = Path.Combine(this._service.RootDirectory, "ZbJobsLinked-1.0.0");
            var link = Path.Combine(this._service.DataDirectory, "Plugins", "ZbJobsLinked.lplug");
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            File.WriteAllText(link, buildDirectory);

            this.ProcessUrl("zalbevan://plugin/ZbJobsLinked/reload");
            WaitUntil(() => this.FindPlugin("ZbJobsLinked") != null, "the linked plugin is listed");
            Assert.True((Boolean)this._service.Call("uninstallPlugin", new { pluginName = "ZbJobsLinked" }));
            WaitUntil(() => !File.Exists(link), "the uninstall removes the link");
            Assert.True(Directory.Exists(buildDirectory));
        }

        [Fact]
        public void PluginUrlCallback_ReachesThePlugin()
        {
            this.Install(PluginPackageFile.CreateNative(this._service.RootDirectory, "ShortcutEditor", Path.Combine(AppContext.BaseDirectory, "ShortcutEditorPlugin.dll")), "ShortcutEditor");

            var pluginLog = Path.Combine(this._service.DataDirectory, "Logs", "Plugins", "ShortcutEditor.log");
            this.ProcessUrl("zalbevan://plugin/ShortcutEditor/url/zbjobs-callback");
            WaitUntil(() => File.Exists(pluginLog) && File.ReadAllText(pluginLog).Contains("URL callback zbjobs-callback"), "the plugin receives the URL callback");
        }

        [Fact]
        public void ActionEditorSession_OfAKeyboardKeyControl_RecordsTheShortcutTheUserTypes()
        {
            const String action = "ShortcutEditor___SendShortcut";
            this.Install(PluginPackageFile.CreateNative(this._service.RootDirectory, "ShortcutEditor", Path.Combine(AppContext.BaseDirectory, "ShortcutEditorPlugin.dll")), "ShortcutEditor");

            this._service.Call("reportProfileActionEditorStarted", new { actionName = action });
            Assert.True((Boolean)this._service.Call("setProfileActionControlPropertyValue", new { actionName = action, controlName = "shortcut", controlValue = "", propertyName = "status", propertyValue = "true" }));
            Assert.Equal("true", (String)this._service.Call("getProfileActionControlPropertyValue", new { actionName = action, controlName = "shortcut", controlValue = "", propertyName = "status" }));

            // The user presses C (macOS key code 8); the native service stand-in reports it while the keyboard is watched.
            File.AppendAllText(Path.Combine(this._service.TempDirectory, "NativeService.Mac.keys"), "8\t0\tc\tc\tU.S.\tU.S.\n");
            JObject recorded;
            do
            {
                recorded = this._service.NextEvent(ServiceStrings.OnActionEditorControlValueChanged);
            }
            while ((String)recorded["Data"]["Value"] == null);
            Assert.Equal((action, "shortcut", "C"), ((String)recorded["Data"]["ActionName"], (String)recorded["Data"]["ControlName"], (String)recorded["Data"]["DisplayName"]));
            WaitUntil(() => (String)this._service.Call("getProfileActionControlPropertyValue", new { actionName = action, controlName = "shortcut", controlValue = "", propertyName = "status" }) == "false", "the recording is over");

            // The plugin answers a change of the shortcut with the new value of its name, and fills its list boxes.
            var states = new[] { new { Name = "shortcut", Value = "C" } };
            var messages = this._service.Call("reportProfileActionControlValueChanged", new { actionName = action, controlName = "shortcut" }, states);
            Assert.Contains(messages, message => (String)message["ControlName"] == "name" && (String)message["Value"] == "Send C");
            var items = this._service.Call("getProfileActionListboxItems", new { actionName = action, controlName = "layout" }, states);
            Assert.Equal("U.S.", (String)items["Items"].Single()["DisplayName"]);

            Assert.True((Boolean)this._service.Call("reportProfileActionEditorFinished", new { actionName = action }));
            // The session is over: a second finish of the same editor is ignored.
            Assert.False((Boolean)this._service.Call("reportProfileActionEditorFinished", new { actionName = action }));
        }

        [Fact]
        public void DynamicButtonPageThatAPluginFillsItself_IsGivenToTheClient()
        {
            this.Install(PluginPackageFile.CreateNative(this._service.RootDirectory, "ShortcutEditor", Path.Combine(AppContext.BaseDirectory, "ShortcutEditorPlugin.dll")), "ShortcutEditor");

            var page = this._service.Call("getDynamicButtonPages", new { pluginName = "ShortcutEditor", modeName = "Default" }).Single();
            Assert.Equal(("ShortcutEditor", "Shortcuts", "Shortcut keys"), ((String)page["PluginName"], (String)page["Name"], (String)page["DisplayName"]));
        }

        [Fact]
        public void PluginWithoutModes_InANewProfile_TheProfileIsStillGiven()
        {
            this.Install(PluginPackageFile.CreateNative(this._service.RootDirectory, "ShortcutEditor", Path.Combine(AppContext.BaseDirectory, "ShortcutEditorPlugin.dll")), "ShortcutEditor");
            var profile = (String)this._service.Call("createNewApplicationProfile", new { deviceType = DeviceType, processOrBundleName = "zbjobs-additional.app", applicationDisplayName = "Additional", profileDisplayName = "With a plugin" });

            // A new profile takes the installed plugin, which has no modes of its own, as an additional plugin.
            var data = this._service.Call("getProfileData", new { deviceType = DeviceType, applicationName = "zbjobs-additional.app", profileName = profile });
            Assert.Contains("ShortcutEditor", data["AdditionalNativePluginNames"].Select(name => (String)name));
        }

        /// <summary>
        /// Once the Zalbevan70 stand-in device is connected: the ids of the first page of its default application's profile.
        /// </summary>
        private JObject DefaultApplicationsFirstPageOnTheZalbevan70()
        {
            WaitUntil(() => this._service.Call("getServiceState")["ConnectedDevices"].Any(device => (String)device["Name"] == "Zalbevan70"), "the Zalbevan70 stand-in device is connected");
            var application = this._service.Call("getApplicationList", new { deviceType = "Zalbevan70" }).Single(item => (String)item["Name"] == "*DefaultMac");
            var ids = new JObject { ["deviceType"] = "Zalbevan70", ["applicationName"] = "*DefaultMac", ["profileName"] = (String)application["DefaultProfileName"] };
            var mode = this._service.Call("getProfileData", ids)["Layout"]["LayoutModes"][0];
            ids["modeName"] = (String)mode["ModeName"];
            ids["workspaceName"] = (String)mode["Workspaces"][0]["Name"];
            ids["pageName"] = (String)mode["Workspaces"][0]["PressPages"][0]["Name"];
            return ids;
        }

        [Fact]
        public void DynamicFolder_IsOpenedOnTheDeviceByItsKey_ItsButtonRuns_ItsImageChangeIsDrawn_AndItsBackKeyLeavesIt()
        {
            this.Install(PluginPackageFile.CreateNative(this._service.RootDirectory, "ShortcutEditor", Path.Combine(AppContext.BaseDirectory, "ShortcutEditorPlugin.dll")), "ShortcutEditor");
            this.Install(PluginPackageFile.CreateNative(this._service.RootDirectory, "PhotoshopExample", Path.Combine(AppContext.BaseDirectory, "PhotoshopPluginExample.dll")), "PhotoshopExample");
            // The device shows the default application's profile: its first key gets the action that opens the folder.
            var ids = this.DefaultApplicationsFirstPageOnTheZalbevan70();
            this._service.Call("modifyTouchPageControl", new JObject(ids) { ["controlIndex"] = "0", ["actionType"] = "PressRelease", ["actionName"] = "ShortcutEditor___Button folder___ShortcutFolder" });
            // Its second key activates the Photoshop example's application.
            this._service.Call("modifyTouchPageControl", new JObject(ids) { ["controlIndex"] = "1", ["actionType"] = "PressRelease", ["actionName"] = "Generic___ActivatePluginApplication___PhotoshopExample" });
            // Both keys show their names in full, on two lines (the lower half of each key is lit).
            WaitUntil(() => this.ScreenShows(screen => new[] { 2, 122 }.All(left => Enumerable.Range(0, 116 * 56).Any(i => screen.GetPixel(left + i % 116, 60 + i / 116).Red > 128))), "the page is drawn");
            var pageBefore = File.ReadAllBytes(this.ScreenFile);

            var pluginLog = Path.Combine(this._service.DataDirectory, "Logs", "Plugins", "ShortcutEditor.log");
            var press = Path.Combine(this._service.TempDirectory, "Zalbevan7Agent", "in", "press-1");
            File.WriteAllText(press, "");
            WaitUntil(() => File.Exists(pluginLog) && File.ReadAllText(pluginLog).Contains("Folder opened"), "the folder is opened");
            // The folder's buttons take the keys, after the key that leaves it.
            File.WriteAllText(Path.Combine(this._service.TempDirectory, "Zalbevan7Agent", "in", "press-2"), "");
            WaitUntil(() => File.ReadAllText(pluginLog).Contains("Folder button One"), "the folder's first button runs");
            // Its second button turns the first one green and tells the service so: the first button's key is redrawn.
            File.WriteAllText(Path.Combine(this._service.TempDirectory, "Zalbevan7Agent", "in", "press-3"), "");
            WaitUntil(() => this.ScreenShows(screen => screen.GetPixel(130, 10) == SkiaSharp.SKColors.Lime), "the folder's image change is drawn");

            // Its back key shows the page from before and deactivates the folder.
            File.WriteAllText(press, "");
            WaitUntil(() => File.ReadAllBytes(this.ScreenFile).SequenceEqual(pageBefore) && File.ReadAllText(pluginLog).Contains("Folder closed"), "the back key leaves the folder");

            // The second key activates Photoshop, once it runs behind the Finder.
            var record = Path.Combine(this._service.TempDirectory, "MacHost.record");
            File.WriteAllText(Path.Combine(this._service.TempDirectory, "MacHost", "in", "photoshop"), "front com.adobe.Photoshop\nfront com.apple.finder\n");
            WaitUntil(() => File.ReadAllText(record).Contains("In: front com.apple.finder"), "Photoshop runs behind the Finder");
            File.WriteAllText(Path.Combine(this._service.TempDirectory, "Zalbevan7Agent", "in", "press-2"), "");
            WaitUntil(() => File.ReadAllText(record).Contains("NSRunningApplication.Activate: com.adobe.Photoshop"), "the key activates Photoshop");
        }

        [Fact]
        public void ActionIconTemplateOfAPlugin_ItsImageIsDrawnInThePluginsForegroundColour()
        {
            // The template of the plugin's command holds one image: a square that the service colours.
            var package = PluginPackageFile.CreateNative(this._service.RootDirectory, "ShortcutEditor", Path.Combine(AppContext.BaseDirectory, "ShortcutEditorPlugin.dll"));
            var square = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10\" height=\"10\"><rect width=\"10\" height=\"10\"/></svg>"));
            using (var zip = System.IO.Compression.ZipFile.Open(package, System.IO.Compression.ZipArchiveMode.Update))
            using (var template = new StreamWriter(zip.CreateEntry("metadata/actionicons/SendShortcut.json").Open()))
            {
                template.Write("{ \"Items\": [ { \"itemType\": \"image\", \"image\": \"" + square + "\" } ] }");
            }

            this.Install(package, "ShortcutEditor");
            var ids = this.DefaultApplicationsFirstPageOnTheZalbevan70();
            this._service.Call("modifyTouchPageControl", new JObject(ids) { ["controlIndex"] = "2", ["actionType"] = "PressRelease", ["actionName"] = "ShortcutEditor___SendShortcut" });

            // The third key shows the square in white, the foreground colour of a plugin that sets none.
            WaitUntil(() => this.ScreenShows(screen => screen.GetPixel(300, 58) == SkiaSharp.SKColors.White), "the command's icon is drawn");
        }

        private String ScreenFile => Path.Combine(this._service.TempDirectory, "Zalbevan7Agent", "out", "screen.png");

        /// <summary>Whether the Zalbevan70 stand-in's screen (keys 1 to 4, 120 pixels wide each), as it wrote it last, passes the test.</summary>
        private Boolean ScreenShows(Func<SkiaSharp.SKBitmap, Boolean> test)
        {
            using var screen = File.Exists(this.ScreenFile) ? SkiaSharp.SKBitmap.Decode(this.ScreenFile) : null;
            return screen != null && test(screen);
        }

        [Fact]
        public void RemotePluginThatFailsToStart_ItsStatusChangeIsSentToTheClients()
        {
            this.ProvidePluginRuntime();
            // Its status changes while it is installed: the events are read from the install request on.
            Assert.True((Boolean)this._service.Call("installPluginFromFile", new { fileName = PluginPackageFile.CreateRemote(this._service.RootDirectory, "ZbJobsNoHost", Path.Combine(this._service.RootDirectory, "missing", "Host.dll")) }));

            JObject changed;
            do
            {
                changed = this._service.NextEvent(ServiceStrings.PluginStatusChanged, 30000);
            }
            while ((String)changed["Data"]["PluginStatus"]["PluginName"] != "ZbJobsNoHost");
            Assert.Equal(((Int32)PluginStatus.Error).ToString(), (String)changed["Data"]["PluginStatus"]["Status"]);
            Assert.Equal("Plugin failed to start.", (String)changed["Data"]["PluginStatus"]["Message"]);
        }

        /// <summary>The service's .NET 10 plugin runtime is this machine's dotnet; it runs the stand-in plugin host.</summary>
        private void ProvidePluginRuntime()
        {
            var runtimePath = Path.Combine(this._service.DataDirectory, "Server", "DotNet", "v10", "dotnet");
            Directory.CreateDirectory(Path.GetDirectoryName(runtimePath));
            if (!File.Exists(runtimePath))
            {
                File.CreateSymbolicLink(runtimePath, Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? Environment.ProcessPath);
            }
        }

        /// <summary>Whether the settings file (which the service replaces as it saves it) holds developer mode on.</summary>
        private static Boolean IsDeveloperModeOn(String settingsPath)
        {
            try
            {
                return JObject.Parse(File.ReadAllText(settingsPath)).SelectTokens("..DeveloperMode").Any(value => value.Type == JTokenType.Boolean && (Boolean)value);
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Installs the package from its file and waits until the service tells this client that the installation ended
        /// (the event carries its client id; a plugin installed before goes and the new one is loaded by then), then until
        /// the catalogue lists its plugin. Answers that event.
        /// </summary>
        private JObject Install(String packagePath, String pluginName)
        {
            Assert.True((Boolean)this._service.Call("installPluginFromFile", new { fileName = packagePath }));
            JObject finished;
            do
            {
                finished = this._service.NextEvent(ServiceStrings.OnPluginInstallationFinished, 30000);
            }
            while ((String)finished["Data"]["PluginName"] != pluginName);
            WaitUntil(() => this.FindPlugin(pluginName) != null, $"the installed plugin {pluginName} is listed");
            return finished;
        }

        /// <summary>The URL handler runs the URL in its queue; its result shows in the catalogue and the files.</summary>
        private void ProcessUrl(String url) => Assert.True((Boolean)this._service.Call("processZalbevanUrl", new { url }));

        private void WaitUntil(Func<Boolean> condition, String what) => this._service.WaitUntil(condition, what);

        /// <summary>The plugin's entry in the catalogue (loaded plugins first, then disabled ones); null when it is not listed.</summary>
        private JObject FindPlugin(String pluginName)
            => ((JArray)this._service.Call("getPlugins", new { deviceType = DeviceType })).OfType<JObject>()
                .FirstOrDefault(plugin => pluginName.Equals((String)plugin["Name"], StringComparison.OrdinalIgnoreCase));
    }
}
