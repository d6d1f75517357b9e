/*
 * Keeps a plugin's virtual commands and adjustments in two separate lists, together with language
 * codes, a primary operating system and a list of declared group names, and stores the whole
 * object as JSON in a "virtual" subfolder of a package directory. Name lookups search commands
 * before adjustments. Index methods return a position within whichever list matched. Edits by
 * index choose the list from the action's runtime type, so an index must come from the list of the
 * same kind. Group names live both in GroupNames and on each action, and group edits update both.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class VirtualPluginActionCollection
    {
        public List<String> Languages { get; set; }
        public ZalbevanOperatingSystem PrimaryOperatingSystem { get; set; }
        /// <summary>
        /// Any primary system other than Windows yields Windows, and Windows yields Mac; for
        /// example, a Mac primary gives a Windows secondary.
        /// </summary>
        public ZalbevanOperatingSystem SecondaryOperatingSystem
            => this.PrimaryOperatingSystem != ZalbevanOperatingSystem.Windows
                ? ZalbevanOperatingSystem.Windows
                : ZalbevanOperatingSystem.Mac;

        public List<String> GroupNames { get; set; }

        public List<VirtualPluginCommand> Commands { get; set; }
        public List<VirtualPluginAdjustment> Adjustments { get; set; }

        public VirtualPluginActionCollection()
        {
            this.Languages = ["eng"];
            this.PrimaryOperatingSystem = ZalbevanOperatingSystem.Windows;
            this.GroupNames = [];
            this.Commands = [];
            this.Adjustments = [];
        }

        /// <summary>
        /// Needs at least one language and every action valid; empty command or adjustment lists
        /// pass, and GroupNames is not checked.
        /// </summary>
        public Boolean IsValid()
            => this.Languages != null &&
               this.Languages.Count > 0 &&
               this.Commands != null &&
               this.Commands.All(a => a.IsValid()) &&
               this.Adjustments != null &&
               this.Adjustments.All(a => a.IsValid());

        public VirtualPluginLanguageInfo GetLanguageInfo(String languageCode)
            => new VirtualPluginLanguageInfo(languageCode, this.PrimaryOperatingSystem, this.SecondaryOperatingSystem);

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
        /// Commands are searched first, so if a command and an adjustment share a name the command
        /// is returned; names are compared with ==, which is case-sensitive, unlike the group-name
        /// comparisons below.
        /// </summary>
        public Boolean TryGetAction(String actionName, out VirtualPluginAction action)
        {
            action = this.Commands.FirstOrDefault(a => a.Name == actionName) ??
                     this.Adjustments.FirstOrDefault(a => a.Name == actionName);

            return action != null;
        }

        /// <summary>
        /// If the command lookup fails, its negative index is overwritten by the adjustment lookup;
        /// the result does not say which list the index belongs to.
        /// </summary>
        public Boolean TryGetActionIndex(String actionName, out Int32 actionIndex)
            => this.TryGetCommandIndex(actionName, out actionIndex) || this.TryGetAdjustmentIndex(actionName, out actionIndex);

        public Boolean TryGetCommandIndex(String actionName, out Int32 actionIndex)
        {
            actionIndex = this.Commands.IndexOf(a => a.Name == actionName);

            return actionIndex >= 0;
        }

        public Boolean TryGetAdjustmentIndex(String actionName, out Int32 actionIndex)
        {
            actionIndex = this.Adjustments.IndexOf(a => a.Name == actionName);

            return actionIndex >= 0;
        }

        /// <summary>
        /// The action goes into the list matching its runtime type; any other action type throws.
        /// </summary>
        public void AppendAction(VirtualPluginAction action)
        {
            switch (action)
            {
                case VirtualPluginCommand command:
                    this.Commands.Add(command);
                    break;

                case VirtualPluginAdjustment adjustment:
                    this.Adjustments.Add(adjustment);
                    break;

                default:
                    throw VirtualPluginAction.GetUnsupportedActionTypeException(action);
            }
        }

        /// <summary>
        /// The index is a position in the list chosen by the action's type; an out-of-range index
        /// throws from the List indexer.
        /// </summary>
        public void SetAction(Int32 index, VirtualPluginAction action)
        {
            switch (action)
            {
                case VirtualPluginCommand command:
                    this.Commands[index] = command;
                    break;

                case VirtualPluginAdjustment adjustment:
                    this.Adjustments[index] = adjustment;
                    break;

                default:
                    throw VirtualPluginAction.GetUnsupportedActionTypeException(action);
            }
        }

        /// <summary>
        /// As with List.Insert, an index equal to that list's Count appends.
        /// </summary>
        public void InsertAction(Int32 index, VirtualPluginAction action)
        {
            switch (action)
            {
                case VirtualPluginCommand command:
                    this.Commands.Insert(index, command);
                    break;

                case VirtualPluginAdjustment adjustment:
                    this.Adjustments.Insert(index, adjustment);
                    break;

                default:
                    throw VirtualPluginAction.GetUnsupportedActionTypeException(action);
            }
        }

        /// <summary>
        /// Each loop searches again after every removal, so all entries with this name in both
        /// lists are removed, not just the first; an unknown name changes nothing.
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
        /// Collects the group names actually used by actions and sorts them; duplicates are
        /// compared case-sensitively here, so "Tools" and "tools" both appear.
        /// </summary>
        public List<String> GetAssignedGroupNames()
            => this.Commands.Select(a => a.GroupName)
                            .Union(this.Adjustments.Select(a => a.GroupName))
                            .Distinct()
                            .Order()
                            .ToList();

        /// <summary>
        /// Adds declared names that no action uses, so empty groups are still listed.
        /// </summary>
        public List<String> GetAllGroupNames()
            => this.GetAssignedGroupNames()
                .Union(this.GroupNames)
                .Distinct()
                .Order()
                .ToList();

        /// <summary>
        /// Counts commands and adjustments alike, matching group names without regard to case.
        /// </summary>
        public Int32 GetNumberOfActionsAssignedToGroup(String groupName)
        {
            var count = 0;

            foreach (var action in this.EnumerateActions())
            {
                if (action.GroupName.EqualsNoCase(groupName))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Skips null or empty names and names already present in any casing; for example, with
        /// "Tools" declared, adding "tools" does nothing.
        /// </summary>
        public void AddGroup(String newGroupName)
        {
            if (!String.IsNullOrEmpty(newGroupName) &&
                !this.GroupNames.ContainsNoCase(newGroupName))
            {
                this.GroupNames.Add(newGroupName);
            }
        }

        /// <summary>
        /// GroupNames.Remove matches exactly, while actions are moved with a case-insensitive
        /// match. A null or empty new name is not declared, but matching actions still get it.
        /// </summary>
        public void RenameGroup(String oldGroupName, String newGroupName)
        {
            this.GroupNames.Remove(oldGroupName);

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
        /// Removing a group keeps its actions and sets their GroupName to null.
        /// </summary>
        public void RemoveGroup(String groupName)
            => this.RenameGroup(groupName, null);

        /// <summary>
        /// Serializes this whole object to the path from GetFilePath; a failure is logged and
        /// reported as false rather than thrown.
        /// </summary>
        public Boolean SaveToPluginPackageDirectory(String pluginPackageDirectoryPath)
        {
            var filePath = GetFilePath(pluginPackageDirectoryPath);

            Tracer.Trace($"Saving actions to {filePath}");

            if (!JsonHelpers.SerializeAnyObjectToFile(this, filePath))
            {
                Tracer.Error("Failed to save actions");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The out value is null on every failure path. A missing file and a file that cannot be
        /// parsed give different log messages. A loaded collection is not validated here.
        /// </summary>
        public static Boolean TryLoadFromPluginPackageDirectory(String pluginPackageDirectoryPath, out VirtualPluginActionCollection shortcutActionCollection)
        {
            shortcutActionCollection = null;

            var filePath = GetFilePath(pluginPackageDirectoryPath);

            Tracer.Trace($"Retrieving actions from {filePath}");

            if (!File.Exists(filePath))
            {
                Tracer.Error("Cannot find file");
                return false;
            }

            if (!JsonHelpers.TryDeserializeAnyObjectFromFile(filePath, out shortcutActionCollection))
            {
                Tracer.Error("Failed to retrieve actions");
                return false;
            }

            return true;
        }

        public const String DirectoryName = "virtual";
        public const String FileName = "actions.json";

        /// <summary>
        /// For a package directory "pkg" this gives pkg/virtual/actions.json, using the platform's
        /// path separator.
        /// </summary>
        public static String GetFilePath(String pluginPackageDirectoryPath)
            => Path.Combine(pluginPackageDirectoryPath, VirtualPluginActionCollection.DirectoryName, VirtualPluginActionCollection.FileName);
    }
}
