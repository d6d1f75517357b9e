namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// An action of a plugin: a command (runs once per press) or an adjustment (turned by a dial,
    /// with an optional reset command). Dynamic actions and action-editor actions derive from it.
    /// </summary>
    public class PluginAction : PluginActionBase<PluginAction>
    {
        /// <summary>
        /// The profile action type of actions that keep their parameters in an action editor.
        /// </summary>
        public const String ActionEditorProfileActionType = "ActionEditorAction";

        /// <summary>
        /// How long the service waits for an action's own code, in milliseconds.
        /// </summary>
        public const Int32 DefaultTimeout = 5000;

        /// <summary>
        /// The prefix that makes an adjustment's name the name of its reset command.
        /// </summary>
        public const String ResetActionPrefix = ActionString.ResetActionPrefix;

        public PluginAction(Boolean isCommand, String name, String displayName, String description, String groupName, Boolean hasParameter, Boolean hasReset)
            : this(isCommand, name, displayName, description, groupName, hasParameter, hasReset, null, null, DeviceType.All)
        {
        }

        public PluginAction(Boolean isCommand, String name, String displayName, String description, String groupName, Boolean hasParameter, Boolean hasReset, String resetGroupName, String superGroupName, DeviceType supportedDevices)
        {
            this.IsCommand = isCommand;
            this.Name = name;
            this.DisplayName = String.IsNullOrEmpty(displayName) ? name : displayName;
            this.Description = description;
            this.GroupName = groupName;
            this.HasParameter = hasParameter;
            this.HasReset = hasReset && !isCommand;
            this.SuperGroupName = superGroupName;
            this.ResetGroupName = resetGroupName;
            this.SupportedDevices = supportedDevices;
        }

        public Boolean HasParameter { get; protected set; }

        /// <summary>
        /// A disabled action is not run.
        /// </summary>
        public Boolean IsEnabled { get; set; } = true;

        /// <summary>
        /// An action that can be assigned as it is (enabled and shown).
        /// </summary>
        public Boolean IsReadyToUse => this.IsEnabled && !this.IsHidden;

        /// <summary>
        /// Whether the names of the action's parameters are offered for translation.
        /// </summary>
        public Boolean LocalizeParameters { get; set; } = true;

        /// <summary>
        /// The parameters the action can be assigned with (none for a plain action).
        /// </summary>
        public virtual IEnumerable<PluginActionParameter> GetActionParameters() => Array.Empty<PluginActionParameter>();

        /// <summary>
        /// The reset command of this adjustment, as an action of its own.
        /// </summary>
        public PluginAction CreateResetAction()
            => new PluginAction(true, this.GetResetActionName(), this.GetResetDisplayName(), this.Description, this.ResetGroupName ?? this.GroupName, this.HasParameter, false, null, this.SuperGroupName, this.SupportedDevices);

        /// <summary>
        /// Whether holding the control repeats the command.
        /// </summary>
        public Boolean AutoRepeatOnLongPress { get; set; }

        public Boolean IsWidget { get; set; }

        /// <summary>
        /// Whether the action is kept as a profile action (with its own parameters in the
        /// profile) and of which type.
        /// </summary>
        public Boolean IsProfileAction => !String.IsNullOrEmpty(this.ProfileActionType);

        public String ProfileActionType { get; private set; }

        public Boolean ExternalEditorEnabled { get; set; }

        public String ExternalEditorDisplayName { get; set; }

        /// <summary>
        /// Keys sent to the plugin's application instead of running the action (second key for
        /// an adjustment turned down); null for a plugin-run action.
        /// </summary>
        public PluginActionKeyboardShortcut KeyboardShortcut { get; set; }

        public void MakeProfileAction(String profileActionType) => this.ProfileActionType = profileActionType;

        public Boolean IsResetAction() => PluginAction.IsResetAction(this.Name);

        public String GetResetActionName() => PluginAction.ResetActionPrefix + this.Name;

        public String GetResetDisplayName() => $"Reset {this.DisplayName}";

        /// <summary>
        /// The adjustment a reset command belongs to.
        /// </summary>
        public String GetAdjustmentNameOfResetCommand() => PluginAction.RemoveResetPrefix(this.Name);

        /// <summary>
        /// An action of a loaded plugin by its full name ("Plugin___Action"); null when there is
        /// no such plugin or action.
        /// </summary>
        public static PluginAction GetAction(String actionString)
        {
            var name = new ActionString(actionString);
            return Plugin.TryGetLoadedPlugin(name.PluginName, out var plugin) && plugin.TryGetAction(name.ActionName, out var action) ? action : null;
        }

        public static Boolean IsResetAction(String actionName) => actionName != null && actionName.StartsWith(PluginAction.ResetActionPrefix, StringComparison.OrdinalIgnoreCase);

        public static String RemoveResetPrefix(String actionName) => PluginAction.IsResetAction(actionName) ? actionName.Substring(PluginAction.ResetActionPrefix.Length) : actionName;
    }

    /// <summary>
    /// The keys of an action that is a keyboard shortcut: the first for a press or a turn up, the
    /// second for a turn down.
    /// </summary>
    public class PluginActionKeyboardShortcut
    {
        public PluginActionKeyboardShortcut(KeyboardKey keyboardKey1, KeyboardKey keyboardKey2)
        {
            this.KeyboardKey1 = keyboardKey1;
            this.KeyboardKey2 = keyboardKey2;
        }

        public KeyboardKey KeyboardKey1 { get; }

        public KeyboardKey KeyboardKey2 { get; }
    }
}
