/*
 * Extension methods that write localizable strings through an XLIFF writer and classify action
 * strings. Each writer method opens a named group, writes zero or more strings, and closes the
 * group. String IDs combine the writer's plugin name, a category and a key. The predicates test
 * whether an ActionString names the dynamic command or dynamic adjustment action and carries a
 * parameter.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public static class VirtualPluginExtensions
    {
        #region Public and internal methods

        /// <summary>
        /// Empty metadata fields are skipped, so the group can be empty, but it is still opened and
        /// closed.
        /// </summary>
        public static void WritePluginInfo(this XliffFileWriter xliffFileWriter, PluginLibraryPackageMetadata pluginMetadata)
        {
            xliffFileWriter.WriteStartGroup("PluginInfo");
            WriteIfNotEmpty("DisplayName", pluginMetadata.DisplayName);
            WriteIfNotEmpty("Description", pluginMetadata.Description);
            WriteIfNotEmpty("Author", pluginMetadata.Author);
            WriteIfNotEmpty("Copyright", pluginMetadata.Copyright);
            WriteIfNotEmpty("License", pluginMetadata.License);
            WriteIfNotEmpty("LicenseUrl", pluginMetadata.LicenseUrl);
            WriteIfNotEmpty("HomePageUrl", pluginMetadata.HomePageUrl);
            WriteIfNotEmpty("SupportPageUrl", pluginMetadata.SupportPageUrl);
            WriteIfNotEmpty("MoreContentUrl", pluginMetadata.MoreContentUrl);
            xliffFileWriter.WriteEndGroup();

            void WriteIfNotEmpty(String key, String value)
            {
                if (String.IsNullOrEmpty(value))
                {
                    return;
                }

                // The ID is built from the plugin name, "metadata" and the field key, such as
                // "DisplayName".
                var id = ActionString.ToString(xliffFileWriter.PluginName, "metadata", key);
                xliffFileWriter.WriteString(id, value);
            }
        }

        public static void WriteAdditionalStrings(this XliffFileWriter xliffFileWriter, String localizationDirectoryPath)
        {
            xliffFileWriter.WriteStartGroup("AdditionalStrings");
            // If strings.txt is absent, an empty group is still written.
            var stringsFilePath = Path.Combine(localizationDirectoryPath, "strings.txt");
            if (File.Exists(stringsFilePath))
            {
                using (var streamReader = new StreamReader(stringsFilePath))
                {
                    String line;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        // Blank lines are skipped, and every other line is written verbatim,
                        // surrounding spaces included.
                        if (!String.IsNullOrEmpty(line))
                        {
                            // The key comes from the line's text alone, not its position, so
                            // reordering lines keeps their IDs.
                            var id = ActionString.ToString(
                                xliffFileWriter.PluginName,
                                "stringsfile",
                                XliffFileWriter.CreateStringHash(line));
                            xliffFileWriter.WriteString(id, line);
                        }
                    }
                }
            }

            xliffFileWriter.WriteEndGroup();
        }

        /// <summary>
        /// isCommand picks both the group and the ID prefix; true gives "DynamicCommands" and
        /// categories such as "dynamiccommands_displayname".
        /// </summary>
        public static void WritePluginActions(this XliffFileWriter xliffFileWriter, IEnumerable<VirtualPluginAction> actions, Boolean isCommand)
        {
            var groupName = isCommand ? "DynamicCommands" : "DynamicAdjustments";
            var prefix = isCommand ? "dynamiccommands" : "dynamicadjustments";

            xliffFileWriter.WriteStartGroup(groupName);
            foreach (var action in actions)
            {
                // Each action writes its display name, keyed by action name.
                var displayNameId = ActionString.ToString(xliffFileWriter.PluginName, prefix + "_displayname", action.Name);
                xliffFileWriter.WriteString(displayNameId, action.DisplayName);

                // An empty description writes nothing.
                if (!String.IsNullOrEmpty(action.Description))
                {
                    var descriptionId = ActionString.ToString(xliffFileWriter.PluginName, prefix + "_description", action.Name);
                    xliffFileWriter.WriteString(descriptionId, action.Description);
                }
            }

            xliffFileWriter.WriteEndGroup();
        }

        public static Boolean IsVirtualPluginAction(this ActionString actionString)
        {
            return actionString.IsVirtualPluginCommand() || actionString.IsVirtualPluginAdjustment();
        }

        public static Boolean IsVirtualPluginCommand(this ActionString actionString)
        {
            // Requires a valid string, an action name matching the dynamic command name while
            // ignoring case, and a parameter; the bare action returns false.
            return actionString.IsValid && actionString.ActionName.EqualsNoCase(
                ActionString.ToString(
                    "pluginapplication",
                    "dynamic_command_action_name"))
                   && actionString.HasParameter;
        }

        public static Boolean IsVirtualPluginAdjustment(this ActionString actionString)
        {
            // Same test as the command check, but against the dynamic adjustment action name.
            return actionString.IsValid && actionString.ActionName.EqualsNoCase(
                ActionString.ToString(
                    "pluginapplication",
                    "dynamic_adjustment_action_name"))
                   && actionString.HasParameter;
        }

        #endregion Public and internal methods
    }
}
