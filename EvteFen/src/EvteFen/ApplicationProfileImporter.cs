/*
 * Converts a zipped layout file holding a single .qlf XML configuration into an ApplicationProfile
 * for a given device. Through TryParseLayoutFile it can instead read only the header attributes of
 * the file's Profile element. A full import runs on a fresh importer instance: the XML is loaded
 * into a PluginConfiguration2, and macro commands and adjustments are copied with their action
 * strings prefixed. The fixed Round and Square pages, plus the workspaces and the touch, encoder
 * and wheel pages of each non-Home mode, are then rebuilt in a ProfileLayout20. While pages are
 * rebuilt, old page-switching action strings are mapped to strings naming the new workspaces and
 * pages, and once the whole layout exists those mappings are applied to the layout, the macro
 * commands and the macro adjustments.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml;

    public class ApplicationProfileImporter
    {
        /// <summary>
        /// Maps an action string that names a page or workspace by its imported name to the string
        /// naming its rebuilt counterpart; filled only by AddReplacement during ImportLayout20 and
        /// read only by TryGetReplacement.
        /// </summary>
        private readonly DictionaryNoCase<String> _replacements;   // Replace all action names and parameters with unique values
        /// <summary>
        /// Parsed configuration set by ImportProfile; every import helper reads from it, so none
        /// may run before LoadXml succeeds.
        /// </summary>
        private PluginConfiguration2              _conf;
        private DeviceType                        _deviceType;
        /// <summary>
        /// Running count of replacements; reset at the start of each top-level ApplyReplacements
        /// overload and only incremented by the lower-level helpers, so each trace reports the
        /// count for one target.
        /// </summary>
        private Int32                             _replacementMade;
        /// <summary>
        /// Prefix passed to every action string built here; it must be set before macros or pages
        /// are imported because all MakeActionString calls and macro copies read it.
        /// </summary>
        private String                            _adjusmentActionPrefix;

        /// <summary>
        /// Private so that each import goes through GetProfileFromConfigurationXml and gets its own
        /// empty replacement table and state.
        /// </summary>
        private ApplicationProfileImporter()
        {
            this._replacements = new DictionaryNoCase<String>();
        }

        /// <summary>
        /// Reads only the header of a layout file: the attributes of its single Profile element,
        /// with an empty mode list and no flags. Returns false, leaving the profile null, if the
        /// archive yields no XML, the XML fails to load, or there is not exactly one Profile
        /// element.
        /// </summary>
        public static Boolean TryParseLayoutFile(String layoutFilePath, out ApplicationProfile applicationProfile)
        {
            String xml;

            applicationProfile = null;

            Tracer.Trace("Parsing layout file '" + layoutFilePath + "'");

            // Parse Zip
            xml = GetLayoutFileXml(layoutFilePath);

            if (String.IsNullOrEmpty(xml))
            {
                return false;
            }

            try
            {
                XmlDocument doc = new XmlDocument();

                doc.LoadXml(xml);

                XmlNodeList nodes = doc.GetElementsByTagName("Profile");
                if (nodes.Count != 1)
                {
                    Tracer.Trace("Layout import failed: invalid number of configuration files");
                    return false;
                }

                XmlNode node = nodes[0];

                // The device attribute is chosen by the running platform (winDevice on Windows,
                // macDevice otherwise) and lowercased; an absent attribute leaves platform null
                // through the null-conditional call.
                String platform = FromXmlAttributeValue(node, Helpers.IsWindows() ? "winDevice" : "macDevice")?.ToLower();

                applicationProfile = new ApplicationProfile
                    (
                        FromXmlAttributeValue(node, "osVersion"),
                        FromXmlAttributeValue(node, "version"),
                        node.FromXmlDeviceTypeAttribute("deviceType"),
                        platform,
                        FromXmlAttributeValue(node, "applicationName"),
                        Array.Empty<ApplicationMode>(),
                        ApplicationProfileFlags.None
                    );
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Layout import failed: exception reading XML " + layoutFilePath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Full import for the given device; returns true only when a profile was built. The
        /// exception ImportProfile throws for an unsupported device is not caught here and reaches
        /// the caller.
        /// </summary>
        public static Boolean TryImportLayoutFile(String layoutFilePath, DeviceType deviceType, out ApplicationProfile applicationProfile)
        {
            String xml;

            applicationProfile = null;

            Tracer.Trace("Importing layout file '" + layoutFilePath + "'");

            // Parse Zip
            xml = GetLayoutFileXml(layoutFilePath);

            if (String.IsNullOrEmpty(xml))
            {
                return false;
            }

            // Import profile
            applicationProfile = GetProfileFromConfigurationXml(xml, deviceType);

            return applicationProfile != null;
        }

        /// <summary>
        /// Accepts an archive only if it lists exactly one entry and that entry's name ends in
        /// .qlf; otherwise it traces and returns null, which both callers treat as failure. The
        /// entry's text is returned as the XML.
        /// </summary>
        private static String GetLayoutFileXml(String layoutFilePath)
        {
            var names = ZipHelpers.GetFileNames(layoutFilePath);

            if (names == null || names.Count != 1)
            {
                Tracer.Trace("Layout import failed: invalid number of configuration files");
                return null;
            }

            if (!names[0].EndsWithNoCase(".qlf"))
            {
                Tracer.Trace("Layout import failed: invalid number of configuration files");
                return null;
            }

            return ZipHelpers.ExtractTextFile(layoutFilePath, names[0]);
        }

        private static ApplicationProfile GetProfileFromConfigurationXml(String xml, DeviceType deviceType)
        {
            // A new instance per call keeps the replacements and prefix of one import out of the
            // next.
            ApplicationProfileImporter importer = new ApplicationProfileImporter();
            return importer.ImportProfile(xml, deviceType);
        }

        private ApplicationProfile ImportProfile(String xml, DeviceType deviceType)
        {
            this._conf = new PluginConfiguration2();
            // A failed load returns null before any state other than _conf has been set.
            if (!this._conf.LoadXml(xml))
            {
                Tracer.Warning("Profile import failed: Exception processing XML configuration");
                return null;
            }

            this._deviceType = deviceType;

            // Create new profile
            ApplicationProfile profile = new ApplicationProfile();
            profile.Name = Helpers.NewGuid();                                  // Guid String + display name == unique
            // A null display name becomes ---.
            profile.DisplayName = this._conf.PluginInfo.DisplayName ?? "---";
            profile.DeviceType = deviceType;
            profile.NativePluginName = this._conf.PluginInfo.Name;
            // The macro copies below read this prefix, so it must be set before
            // ImportMacroCommands and ImportMacroAdjustments run. When profile.HasNativePlugin is
            // true it is the plugin name, otherwise the new GUID profile name.
            this._adjusmentActionPrefix = profile.HasNativePlugin ? this._conf.PluginInfo.Name : profile.Name;

            // Handle encoders
            profile.SetLayout(SupportedDevices.CreateProfileLayout(deviceType, null, profile.ProfileFlags));

            // Handle DNA functions
            profile.MacroCommands = this.ImportMacroCommands();
            profile.MacroAdjustments = this.ImportMacroAdjustments();

            // This check runs after the layout and macros have been built; an unsupported device
            // throws rather than returning null.
            if (!SupportedDevices.IsDeviceSupported(deviceType))
            {
                throw SupportedDevices.GetNotSupportedException(deviceType, "Attempt to import unsupported device");
            }

            // Clean replacement hash table
            this._replacements.Clear();

            // Fix Round and Squre for Studio
            this.ImportLayout20((profile.Layout as ProfileLayout20));

            // Apply replacements to Layout
            this.ApplyReplacements((profile.Layout as ProfileLayout20));

            // Apply replacements to commands
            this.ApplyReplacements(profile.MacroCommands);

            // Apply replacements to adjustments
            this.ApplyReplacements(profile.MacroAdjustments);

            // All three targets have now been rewritten with the same table. Because mappings are
            // applied only after ImportLayout20 finishes, an action pointing to a page built later
            // in the loop is still replaced.
            return profile;
        }

        /// <summary>
        /// Applies layout changes and references to work with Studio.
        /// Import Round and Squre as separated pages. Creates references.
        /// </summary>
        /// <param name="profileLayout20">Data structure where to import</param>
        private void ImportLayout20(ProfileLayout20 profileLayout20)
        {
            // Import legacy pages
            this.ImportFnPage(profileLayout20.RoundPage, this._conf.RoundPage);
            // Both fixed pages are filled from the legacy pages before the dynamic modes; their
            // actions are rewritten later in ApplyReplacements like any other page.
            this.ImportFnPage(profileLayout20.SquarePage, this._conf.SquarePage);

            // Create replacements names
            foreach (var pluginLayout in this._conf.PluginLayouts)
            {
                // The Home mode is skipped entirely, so none of its workspaces or pages are
                // imported or given replacements.
                if (pluginLayout.PluginModeName.EqualsNoCase(ServiceStrings.HomeModeName))
                {
                    continue;
                }

                // Fixed
                var modeName = pluginLayout.PluginModeName;

                // Create Layout Mode
                var layoutMode20 = SupportedDevices.CreateProfileLayoutMode(this._deviceType, modeName);

                // Create import table
                var touchPages = this.ImportTouchPages(pluginLayout);
                // Each table holds every page of its kind in this mode, keyed by imported name.
                // Workspaces then pick pages from it by name, so a page no workspace lists is
                // never added, and a listed name with no page is silently skipped.
                var encoderPages = this.ImportEncoderPages(pluginLayout);
                var wheelPages = this.ImportWheelPages(pluginLayout);

                // Add layout mode to profile
                profileLayout20.AddLayoutMode(layoutMode20);

                // Add all workspaces to new layout mode
                foreach (var workspace in pluginLayout.Workspaces)
                {
                    // Create new workspace
                    var profileLayoutWorkspace20 = new ProfileLayoutWorkspace20()
                    {
                        DisplayName = workspace.DisplayName,
                    };

                    // Maps switching to the old workspace onto switching to the new one. Example:
                    // mode Edit, workspace ws1 and new workspace name N map the PageSwitch string
                    // for Edit-ws1 to the one for Edit-N. The new name is read here, before
                    // AddWorkspace is called.
                    this.AddReplacement(
                        this.MakeActionString("PageSwitch", modeName + "-" + workspace.Name),
                        this.MakeActionString("PageSwitch", modeName + "-" + profileLayoutWorkspace20.Name));

                    // Commit changes to Studio profile (initialize ProfileLayoutWorkspace20)
                    profileLayout20.AddWorkspace(modeName, profileLayoutWorkspace20);

                    // Populate all controls

                    // Touch controls
                    foreach (var touchPageName in workspace.TouchPages)
                    {
                        // Try to find it in the dictionary
                        if (touchPages.TryGetValue(touchPageName, out var profileLayoutButtonPage))
                        {
                            // Add page to the Studio profile
                            profileLayout20.AppendTouchPage(modeName, profileLayoutWorkspace20.Name, profileLayoutButtonPage);

                            // Add new replacement
                            this.AddReplacement(
                                this.MakeActionString("BackToPage", touchPageName),
                                this.MakeActionString("BackToPage", modeName + "-" + profileLayoutWorkspace20.Name + "-" + profileLayoutButtonPage.Name));
                        }
                    }

                    // Encoder controls
                    foreach (var encoderPageName in workspace.EncoderPages)
                    {
                        // Try to find it in the dictionary
                        if (encoderPages.TryGetValue(encoderPageName, out var profileLayoutEncoderPage))
                        {
                            // Add page to the Studio profile
                            profileLayout20.AddEncoderPage(modeName, profileLayoutWorkspace20.Name, profileLayoutEncoderPage, -1);

                            // Add new replacement
                            this.AddReplacement(
                                this.MakeActionString("SwitchToKeypad", encoderPageName),
                                this.MakeActionString("SwitchToKeypad", modeName + "-" + profileLayoutWorkspace20.Name + "-" + profileLayoutEncoderPage.Name));
                        }
                    }

                    // Wheel controls
                    foreach (var wheelPageName in workspace.WheelPages)
                    {
                        // Try to find it in the dictionary
                        if (wheelPages.TryGetValue(wheelPageName, out var profileLayoutWheelPage))
                        {
                            // Add page to the Studio profile
                            profileLayout20.AddWheelPage(modeName, profileLayoutWorkspace20.Name, profileLayoutWheelPage, -1);

                            // Add new replacement
                            this.AddReplacement(
                                this.MakeActionString("SwitchToTouchWheel", wheelPageName),
                                this.MakeActionString("SwitchToTouchWheel", modeName + "-" + profileLayoutWorkspace20.Name + "-" + profileLayoutWheelPage.Name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies data from source to destination
        /// </summary>
        /// <param name="destPage">Round or Square page to fill</param>
        /// <param name="sourcePage">Legacy page to copy from</param>
        private void ImportFnPage(ProfileLayoutButtonPage destPage, PluginLayout2FnPage sourcePage)
        {
            // Runs to the source's ItemsCount and indexes the destination by the same position, so
            // the destination page must have at least that many controls; both the plain and the
            // Fn command of each slot are converted.
            for (var i = 0; i < sourcePage.ItemsCount; i++)
            {
                var control = destPage.Controls[i];
                control.PressAction = this.MakeActionString(sourcePage.Commands[i]);
                control.FnPressAction = this.MakeActionString(sourcePage.CommandsFn[i]);
            }
        }

        private DictionaryNoCase<ProfileLayoutButtonPage> ImportTouchPages(PluginLayout2 importLayout)
        {
            ProfileLayoutButtonPage travelPage;

            DictionaryNoCase<ProfileLayoutButtonPage> names = new DictionaryNoCase<ProfileLayoutButtonPage>();

            foreach (var page in importLayout.TouchPages)
            {
                // Page size and display name are taken from the imported page; each control's
                // press action is its command converted with the prefix.
                travelPage = new ProfileLayoutButtonPage(page.ItemsCount, page.DisplayName);

                for (var i = 0; i < page.ItemsCount; i++)
                {
                    travelPage.Controls[i].PressAction = this.MakeActionString(page.Commands[i]);
                }

                // The page's imported name is the key that workspaces look it up by in
                // ImportLayout20.
                names.Add(page.Name, travelPage);
            }

            return names;
        }

        private DictionaryNoCase<ProfileLayoutEncoderPage> ImportEncoderPages(PluginLayout2 importLayout)
        {
            ProfileLayoutEncoderPage travelPage;

            DictionaryNoCase<ProfileLayoutEncoderPage> names = new DictionaryNoCase<ProfileLayoutEncoderPage>();

            foreach (var page in importLayout.EncoderPages)
            {
                travelPage = new ProfileLayoutEncoderPage(page.ItemsCount, page.DisplayName);

                for (var i = 0; i < page.ItemsCount; i++)
                {
                    var control = travelPage.Controls[i];
                    // Each encoder slot gets a rotation action from Adjustments and a press action
                    // from Commands at the same index.
                    control.RotateAction = this.MakeActionString(page.Adjustments[i]);
                    control.PressAction = this.MakeActionString(page.Commands[i]);
                }

                names.Add(page.Name, travelPage);
            }

            return names;
        }

        private DictionaryNoCase<ProfileLayoutWheelPage> ImportWheelPages(PluginLayout2 importLayout)
        {
            ProfileLayoutWheelPage profileLayoutWheelPage;

            DictionaryNoCase<ProfileLayoutWheelPage> names = new DictionaryNoCase<ProfileLayoutWheelPage>();

            foreach (var page in importLayout.WheelPages)
            {
                var parameters = new StringDictionaryNoCase();

                foreach (var parameter in page.Parameters)
                {
                    // Only two parameters are converted to action strings; every other key is
                    // copied unchanged.
                    if (parameter.Key.EqualsNoCase("dialRotationThreshold"))
                    {
                        parameters.Add("dialRotationThreshold", this.MakeActionString(parameter.Value));
                        continue;
                    }

                    if (parameter.Key.EqualsNoCase("dialsActionNames"))
                    {
                        // The comma-separated list is converted entry by entry and rejoined with
                        // AND. Example: a value of a,b becomes the converted a, then AND, then the
                        // converted b, which is the form ApplyReplacements later splits again.
                        String[] dialParam = parameter.Value.SplitCsv(',');
                        List<String> dialsActionNames = new List<String>();

                        foreach (String value in dialParam)
                        {
                            dialsActionNames.Add(this.MakeActionString(value));
                        }
                        parameters.Add("dialsActionNames", String.Join(" AND ", dialsActionNames));

                        continue;
                    }

                    parameters.Add(parameter.Key, parameter.Value);
                }

                // Template name, converted parameters and display name define the new wheel page.
                profileLayoutWheelPage = new ProfileLayoutWheelPage(page.TemplateName, parameters, page.DisplayName);

                names.Add(page.Name, profileLayoutWheelPage);
            }

            return names;
        }

        private List<ApplicationProfileMacroCommandBase> ImportMacroCommands()
        {
            var list = new List<ApplicationProfileMacroCommandBase>();

            // Built-in macros come first and user macros follow, each group in the order
            // GetParameters yields it.
            this.AddMacroCommands(this._conf.MacroCommands.GetParameters(), list);
            this.AddMacroCommands(this._conf.UserMacroCommands.GetParameters(), list);

            return list;
        }

        private List<ApplicationProfileMacroAdjustment> ImportMacroAdjustments()
        {
            var list = new List<ApplicationProfileMacroAdjustment>();

            // Same order as the commands: built-in adjustments first, then user adjustments.
            this.AddMacroAdjustment(this._conf.MacroAdjustments.GetParameters(), list);
            this.AddMacroAdjustment(this._conf.UserMacroAdjustments.GetParameters(), list);

            return list;
        }

        private String MakeActionString(PluginLayout2PageItem item)
        {
            // An empty slot becomes a NoAction string with an empty parameter, so every control
            // gets some action.
            if (item != null)
            {
                return this.MakeActionString(item.ActionName, item.ActionParameter);
            }
            else
            {
                return this.MakeActionString("NoAction", "");
            }
        }

        private String MakeActionString(String value)
        {
            // The raw value is split by CombinedString into a name and a parameter before the
            // prefix is applied.
            CombinedString combinedString = new CombinedString(value);
            return this.MakeActionString(combinedString.String1, combinedString.String2);
        }

        private String MakeActionString(String actionName, String actionParameter)
        {
            // Single point where the prefix is applied, so the keys and targets in the replacement
            // table and the strings in pages and macros share one format and can match.
            return ApplicationProfileImporterExtensions.MakeActionString(this._adjusmentActionPrefix, actionName, actionParameter);
        }

        private void AddReplacement(String oldValue, String newValue)
        {
            // The first mapping for an action string wins. A later duplicate, for example a touch
            // page with the same imported name in a second mode, is ignored.
            if (!this._replacements.ContainsKey(oldValue))
            {
                this._replacements.Add(oldValue, newValue);
            }
        }

        private void ApplyReplacements(ProfileLayout20 profileLayout)
        {
            // Scans the fixed pages and every page kind in each ProfileLayoutMode20. Wheel pages
            // are changed only when their template name contains PageCommandsWheelTemplate, and
            // then only in their selectedValue and dialsActionNames parameters.
            this._replacementMade = 0;

            // Fixed
            this.ApplyReplacement(profileLayout.SquarePage);
            this.ApplyReplacement(profileLayout.RoundPage);

            // Dynamic
            foreach (var layoutMode in profileLayout.LayoutModes.OfType<ProfileLayoutMode20>())
            {
                foreach (var touchPage in layoutMode.TouchPages)
                {
                    this.ApplyReplacement(touchPage);
                }

                foreach (var encoderPage in layoutMode.EncoderPages)
                {
                    this.ApplyReplacement(encoderPage);
                }

                foreach (var wheelPage in layoutMode.WheelPages)
                {
                    if (wheelPage.TemplateName.ContainsNoCase("PageCommandsWheelTemplate"))
                    {
                        const String selectedValueKey = "selectedValue";
                        if (wheelPage.Parameters.TryGetValue(selectedValueKey, out var value))
                        {
                            if (this.TryGetReplacement(value, out var newValue))
                            {
                                this._replacementMade++;
                                wheelPage.Parameters[selectedValueKey] = newValue;
                            }
                        }

                        const String dialsActionNamesKey = "dialsActionNames";

                        if (wheelPage.Parameters.TryGetValue(dialsActionNamesKey, out var listValue))
                        {
                            var replacementMade = false;
                            // Splits on both AND and a comma, so lists written either way are
                            // matched entry by entry. Empty entries are dropped, and when any
                            // entry changes, the list is rewritten joined with AND.
                            var actions = listValue.Split(new[] { " AND ", "," }, StringSplitOptions.RemoveEmptyEntries);

                            for (var i = 0; i < actions.Length; i++)
                            {
                                if (this.TryGetReplacement(actions[i], out var newAction))
                                {
                                    actions[i] = newAction;
                                    this._replacementMade++;
                                    replacementMade = true;
                                }
                            }

                            if (replacementMade)
                            {
                                wheelPage.Parameters[dialsActionNamesKey] = String.Join(" AND ", actions);
                            }
                        }
                    }
                }
            }

            Tracer.Trace(this._replacementMade + " replacements applied to the profile layout");
        }

        /// <summary>
        /// A plain command has one action list, and a multi-command has one list per state; each
        /// list is rewritten in place.
        /// </summary>
        private void ApplyReplacements(List<ApplicationProfileMacroCommandBase> actions)
        {
            this._replacementMade = 0;

            foreach (ApplicationProfileMacroCommandBase item in actions)
            {
                if (item is ApplicationProfileMacroCommand command)
                {
                    this.ApplyReplacements(command.Actions);
                }
                else if (item is ApplicationProfileMacroMultiCommand multiCommand)
                {
                    foreach (var state in multiCommand.States)
                    {
                        this.ApplyReplacements(state.Actions);
                    }
                }
            }

            Tracer.Trace(this._replacementMade + " replacements applied to the macro commands");
        }

        private void ApplyReplacements(List<ApplicationProfileMacroAdjustment> actions)
        {
            this._replacementMade = 0;

            // All four action lists of each adjustment are rewritten.
            foreach (var action in actions)
            {
                this.ApplyReplacements(action.ActionsBefore);
                this.ApplyReplacements(action.ActionsLeft);
                this.ApplyReplacements(action.ActionsRight);
                this.ApplyReplacements(action.ActionsReset);
            }

            Tracer.Trace(this._replacementMade + " replacements applied to the macro adjustments");
        }

        private void ApplyReplacements(List<String> actions)
        {
            // Rewrites entries in place and adds to the count without resetting it, so totals
            // accumulate into the caller's trace.
            for (var i = 0; i < actions.Count; i++)
            {
                if (this.TryGetReplacement(actions[i], out var newAction))
                {
                    actions[i] = newAction;
                    this._replacementMade++;
                }
            }
        }

        private void ApplyReplacement<TControl>(ProfileLayoutPage<TControl> page) where TControl : ProfileLayoutControl
        {
            foreach (TControl control in page.Controls)
            {
                // Each action slot of the control is read and, on a match, written back through
                // the same key p.
                control.ForEachAction((t, p) =>
                {
                    var actionString = control.GetAction(p);

                    if (this.TryGetReplacement(actionString, out var newAction))
                    {
                        control.SetAction(p, newAction);
                        this._replacementMade++;
                    }
                });
            }
        }

        private Boolean TryGetReplacement(String original, out String replacement)
        {
            // Null or empty action strings never match, so empty slots are left as they are.
            if (String.IsNullOrEmpty(original))
            {
                replacement = null;
                return false;
            }

            if (this._replacements.TryGetValue(original, out replacement))
            {
                return true;
            }

            replacement = null;
            return false;
        }

        #region // Helpers

        private static String FromXmlAttributeValue(XmlNode xmlNode, String attributeName)
        {
            // Returns null when the attribute is absent.
            return xmlNode.Attributes[attributeName]?.Value;
        }

        private void AddMacroCommands(IEnumerable<PluginMacroCommand> source, List<ApplicationProfileMacroCommandBase> dest)
        {
            foreach (PluginMacroCommand item in source)
            {
                var action = new ApplicationProfileMacroCommand();

                // The item's own CopyTo copies the non-action fields; the action list is then
                // copied with the prefix applied, so it shares the format of the page actions.
                item.CopyTo(action);
                ApplicationProfileImporterExtensions.CopyTo(item.Actions, action.Actions, this._adjusmentActionPrefix);
                dest.Add(action);
            }
        }

        private void AddMacroAdjustment(IEnumerable<PluginMacroAdjustment> source, List<ApplicationProfileMacroAdjustment> dest)
        {
            foreach (PluginMacroAdjustment item in source)
            {
                var action = new ApplicationProfileMacroAdjustment();

                // As with commands, the plain fields are copied first and then each of the four
                // action lists is copied with the prefix.
                item.CopyTo(action);
                ApplicationProfileImporterExtensions.CopyTo(item.ActionsBefore, action.ActionsBefore, this._adjusmentActionPrefix);
                ApplicationProfileImporterExtensions.CopyTo(item.ActionsLeft, action.ActionsLeft, this._adjusmentActionPrefix);
                ApplicationProfileImporterExtensions.CopyTo(item.ActionsRight, action.ActionsRight, this._adjusmentActionPrefix);
                ApplicationProfileImporterExtensions.CopyTo(item.ActionsReset, action.ActionsReset, this._adjusmentActionPrefix);
                dest.Add(action);
            }
        }
        #endregion
    }
}
