using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace EvteFen
{
    /// <summary>
    /// Virtual Plugin XLIFF file content extension
    /// </summary>
    public static class VirtualPluginExtensions
    {
        /// <summary>
        /// Writes the metadata associated to the Plugin itself for the Localization process
        /// </summary>
        public static void WritePluginInfo(this XliffFileWriter xliffFileWriter, PluginLibraryPackageMetadata pluginMetadata)
        {
            xliffFileWriter.WriteStartGroup(ServiceStrings.MetadataTag);

            WriteOptionalTag(ServiceStrings.DisplayNameTag, pluginMetadata.DisplayName);
            WriteOptionalTag(ServiceStrings.DescriptionTag, pluginMetadata.Description);
            WriteOptionalTag(ServiceStrings.AuthorTag, pluginMetadata.Author);
            WriteOptionalTag(ServiceStrings.CopyrightTag, pluginMetadata.Copyright);
            WriteOptionalTag(ServiceStrings.LicenseTag, pluginMetadata.License);
            WriteOptionalTag(ServiceStrings.LicenseUrlTag, pluginMetadata.LicenseUrl);
            WriteOptionalTag(ServiceStrings.HomePageUrlTag, pluginMetadata.HomePageUrl);
            WriteOptionalTag(ServiceStrings.SupportPageUrlTag, pluginMetadata.SupportPageUrl);
            WriteOptionalTag(ServiceStrings.MoreContentUrlTag, pluginMetadata.MoreContentUrl);

            xliffFileWriter.WriteEndGroup();

            // Null or empty metadata fields are skipped entirely, so translators never see blank
            // entries.
            void WriteOptionalTag(string tag, string text)
            {
                // If text is empty, don't write the tag
                if (!string.IsNullOrEmpty(text))
                {
                    // The identifier is plugin name plus the metadata group and tag, so it is
                    // stable across exports as long as the tag names stay the same.
                    var tagIdentifier = ActionString.ToString(xliffFileWriter.PluginName, ServiceStrings.MetadataTag, tag);
                    xliffFileWriter.WriteString(tagIdentifier, text);
                }
            }
        }

        /// <summary>
        /// Writes the XLIFF additional strings
        /// </summary>
        public static void WriteAdditionalStrings(
            this XliffFileWriter xliffFileWriter,
            string localizatonDirectoryPath)
        {
            xliffFileWriter.WriteStartGroup(ServiceStrings.AdditionalLocTstrings);

            var extraStringsFilePath = Path.Combine(localizatonDirectoryPath, ServiceStrings.ExtraStringsFile);

            // A missing extra-strings file still produces an empty group, so the group structure
            // stays the same either way.
            if (File.Exists(extraStringsFilePath))
            {
                using (var reader = new StreamReader(extraStringsFilePath))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Blank lines are skipped. Each remaining line is its own translatable
                        // string, so multi-line text cannot be expressed.
                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }

                        // The identifier is keyed by a hash of the text, so identical lines
                        // produce the same identifier and editing a line changes its identifier.
                        // The group segment is the literal member name produced by nameof, not the
                        // value of the constant.
                        var entryIdentifier = ActionString.ToString(
                            xliffFileWriter.PluginName,
                            nameof(
                                ServiceStrings.AdditionalLocTstrings),
                            XliffFileWriter.CreateStringHash(line));

                        xliffFileWriter.WriteString(entryIdentifier, line);
                    }
                }
            }

            xliffFileWriter.WriteEndGroup();
        }

        /// <summary>
        /// Writes the Virtual Plugin actions to the XLIFF
        /// </summary>
        public static void WritePluginActions(
            this XliffFileWriter xliffFileWriter,
            IEnumerable<VirtualPluginAction> actions,
            bool isCommand)
        {
            // Commands and adjustments go into separate groups, and the type tag inside the id
            // keeps them distinct even when the names match.
            var groupId = isCommand ? ServiceStrings.CommandsGroup : ServiceStrings.AdjustmentsGroup;
            var tag = isCommand ? PluginActionBase.CommandType : PluginActionBase.AdjustmentType;

            xliffFileWriter.WriteStartGroup(groupId);

            foreach (var action in actions)
            {
                var id = ActionString.ToString(xliffFileWriter.PluginName, tag + ServiceStrings.DisplayNameSuffix, action.Name);

                // Action display name
                xliffFileWriter.WriteString(id, action.DisplayName);

                // The display name is always written, but the description only when it is
                // non-empty.
                if (!string.IsNullOrEmpty(action.Description))
                {
                    id = ActionString.ToString(xliffFileWriter.PluginName, tag + ServiceStrings.DescriptionSuffix, action.Name);

                    // Action description
                    xliffFileWriter.WriteString(id, action.Description);
                }
            }

            xliffFileWriter.WriteEndGroup();
        }

        /// <summary>
        /// Indicates if the specified action string is part of some virtual plugin action, to guide services in selecting the right path to resolve images and translations for instance
        /// </summary>
        public static bool IsVirtualPluginAction(this ActionString actionString) =>
            actionString.IsVirtualPluginCommand() || actionString.IsVirtualPluginAdjustment();

        /// <summary>
        /// Indicates if the specified action string represents a Virtual Plugin command, to guide services in selecting the right path to resolve images and translations for instance
        /// </summary>
        public static bool IsVirtualPluginCommand(this ActionString actionString) =>
            actionString.IsValid() && actionString.ActionName.EqualsNoCase(VirtualPluginCommand.CommandVirtualPluginCommand) && actionString.HasParameter;

        /// <summary>
        /// Indicates if the specified action string represents a Virtual Plugin adjustment, to guide services in selecting the right path to resolve images and translations for instance
        /// </summary>
        public static bool IsVirtualPluginAdjustment(this ActionString actionString) =>
            actionString.IsValid() && actionString.ActionName.EqualsNoCase(VirtualPluginAdjustment.CommandVirtualPluginAdjustment) && actionString.HasParameter;
    }
}
namespace EvteFen
{
    /// <summary>
    /// Object representing a device action, including UI related information such as the display name and description
    /// It can be a Plugin action with an action parameter or a string wrapper for a widget or a command
    /// </summary>
    [DebuggerDisplay("IsCommand '{IsCommand}' Name '{Name}' Group '{GroupName}'")]
    public class ApplicationAction
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string GroupName { get; set; }

