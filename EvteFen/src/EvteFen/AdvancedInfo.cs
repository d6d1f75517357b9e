/*
 * Defines the data held by actions that live inside a profile, and the rules for grouping them.
 * Group names form a path whose levels are joined by the subgroup separator. A name is inside a
 * group when it equals the group or starts with the group plus the separator, and renaming a group
 * rewrites that prefix while keeping the deeper levels. The extension methods apply these rules to
 * macros, application actions and profile actions, and a private string helper is shared by the
 * action variants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvteFen;

namespace EvteFen
{
    /// <summary>
    /// Event data naming the layout element that changed; the element type is held as an untyped
    /// object, and both values are fixed at construction.
    /// </summary>
    public class ApplicationProfileLayoutModifiedEventArgs : EventArgs
    {
        private readonly Object _elementType;
        private readonly String _elementName;

        public Object ElementType => this._elementType;

        public String ElementName => this._elementName;

        public ApplicationProfileLayoutModifiedEventArgs(Object elementType, String elementName)
        {
            this._elementType = elementType;
            this._elementName = elementName;
        }
    }

    /// <summary>
    /// Base for actions defined in a profile: a generated name, an optional template action, editor
    /// parameters, and the labels used to place the action in groups and super groups.
    /// </summary>
    public abstract class ApplicationProfileAction
    {
        private Boolean _isCommand;

        private String _name;

        /// <summary>
        /// Defaults to an empty string rather than null, as does the super group name.
        /// </summary>
        private String _templateActionName = "";

        private ActionEditorActionParameters _actionParameters;

        private String _displayName;

        private String _description;

        private String _groupName;

        private String _superGroupName = "";

        private Boolean _isMultiState;

        public Boolean IsCommand
        {
            get => this._isCommand;
            set => this._isCommand = value;
        }

        public String Name
        {
            get => this._name;
            set => this._name = value;
        }

        public String TemplateActionName
        {
            get => this._templateActionName;
            set => this._templateActionName = value;
        }

        public ActionEditorActionParameters ActionParameters
        {
            get => this._actionParameters;
            set => this._actionParameters = value;
        }

        public String DisplayName
        {
            get => this._displayName;
            set => this._displayName = value;
        }

        public String Description
        {
            get => this._description;
            set => this._description = value;
        }

        public String GroupName
        {
            get => this._groupName;
            set => this._groupName = value;
        }

        public String SuperGroupName
        {
            get => this._superGroupName;
            set => this._superGroupName = value;
        }

        public Boolean IsProfileAction => true;

        public Boolean IsMultiState
        {
            get => this._isMultiState;
            set => this._isMultiState = value;
        }

        public ApplicationProfileAction()
        {
        }

        /// <summary>
        /// Builds an action from a template. The name is always generated under the generic plugin
        /// with a new GUID on each call, while the labels fall back to the template's own values.
        /// </summary>
        protected ApplicationProfileAction(
            PluginAction profileActionTemplate,
            String profileActionTemplateName,
            String displayName,
            String description,
            String groupName,
            String superGroupName,
            ActionEditorActionParameters actionParameters)
        {
            this.Name = ActionString.ToString(CommonStrings.GenericPluginName, "NewProfileActionName", Helpers.NewGuid());
            this.TemplateActionName = profileActionTemplateName;
            this.ActionParameters = actionParameters;
            // Only null falls back to the template; an empty string passed in is kept as given.
            this.DisplayName = displayName ?? profileActionTemplate.DisplayName;
            this.Description = description ?? profileActionTemplate.Description;
            this.GroupName = groupName ?? profileActionTemplate.GroupName;
            // Without an explicit super group, one is derived from the template action name
            // together with the template's own super group.
            this.SuperGroupName = superGroupName ?? SuperGroups.GetSuperGroupName(new ActionString(profileActionTemplateName), profileActionTemplate.SuperGroupName);
        }
    }

    public static class ApplicationProfileActionGroup
    {
        /// <summary>
        /// Joins two group paths with exactly one separator between them, after stripping one
        /// trailing separator from the first and one leading separator from the second. With S for
        /// the separator, Combine("A" + S, S + "B") gives "A" + S + "B". If either side is null or
        /// empty, the other side is returned, and two empty inputs give "".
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
        /// Renames the group itself or any subgroup of it. Requiring the separator after the old
        /// name stops "A" from matching a group called "AB". With old "A", new "B" and group "A" +
        /// S + "C", the result is "B" + S + "C".
        /// </summary>
        public static Boolean RenameGroup(this ApplicationProfileMacro macro, String oldGroupName, String newGroupName)
        {
            if (macro.GroupName.EqualsNoCase(oldGroupName))
            {
                macro.GroupName = newGroupName;
                return true;
            }

            var oldGroupNameWithSeparator = GetGroupNameWithSeparator(oldGroupName);
            if (macro.GroupName.StartsWithExactly(oldGroupNameWithSeparator))
            {
                macro.GroupName = newGroupName + CommonStrings.SubgroupSeparator + macro.GroupName.Substring(oldGroupNameWithSeparator.Length);
                return true;
            }

            return false;
        }

        /// <summary>
        /// True for the group itself or any nested subgroup; the separator check keeps sibling
        /// groups that share a prefix apart.
        /// </summary>
        public static Boolean IsInGroup(this ApplicationProfileMacro macro, String groupName)
        {
            if (macro.GroupName.EqualsExactly(groupName))
            {
                return true;
            }

            var groupNameWithSeparator = GetGroupNameWithSeparator(groupName);

            return macro.GroupName.StartsWithExactly(groupNameWithSeparator);
        }

        public static Boolean IsInSuperGroup(this ApplicationProfileMacro macro, String superGroupName)
        {
            return superGroupName.EqualsNoCase(macro.SuperGroupName);
        }

        public static Boolean IsInSuperGroupAndGroup(this ApplicationProfileMacro macro, String superGroupName, String groupName)
        {
            return macro.IsInSuperGroup(superGroupName) && macro.IsInGroup(groupName);
        }

        /// <summary>
        /// The Where query is lazy: it runs when enumerated, so changes made to the list before
        /// then are reflected. It matches the group and all of its subgroups.
        /// </summary>
        public static IEnumerable<T> GetMacrosFromGroup<T>(this List<T> macros, String groupName)
            where T : ApplicationProfileMacro
        {
            var groupNameWithSeparator = GetGroupNameWithSeparator(groupName);

            return macros.Where(m => m.GroupName.EqualsNoCase(groupName) || m.GroupName.StartsWithNoCase(groupNameWithSeparator));
        }

        /// <summary>
        /// Both action overloads go through TryChangeGroupName and assign only when it reports a
        /// change, so actions that do not match keep their group.
        /// </summary>
        public static Boolean RenameGroup(this ApplicationAction action, String oldGroupName, String newGroupName)
        {
            if (action.GroupName.TryChangeGroupName(oldGroupName, newGroupName, out var newActionGroupName))
            {
                action.GroupName = newActionGroupName;
                return true;
            }

            return false;
        }

        public static Boolean IsInGroup(this ApplicationAction action, String groupName)
        {
            return action.GroupName.IsInGroup(groupName);
        }

        /// <summary>
        /// Delegates to the three-argument overload, which also counts actions whose name lies
        /// under "System." plus the super group name.
        /// </summary>
        public static Boolean IsInSuperGroup(this ApplicationAction action, String superGroupName)
        {
            return IsInSuperGroup(action.Name, action.SuperGroupName, superGroupName);
        }

        public static Boolean IsInSuperGroupAndGroup(this ApplicationAction action, String superGroupName, String groupName)
        {
            return action.IsInSuperGroup(superGroupName) && action.IsInGroup(groupName);
        }

        public static Boolean RenameGroup(this ApplicationProfileAction action, String oldGroupName, String newGroupName)
        {
            if (action.GroupName.TryChangeGroupName(oldGroupName, newGroupName, out var newActionGroupName))
            {
                action.GroupName = newActionGroupName;
                return true;
            }

            return false;
        }

        public static Boolean IsInGroup(this ApplicationProfileAction action, String groupName)
        {
            return action.GroupName.IsInGroup(groupName);
        }

        public static Boolean IsInSuperGroup(this ApplicationProfileAction action, String superGroupName)
        {
            return IsInSuperGroup(action.Name, action.SuperGroupName, superGroupName);
        }

        public static Boolean IsInSuperGroupAndGroup(this ApplicationProfileAction action, String superGroupName, String groupName)
        {
            return action.IsInSuperGroup(superGroupName) && action.IsInGroup(groupName);
        }

        /// <summary>
        /// Computes the renamed path without assigning it. An exact match returns the new name, and
        /// a subgroup gets the old prefix replaced. Otherwise the method yields null and false.
        /// </summary>
        private static Boolean TryChangeGroupName(this String groupName, String oldGroupName, String newGroupName, out String changedGroupName)
        {
            if (groupName.EqualsNoCase(oldGroupName))
            {
                changedGroupName = newGroupName;
                return true;
            }

            var groupNameWithSeparator = GetGroupNameWithSeparator(oldGroupName);
            if (groupName.StartsWithNoCase(groupNameWithSeparator))
            {
                changedGroupName = newGroupName + CommonStrings.SubgroupSeparator + groupName.Substring(groupNameWithSeparator.Length);
                return true;
            }

            changedGroupName = null;
            return false;
        }

        private static Boolean IsInGroup(this String actionGroupName, String groupName)
        {
            if (actionGroupName.EqualsNoCase(groupName))
            {
                return true;
            }

            var groupNameWithSeparator = GetGroupNameWithSeparator(groupName);

            return actionGroupName.StartsWithNoCase(groupNameWithSeparator);
        }

        /// <summary>
        /// A match comes either from the stored super group or from the name itself. With
        /// superGroupName "X", an action named "System.X.Y" qualifies even if its stored super
        /// group differs, and the trailing dot stops "X" from matching "System.XY.Z".
        /// </summary>
        public static Boolean IsInSuperGroup(String actionName, String actionSuperGroupName, String superGroupName)
        {
            return actionSuperGroupName.EqualsNoCase(superGroupName) || actionName.StartsWithNoCase("System." + superGroupName + ".");
        }

        /// <summary>
        /// Appending the separator makes prefix tests match only whole path levels.
        /// </summary>
        private static String GetGroupNameWithSeparator(String groupName)
        {
            return groupName + CommonStrings.SubgroupSeparator;
        }
    }

    /// <summary>
    /// Profile action that adjusts a value rather than running a command, with reset support and a
    /// click rate limit.
    /// </summary>
    public class ApplicationProfileAdjustment : ApplicationProfileAction
    {
        private Boolean _hasReset;

        private String _resetCommandName;

        /// <summary>
        /// Starts at -1; the template constructor sets it again.
        /// </summary>
        private Int32 _clickRateLimit = -1;

        public Boolean HasReset
        {
            get => this._hasReset;
            set => this._hasReset = value;
        }

        public String ResetCommandName
        {
            get => this._resetCommandName;
            set => this._resetCommandName = value;
        }

        public Int32 ClickRateLimit
        {
            get => this._clickRateLimit;
            set => this._clickRateLimit = value;
        }

        public ApplicationProfileAdjustment()
        {
        }

        public ApplicationProfileAdjustment(
            PluginAction profileActionTemplate,
            String profileActionTemplateName,
            String displayName,
            String description,
            String groupName,
            String superGroupName,
            ActionEditorActionParameters actionParameters)
            : base(profileActionTemplate, profileActionTemplateName, displayName, description, groupName, superGroupName, actionParameters)
        {
            this._clickRateLimit = -1;
            // This check runs after the base constructor has already read the template's labels,
            // and a command template is rejected with ArgumentException.
            if (profileActionTemplate.IsCommand)
            {
                throw new ArgumentException("Action is not an adjustment.");
            }

            // IsCommand is forced to false, HasReset is copied from the template, and
            // ResetCommandName stays null.
            this.IsCommand = false;
            this.HasReset = profileActionTemplate.HasReset;
        }
    }
}
