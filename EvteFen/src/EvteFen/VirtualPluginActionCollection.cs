/*
 * Holds a virtual plugin's action definitions, with commands and adjustments kept in two separate
 * lists, together with language codes, a primary operating system and declared group names, and
 * saves them as JSON under a "virtual" subdirectory of a plugin package directory. Lookups, edits
 * and group operations span both lists, and commands are searched and enumerated before
 * adjustments. Group names come from two sources: the names set on individual actions and the
 * declared list, which GetAllGroupNames merges. Loading and saving go through JsonHelpers, so
 * every public settable property becomes part of the file format.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public partial class VirtualPluginActionCollection
    {
        public const String DirectoryName = "virtual";
        public const String FileName = "actions.json";

        private List<String> languages;

        private ZalbevanOperatingSystem primaryOperatingSystem;

        /// <summary>
        /// Declared group names, which may include groups no action uses; groups referenced only by
        /// actions are not added here automatically.
        /// </summary>
        private List<String> groupNames;

        private List<VirtualPluginCommand> commands;

        private List<VirtualPluginAdjustment> adjustments;

        public List<String> Languages
        {
            get => this.languages;
            set => this.languages = value;
        }

        public ZalbevanOperatingSystem PrimaryOperatingSystem
        {
            get => this.primaryOperatingSystem;
            set => this.primaryOperatingSystem = value;
        }

        /// <summary>
        /// Computed from the primary value: Windows maps to macOS, and every other value maps to
        /// Windows.
        /// </summary>
        public ZalbevanOperatingSystem SecondaryOperatingSystem => this.PrimaryOperatingSystem == ZalbevanOperatingSystem.Windows
            ? ZalbevanOperatingSystem.macOS
            : ZalbevanOperatingSystem.Windows;

        public List<String> GroupNames
        {
            get => this.groupNames;
            set => this.groupNames = value;
        }

        public List<VirtualPluginCommand> Commands
        {
            get => this.commands;
            set => this.commands = value;
        }

        public List<VirtualPluginAdjustment> Adjustments
        {
            get => this.adjustments;
            set => this.adjustments = value;
        }

        /// <summary>
        /// With one default language and empty action lists, a freshly constructed instance passes
        /// IsValid.
        /// </summary>
        public VirtualPluginActionCollection()
        {
            this.Languages = [ VirtualPluginActionCollection.GetDefaultLanguageCode() ];
            this.PrimaryOperatingSystem = ZalbevanOperatingSystem.Windows;
            this.GroupNames = [];
            this.Commands = [];
            this.Adjustments = [];
        }

        /// <summary>
        /// Group names are not checked, and empty command or adjustment lists count as valid
        /// because All returns true on an empty sequence; only the language list must be non-empty.
        /// </summary>
        public Boolean IsValid()
        {
            if (this.Languages is not null
                && this.Languages.Count > 0
                && this.Commands is not null
                && this.Commands.All(a => a.IsValid())
                && this.Adjustments is not null
                && this.Adjustments.All(a => a.IsValid()))
            {
                return true;
            }

            return false;
        }

        public VirtualPluginLanguageInfo GetLanguageInfo(String languageCode) =>
            new VirtualPluginLanguageInfo(languageCode, this.PrimaryOperatingSystem, this.SecondaryOperatingSystem);

        /// <summary>
        /// Yields commands first, then adjustments; both lists are read lazily, so adding or
        /// removing list items during enumeration makes the List enumerator throw.
        /// </summary>
        public IEnumerable<VirtualPluginAction> EnumerateActions()
        {
            foreach (var command in this.Commands)
            {
                yield return command;
            }
            foreach (var adjustment in this.Adjustments)
            {
                yield return adjustment;
            }
        }

        /// <summary>
        /// Names are compared with ==, which is case-sensitive, unlike the group comparisons below;
        /// the cast lets ?? join the two differently typed results, and a command wins when both
        /// lists hold the name.
        /// </summary>
        public Boolean TryGetAction(String actionName, out VirtualPluginAction action)
        {
            action = (VirtualPluginAction)this.Commands.FirstOrDefault(a => a.Name == actionName)
                ?? this.Adjustments.FirstOrDefault(a => a.Name == actionName);
            return action is not null;
        }

        /// <summary>
        /// The index belongs to whichever list matched, commands first, so a name found only as the
        /// third adjustment yields 2 with no sign that it indexes Adjustments.
        /// </summary>
        public Boolean TryGetActionIndex(String actionName, out Int32 actionIndex)
        {
            if (!this.TryGetCommandIndex(actionName, out actionIndex))
            {
                return this.TryGetAdjustmentIndex(actionName, out actionIndex);
            }
            return true;
        }

        public Boolean TryGetCommandIndex(String actionName, out Int32 actionIndex)
        {
            // A negative result from IndexOf is treated as no match.
            actionIndex = this.Commands.IndexOf(a => a.Name == actionName);
            return actionIndex >= 0;
        }

        public Boolean TryGetAdjustmentIndex(String actionName, out Int32 actionIndex)
        {
            actionIndex = this.Adjustments.IndexOf(a => a.Name == actionName);
            return actionIndex >= 0;
        }

        /// <summary>
        /// Dispatches on the runtime type; null or any other action subtype reaches the default
        /// branch and throws.
        /// </summary>
        public void AppendAction(VirtualPluginAction action)
        {
            switch (action)
            {
                case VirtualPluginCommand command:
                    this.Commands.Add(command); break;
                case VirtualPluginAdjustment adjustment:
                    this.Adjustments.Add(adjustment); break;
                default: throw VirtualPluginAction.GetUnsupportedActionTypeException(action);
            }
        }

        /// <summary>
        /// The index is applied to the list chosen by the action's type, so it must come from the
        /// matching command or adjustment lookup; an out-of-range index throws from the List
        /// indexer.
        /// </summary>
        public void SetAction(Int32 index, VirtualPluginAction action)
        {
            switch (action)
            {
                case VirtualPluginCommand command:
                    this.Commands[index] = command; break;
                case VirtualPluginAdjustment adjustment:
                    this.Adjustments[index] = adjustment; break;
                default: throw VirtualPluginAction.GetUnsupportedActionTypeException(action);
            }
        }

        /// <summary>
        /// As with List.Insert, an index equal to the list's count appends.
        /// </summary>
        public void InsertAction(Int32 index, VirtualPluginAction action)
        {
            switch (action)
            {
                case VirtualPluginCommand command:
                    this.Commands.Insert(index, command); break;
                case VirtualPluginAdjustment adjustment:
                    this.Adjustments.Insert(index, adjustment); break;
                default: throw VirtualPluginAction.GetUnsupportedActionTypeException(action);
            }
        }

        /// <summary>
        /// Each pass rescans from the start and removes one match, so every duplicate with this
        /// name is removed from both lists.
        /// </summary>
        public void RemoveAction(String actionName)
        {
            while (this.TryGetCommandIndex(actionName, out var commandIndex))
            {
                this.Commands.RemoveAt(commandIndex);
            }
            while (this.TryGetAdjustmentIndex(actionName, out var adjustmentIndex))
            {
                this.Adjustments.RemoveAt(adjustmentIndex);
            }
        }

        /// <summary>
        /// Union uses default string equality, so "Audio" and "audio" are listed separately here,
        /// and a null group name left by RemoveGroup can appear.
        /// </summary>
        public List<String> GetAssignedGroupNames() => this.Commands
            .Select(a => a.GroupName)
            .Union(this.Adjustments.Select(a => a.GroupName))
            .Distinct()
            .Order()
            .ToList();

        public List<String> GetAllGroupNames() => this.GetAssignedGroupNames()
            .Union(this.GroupNames)
            .Distinct()
            .Order()
            .ToList();

        /// <summary>
        /// Matching ignores case, so actions in "Audio" and "audio" are counted together.
        /// </summary>
        public Int32 GetNumberOfActionsAssignedToGroup(String groupName)
        {
            var numberOfActionsAssignedToGroup = 0;

            foreach (var action in this.EnumerateActions())
            {
                if (action.GroupName.EqualsNoCase(groupName))
                {
                    numberOfActionsAssignedToGroup += 1;
                }
            }
            return numberOfActionsAssignedToGroup;
        }

        /// <summary>
        /// Null or empty names are ignored, and a name already present in any casing is not added
        /// again.
        /// </summary>
        public void AddGroup(String newGroupName)
        {
            if (!String.IsNullOrEmpty(newGroupName)
                && !this.GroupNames.ContainsNoCase(newGroupName))
            {
                this.GroupNames.Add(newGroupName);
            }
        }

        public void RenameGroup(String oldGroupName, String newGroupName)
        {
            // Removal from the declared list is exact and case-sensitive, whereas actions below
            // are matched ignoring case.
            this.GroupNames.Remove(oldGroupName);
            // When the new name is null or empty, AddGroup adds nothing, so the group simply
            // leaves the declared list.
            this.AddGroup(newGroupName);

            foreach (var action in this.EnumerateActions())
            {
                if (action.GroupName.EqualsNoCase(oldGroupName))
                {
                    action.GroupName = newGroupName;
                }
            }
        }

        /// <summary>
        /// Passing null leaves no declared entry and sets GroupName to null on every action that
        /// was in the group.
        /// </summary>
        public void RemoveGroup(String groupName) => this.RenameGroup(groupName, null);

        /// <summary>
        /// Writes to the path from GetFilePath; failure is logged and reported as false rather than
        /// thrown.
        /// </summary>
        public Boolean SaveToPluginPackageDirectory(String pluginPackageDirectoryPath)
        {
            var filePath = VirtualPluginActionCollection.GetFilePath(pluginPackageDirectoryPath);
            Tracer.Trace($"VirtualPluginActionCollection.SaveToPluginPackageDirectory: filePath=\"{filePath}\"");
            if (!JsonHelpers.SerializeAnyObjectToFile(this, filePath))
            {
                Tracer.Error("VirtualPluginActionCollection.SaveToPluginPackageDirectory: Failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The out value is null when the file is missing; when deserialization fails, it is
        /// whatever the helper set. The loaded collection is not checked with IsValid here.
        /// </summary>
        public static Boolean TryLoadFromPluginPackageDirectory(String pluginPackageDirectoryPath, out VirtualPluginActionCollection shortcutActionCollection)
        {
            var filePath = VirtualPluginActionCollection.GetFilePath(pluginPackageDirectoryPath);
            Tracer.Trace($"VirtualPluginActionCollection.TryLoadFromPluginPackageDirectory: filePath=\"{filePath}\"");
            if (!File.Exists(filePath))
            {
                Tracer.Error($"VirtualPluginActionCollection.TryLoadFromPluginPackageDirectory: File does not exist.");
                shortcutActionCollection = null;
                return false;
            }

            if (!JsonHelpers.TryDeserializeAnyObjectFromFile(filePath, out shortcutActionCollection))
            {
                Tracer.Error("VirtualPluginActionCollection.TryLoadFromPluginPackageDirectory: TryDeserializeAnyObjectFromFile Failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// For example, a package directory "pkg" gives "pkg/virtual/actions.json", using the
        /// platform's path separator.
        /// </summary>
        public static String GetFilePath(String pluginPackageDirectoryPath) =>
            Path.Combine(pluginPackageDirectoryPath, VirtualPluginActionCollection.DirectoryName, VirtualPluginActionCollection.FileName);
    }
}