        public string SuperGroupName { get; set; }

        public bool IsCommand { get; set; }

        public bool IsDynamicFolderCommand { get; set; }

        public bool IsWidget { get; set; }

        public bool IsResetCommand { get; set; }

        public string ResetCommandName { get; set; }

        public string ProfileActionType { get; set; }

        public bool IsLegacyProfileAction { get; set; }

        public string LegacyProfileActionParameter { get; set; }

        public int ClickRateLimit { get; set; }

        public ApplicationAction()
        {
            // ClickRateLimit is -1 by default. Actions are commands unless a constructor says
            // otherwise.
            this.SuperGroupName = "";
            this.IsCommand = true;
            this.ClickRateLimit = -1;
        }


        /// <summary>
        /// Constructor for wrapping a Plugin Action
        /// </summary>
        public ApplicationAction(string pluginName, PluginAction pluginAction) :
            this(
                pluginName,
                pluginAction.Name,
                null, // no parameter
                pluginAction.DisplayName,
                pluginAction.Description,
                pluginAction.GroupName,
                pluginAction.SuperGroupName,
                pluginAction.IsCommand
            )
        {
            this.IsWidget = pluginAction.IsWidget;

            this.IsResetCommand = pluginAction.IsResetAction();

            // Same logic for both types of parameters: is there a reset command for this action
            this.ResetCommandName = pluginAction.HasReset ? ActionString.ToString(pluginName, pluginAction.GetResetActionName()) : null;

            this.ProfileActionType = pluginAction.ProfileActionType;
        }

        /// <summary>
        /// Constructor for wrapping a Plugin Action with Action Parameter
        /// </summary>
        public ApplicationAction(string pluginName, PluginAction pluginAction, PluginActionParameter pluginActionParameter) :
            this(
                pluginName,
                pluginAction.Name,
                pluginActionParameter.Value,
                pluginActionParameter.GetDisplayName(pluginAction),
                pluginActionParameter.Description,
                pluginActionParameter.GroupName,
                pluginActionParameter.SuperGroupName,
                pluginAction.IsCommand
            )
        {
            this.IsWidget = pluginAction.IsWidget;

            this.IsResetCommand = pluginAction.IsResetAction();

            // Same logic for both types of parameters: is there a reset command for this action
            this.ResetCommandName = pluginAction.HasReset ? ActionString.ToString(pluginName, pluginAction.GetResetActionName(), pluginActionParameter.Value) : null;

            this.ProfileActionType = pluginAction.ProfileActionType;
        }

