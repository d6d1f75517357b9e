namespace Zalbevan
{
    using System;

    /// <summary>
    /// The full name of an action as profiles, devices and plugins pass it around:
    /// "PluginName___ActionName___ActionParameter", optionally followed by "~~~StateName".
    /// The parameter is everything after the second separator (it may contain the separator);
    /// the state is what follows the last state separator. Names compare case-insensitively.
    /// </summary>
    public class ActionString : IEquatable<ActionString>
    {
        public const String PluginNamePartSeparator = "___";

        public const String StateNameSeparator = "~~~";

        /// <summary>
        /// The name of an assignment that is set on purpose to do nothing (unlike an empty one,
        /// which is not set).
        /// </summary>
        public const String NoAction = "$NoAction";

        /// <summary>
        /// Names of the kinds of names that a plugin's strings are filed under.
        /// </summary>
        public const String Plugin = nameof(Plugin);

        public const String Folder = nameof(Folder);

        public const String Commands = nameof(Commands);

        public const String Adjustments = nameof(Adjustments);

        /// <summary>
        /// The prefix that turns an adjustment's name into the name of its reset command.
        /// </summary>
        public const String ResetActionPrefix = "$Reset$";

        public ActionString(String actionString)
        {
            ActionString.Parse(actionString, out var pluginName, out var actionName, out var actionParameter, out var actionState);
            this.PluginName = pluginName;
            this.ActionName = actionName;
            this.ActionParameter = actionParameter;
            this.ActionState = actionState;
        }

        public ActionString(String pluginName, String actionName)
            : this(pluginName, actionName, null, null)
        {
        }

        public ActionString(String pluginName, String actionName, String actionParameter)
            : this(pluginName, actionName, actionParameter, null)
        {
        }

        public ActionString(String pluginName, String actionName, String actionParameter, String actionState)
        {
            this.PluginName = pluginName ?? "";
            this.ActionName = actionName ?? "";
            this.ActionParameter = String.IsNullOrEmpty(actionParameter) ? null : actionParameter;
            this.ActionState = String.IsNullOrEmpty(actionState) ? null : actionState;
        }

        public ActionString(ActionString actionString)
            : this(actionString?.PluginName, actionString?.ActionName, actionString?.ActionParameter, actionString?.ActionState)
        {
        }

        public String PluginName { get; }

        public String ActionName { get; }

        /// <summary>
        /// Null when the action has no parameter.
        /// </summary>
        public String ActionParameter { get; }

        /// <summary>
        /// Null when no state is named.
        /// </summary>
        public String ActionState { get; }

        public Boolean HasParameter => !String.IsNullOrEmpty(this.ActionParameter);

        public Boolean HasState => !String.IsNullOrEmpty(this.ActionState);

        /// <summary>
        /// True when the action is named (an action name, with or without a plugin name).
        /// </summary>
        public Boolean IsValid => !String.IsNullOrEmpty(this.ActionName);

        public Boolean HasPluginName(String pluginName) => String.Equals(this.PluginName, pluginName, StringComparison.OrdinalIgnoreCase);

        public Boolean IsNoAction() => ActionString.IsNoAction(this.ToString());

        /// <summary>
        /// True for a named action that is not the "no action" assignment.
        /// </summary>
        public Boolean IsAction() => this.IsValid && !this.IsNoAction();

        public Boolean IsResetAction() => this.ActionName.StartsWith(ActionString.ResetActionPrefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The reset command of this adjustment (the same action when it is one already).
        /// </summary>
        public ActionString ToResetAction() => this.IsResetAction() ? new ActionString(this) : new ActionString(this.PluginName, ActionString.ResetActionPrefix + this.ActionName, this.ActionParameter, this.ActionState);

        public ActionString WithStateName(String stateName) => new ActionString(this.PluginName, this.ActionName, this.ActionParameter, stateName);

        public UInt64 GetKnuthHash()
        {
            var hash = 3074457345618258791UL;
            foreach (var character in this.ToString().ToUpperInvariant())
            {
                hash += character;
                hash *= 3074457345618258799UL;
            }

            return hash;
        }

        public override String ToString() => ActionString.ToString(this.PluginName, this.ActionName, this.ActionParameter, this.ActionState);

        public static String ToString(String pluginName, String actionName) => ActionString.ToString(pluginName, actionName, null, null);

        public static String ToString(String pluginName, String actionName, String actionParameter) => ActionString.ToString(pluginName, actionName, actionParameter, null);

        public static String ToString(String pluginName, String actionName, String actionParameter, String actionState)
        {
            var result = String.IsNullOrEmpty(pluginName) ? (actionName ?? "") : pluginName + ActionString.PluginNamePartSeparator + actionName;
            if (!String.IsNullOrEmpty(actionParameter))
            {
                result += ActionString.PluginNamePartSeparator + actionParameter;
            }

            if (!String.IsNullOrEmpty(actionState))
            {
                result += ActionString.StateNameSeparator + actionState;
            }

            return result;
        }

        public static ActionString FromString(String actionString) => new ActionString(actionString);

        public static Boolean IsNoAction(String actionString) => String.IsNullOrEmpty(actionString) || String.Equals(actionString, ActionString.NoAction, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Parses a non-empty name; false for null or empty text.
        /// </summary>
        public static Boolean TryGetNonEmptyAction(String actionString, out ActionString result)
        {
            result = String.IsNullOrEmpty(actionString) ? null : new ActionString(actionString);
            return result != null;
        }

        /// <summary>
        /// Parses a name that names an action and is not the "no action" assignment.
        /// </summary>
        public static Boolean TryGetValidAction(String actionString, out ActionString result)
        {
            result = null;
            if (ActionString.IsNoAction(actionString))
            {
                return false;
            }

            var parsed = new ActionString(actionString);
            if (!parsed.IsValid)
            {
                return false;
            }

            result = parsed;
            return true;
        }

        public static String SetStateName(String actionString, String stateName)
        {
            var parsed = new ActionString(actionString);
            return ActionString.ToString(parsed.PluginName, parsed.ActionName, parsed.ActionParameter, stateName);
        }

        public static ActionString SetActionParameter(ActionString actionString, String actionParameter) => new ActionString(actionString.PluginName, actionString.ActionName, actionParameter, actionString.ActionState);

        public static String SetActionParameter(String actionString, String actionParameter) => ActionString.SetActionParameter(new ActionString(actionString), actionParameter).ToString();

        /// <summary>
        /// The name without parameter and state.
        /// </summary>
        public static String WithNoParameter(String actionString)
        {
            var parsed = new ActionString(actionString);
            return ActionString.ToString(parsed.PluginName, parsed.ActionName);
        }

        public Boolean Equals(ActionString other) => other != null && String.Equals(this.ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);

        public override Boolean Equals(Object obj) => this.Equals(obj as ActionString);

        public override Int32 GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.ToString());

        /// <summary>
        /// Splits "Plugin___Action___Parameter~~~State". A name without separator is an action
        /// name alone.
        /// </summary>
        private static void Parse(String text, out String pluginName, out String actionName, out String actionParameter, out String actionState)
        {
            pluginName = "";
            actionName = "";
            actionParameter = null;
            actionState = null;
            if (String.IsNullOrEmpty(text))
            {
                return;
            }

            var stateIndex = text.LastIndexOf(ActionString.StateNameSeparator, StringComparison.Ordinal);
            if (stateIndex >= 0)
            {
                actionState = text.Substring(stateIndex + ActionString.StateNameSeparator.Length);
                text = text.Substring(0, stateIndex);
                if (actionState.Length == 0)
                {
                    actionState = null;
                }
            }

            var first = text.IndexOf(ActionString.PluginNamePartSeparator, StringComparison.Ordinal);
            if (first < 0)
            {
                actionName = text;
                return;
            }

            pluginName = text.Substring(0, first);
            var rest = text.Substring(first + ActionString.PluginNamePartSeparator.Length);
            var second = rest.IndexOf(ActionString.PluginNamePartSeparator, StringComparison.Ordinal);
            if (second < 0)
            {
                actionName = rest;
                return;
            }

            actionName = rest.Substring(0, second);
            actionParameter = rest.Substring(second + ActionString.PluginNamePartSeparator.Length);
            if (actionParameter.Length == 0)
            {
                actionParameter = null;
            }
        }
    }
}
