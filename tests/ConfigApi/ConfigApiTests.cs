/*
 * Tests the configuration API of one running service. The service comes from the ConfigApiService
 * fixture, which xUnit creates once for this class and shares among its tests, so every test makes
 * its applications under a bundle name of its own, and the tests share the service's settings and
 * its queue of pushed events. Call asserts that a request succeeded and returns the response's
 * data; Send returns the whole response, so a test can check an error code. Ids builds the device
 * type, application and profile parameters that most requests need. The path helpers rebuild where
 * the service keeps an application's and a profile's files, so a test can read back what the
 * service wrote.
 */
namespace Zalbevan.Tests.ConfigApi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;

    using Newtonsoft.Json.Linq;

    using Xunit;

    /// <summary>
    /// The configuration API (websocket /api/v1) of the running service, one request group a test:
    /// each test makes its own application and profile, works on them through the API, and reads
    /// the result back from the service and from the files the service writes.
    /// </summary>
    [Collection("ConfigApi")]
    public sealed class ConfigApiTests : IClassFixture<ConfigApiService>
    {
        /// <summary>
        /// Default device type for Ids, CreateApplication and the path helpers; tests on the
        /// Zalbevan70 family pass that name or build their parameters by hand.
        /// </summary>
        private const String DeviceType = "ZalbevanCt";

        /// <summary>
        /// Layout mode name passed as modeName; the tests that use it read the first layout mode of
        /// the profile file, taking it to be this one.
        /// </summary>
        private const String ModeName = "Default";

        /// <summary>A 16x16 red PNG image.</summary>
        private const String RedSquarePng = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAAF0lEQVR4nGP4z8BAEiJN9aiGUQ1DSgMAkPn/Afnh+ngAAAAASUVORK5CYII=";

        /// <summary>
        /// One service for all tests of the class: xUnit builds the fixture before the first test,
        /// passes it to every test instance and disposes it, stopping the service, after the last
        /// test.
        /// </summary>
        private readonly ConfigApiService _service;

        public ConfigApiTests(ConfigApiService service) => this._service = service;

        /// <summary>
        /// Changes persist in the shared service, so after this test the application stays enabled
        /// and stays the current application for the device type.
        /// </summary>
        [Fact]
        public void Applications_AreCreatedRenamedDisabledAndMadeCurrent()
        {
            // Only the application name is needed; the profile that createNewApplicationProfile
            // makes alongside it is discarded.
            var (application, _) = this.CreateApplication("cfgtest-apps.app", "Apps");

            // modifyApplication takes no deviceType; the test reads the result back under
            // DeviceType's folder.
            Assert.True((Boolean)this._service.Call("modifyApplication", new { applicationName = application, displayName = "Renamed App", description = "made by the test" }));
            Assert.True((Boolean)this._service.Call("enableApplication", new { deviceType = DeviceType, applicationName = application, enable = false }));

            // The service's application list must show both changes, not just the file on disk.
            var item = this.FindApplication(application);
            Assert.Equal("Renamed App", (String)item["DisplayName"]);
            Assert.False((Boolean)item["IsEnabled"]);
            // The display name must also reach the application's ApplicationInfo.json under the
            // data directory, so the change was saved as well as held in memory.
            Assert.Contains("Renamed App", File.ReadAllText(Path.Combine(this.ApplicationDirectory(application), "ApplicationInfo.json")));

            Assert.True((Boolean)this._service.Call("enableApplication", new { deviceType = DeviceType, applicationName = application, enable = true }));
            // An application is enabled again before it is made current.
            Assert.True((Boolean)this._service.Call("setCurrentApplication", new { deviceType = DeviceType, applicationName = application }));
            // getServiceState reports the current application per device type, keyed by the device
            // type name.
            Assert.Equal(application, (String)this._service.Call("getServiceState")["CurrentApplications"][DeviceType]);
        }

        [Fact]
        public void ApplicationData_ListsEachApplicationWithItsProfilesAndIcon()
        {
            // CreateApplication returns the first profile's name along with the application's, and
            // the test uses both.
            var (application, profile) = this.CreateApplication("cfgtest-data.app", "First");
            // duplicateApplicationProfile answers the new profile's generated name, which the test
            // uses as its identifier from here on.
            var second = (String)this._service.Call("duplicateApplicationProfile", this.Ids(application, profile, new { displayName = "Second", description = "d" }));
            Assert.True((Boolean)this._service.Call("setDefaultApplicationProfile", this.Ids(application, second)));
            Assert.True((Boolean)this._service.Call("setApplicationIcon", new { deviceType = DeviceType, applicationName = application, icon = RedSquarePng }));

            // includeProfileImages is sent as the string "true", because Send turns every boolean
            // parameter into that form.
            var applications = this._service.Call("getApplicationData", new { deviceType = DeviceType, includeProfileImages = true });
            var item = applications.Single(a => (String)a["Name"] == application);
            Assert.Equal(second, (String)item["DefaultProfileName"]);
            // Both sides are sorted first, so the assertion does not depend on the order in which
            // the service lists profiles.
            Assert.Equal(new[] { profile, second }.OrderBy(n => n), item["Profiles"].Select(p => (String)p["Name"]).OrderBy(n => n));

            // The default application's plugin declares no modes: its profile keeps its layout mode.
            Assert.NotEmpty(applications.Single(a => (String)a["Name"] == "*DefaultMac")["Profiles"][0]["Layout"]["LayoutModes"]);

            // The icon comes back as the same base64 text that setApplicationIcon was given.
            Assert.Equal(RedSquarePng, (String)this._service.Call("getApplicationIcon", new { deviceType = DeviceType, applicationName = application }));
            // The service keeps the icon as display/icon.png inside the application's folder.
            Assert.True(File.Exists(Path.Combine(this.ApplicationDirectory(application), "display", "icon.png")));
        }

        [Fact]
        public void DefaultApplicationMadeAtTheStart_ItsNewProfileIsToldToTheClients()
        {
            // *DefaultMac is never created by any test; it is expected to exist in the service
            // from its start.
            var defaultApplication = this._service.Call("getApplicationData", new { deviceType = DeviceType }).Single(a => (String)a["Name"] == "*DefaultMac");
            // Ids works with a name that is not a bundle name, such as *DefaultMac, because it
            // sends the application name unchanged.
            var copy = (String)this._service.Call("duplicateApplicationProfile", this.Ids("*DefaultMac", (String)defaultApplication["Profiles"][0]["Name"], new { displayName = "Default copy", description = "d" }));

            // Every test's profile changes push applicationProfileChanged events into the one
            // shared queue, so events for other profiles may come first.
            JObject changed;
            do
            {
                // NextEvent drops the events of other names while it waits, and throws a
                // TimeoutException after 10 s without a match, which also ends this loop.
                changed = this._service.NextEvent("applicationProfileChanged");
            }
            while ((String)changed["Data"]["ProfileName"] != copy);
            // The matching event must name the default application as the owner of the copy.
            Assert.Equal("*DefaultMac", (String)changed["Data"]["ApplicationName"]);
        }

        [Fact]
        public void ApplicationWithAnIconAndADescription_ItsProfileIsExportedWithBothAndDuplicated()
        {
            // The icon is set before the export, so the archive has one to carry.
            var (application, profile) = this.CreateApplication("cfgtest-iconic.app", "Iconic");
            Assert.True((Boolean)this._service.Call("setApplicationIcon", new { deviceType = DeviceType, applicationName = application, icon = RedSquarePng }));
            Assert.True((Boolean)this._service.Call("modifyApplication", new { applicationName = application, displayName = "Iconic App", description = "kept by the test" }));
            // The description goes into ApplicationInfo.json as its Description property.
            Assert.Equal("kept by the test", (String)JObject.Parse(File.ReadAllText(Path.Combine(this.ApplicationDirectory(application), "ApplicationInfo.json")))["Description"]);

            // The archive sits in the service's root folder, which the fixture deletes when it is
            // disposed.
            var archive = Path.Combine(this._service.RootDirectory, "iconic.lzip");
            // The service writes the archive to the path passed as fileName.
            Assert.True((Boolean)this._service.Call("exportApplicationProfile", this.Ids(application, profile, new { fileName = archive })));
            // The exported package is read as a zip file: the application's info sits at
            // app/info.json inside it.
            using (var zip = ZipFile.OpenRead(archive))
            using (var info = new StreamReader(zip.GetEntry("app/info.json").Open()))
            {
                // The icon travels inside the package under app/display/icon.png, the same
                // relative path the application's folder uses.
                Assert.NotNull(zip.GetEntry("app/display/icon.png"));
                Assert.Equal("kept by the test", (String)JObject.Parse(info.ReadToEnd())["Description"]);
            }

            // A profile of an application that has an icon and a description can still be
            // duplicated, and the copy gets its own ProfileInfo.json.
            var copy = (String)this._service.Call("duplicateApplicationProfile", this.Ids(application, profile, new { displayName = "Iconic copy", description = "c" }));
            Assert.True(File.Exists(this.ProfileFile(application, copy)));
        }

        [Fact]
        public void DeviceApplications_AreResetToTheDefaultApplication_NoDeviceTypeIsRefused()
        {
            // The extended family's stand-in device (started with the service) is connected: its state takes the default application again.
            this._service.WaitUntil(() => this._service.Call("getServiceState")["ConnectedDevices"].Any(device => (String)device["Name"] == "Zalbevan70"), "the Zalbevan70 stand-in device connects");

            // The application is made for Zalbevan70 so that the reset below has something to
            // remove.
            var (application, _) = this.CreateApplication("cfgtest-reset.app", "Reset", "Zalbevan70");
            // Send rather than Call, because this request must fail: an empty list of device types
            // is answered with InvalidData.
            Assert.Equal((Int32)ZalbevanErrorCodes.InvalidData, (Int32)this._service.Send("resetDeviceApplicationProfiles", data: Array.Empty<String>())["ErrorCode"]);

            // The reset takes the device types as the request's data, not as a parameter.
            Assert.True((Boolean)this._service.Call("resetDeviceApplicationProfiles", data: new[] { "Zalbevan70" }));
            // After the reset the Zalbevan70 list holds the default application alone.
            Assert.Equal(new[] { "*DefaultMac" }, this._service.Call("getApplicationList", new { deviceType = "Zalbevan70" }).Select(a => (String)a["Name"]));
            // The path is built by hand, because ApplicationDirectory always uses DeviceType.
            Assert.False(Directory.Exists(Path.Combine(this._service.DataDirectory, "Applications", "Zalbevan70", application)));
        }

        [Fact]
        public void FollowActiveApplication_IsSwitchedOffToANamedApplicationAndOnAgain()
        {
            // The named application is created first, so that switching the mode off can make it
            // current.
            var (application, _) = this.CreateApplication("cfgtest-follow.app", "Follow");

            // Switching following off with activeApp names the application to stay on.
            Assert.True((Boolean)this._service.Call("setFollowActiveApplicationMode", new { deviceType = DeviceType, enable = false, activeApp = application }));
            // The flag is read back both from the request's answer and, below, from
            // getServiceState.
            Assert.False((Boolean)this._service.Call("getFollowActiveApplicationMode", new { deviceType = DeviceType })["FollowActiveApplicationMode"]);
            // The mode change is also pushed to clients as an event, with the new value in its
            // data.
            Assert.False((Boolean)this._service.NextEvent("followActiveApplicationModeChanged")["Data"]["FollowActiveApplication"]);
            var state = this._service.Call("getServiceState");
            // With following off, the named application is the current application for the device
            // type.
            Assert.Equal(application, (String)state["CurrentApplications"][DeviceType]);
            Assert.False((Boolean)state["FollowActiveApplications"][DeviceType]);

            // Switched on again it follows the active application; none has been activated here, so the answer may be false.
            this._service.Send("setFollowActiveApplicationMode", new { deviceType = DeviceType, enable = true });
            // Only the mode flag is asserted after switching following back on; the current
            // application is left unchecked.
            Assert.True((Boolean)this._service.Call("getFollowActiveApplicationMode", new { deviceType = DeviceType })["FollowActiveApplicationMode"]);
            // This takes the next event of that name from the queue, which is the one pushed by
            // the switch back on, because the event from the earlier switch was already taken.
            Assert.True((Boolean)this._service.NextEvent("followActiveApplicationModeChanged")["Data"]["FollowActiveApplication"]);
        }

        [Fact]
        public void WheelPages_TemplatesComeBackAndAPageIsMadeFromOne()
        {
            var (application, profile) = this.CreateApplication("cfgtest-wheel.app", "Wheel");

            // Templates are listed per profile and layout mode.
            var templates = this._service.Call("getWheelPageTemplates", this.Ids(application, profile, new { modeName = ModeName }));
            // The generic wheel template must come with an image, and the blank template only
            // needs to be listed.
            Assert.Contains(templates, template => (String)template["Name"] == "WheelToolGeneric" && !String.IsNullOrEmpty((String)template["Image"]));
            Assert.Contains(templates, template => (String)template["Name"] == "WheelToolBlank");

            // The workspace name is read from the profile file on disk: the first workspace of the
            // first layout mode.
            var workspaceName = (String)JObject.Parse(File.ReadAllText(this.ProfileFile(application, profile)))["Layout"]["LayoutModes"][0]["Workspaces"][0]["Name"];
            // workspaceName is a shorthand property, so the parameter takes the local variable's
            // name.
            var page = this._service.Call("createWheelPage", this.Ids(application, profile, new { modeName = ModeName, workspaceName, templateName = "WheelToolBlank", displayName = "Blank wheel" }));
            Assert.Equal("WheelToolBlank", (String)page["TemplateName"]);
            // The template name must be saved in the profile file as well as returned.
            Assert.Contains("WheelToolBlank", File.ReadAllText(this.ProfileFile(application, profile)));
        }

        [Fact]
        public void Profiles_AreDuplicatedRenamedSetAndDeleted_UnknownProfileGetsTheServiceError()
        {
            // The profile display name "First" is only a label; the generated profile name
            // identifies it.
            var (application, profile) = this.CreateApplication("cfgtest-profiles.app", "First");

            var copy = (String)this._service.Call("duplicateApplicationProfile", this.Ids(application, profile, new { displayName = "Second", description = "a copy" }));
            // A duplicate always needs a non-empty generated name, because the calls below address
            // it by that name.
            Assert.False(String.IsNullOrEmpty(copy));
            Assert.True((Boolean)this._service.Call("modifyApplicationProfile", this.Ids(application, copy, new { displayName = "Second renamed", description = "changed" })));
            // Settings are sent as strings, and getProfileSetting answers the same string.
            Assert.True((Boolean)this._service.Call("setProfileSetting", this.Ids(application, profile, new { settingName = "cfgtest", settingValue = "42" })));
            Assert.Equal("42", (String)this._service.Call("getProfileSetting", this.Ids(application, profile, new { settingName = "cfgtest" })));

            // getApplicationProfileList covers every application of the device type, so the copy
            // is looked for among the other tests' profiles.
            var profiles = this._service.Call("getApplicationProfileList", new { deviceType = DeviceType });
            Assert.Contains(profiles, p => (String)p["Name"] == copy && (String)p["DisplayName"] == "Second renamed");
            // The rename has to be saved in the copy's own file.
            Assert.Contains("Second renamed", File.ReadAllText(this.ProfileFile(application, copy)));
            // The setting was written to the original profile, not the copy.
            Assert.Contains("cfgtest", File.ReadAllText(this.ProfileFile(application, profile)));

            Assert.True((Boolean)this._service.Call("deleteApplicationProfile", this.Ids(application, copy)));
            // Deleting a profile removes its whole folder, not only its ProfileInfo.json.
            Assert.False(Directory.Exists(this.ProfileDirectory(application, copy)));

            // Send, because getProfileData on an unknown profile must fail instead of returning
            // data.
            var failed = this._service.Send("getProfileData", this.Ids(application, "no-such-profile"));
            Assert.True((Boolean)failed["Failed"]);
            // An unknown profile gives BadRequest, and the message names the profile that was
            // asked for.
            Assert.Equal((Int32)ZalbevanErrorCodes.BadRequest, (Int32)failed["ErrorCode"]);
            Assert.Contains("no-such-profile", (String)failed["ErrorMessage"]);
        }

        [Fact]
        public void ProfilePackages_AreExportedParsedImported_SnapshotsRestoreAndDelete()
        {
            var (application, profile) = this.CreateApplication("cfgtest-export.app", "Exported");
            // A path inside the service's root folder, so nothing is left behind when the fixture
            // is disposed.
            var archive = Path.Combine(this._service.RootDirectory, "exported.lzip");

            Assert.True((Boolean)this._service.Call("exportApplicationProfile", this.Ids(application, profile, new { fileName = archive })));
            Assert.True(File.Exists(archive));
            // Parsing a package without importing it gives the profile display name that was set
            // when it was made, which is "Exported".
            Assert.Equal("Exported", (String)this._service.Call("parseApplicationProfileFile", new { fileName = archive })["DisplayName"]);

            // Importing into the same application gives a profile with a new generated name, so
            // the original remains.
            var imported = (String)this._service.Call("importApplicationProfile", new { deviceType = DeviceType, applicationName = application, fileName = archive, profileDisplayName = "Imported" });
            Assert.NotEqual(profile, imported);
            Assert.True(File.Exists(this.ProfileFile(application, imported)));

            // importNewApplicationProfile creates the application as well, named after
            // processOrBundleName.
            var other = (String)this._service.Call("importNewApplicationProfile", new { deviceType = DeviceType, fileName = archive, processOrBundleName = "cfgtest-imported.app", applicationDisplayName = "Imported App", profileDisplayName = "New" });
            // ProfileFile takes the bundle name unchanged here, which is already in lower case.
            Assert.True(File.Exists(this.ProfileFile("cfgtest-imported.app", other)));
            Assert.Equal("Imported App", (String)this.FindApplication("cfgtest-imported.app")["DisplayName"]);

            // createApplicationProfileSnapshot answers an id, and some file path under the data
            // directory must contain it.
            var snapshot = (String)this._service.Call("createApplicationProfileSnapshot", this.Ids(application, profile));
            Assert.Contains(this._service.DataFiles("*"), path => path.Contains(snapshot));
            // The profile is changed after the snapshot, so the restore has something to undo.
            Assert.True((Boolean)this._service.Call("modifyApplicationProfile", this.Ids(application, profile, new { displayName = "Changed after the snapshot", description = "c" })));
            // Restoring needs only the snapshot id, with no application or profile names.
            Assert.True((Boolean)this._service.Call("restoreApplicationProfileSnapshot", new { snapshotId = snapshot }));
            // After the restore both the listed display name and the file show "Exported" again.
            Assert.Contains(this._service.Call("getApplicationProfileList", new { deviceType = DeviceType }), p => (String)p["Name"] == profile && (String)p["DisplayName"] == "Exported");
            Assert.Contains("\"Exported\"", File.ReadAllText(this.ProfileFile(application, profile)));

            // A second snapshot is made only to be deleted; no path under the data directory may
            // then contain its id.
            var second = (String)this._service.Call("createApplicationProfileSnapshot", this.Ids(application, profile));
            Assert.True((Boolean)this._service.Call("deleteApplicationProfileSnapshot", new { snapshotId = second }));
            Assert.DoesNotContain(this._service.DataFiles("*"), path => path.Contains(second));
        }

        [Fact]
        public void Workspaces_PagesAndControlActions_AreMadeAndSaved()
        {
            var (application, profile) = this.CreateApplication("cfgtest-layout.app", "Layout");

            // createWorkspace answers the new workspace, with pages of its own already in it.
            var workspace = this._service.Call("createWorkspace", this.Ids(application, profile, new { modeName = ModeName, displayName = "Second workspace" }));
            var workspaceName = (String)workspace["Name"];
            // The first touch page of the new workspace is the one whose control is changed below.
            var pageName = (String)workspace["TouchPages"][0]["Name"];
            Assert.True((Boolean)this._service.Call("modifyWorkspace", this.Ids(application, profile, new { modeName = ModeName, workspaceName, displayName = "Renamed workspace", description = "d" })));
            // setHomeWorkspace is checked through the file: HomeWorkspaceName of the first layout
            // mode.
            Assert.True((Boolean)this._service.Call("setHomeWorkspace", this.Ids(application, profile, new { modeName = ModeName, workspaceName })));
            Assert.NotNull(this._service.Call("createTouchPage", this.Ids(application, profile, new { modeName = ModeName, workspaceName, displayName = "Page 2" }))["Name"]);

            // controlIndex 3 means the fourth entry of the page's Controls array, which the answer
            // below is read at.
            var page = this._service.Call("modifyTouchPageControl", this.Ids(application, profile, new { modeName = ModeName, pageName, controlIndex = 3, actionType = "PressAction", actionName = "DefaultMac___alttab" }));
            Assert.Equal("DefaultMac___alttab", (String)page["Controls"][3]["PressAction"]);

            // An encoder page is made so that the workspace holds two, and their order can be
            // changed.
            var encoderPage = (String)this._service.Call("createEncoderPage", this.Ids(application, profile, new { modeName = ModeName, workspaceName, displayName = "Dials 2" }))["Name"];
            var dials = this._service.Call("modifyEncoderPageControl", this.Ids(application, profile, new { modeName = ModeName, pageName = encoderPage, controlIndex = 1, actionType = "RotateAction", actionName = "DefaultMac___alttab" }));
            Assert.Equal("DefaultMac___alttab", (String)dials["Controls"][1]["RotateAction"]);
            // The data is the new order of the names: the new page first, then the page the
            // workspace came with.
            var order = this._service.Call("changeWorkspacePageOrder", this.Ids(application, profile, new { modeName = ModeName, workspaceName, pageType = "EncoderPage" }), new[] { encoderPage, (String)workspace["EncoderPages"][0]["Name"] });
            // The answer lists the workspace's encoder page names in their new order.
            Assert.Equal(encoderPage, (String)order["EncoderPageNames"][0]);

            // All layout checks read the first layout mode of the saved profile file.
            var layout = JObject.Parse(File.ReadAllText(this.ProfileFile(application, profile)))["Layout"]["LayoutModes"][0];
            Assert.Equal(workspaceName, (String)layout["HomeWorkspaceName"]);
            Assert.Contains(layout["Workspaces"], w => (String)w["DisplayName"] == "Renamed workspace");
            // The touch and encoder page actions are searched for as text anywhere in those
            // arrays.
            Assert.Contains("DefaultMac___alttab", layout["TouchPages"].ToString());
            Assert.Contains("DefaultMac___alttab", layout["EncoderPages"].ToString());

            // A second workspace is made only to be deleted, so the deletion does not touch the
            // one checked above.
            var other = (String)this._service.Call("createWorkspace", this.Ids(application, profile, new { modeName = ModeName, displayName = "To delete" }))["Name"];
            Assert.True((Boolean)this._service.Call("deleteWorkspace", this.Ids(application, profile, new { modeName = ModeName, workspaceName = other })));
            // Once the workspace is deleted, its generated name must not appear anywhere in the
            // profile file.
            Assert.DoesNotContain(other, File.ReadAllText(this.ProfileFile(application, profile)));
        }

        [Fact]
        public void EncoderPageRotateAction_IsShownInTheProfilePreview()
        {
            var (application, profile) = this.CreateApplication("cfgtest-preview.app", "Preview");
            // The encoder page is taken from getProfileData, not from the file on disk.
            var workspace = this._service.Call("getProfileData", this.Ids(application, profile))["Layout"]["LayoutModes"][0]["Workspaces"][0];
            var encoderPage = (String)workspace["EncoderPageNames"][0];
            this._service.Call("modifyEncoderPageControl", this.Ids(application, profile, new { modeName = ModeName, pageName = encoderPage, controlIndex = 1, actionType = "RotateAction", actionName = "DefaultMac___alttab" }));

            var preview = this._service.Call("getProfilePreview", this.Ids(application, profile));
            // EncoderPages[1] in the preview matches controlIndex 1 of the page that was changed.
            Assert.Equal("DefaultMac___alttab", (String)preview["EncoderPages"][1]["ActionName"]);
        }

        [Fact]
        public void RoundSquareAndZalbevan70TouchPages_GetTheirActionsAndAreSaved()
        {
            var (application, profile) = this.CreateApplication("cfgtest-round.app", "Round");
            // Round and square page controls are addressed without modeName or page name.
            Assert.True((Boolean)this._service.Call("modifyRoundPageControl", this.Ids(application, profile, new { controlIndex = 1, actionType = "PressAction", actionName = "DefaultMac___alttab" })));
            Assert.True((Boolean)this._service.Call("modifySquarePageControl", this.Ids(application, profile, new { controlIndex = 2, actionType = "PressAction", actionName = "DefaultMac___alttab" })));
            // Both pages are read from Layout itself, not from a layout mode.
            var layout = JObject.Parse(File.ReadAllText(this.ProfileFile(application, profile)))["Layout"];
            Assert.Equal("DefaultMac___alttab", (String)layout["RoundPage"]["Controls"][1]["PressAction"]);
            Assert.Equal("DefaultMac___alttab", (String)layout["SquarePage"]["Controls"][2]["PressAction"]);

            // The extended family's touch pages: the control's press slot is set under the name the API gives it.
            var (application70, profile70) = this.CreateApplication("cfgtest-touch70.app", "Touch", "Zalbevan70");
            // Built by hand because Ids always sends DeviceType; later steps add to this object.
            var ids = new JObject { ["deviceType"] = "Zalbevan70", ["applicationName"] = application70, ["profileName"] = profile70, ["modeName"] = ModeName };
            var workspace = this._service.Call("getProfileData", ids)["Layout"]["LayoutModes"][0]["Workspaces"][0];
            // ids now carries the workspace name for every call that follows.
            ids["workspaceName"] = (String)workspace["Name"];
            // new JObject(ids) copies the parameters, so displayName stays out of ids and of the
            // calls after it.
            var created = (String)this._service.Call("createTouchPage", new JObject(ids) { ["displayName"] = "Second" })["Name"];
            // The page changed below is the workspace's first press page, not the page just
            // created.
            ids["pageName"] = (String)workspace["PressPages"][0]["Name"];
            // controlIndex is written as the string "2", which is what Send would make of a number
            // anyway.
            var page = this._service.Call("modifyTouchPageControl", new JObject(ids) { ["controlIndex"] = "2", ["actionType"] = "PressRelease", ["actionName"] = "DefaultMac___alttab" });
            Assert.Equal("DefaultMac___alttab", (String)page["Controls"][2]["PressAction"]);
            // The page rename answers the changed page.
            Assert.Equal("Renamed", (String)this._service.Call("modifyTouchPage", new JObject(ids) { ["displayName"] = "Renamed", ["description"] = "d" })["DisplayName"]);
            // The preview lists the press page's controls under ButtonPages, and index 2 matches
            // the changed control.
            Assert.Equal("DefaultMac___alttab", (String)this._service.Call("getProfilePreview", ids)["ButtonPages"][2]["ActionName"]);
            // The created page is deleted, so the workspace is left with only the first page.
            ids["pageName"] = created;
            Assert.True((Boolean)this._service.Call("deleteTouchPage", ids));

            var file = File.ReadAllText(Path.Combine(this._service.DataDirectory, "Applications", "Zalbevan70", application70, "Profiles", profile70, "ProfileInfo.json"));
            // Exactly one press page must remain in the file: the first page, with its changed
            // control and its new name.
            var pages = JObject.Parse(file)["Layout"]["LayoutModes"][0]["Workspaces"][0]["PressPages"];
            Assert.Equal("DefaultMac___alttab", (String)pages.Single()["Controls"][2]["PressAction"]);
            Assert.Equal("Renamed", (String)pages.Single()["DisplayName"]);
        }

        [Fact]
        public void Zalbevan70TouchPage_NotInTheWorkspace_IsNotReportedDeleted()
        {
            // Zalbevan70 application, so the parameters are built by hand as in the test above.
            var (application, profile) = this.CreateApplication("cfgtest-delete70.app", "Delete", "Zalbevan70");
            var ids = new JObject { ["deviceType"] = "Zalbevan70", ["applicationName"] = application, ["profileName"] = profile, ["modeName"] = ModeName };
            ids["workspaceName"] = (String)this._service.Call("getProfileData", ids)["Layout"]["LayoutModes"][0]["Workspaces"][0]["Name"];
            // A real page exists, so the misspelt name below differs from it by one letter.
            var created = (String)this._service.Call("createTouchPage", new JObject(ids) { ["displayName"] = "Second" })["Name"];

            // A misspelt page name deletes nothing, and the call says so.
            Assert.False((Boolean)this._service.Call("deleteTouchPage", new JObject(ids) { ["pageName"] = created + "x" }));
        }

        [Fact]
        public void ProfileActionsAndMacros_AreCreatedInGroups()
        {
            var (application, profile) = this.CreateApplication("cfgtest-actions.app", "Actions");

            // The command group is created under a super group, and the call answers a string that
            // must not be null.
            Assert.NotNull((String)this._service.Call("createProfileCommandGroup", this.Ids(application, profile, new { groupName = "Group", superGroupName = "Super" })));
            // createProfileCommand answers the generated action name, which the calls below look
            // the action up by.
            var command = (String)this._service.Call("createProfileCommand", this.Ids(application, profile, new { actionName = "DefaultMac___alttab", parameterName = "p1", displayName = "My command", description = "d", groupName = "Group", superGroupName = "Super" }));
            var action = this._service.Call("getProfileAction", this.Ids(application, profile, new { actionName = command }));
            Assert.Equal("My command", (String)action["DisplayName"]);
            // The command keeps the action it was made from as TemplateActionName.
            Assert.Equal("DefaultMac___alttab", (String)action["TemplateActionName"]);

            // Macros are described in the request's data with PascalCase names, not in its
            // parameters.
            var macro = (String)this._service.Call("createMacroCommand", this.Ids(application, profile), new { DisplayName = "My macro", GroupName = "Macros" });
            var macros = this._service.Call("getMacroList", this.Ids(application, profile));
            Assert.Contains(macros["MacroCommands"], m => (String)m["Name"] == macro && (String)m["DisplayName"] == "My macro");

            // A multi-state macro takes its states as an array in the data.
            var multi = (String)this._service.Call("createMacroMultiCommand", this.Ids(application, profile), new { DisplayName = "My multi-action", GroupName = "Macros", States = new[] { new { Name = "On" }, new { Name = "Off" } } });
            var multiAction = this._service.Call("getMacro", this.Ids(application, profile, new { macroName = multi }));
            Assert.True((Boolean)multiAction["IsMultiState"]);
            // The states come back in the order they were given.
            Assert.Equal(new[] { "On", "Off" }, multiAction["States"].Select(state => (String)state["Name"]));

            // Moving the command to another group must show in the command's GroupName.
            Assert.True((Boolean)this._service.Call("moveProfileCommand", this.Ids(application, profile, new { actionName = command, groupName = "Moved" })));
            Assert.Equal("Moved", (String)this._service.Call("getProfileAction", this.Ids(application, profile, new { actionName = command }))["GroupName"]);

            // All three items must be saved in the profile file.
            var file = File.ReadAllText(this.ProfileFile(application, profile));
            Assert.Contains("My command", file);
            Assert.Contains("My macro", file);
            Assert.Contains("My multi-action", file);
        }

        [Fact]
        public void ProfileActionsAndGroups_AreMovedRenamedAndDeleted()
        {
            var (application, profile) = this.CreateApplication("cfgtest-groups.app", "Groups");

            // A profile action made from an action-editor template comes back with its template and values.
            var created = this._service.Call("createProfileAction", this.Ids(application, profile, new { templateActionName = "DefaultMac___ExecuteAppleScript", displayName = "Script", description = "d", groupName = "Scripts" }), new Dictionary<String, String> { ["applescript-filepath"] = "/tmp/cfgtest.scpt" }).Single();
            Assert.Equal("DefaultMac___ExecuteAppleScript", (String)created["TemplateActionName"]);
            Assert.Equal("/tmp/cfgtest.scpt", (String)created["ActionParameters"]["applescript-filepath"]);
            var action = (String)created["Name"];
            // moveProfileAction also answers a list with the moved action.
            Assert.Equal("Moved", (String)this._service.Call("moveProfileAction", this.Ids(application, profile, new { actionName = action, groupName = "Moved" })).Single()["GroupName"]);
            // The new group name is looked for as a quoted JSON string in the saved file.
            Assert.Contains("\"Moved\"", File.ReadAllText(this.ProfileFile(application, profile)));
            Assert.True((Boolean)this._service.Call("deleteProfileAction", this.Ids(application, profile, new { actionName = action })));
            // The test expects the script action to have been the only profile action under the
            // "Desktop" super group, so none is left after deleting it.
            Assert.Empty(this._service.Call("getProfileActions", this.Ids(application, profile, new { superGroupName = "Desktop" }))["ProfileActions"]);

            // The default plugin's commands belong to its super group.
            var ids = this.Ids(application, profile, new { superGroupName = "Desktop" });
            var kept = (String)this._service.Call("createProfileCommand", new JObject(ids) { ["actionName"] = "DefaultMac___alttab", ["parameterName"] = "p1", ["displayName"] = "Kept", ["description"] = "d", ["groupName"] = "Old" });
            var deleted = (String)this._service.Call("createProfileCommand", new JObject(ids) { ["actionName"] = "DefaultMac___alttab", ["parameterName"] = "p2", ["displayName"] = "Deleted", ["description"] = "d", ["groupName"] = "Old" });
            // Renaming the group moves every command in it; "Kept" then reports "New".
            Assert.True((Boolean)this._service.Call("renameProfileCommandGroup", new JObject(ids) { ["groupName"] = "Old", ["newName"] = "New" }));
            Assert.Equal("New", (String)this._service.Call("getProfileAction", this.Ids(application, profile, new { actionName = kept }))["GroupName"]);
            Assert.True((Boolean)this._service.Call("deleteProfileCommand", this.Ids(application, profile, new { actionName = deleted })));
            // A deleted command is no longer found: getProfileAction answers BadParameter.
            Assert.Equal((Int32)ZalbevanErrorCodes.BadParameter, (Int32)this._service.Send("getProfileAction", this.Ids(application, profile, new { actionName = deleted }))["ErrorCode"]);
            // Deleting the group deletes the commands still in it, so "Kept" fails as well.
            Assert.True((Boolean)this._service.Call("deleteProfileCommandGroup", new JObject(ids) { ["groupName"] = "New" }));
            Assert.True((Boolean)this._service.Send("getProfileAction", this.Ids(application, profile, new { actionName = kept }))["Failed"]);

            // The macro is made in "Macros" so the group rename and delete below apply to it.
            var macro = (String)this._service.Call("createMacroCommand", this.Ids(application, profile), new { DisplayName = "Grouped macro", GroupName = "Macros" });
            Assert.True((Boolean)this._service.Call("renameMacroGroup", this.Ids(application, profile, new { oldName = "Macros", newName = "Renamed macros" })));
            // After the rename the list holds the new group name alone.
            Assert.Equal(new[] { "Renamed macros" }, this._service.Call("getMacroList", this.Ids(application, profile))["MacroGroups"].Values<String>());
            Assert.True((Boolean)this._service.Call("deleteMacroGroup", this.Ids(application, profile, new { groupName = "Renamed macros" })));
            // Deleting the macro group also deletes its macros.
            Assert.Empty(this._service.Call("getMacroList", this.Ids(application, profile))["MacroCommands"]);

            // Neither the command of the deleted group nor the macro of the deleted macro group
            // may remain in the file.
            var file = File.ReadAllText(this.ProfileFile(application, profile));
            Assert.DoesNotContain(kept, file);
            Assert.DoesNotContain(macro, file);
        }

        [Fact]
        public void ProfileActionsAndMacros_AreCopiedAndPastedIntoAnotherProfile()
        {
            var (application, profile) = this.CreateApplication("cfgtest-paste.app", "Source");
            // The duplicate is made before any actions, so whatever the target holds below got
            // there by pasting.
            var target = (String)this._service.Call("duplicateApplicationProfile", this.Ids(application, profile, new { displayName = "Target", description = "t" }));

            var command = (String)this._service.Call("createProfileCommand", this.Ids(application, profile, new { actionName = "DefaultMac___alttab", parameterName = "p1", displayName = "Copied command", description = "d", groupName = "Group", superGroupName = "Super" }));
            // The colour is set before the copy; the checks below look only at the display name
            // reaching the target.
            Assert.True((Boolean)this._service.Call("setProfileActionColor", this.Ids(application, profile, new { actionName = command, color = 4278190335u })));
            // The names to copy go in the data; the operation parameter says whether it is a copy
            // or a cut.
            Assert.True((Boolean)this._service.Call("copyProfileActions", this.Ids(application, profile, new { operation = "Copy" }), new[] { command }));
            Assert.True((Boolean)this._service.Call("canPasteProfileActions", this.Ids(application, target, new { superGroupName = "Super" })));
            // The paste answers the super groups it changed.
            Assert.Contains("Super", this._service.Call("pasteProfileActions", this.Ids(application, target, new { superGroupName = "Super", groupName = "Pasted" }))["ModifiedSuperGroupNames"].Values<String>());
            Assert.Contains("Copied command", this._service.Call("getProfileActions", this.Ids(application, target, new { superGroupName = "Super" })).ToString());
            Assert.Contains("Copied command", File.ReadAllText(this.ProfileFile(application, target)));

            // A cut moves its item: out of the profile into the other one, or into the new group of the same
            // profile; a copied group lands under the target group.
            JToken Find(String profileName, String displayName) => this._service.Call("getProfileActions", this.Ids(application, profileName, new { superGroupName = "Desktop" }))["ProfileActions"].SingleOrDefault(item => (String)item["DisplayName"] == displayName);
            // Three text actions in the one group "Texts", each carrying its own text as its
            // "text" value.
            foreach (var text in new[] { "Cut text", "Moved text", "Grouped text" })
            {
                this._service.Call("createProfileAction", this.Ids(application, profile, new { templateActionName = "Generic___sendtext", displayName = text, description = "d", groupName = "Texts" }), new Dictionary<String, String> { ["text"] = text });
            }

            this._service.Call("copyProfileActions", this.Ids(application, profile, new { operation = "Cut" }), new[] { (String)Find(profile, "Cut text")["Name"] });
            this._service.Call("pasteProfileActions", this.Ids(application, target, new { superGroupName = "Desktop", groupName = "Cut" }));
            // Find gives null for the source, so the ?[] lookup answers null there and "Cut" for
            // the target.
            Assert.Equal(new[] { null, "Cut" }, new[] { (String)Find(profile, "Cut text")?["GroupName"], (String)Find(target, "Cut text")?["GroupName"] });
            // A cut pasted into the same profile acts as a move to the new group.
            this._service.Call("copyProfileActions", this.Ids(application, profile, new { operation = "Cut" }), new[] { (String)Find(profile, "Moved text")["Name"] });
            this._service.Call("pasteProfileActions", this.Ids(application, profile, new { superGroupName = "Desktop", groupName = "Moved" }));
            Assert.Equal("Moved", (String)Find(profile, "Moved text")["GroupName"]);
            // The whole "Texts" group is copied, with "Grouped text" still in it.
            this._service.Call("copyProfileActionGroup", this.Ids(application, profile, new { superGroupName = "Desktop", groupName = "Texts", operation = "Copy" }));
            this._service.Call("pasteProfileActions", this.Ids(application, target, new { superGroupName = "Desktop", groupName = "Group pasted" }));
            // A copied group is nested under the target group, and the names are joined with
            // "###".
            Assert.Equal("Group pasted###Texts", (String)Find(target, "Grouped text")["GroupName"]);
            // A cut onto a name the target already holds (the copied group's item) leaves the source all the same.
            this._service.Call("copyProfileActions", this.Ids(application, profile, new { operation = "Cut" }), new[] { (String)Find(profile, "Grouped text")["Name"] });
            this._service.Call("pasteProfileActions", this.Ids(application, target, new { superGroupName = "Desktop", groupName = "Cut again" }));
            // Find on the source must come back empty.
            Assert.Null(Find(profile, "Grouped text"));

            var macro = (String)this._service.Call("createMacroCommand", this.Ids(application, profile), new { DisplayName = "Copied macro", GroupName = "Macros" });
            // copyMacro puts the macro on the service's clipboard, and getCopiedMacro reads it
            // from there.
            Assert.True((Boolean)this._service.Call("copyMacro", this.Ids(application, profile, new { macroName = macro })));
            Assert.Equal("Copied macro", (String)this._service.Call("getCopiedMacro")["DisplayName"]);

            // pasteMacro answers the new macro's name in the target.
            var pasted = (String)this._service.Call("pasteMacro", this.Ids(application, target, new { groupName = "Pasted" }));
            var macros = this._service.Call("getMacroList", this.Ids(application, target));
            Assert.Contains(macros["MacroCommands"], m => (String)m["Name"] == pasted && (String)m["DisplayName"] == "Copied macro");
            Assert.Contains("Copied macro", File.ReadAllText(this.ProfileFile(application, target)));

            // A macro is copied by the name and super group that the profile's actions list gives it, alone and with its group.
            var listed = this._service.Call("getProfileActions", this.Ids(application, profile, new { superGroupName = "" }))["Macros"].Single();
            // The listed name and super group are enough to copy the macro with
            // copyProfileActions.
            this._service.Call("copyProfileActions", this.Ids(application, profile, new { operation = "Copy" }), new[] { (String)listed["Name"] });
            this._service.Call("pasteProfileActions", this.Ids(application, target, new { superGroupName = (String)listed["SuperGroupName"], groupName = "Listed" }));
            // The macro's group is copied by the same super group, with "Macros" as the group
            // name.
            this._service.Call("copyProfileActionGroup", this.Ids(application, profile, new { superGroupName = (String)listed["SuperGroupName"], groupName = "Macros", operation = "Copy" }));
            this._service.Call("pasteProfileActions", this.Ids(application, target, new { superGroupName = (String)listed["SuperGroupName"], groupName = "Listed group" }));
            // The target's macros of that super group come from pasteMacro ("Pasted"), the single
            // copy ("Listed") and the group copy ("Listed group###Macros"); sorted by ordinal
            // order, the shorter "Listed" comes first.
            Assert.Equal(new[] { "Listed", "Listed group###Macros", "Pasted" }, this._service.Call("getProfileActions", this.Ids(application, target, new { superGroupName = "" }))["Macros"].Where(item => (String)item["SuperGroupName"] == (String)listed["SuperGroupName"]).Select(item => (String)item["GroupName"]).OrderBy(name => name, StringComparer.Ordinal));
        }

        [Fact]
        public void CutMacro_IsPastedIntoAnotherProfileAndBack()
        {
            var (application, profile) = this.CreateApplication("cfgtest-cutmacro.app", "Source");
            var target = (String)this._service.Call("duplicateApplicationProfile", this.Ids(application, profile, new { displayName = "Target", description = "t" }));
            // The macro starts in the source profile only; the target is a duplicate taken before
            // it was made.
            var macro = (String)this._service.Call("createMacroCommand", this.Ids(application, profile), new { DisplayName = "Cut macro", GroupName = "Macros" });
            Assert.True((Boolean)this._service.Call("copyMacro", this.Ids(application, profile, new { macroName = macro })));

            // The cut takes the macro out of its profile; the clipboard keeps it for a second paste.
            var pasted = (String)this._service.Call("pasteMacros", this.Ids(application, target, new { groupName = "Pasted", sameGroup = true })).Single();
            Assert.Equal(pasted, (String)this._service.Call("getMacroList", this.Ids(application, target))["MacroCommands"].Single()["Name"]);
            // The source must now hold no macro at all.
            Assert.Empty(this._service.Call("getMacroList", this.Ids(application, profile))["MacroCommands"]);
            // The second paste goes back into the source, into a group named "Back".
            var back = (String)this._service.Call("pasteMacros", this.Ids(application, profile, new { groupName = "Back", sameGroup = true })).Single();
            Assert.Equal(back, (String)this._service.Call("getMacroList", this.Ids(application, profile))["MacroCommands"].Single()["Name"]);
        }

        [Fact]
        public void ActionColoursMetadataImagesAndIcons_AreSetAndReadBack()
        {
            var (application, profile) = this.CreateApplication("cfgtest-icons.app", "Icons");
            // A command with no group, used to hold the colour, metadata, image and icons below.
            var command = (String)this._service.Call("createProfileCommand", this.Ids(application, profile, new { actionName = "DefaultMac___alttab", parameterName = "p1", displayName = "Coloured", description = "d" }));

            Assert.True((Boolean)this._service.Call("setProfileActionColor", this.Ids(application, profile, new { actionName = command, color = 4278190335u })));
            // The same value written by setProfileActionColor must come back unchanged.
            Assert.Equal(4278190335u, (UInt32)this._service.Call("getProfileActionColor", this.Ids(application, profile, new { actionName = command })));
            // Metadata is stored under a name, with its content given as the data.
            Assert.True((Boolean)this._service.Call("setProfileActionMetadata", this.Ids(application, profile, new { actionName = command, metadataName = "note" }), new { text = "hello" }));
            Assert.Equal("hello", (String)this._service.Call("getProfileActionMetadata", this.Ids(application, profile, new { actionName = command, metadataName = "note" }))["text"]);
            var palette = this._service.Call("getRgbColorPalette");
            Assert.NotEmpty(palette["NormalColors"]);
            // The palette's Count must equal the number of its normal colours.
            Assert.Equal(palette["NormalColors"].Count(), (Int32)palette["Count"]);

            // The action image takes the same base64 text that getProfileActionImage returns.
            Assert.True((Boolean)this._service.Call("setProfileActionImage", this.Ids(application, profile, new { actionName = command, image = RedSquarePng })));
            Assert.Equal(RedSquarePng, (String)this._service.Call("getProfileActionImage", this.Ids(application, profile, new { actionName = command })));
            // The action's current icon description is the starting point for drawing and for the
            // icons set below.
            var icon = this._service.Call("getActionIcon", this.Ids(application, profile, new { actionName = command }))["Icon"];
            // Drawn with a red image on its upper half, the icon shows the image there and its background colour beside it.
            var drawn = (JObject)icon.DeepClone();
            ((JArray)drawn["Items"]).Add(new JObject { ["itemType"] = "image", ["width"] = 1, ["height"] = 0.5, ["image"] = RedSquarePng });
            // The width and height of the image are given as parameters; the icon description goes
            // in the data.
            var rendered = this._service.Call("renderActionIcon", new { width = 80, height = 80 }, drawn);
            // The rendered image comes back as base64 in Data, with its size alongside.
            Assert.Equal(80, (Int32)rendered["Width"]);
            using (var pixels = SkiaSharp.SKBitmap.Decode(Convert.FromBase64String((String)rendered["Data"])))
            {
                // Pixel (40, 20) is at the horizontal middle of the upper half of the 80x80 image;
                // pixel (2, 20) is at the left edge of the same row and must show the icon's
                // background colour.
                Assert.Equal((SkiaSharp.SKColors.Red, new SkiaSharp.SKColor((UInt32)icon["BackgroundColor"])), (pixels.GetPixel(40, 20), pixels.GetPixel(2, 20)));
            }

            // The action's own icons (one per state for a multi-state one) are kept in the profile's icon folder, which goes with the last.
            icon["BackgroundColor"] = 4278255360u;
            // The icon with its changed background is stored as the action's own icon.
            Assert.True((Boolean)this._service.Call("setActionIcon", this.Ids(application, profile, new { actionName = command }), icon));
            Assert.Equal(4278255360u, (UInt32)this._service.Call("getActionIcon", this.Ids(application, profile, new { actionName = command }))["Icon"]["BackgroundColor"]);
            // The data maps each state name to its icon; both states get the same icon here.
            Assert.True((Boolean)this._service.Call("setMultiStateActionIcons", this.Ids(application, profile, new { actionName = command }), new JObject { ["On"] = icon, ["Off"] = icon }));
            var iconDirectory = Path.Combine(this.ProfileDirectory(application, profile), "ActionIcons");
            // Sorted by ordinal order the plain name comes first, and "~~~Off" precedes "~~~On"
            // because 'f' sorts before 'n'.
            Assert.Equal(new[] { command, command + "~~~Off", command + "~~~On" }, Directory.GetFiles(iconDirectory).Select(Path.GetFileNameWithoutExtension).OrderBy(name => name, StringComparer.Ordinal));
            // The icon folder stays while the action's own icon is still there; deleting that last
            // one removes the folder.
            Assert.True((Boolean)this._service.Call("deleteMultiStateActionIcons", this.Ids(application, profile, new { actionName = command })));
            Assert.True((Boolean)this._service.Call("deleteActionIcon", this.Ids(application, profile, new { actionName = command })));
            Assert.False(Directory.Exists(iconDirectory));

            // The action's colour is kept by its decimal value in some file of the profile folder
            // after the icons are gone.
            Assert.Contains(Directory.GetFiles(this.ProfileDirectory(application, profile), "*", SearchOption.AllDirectories), path => File.ReadAllText(path).Contains("4278190335"));
        }

        [Fact]
        public void Settings_ServiceExtendedDeviceLanguageAndMessageCentre()
        {
            // Service settings are sent by name with string values, and getServiceState reports
            // them.
            Assert.True((Boolean)this._service.Call("setServiceSettings", new { settingName = "alwaysShowEncoderPage", settingValue = "true" }));
            Assert.True((Boolean)this._service.Call("getServiceState")["AlwaysShowEncoderPage"]);
            // Extended device settings take string values but are read back as numbers.
            Assert.True((Boolean)this._service.Call("setExtendedDeviceSettings", new { settingName = "displayBrightness", settingValue = "55" }));
            Assert.Equal(55, (Int32)this._service.Call("getExtendedDeviceSettings")["DisplayBrightness"]);
            // Resetting for ZalbevanCt fails, and the error message names that device type.
            Assert.Contains("ZalbevanCt", (String)this._service.Send("resetExtendedDeviceSettings", data: new[] { "ZalbevanCt" })["ErrorMessage"]);
            // Resetting for Zalbevan7 must change the brightness from the 55 set above.
            Assert.True((Boolean)this._service.Call("resetExtendedDeviceSettings", data: new[] { "Zalbevan7" }));
            Assert.NotEqual(55, (Int32)this._service.Call("getExtendedDeviceSettings")["DisplayBrightness"]);
            Assert.True((Boolean)this._service.Call("setCurrentLanguage", new { language = "en-US" }));
            Assert.Contains("en-US", this._service.Call("getCurrentPluginLanguage", new { pluginName = "DefaultMac" })["SupportedLanguages"].Values<String>());
            // The request itself succeeds; only its answer's Success flag is false for de-DE.
            Assert.False((Boolean)this._service.Call("setCurrentPluginLanguage", new { pluginName = "DefaultMac", language = "de-DE" })["Success"]);
            Assert.True((Boolean)this._service.Call("setCurrentPluginLanguage", new { pluginName = "DefaultMac", language = "en-US" })["Success"]);
            // The plugin's language choice is saved to exactly one PluginLanguages.json under the
            // data directory.
            Assert.Contains("DefaultMac", File.ReadAllText(this._service.DataFiles("PluginLanguages.json").Single()));

            // A package URL without its version is refused: an item of the message centre, told to the client, which removes it.
            Assert.True((Boolean)this._service.Call("processZalbevanUrl", new { url = "zalbevan://install/package:plugin" }));
            // The added item's name is taken from the pushed event and then looked up in the list.
            var item = (String)this._service.NextEvent("messageCenterItemAdded")["Data"]["Name"];
            // The item's message is the service's text for URL arguments that are not valid.
            Assert.Equal(CommonStrings.UrlArgumentsNotValid, (String)this._service.Call("getMessageCenterItems").Single(i => (String)i["Name"] == item)["Message"]);
            Assert.True((Boolean)this._service.Call("removeMessageCenterItem", new { id = item }));
            Assert.DoesNotContain(this._service.Call("getMessageCenterItems"), i => (String)i["Name"] == item);

            // An unknown setting name gives InvalidParameter.
            var failed = this._service.Send("setServiceSettings", new { settingName = "noSuchSetting", settingValue = "1" });
            Assert.Equal((Int32)ZalbevanErrorCodes.InvalidParameter, (Int32)failed["ErrorCode"]);
            // Device settings for an unknown device fail, and the message names the device id.
            var noDevice = this._service.Send("setDeviceSettings", new { deviceId = "no-such-device" }, new { backlightLevel = 3 });
            Assert.True((Boolean)noDevice["Failed"]);
            Assert.Contains("no-such-device", (String)noDevice["ErrorMessage"]);
        }

        /// <summary>
        /// The bundle name also serves as the application's display name; the code takes the
        /// application's name to be the bundle name in lower case.
        /// </summary>
        private (String Application, String Profile) CreateApplication(String bundleName, String profileDisplayName, String deviceType = DeviceType)
        {
            var profile = (String)this._service.Call("createNewApplicationProfile", new { deviceType, processOrBundleName = bundleName, applicationDisplayName = bundleName, profileDisplayName });
            // Every later call relies on the generated profile name, so an empty one stops the
            // test here.
            Assert.False(String.IsNullOrEmpty(profile));
            return (bundleName.ToLowerInvariant(), profile);
        }

        /// <summary>
        /// Adds deviceType, applicationName and profileName to any extra parameters; Merge lets a
        /// value in more replace one of these, and deviceType is always DeviceType unless more
        /// overrides it.
        /// </summary>
        private JObject Ids(String application, String profile, Object more = null)
        {
            var ids = new JObject { ["deviceType"] = DeviceType, ["applicationName"] = application, ["profileName"] = profile };
            if (more != null)
            {
                ids.Merge(JObject.FromObject(more));
            }

            return ids;
        }

        /// <summary>
        /// Single throws unless exactly one application of DeviceType has that name.
        /// </summary>
        private JToken FindApplication(String application)
            => this._service.Call("getApplicationList", new { deviceType = DeviceType }).Single(item => (String)item["Name"] == application);

        /// <summary>
        /// Always under DeviceType; Zalbevan70 paths are built by hand in their tests.
        /// </summary>
        private String ApplicationDirectory(String application)
            => Path.Combine(this._service.DataDirectory, "Applications", DeviceType, application);

        /// <summary>
        /// A profile's folder, which is removed as a whole when the profile is deleted.
        /// </summary>
        private String ProfileDirectory(String application, String profile)
            => Path.Combine(this.ApplicationDirectory(application), "Profiles", profile);

        /// <summary>
        /// The profile file that tests parse as JSON or search as text to confirm what the service
        /// saved.
        /// </summary>
        private String ProfileFile(String application, String profile)
            => Path.Combine(this.ProfileDirectory(application, profile), "ProfileInfo.json");
    }
}