        /// <summary>
        /// Constructor for wrapping a Dynamic Folder Plugin Action
        /// </summary>
        public ApplicationAction(string pluginName, PluginAction pluginAction, string actionParameter, string displayName, string description, string groupName, string superGroupName) :
            this(
           pluginName,
           pluginAction,
           new PluginActionParameter(
               actionParameter,
               displayName,
               description,
               groupName ?? pluginAction.GroupName,
               superGroupName ?? pluginAction.SuperGroupName,
               pluginAction.Localize,
               supportedDevices: pluginAction.SupportedDevices,
               supportedOs: pluginAction.SupportedOs
               )
           )
        {

        }

        /// <summary>
        /// Constructor for wrapping a command or widget
        /// </summary>
        public ApplicationAction(string pluginName, string actionName, string actionParameter, string displayName, string description, string groupName, string superGroupName, bool isCommand) :
            this(
                ActionString.ToString(pluginName, actionName, actionParameter),
                displayName,
                description,
                groupName,
                superGroupName,
                isCommand
            )
        {

        }

        /// <summary>
        /// Constructor for virtual plugin actions
        /// </summary>
        public ApplicationAction(string name, string displayName, string description, string groupName, string superGroupName, bool isCommand)
        {
            // These defaults repeat the parameterless constructor, which this overload does not
            // chain to. Keep the two in step.
            this.SuperGroupName = "";
            this.IsCommand = true;
            this.ClickRateLimit = -1;

            this.Name = name;

            // Null display names stay null. Otherwise new lines are replaced by spaces so the name
            // fits on one line.
            this.DisplayName = displayName?.ReplaceNewLineWithSpaces();

            this.Description = description;
            this.GroupName = groupName;

            // Derived from the parsed action string as well as the requested super-group, so the
            // stored value can differ from the argument.
            this.SuperGroupName = SuperGroups.GetSuperGroupName(new ActionString(name), superGroupName);

            this.IsCommand = isCommand;

            // Throws if name is null. A dynamic folder command is recognised only by the separator
            // inside the name.
            this.IsDynamicFolderCommand = name.ContainsNoCase(ActionStringExtensions.DynamicFolderCommandSeparator);
        }

        public ApplicationAction(ApplicationProfileAction profileAction)
            : this(
                profileAction.Name,
                profileAction.DisplayName,
                profileAction.Description,
                profileAction.GroupName,
                profileAction.SuperGroupName,
                profileAction.IsCommand)
        {
            // Profile actions built from an ApplicationProfileAction always get the action-editor
            // profile type.
            this.ProfileActionType = PluginAction.ActionEditorProfileActionType;
        }

        public static readonly string LegacyProfileActionParameterPrefix = ServiceStrings.LegacyProfileActionParameterPrefix;

        /// <summary>
        /// Creates an ApplicationAction representing a Legacy Profile action defined dynamically
        /// by a service without an equivalent 
        /// </summary>
        public static ApplicationAction CreateLegacyProfileAction(
            string pluginName,
            PluginAction profileActionTemplate,
            string actionParameter,
            string displayName,
            string description,
            string groupName,
            string superGroupName)
        {
            // Always assign a unique action parameter to avoid action collisions
            var fakeParameterName = LegacyProfileActionParameterPrefix + Helpers.NewGuid();
            // The real parameter only goes into LegacyProfileActionParameter, while the action
            // string gets the fake parameter. A null group or super-group falls back to the
            // template's values.
            var pluginParameter =
                new PluginActionParameter(
                    fakeParameterName,
                    displayName,
                    description,
                    groupName ?? profileActionTemplate.GroupName,
                    superGroupName ?? profileActionTemplate.SuperGroupName,
                    profileActionTemplate.Localize,
                    supportedDevices: profileActionTemplate.SupportedDevices,
                    supportedOs: profileActionTemplate.SupportedOs);

            return new ApplicationAction(pluginName, profileActionTemplate, pluginParameter)
            {
                IsLegacyProfileAction = true,

                LegacyProfileActionParameter = actionParameter
            };
        }

