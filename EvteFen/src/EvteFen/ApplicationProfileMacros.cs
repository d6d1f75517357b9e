/*
 * Models profile actions and adjustments built from a plugin action template, and provides group
 * and super-group helpers for macros, application actions and profile actions. A group name is a
 * path whose levels are joined by CommonStrings.SubgroupSeparator. A name belongs to a group when
 * it equals the group or starts with the group plus the separator, so nested subgroups count as
 * members, and renames keep the part after the old prefix. The action and profile-action overloads
 * forward to shared private helpers, while the macro overloads do their own checks. Super-group
 * membership comes from the super-group property or, for actions, from a prefix on the action
 * name.
 */
namespace EvteFen
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Holds a profile action's identity, the template action it was made from and its listing
    /// fields; the JSON-ignored properties are computed from the stored ones on each read.
    /// </summary>
    public abstract class ApplicationProfileAction
    {
        public Boolean IsCommand { get; set; } = false;

        public String Name { get; set; } = null;

        public String TemplateActionName { get; set; } = "";

        public ActionEditorActionParameters ActionParameters { get; set; } = null;

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public String GroupName { get; set; }

        public String SuperGroupName { get; set; } = "";

        /// <summary>
        /// True only when Name is set and begins with the profile-action global property prefix; a
        /// null Name gives false instead of throwing.
        /// </summary>
        public Boolean IsProfileAction => this.Name != null && this.Name.StartsWith(CommonStrings.ProfileActionGlobalProperty);

        public Boolean IsMultiState { get; set; } = false;

        /// <summary>The parameter of the action the profile action was made from (null: none).</summary>
        [Newtonsoft.Json.JsonIgnore]
        public String Parameter => new ActionString(this.TemplateActionName).ActionParameter;

        /// <summary>The group the action is listed under.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public String DisplayGroupName => this.GroupName;

        /// <summary>The super group (folder) the action is listed in.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public String DirectoryName => this.SuperGroupName;

        /// <summary>
        /// Leaves every property at its initializer default, which means a null Name and an empty
        /// template name.
        /// </summary>
        public ApplicationProfileAction()
        {
        }

        protected ApplicationProfileAction(PluginAction profileActionTemplate, String profileActionTemplateName, String displayName, String description, String groupName, String superGroupName, ActionEditorActionParameters actionParameters)
        {
            // Each call builds a new name from the generic plugin name, the addon tag and a fresh
            // GUID, so the name does not come from the template.
            this.Name = ActionString.ToString(CommonStrings.GenericPluginName, ServiceStrings.AddonTag, Helpers.NewGuid());
            this.TemplateActionName = profileActionTemplateName;
            this.ActionParameters = actionParameters;
            // Only null arguments fall back to the template's values; an empty string is kept as
            // given.
            this.DisplayName = displayName ?? profileActionTemplate.DisplayName;
            this.Description = description ?? profileActionTemplate.Description;
            this.GroupName = groupName ?? profileActionTemplate.GroupName;
            // Without an explicit super group, one is derived from the template action string
            // together with the template's own super group.
            this.SuperGroupName = superGroupName ?? SuperGroups.GetSuperGroupName(new ActionString(profileActionTemplateName), profileActionTemplate.SuperGroupName);
        }
    }

    public static class ApplicationProfileActionGroup
    {
        /// <summary>
        /// Joins two group names with one separator between them. If either name is null or empty,
        /// the other is returned, or empty when both are. One separator is trimmed from the end of
        /// the first name and from the start of the second. Example: "A" plus separator and
        /// separator plus "B" are trimmed to "A" and "B", giving "A", separator, "B".
        /// </summary>
        public static String Combine(String groupName1, String groupName2)
        {
            if (String.IsNullOrEmpty(groupName1))
            {
                return groupName2 ?? "";
            }

            if (String.IsNullOrEmpty(groupName2))
            {
                return groupName1 ?? "";
            }

            if (groupName1.EndsWithNoCase(CommonStrings.SubgroupSeparator))
            {
                groupName1 = groupName1.Substring(0, groupName1.Length - CommonStrings.SubgroupSeparator.Length);
            }

            if (groupName2.StartsWithNoCase(CommonStrings.SubgroupSeparator))
            {
                groupName2 = groupName2.Substring(CommonStrings.SubgroupSeparator.Length);
            }

            return groupName1 + CommonStrings.SubgroupSeparator + groupName2;
        }

        /// <summary>
        /// Renames the macro's group or any subgroup under it. The whole-name match uses the NoCase
        /// comparison and the prefix match uses the Exactly one. For old name "P" and a macro group
        /// of "P", separator, "C", the result is the new name, separator, "C". When neither
        /// matches, it returns false and changes nothing.
        /// </summary>
        public static Boolean RenameGroup(this ApplicationProfileMacro macro, String oldGroupName, String newGroupName)
        {
            if (macro.GroupName.EqualsNoCase(oldGroupName))
            {
                macro.GroupName = newGroupName;
                return true;
            }

            var oldGroupNameWithSeparator = ApplicationProfileActionGroup.GetGroupNameWithSeparator(oldGroupName);
            // Appending the separator keeps a group such as "P2" from matching "P".
            if (macro.GroupName.StartsWithExactly(oldGroupNameWithSeparator))
            {
                macro.GroupName = newGroupName + CommonStrings.SubgroupSeparator + macro.GroupName.Substring(oldGroupNameWithSeparator.Length);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the Exactly comparisons for both the whole name and the separator prefix, so a
        /// subgroup at any depth counts as a member.
        /// </summary>
        public static Boolean IsInGroup(this ApplicationProfileMacro macro, String groupName)
        {
            if (macro.GroupName.EqualsExactly(groupName))
            {
                return true;
            }

            var groupNameWithSeparator = ApplicationProfileActionGroup.GetGroupNameWithSeparator(groupName);
            return macro.GroupName.StartsWithExactly(groupNameWithSeparator);
        }

        /// <summary>
        /// A macro with no super group is treated as belonging to the macro super group; the
        /// argument is the receiver of the comparison.
        /// </summary>
        public static Boolean IsInSuperGroup(this ApplicationProfileMacro macro, String superGroupName)
        {
            return superGroupName.EqualsNoCase(macro.SuperGroupName ?? GenericActions.MacroSuperGroupName);
        }

        public static Boolean IsInSuperGroupAndGroup(this ApplicationProfileMacro macro, String superGroupName, String groupName)
        {
            if (!macro.IsInSuperGroup(superGroupName))
            {
                return false;
            }

            return macro.IsInGroup(groupName);
        }

        /// <summary>
        /// Filters lazily, so the predicate runs only on enumeration and sees list changes made
        /// before then; adding or removing items while enumerating makes the List enumerator throw.
        /// The separator-suffixed name is built once and shared by every predicate call.
        /// </summary>
        public static IEnumerable<T> GetMacrosFromGroup<T>(this List<T> macros, String groupName) where T : ApplicationProfileMacro
        {
            var groupNameWithSeparator = ApplicationProfileActionGroup.GetGroupNameWithSeparator(groupName);
            return macros.Where(macro =>
            {
                if (macro.GroupName.EqualsNoCase(groupName))
                {
                    return true;
                }

                return macro.GroupName.StartsWithNoCase(groupNameWithSeparator);
            });
        }

        /// <summary>
        /// GroupName is written only when the shared helper reports a match, so a false return
        /// leaves the action untouched.
        /// </summary>
        public static Boolean RenameGroup(this ApplicationAction action, String oldGroupName, String newGroupName)
        {
            if (!TryChangeGroupName(action.GroupName, oldGroupName, newGroupName, out var newActionGroupName))
            {
                return false;
            }

            action.GroupName = newActionGroupName;
            return true;
        }

        public static Boolean IsInGroup(this ApplicationAction action, String groupName)
        {
            return ApplicationProfileActionGroup.IsInGroup(action.GroupName, groupName);
        }

        public static Boolean IsInSuperGroup(this ApplicationAction action, String superGroupName)
        {
            return ApplicationProfileActionGroup.IsInSuperGroup(action.Name, action.SuperGroupName, superGroupName);
        }

        public static Boolean IsInSuperGroupAndGroup(this ApplicationAction action, String superGroupName, String groupName)
        {
            if (!action.IsInSuperGroup(superGroupName))
            {
                return false;
            }

            return action.IsInGroup(groupName);
        }

        public static Boolean RenameGroup(this ApplicationProfileAction action, String oldGroupName, String newGroupName)
        {
            if (!TryChangeGroupName(action.GroupName, oldGroupName, newGroupName, out var newActionGroupName))
            {
                return false;
            }

            action.GroupName = newActionGroupName;
            return true;
        }

        public static Boolean IsInGroup(this ApplicationProfileAction action, String groupName)
        {
            return ApplicationProfileActionGroup.IsInGroup(action.GroupName, groupName);
        }

        public static Boolean IsInSuperGroup(this ApplicationProfileAction action, String superGroupName)
        {
            return ApplicationProfileActionGroup.IsInSuperGroup(action.Name, action.SuperGroupName, superGroupName);
        }

        public static Boolean IsInSuperGroupAndGroup(this ApplicationProfileAction action, String superGroupName, String groupName)
        {
            if (!action.IsInSuperGroup(superGroupName))
            {
                return false;
            }

            return action.IsInGroup(groupName);
        }

        /// <summary>
        /// Shared rename rule: an exact NoCase match is replaced whole, and a match on the old name
        /// plus separator keeps the remainder after it. Otherwise the out value is null and the
        /// result is false.
        /// </summary>
        private static Boolean TryChangeGroupName(String actionGroupName, String oldGroupName, String newGroupName, out String newActionGroupName)
        {
            if (actionGroupName.EqualsNoCase(oldGroupName))
            {
                newActionGroupName = newGroupName;
                return true;
            }

            var oldGroupNameWithSeparator = ApplicationProfileActionGroup.GetGroupNameWithSeparator(oldGroupName);
            if (actionGroupName.StartsWithNoCase(oldGroupNameWithSeparator))
            {
                newActionGroupName = newGroupName + CommonStrings.SubgroupSeparator + actionGroupName.Substring(oldGroupNameWithSeparator.Length);
                return true;
            }

            newActionGroupName = null;
            return false;
        }

        /// <summary>
        /// Same membership rule as the macro overload, but with NoCase comparisons for both checks.
        /// </summary>
        private static Boolean IsInGroup(String actionGroupName, String groupName)
        {
            if (actionGroupName.EqualsNoCase(groupName))
            {
                return true;
            }

            var groupNameWithSeparator = ApplicationProfileActionGroup.GetGroupNameWithSeparator(groupName);
            return actionGroupName.StartsWithNoCase(groupNameWithSeparator);
        }

        /// <summary>
        /// A name prefixed by the global indicator, the super group and the super-group separator
        /// also counts, so an action can be placed by its name even when its SuperGroupName
        /// differs. Example: superGroupName "X" matches names that start with the indicator, "X"
        /// and the separator.
        /// </summary>
        public static Boolean IsInSuperGroup(String actionName, String actionSuperGroupName, String superGroupName)
        {
            if (actionSuperGroupName.EqualsNoCase(superGroupName))
            {
                return true;
            }

            return actionName.StartsWithNoCase(ServiceStrings.ProfileActionGlobalIndicator + superGroupName + ServiceStrings.ProfileActionSuperGroupSeparator);
        }

        /// <summary>
        /// A null group name yields just the separator, since C# string concatenation treats null
        /// as empty.
        /// </summary>
        private static String GetGroupNameWithSeparator(String groupName)
        {
            return groupName + CommonStrings.SubgroupSeparator;
        }
    }

    /// <summary>
    /// Profile action built from a non-command template; it adds reset details and a click rate
    /// limit that defaults to -1.
    /// </summary>
    public class ApplicationProfileAdjustment : ApplicationProfileAction
    {
        public Boolean HasReset { get; set; } = false;

        public String ResetCommandName { get; set; }

        public Int32 ClickRateLimit { get; set; } = -1;

        public ApplicationProfileAdjustment()
        {
        }

        /// <summary>
        /// The base constructor runs first, so the name and listing fields are already set by the
        /// time a command template makes this throw ArgumentException.
        /// </summary>
        public ApplicationProfileAdjustment(PluginAction profileActionTemplate, String profileActionTemplateName, String displayName, String description, String groupName, String superGroupName, ActionEditorActionParameters actionParameters) : base(profileActionTemplate, profileActionTemplateName, displayName, description, groupName, superGroupName, actionParameters)
        {
            if (profileActionTemplate.IsCommand)
            {
                throw new System.ArgumentException($"Attempting to apply an adjustment on a command");
            }

            // IsCommand is forced false and HasReset is copied from the template; ResetCommandName
            // and ClickRateLimit keep their defaults.
            this.IsCommand = false;
            this.HasReset = profileActionTemplate.HasReset;
        }
    }
}
