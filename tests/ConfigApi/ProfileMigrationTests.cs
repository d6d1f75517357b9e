namespace Zalbevan.Tests.ConfigApi
{
    using System;
    using System.IO;
    using System.Linq;

    using Newtonsoft.Json.Linq;

    using Xunit;

    /// <summary>
    /// Older data brought up to date when the service starts: the profile converters run over the
    /// profile files the service finds (here the layout upgrader on a profile written before
    /// workspaces were kept in every mode), and profile archives left waiting in the import folder
    /// are imported.
    /// </summary>
    [Collection("ConfigApi")]
    public sealed class ProfileMigrationTests
    {
        [Fact]
        public void OlderProfileWithoutWorkspaces_IsUpgradedAtStart()
        {
            String root;
            String profileFile;
            String profile;
            using (var first = new ConfigApiService())
            {
                first.KeepFiles = true;
                root = first.RootDirectory;
                profile = (String)first.Call("createNewApplicationProfile", new { deviceType = "ZalbevanCt", processOrBundleName = "cfgtest-old.app", applicationDisplayName = "Old", profileDisplayName = "Old layout" });
                profileFile = Path.Combine(first.DataDirectory, "Applications", "ZalbevanCt", "cfgtest-old.app", "Profiles", profile, "ProfileInfo.json");
            }

            // The profile as an older version left it: a mode without workspaces, its home naming none.
            var json = JObject.Parse(File.ReadAllText(profileFile));
            var mode = json["Layout"]["LayoutModes"][0];
            mode["Workspaces"] = new JArray();
            mode["HomeWorkspaceName"] = "missing";
            File.WriteAllText(profileFile, json.ToString());

            using (var second = new ConfigApiService(root))
            {
                second.KeepFiles = false;
                var data = second.Call("getProfileData", new { deviceType = "ZalbevanCt", applicationName = "cfgtest-old.app", profileName = profile });
                var upgraded = data["Layout"]["LayoutModes"][0];
                var workspace = (String)upgraded["Workspaces"].Single()["Name"];
                Assert.Equal(workspace, (String)upgraded["HomeWorkspaceName"]);

                var saved = JObject.Parse(File.ReadAllText(profileFile))["Layout"]["LayoutModes"][0];
                Assert.Equal(workspace, (String)saved["HomeWorkspaceName"]);
            }
        }

        [Fact]
        public void MacroAdjustmentWithoutSuperGroup_IsPutIntoTheMacrosAtStart()
        {
            String root;
            String profileFile;
            using (var first = new ConfigApiService())
            {
                first.KeepFiles = true;
                root = first.RootDirectory;
                var ids = new { deviceType = "ZalbevanCt", applicationName = "cfgtest-dial.app", profileName = (String)first.Call("createNewApplicationProfile", new { deviceType = "ZalbevanCt", processOrBundleName = "cfgtest-dial.app", applicationDisplayName = "Dial", profileDisplayName = "Old dial" }) };
                first.Call("createMacroAdjustment", ids, new { DisplayName = "Old adjustment", GroupName = "Macros" });
                profileFile = Path.Combine(first.DataDirectory, "Applications", "ZalbevanCt", "cfgtest-dial.app", "Profiles", ids.profileName, "ProfileInfo.json");
            }

            // The adjustment was saved without a super group; the converters give it the macros' one.
            using (var second = new ConfigApiService(root))
            {
                second.KeepFiles = false;
                Assert.Equal("Macros", (String)JObject.Parse(File.ReadAllText(profileFile))["MacroAdjustments"][0]["SuperGroupName"]);
            }
        }

        [Fact]
        public void MetadataOfAnActionWithALongName_IsReadBackAfterARestart()
        {
            // The name is too long for a file name, so its metadata file is named by its length and hashes.
            var ids = new JObject { ["deviceType"] = "ZalbevanCt", ["applicationName"] = "cfgtest-long.app", ["actionName"] = "DefaultMac___alttab___" + new String('x', 300), ["metadataName"] = "note" };
            String root;
            using (var first = new ConfigApiService())
            {
                first.KeepFiles = true;
                root = first.RootDirectory;
                ids["profileName"] = (String)first.Call("createNewApplicationProfile", new { deviceType = "ZalbevanCt", processOrBundleName = "cfgtest-long.app", applicationDisplayName = "Long", profileDisplayName = "Long names" });
                Assert.True((Boolean)first.Call("setProfileActionMetadata", ids, new { text = "hello" }));
            }

            using (var second = new ConfigApiService(root))
            {
                second.KeepFiles = false;
                Assert.Equal("hello", (String)second.Call("getProfileActionMetadata", ids)["text"]);
            }
        }

        [Fact]
        public void ProfileArchiveWaitingInTheImportFolder_IsImportedAtStart()
        {
            var root = Path.Combine(Path.GetTempPath(), "zb-configapi-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var waiting = Path.Combine(root, "data", "ImportedProfiles-2048", "waiting.lcp");
            String profile;
            using (var first = new ConfigApiService())
            {
                profile = (String)first.Call("createNewApplicationProfile", new { deviceType = "ZalbevanCt", processOrBundleName = "cfgtest-waiting.app", applicationDisplayName = "Waiting", profileDisplayName = "Waiting profile" });
                Directory.CreateDirectory(Path.GetDirectoryName(waiting));
                Assert.True((Boolean)first.Call("exportApplicationProfile", new { deviceType = "ZalbevanCt", applicationName = "cfgtest-waiting.app", profileName = profile, fileName = waiting }));
            }

            // A service on other data finds the archive in its import folder (of the device type's number) when it starts.
            using (var second = new ConfigApiService(root))
            {
                second.KeepFiles = false;
                Assert.Contains(second.Call("getApplicationProfileList", new { deviceType = "ZalbevanCt" }), p => (String)p["ApplicationName"] == "cfgtest-waiting.app" && (String)p["DisplayName"] == "Waiting profile");
                Assert.True(File.Exists(Path.Combine(second.DataDirectory, "Applications", "ZalbevanCt", "cfgtest-waiting.app", "ApplicationInfo.json")));
                Assert.False(File.Exists(waiting));
            }
        }
    }
}