        /// <summary>
        /// Creates an ApplicationAction representing a Legacy Profile action defined dynamically
        /// by a service without an equivalent 
        /// </summary>
        public static ApplicationAction CreateLegacyProfileAction(ApplicationAction applicationAction)
        {
            // A fresh GUID suffix gives each legacy copy a distinct name, so two copies of the
            // same action never collide on a device.
            var fakeParameterName = LegacyProfileActionParameterPrefix + Helpers.NewGuid();

            // Add a fake action parameter to the name to avoid any parameter collisions within devices
            var dummyActionString = ActionString.SetActionParameter(applicationAction.Name, fakeParameterName);

            // Parsed from the untouched name so LegacyProfileActionParameter keeps the real
            // parameter, not the fake one.
            var actionString = new ActionString(applicationAction.Name);

            // Built with the parameterless constructor and explicit copies, so SuperGroups and the
            // new-line replacement are not re-applied, and ClickRateLimit and
            // LegacyProfileActionParameter are not copied from the source action.
            return new ApplicationAction
            {
                // ActionString has a fake parameter assigned to it
                Name = dummyActionString,
                DisplayName = applicationAction.DisplayName,
                Description = applicationAction.Description,
                GroupName = applicationAction.GroupName,
                SuperGroupName = applicationAction.SuperGroupName,
                IsCommand = applicationAction.IsCommand,
                IsDynamicFolderCommand = applicationAction.IsDynamicFolderCommand,
                IsWidget = applicationAction.IsWidget,
                IsResetCommand = applicationAction.IsResetCommand,
                ResetCommandName = applicationAction.ResetCommandName,
                ProfileActionType = applicationAction.ProfileActionType,
                IsLegacyProfileAction = true,

                // Keeps the original action parameter of the action
                LegacyProfileActionParameter = actionString.ActionParameter
            };
        }
    }
}
namespace EvteFen
{
    /// <summary>
    /// Event arguments for a notification that the application of a device changed
    /// </summary>
    public class ApplicationChangedEventArgs : EventArgs
    {
        private readonly DeviceType _deviceType;

        private readonly string _applicationName;

        public DeviceType DeviceType => this._deviceType;

        public string ApplicationName => this._applicationName;

        public ApplicationChangedEventArgs(DeviceType deviceType, string applicationName)
        {
            this._deviceType = deviceType;
            this._applicationName = applicationName;
        }
    }
}
namespace EvteFen
{
    /// <summary>
    /// Object representing an application mode
    /// </summary>
    public class ApplicationMode
    {
        public string Name { get; set; }

        public string ParentModeName { get; set; }

        public string DisplayName { get; set; }

        public ApplicationMode() : this(ServiceStrings.DefaultModeName, null, ZalbevanStrings.Normal)
        {
        }

        public ApplicationMode(PluginMode pluginMode)
        {
            this.Name = pluginMode.Name;
            this.ParentModeName = pluginMode.ParentName;
            this.DisplayName = pluginMode.DisplayName;
        }

        public ApplicationMode(string name, string parentModeName, string displayName)
        {
            this.Name = name;
            this.DisplayName = displayName;
            this.ParentModeName = parentModeName;
        }
    }
}
namespace EvteFen
{
    public class ApplicationModePluginActions
    {
        public List<ApplicationAction> PluginCommands { get; set; }
        
        public List<ApplicationAction> PluginAdjustments { get; set; }
        
        public List<ApplicationAction> ProfileCommandTemplates { get; set; }
        
        public List<ApplicationAction> ProfileAdjustmentTemplates { get; set; }

        public void Sort()
        {
            Sort(this.PluginCommands);
            Sort(this.ProfileCommandTemplates);
            Sort(this.ProfileAdjustmentTemplates);
            Sort(this.PluginAdjustments);
        }

        /// <summary>
        /// Throws if the list is null, so all four lists must be assigned before Sort is called.
        /// Null GroupName or DisplayName values reach CompareToNoCase unchanged.
        /// </summary>
        private void Sort<T>(List<T> collection) where T : ApplicationAction
        {
            // The group comparison is weighted by 9 so it dominates the display-name comparison,
            // assuming CompareToNoCase returns -1, 0 or 1: groups "A" vs "B" give 9*(-1) + 1 = -8,
            // still negative even when the display names order the other way. If CompareToNoCase
            // returns larger magnitudes, the weighting no longer guarantees group-first ordering.
            collection.Sort((a, b) =>
                9 * a.GroupName.CompareToNoCase(b.GroupName) +
                a.DisplayName.CompareToNoCase(b.DisplayName));
        }
        
        /// <summary>
        /// Sets the supergroup names that profiles will use for showing actions per plugin
        /// </summary>
        public void SetSuperGroupName(string superGroupName)
        {
            SetSuperGroupName(PluginCommands, superGroupName);
            SetSuperGroupName(ProfileCommandTemplates, superGroupName);
            SetSuperGroupName(ProfileAdjustmentTemplates, superGroupName);
            SetSuperGroupName(PluginAdjustments, superGroupName);

        }

        /// <summary>
        /// Overwrites the super-group of every action in place, including values chosen by
        /// SuperGroups in the ApplicationAction constructors. Throws if the list is null.
        /// </summary>
        private void SetSuperGroupName<T>(List<T> collection, string superGroupName) where T : ApplicationAction
        {
            foreach (var item in collection)
            {
                item.SuperGroupName = superGroupName;
            }
        }
    }
}
