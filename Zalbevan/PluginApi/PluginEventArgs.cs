/*
 * Argument types for the events that pass between plugins and the service. Most derive from
 * PluginEventArgs and carry the name of the plugin they concern. Every derived class here calls
 * the one-argument base constructor, so ApplicationName is set only when PluginEventArgs itself is
 * built with an application name or a Plugin. The types that carry a full action string
 * (PluginActionImageChanged, PluginActionStateChanged, PluginAdjustmentValueChanged,
 * PluginActionExecuted) derive straight from EventArgs and keep no separate plugin name.
 * PluginSettingRequestEventArgs is the only two-way type: the service writes its answer back into
 * the same object through SetValue or SetNames.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Base of the events that name the plugin they come from.
    /// </summary>
    public class PluginEventArgs : EventArgs
    {
        public PluginEventArgs(String pluginName)
        {
            this.PluginName = pluginName;
        }

        /// <summary>An event of a plugin and of the application it serves (null for a plugin that serves none).</summary>
        public PluginEventArgs(String pluginName, String applicationName)
            : this(pluginName)
        {
            this.ApplicationName = applicationName;
        }

        /// <summary>
        /// A null plugin gives a null PluginName and a null ApplicationName. A plugin whose
        /// HasNoApplication is true also gets a null ApplicationName. Any other plugin gets the
        /// name ServiceStrings.MakeApplicationName builds from plugin.Name.
        /// </summary>
        public PluginEventArgs(Plugin plugin)
            : this(plugin?.Name, plugin == null || plugin.HasNoApplication ? null : global::EvteFen.ServiceStrings.MakeApplicationName(plugin.Name))
        {
        }

        public String PluginName { get; }

        public String ApplicationName { get; }
    }

    /// <summary>
    /// Carries only the plugin name. Because it uses the one-argument base constructor,
    /// ApplicationName is always null.
    /// </summary>
    public class PluginChangedEventArgs : PluginEventArgs
    {
        public PluginChangedEventArgs(String pluginName)
            : base(pluginName)
        {
        }
    }

    /// <summary>
    /// Derives from EventArgs, so it has no PluginName of its own. Whatever identifies the plugin
    /// must come from the status message it wraps.
    /// </summary>
    public class PluginStatusChangedEventArgs : EventArgs
    {
        public PluginStatusChangedEventArgs(PluginStatusMessage pluginStatus)
        {
            this.PluginStatus = pluginStatus;
        }

        public PluginStatusMessage PluginStatus { get; }
    }

    public class PluginModeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The plugin is stored as given, without a null check. ModeOrSubMode is whichever level
        /// changed, so a handler cannot tell a mode from a sub-mode by this property alone.
        /// </summary>
        public PluginModeChangedEventArgs(Plugin plugin, PluginMode modeOrSubMode)
        {
            this.Plugin = plugin;
            this.ModeOrSubMode = modeOrSubMode;
        }

        public Plugin Plugin { get; }

        /// <summary>
        /// The sub-mode that became current, or the mode when it has no sub-mode.
        /// </summary>
        public PluginMode ModeOrSubMode { get; }
    }

    public class PluginActionsChangedEventArgs : PluginEventArgs
    {
        /// <summary>
        /// The two flags are independent. Either or both may be true, and both false is accepted as
        /// well.
        /// </summary>
        public PluginActionsChangedEventArgs(String pluginName, Boolean commandsModified, Boolean adjustmentsModified)
            : base(pluginName)
        {
            this.CommandsModified = commandsModified;
            this.AdjustmentsModified = adjustmentsModified;
        }

        public Boolean CommandsModified { get; }

        public Boolean AdjustmentsModified { get; }
    }

    /// <summary>
    /// An action's image changed; with AffectsAllParameters every parameter's image did.
    /// </summary>
    public class ActionImageChangedEventArgs : PluginEventArgs
    {
        /// <summary>
        /// ActionParameter is stored even when affectsAllParameters is true. A handler should look
        /// at the flag first and refresh every parameter of the action in that case.
        /// </summary>
        public ActionImageChangedEventArgs(String pluginName, String actionName, String actionParameter, Boolean affectsAllParameters)
            : base(pluginName)
        {
            this.ActionName = actionName;
            this.ActionParameter = actionParameter;
            this.AffectsAllParameters = affectsAllParameters;
        }

        public String ActionName { get; }

        public String ActionParameter { get; }

        public Boolean AffectsAllParameters { get; }
    }

    public class ActionStateChangedEventArgs : PluginEventArgs
    {
        /// <summary>
        /// The index and the state text are stored side by side. Nothing here checks that they name
        /// the same state.
        /// </summary>
        public ActionStateChangedEventArgs(String pluginName, String actionName, String actionParameter, Int32 actionStateIndex, String actionState)
            : base(pluginName)
        {
            this.ActionName = actionName;
            this.ActionParameter = actionParameter;
            this.ActionStateIndex = actionStateIndex;
            this.ActionState = actionState;
        }

        public String ActionName { get; }

        public String ActionParameter { get; }

        public Int32 ActionStateIndex { get; }

        public String ActionState { get; }
    }

    public class AdjustmentValueChangedEventArgs : PluginEventArgs
    {
        /// <summary>
        /// Same shape as ActionImageChangedEventArgs, plus the new value. When AffectsAllParameters
        /// is true, the value applies to every parameter of the action, not only ActionParameter.
        /// </summary>
        public AdjustmentValueChangedEventArgs(String pluginName, String actionName, String actionParameter, Boolean affectsAllParameters, PluginAdjustmentValue adjustmentValue)
            : base(pluginName)
        {
            this.ActionName = actionName;
            this.ActionParameter = actionParameter;
            this.AdjustmentValue = adjustmentValue;
            this.AffectsAllParameters = affectsAllParameters;
        }

        public String ActionName { get; }

        public String ActionParameter { get; }

        public PluginAdjustmentValue AdjustmentValue { get; }

        public Boolean AffectsAllParameters { get; }
    }

    /// <summary>
    /// The events the service relays, with the full action name (ActionString text).
    /// </summary>
    public class PluginActionImageChangedEventArgs : EventArgs
    {
        /// <summary>
        /// ActionName holds the full action string, which includes the plugin, so no separate
        /// plugin name is kept.
        /// </summary>
        public PluginActionImageChangedEventArgs(String actionName, Boolean affectsAllParameters)
        {
            this.ActionName = actionName;
            this.AffectsAllParameters = affectsAllParameters;
        }

        public String ActionName { get; }

        public Boolean AffectsAllParameters { get; }
    }

    public class PluginActionStateChangedEventArgs : EventArgs
    {
        public PluginActionStateChangedEventArgs(String actionName, Int32 actionStateIndex, String actionState)
        {
            this.ActionName = actionName;
            this.ActionStateIndex = actionStateIndex;
            this.ActionState = actionState;
        }

        public String ActionName { get; }

        public Int32 ActionStateIndex { get; }

        public String ActionState { get; }
    }

    public class PluginAdjustmentValueChangedEventArgs : EventArgs
    {
        public PluginAdjustmentValueChangedEventArgs(String actionName, Boolean affectsAllParameters, PluginAdjustmentValue adjustmentValue)
        {
            this.ActionName = actionName;
            this.AffectsAllParameters = affectsAllParameters;
            this.AdjustmentValue = adjustmentValue;
        }

        public String ActionName { get; }

        public Boolean AffectsAllParameters { get; }

        public PluginAdjustmentValue AdjustmentValue { get; }
    }

    public class PluginActionExecutedEventArgs : EventArgs
    {
        /// <summary>
        /// Clicks is passed through unchanged, with no range check.
        /// </summary>
        public PluginActionExecutedEventArgs(String actionName, Int32 clicks)
        {
            this.ActionName = actionName;
            this.Clicks = clicks;
        }

        public String ActionName { get; }

        public Int32 Clicks { get; }
    }

    public class PluginDynamicFolderActionNamesChangedEventArgs : PluginEventArgs
    {
        /// <summary>
        /// DeviceControlTypes is a flags value and may combine several control kinds in one event.
        /// </summary>
        public PluginDynamicFolderActionNamesChangedEventArgs(String pluginName, String dynamicFolderName, DeviceControlType deviceControlTypes)
            : base(pluginName)
        {
            this.DynamicFolderName = dynamicFolderName;
            this.DeviceControlTypes = deviceControlTypes;
        }

        public String DynamicFolderName { get; }

        /// <summary>
        /// The kinds of controls whose action names changed (flags).
        /// </summary>
        public DeviceControlType DeviceControlTypes { get; }
    }

    public class PluginDynamicPageActionsChangedEventArgs : PluginEventArgs
    {
        public PluginDynamicPageActionsChangedEventArgs(String pluginName, String pageName)
            : base(pluginName)
        {
            this.PageName = pageName;
        }

        public String PageName { get; }
    }

    /// <summary>
    /// A plugin asks the service to run an action of another plugin (usually the generic one).
    /// </summary>
    public class ExecuteGenericActionRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Plugin is the plugin making the request, not the one that owns the action. Diff is
        /// passed through unchanged for the receiving action to interpret.
        /// </summary>
        public ExecuteGenericActionRequestEventArgs(Plugin plugin, String actionName, String actionParameter, Int32 diff)
        {
            this.Plugin = plugin;
            this.ActionName = actionName;
            this.ActionParameter = actionParameter;
            this.Diff = diff;
        }

        public Plugin Plugin { get; }

        public String ActionName { get; }

        public String ActionParameter { get; }

        public Int32 Diff { get; }
    }

    /// <summary>
    /// An event a plugin raises for the event sources (feedback consumers).
    /// </summary>
    public class PluginEventSourceEvent
    {
        /// <summary>
        /// A plain object, not EventArgs. PluginEvents.RaiseEvent builds one and hands it to the
        /// service's receiver delegate; EventSourceName may be null there, which stands for the
        /// plugin's default source.
        /// </summary>
        public PluginEventSourceEvent(String pluginName, String eventSourceName, String eventName)
        {
            this.PluginName = pluginName;
            this.EventSourceName = eventSourceName;
            this.EventName = eventName;
        }

        public String PluginName { get; }

        public String EventSourceName { get; }

        public String EventName { get; }
    }

    public enum PluginSettingRequestType
    {
        GetValue,
        SetValue,
        RemoveValue,
        GetNames,
    }

    /// <summary>
    /// A plugin reads or writes its stored settings through the service; the service answers
    /// with SetValue or SetNames.
    /// </summary>
    public class PluginSettingRequestEventArgs : PluginEventArgs
    {
        /// <summary>
        /// settingValue matters for SetValue requests. For GetValue it is only the starting value
        /// until the service answers.
        /// </summary>
        public PluginSettingRequestEventArgs(String pluginName, PluginSettingRequestType requestType, String settingName, String settingValue, Boolean backupOnline)
            : base(pluginName)
        {
            this.RequestType = requestType;
            this.SettingName = settingName;
            this.SettingValue = settingValue;
            this.BackupOnline = backupOnline;
        }

        public PluginSettingRequestType RequestType { get; }

        public String SettingName { get; }

        /// <summary>
        /// The setter is private, so after construction only SetValue changes the value. For a
        /// GetValue request this is how the answer reaches the plugin.
        /// </summary>
        public String SettingValue { get; private set; }

        public Boolean BackupOnline { get; }

        /// <summary>
        /// Stays false until the service calls SetValue.
        /// </summary>
        public Boolean Found { get; private set; }

        /// <summary>
        /// Stays null until SetNames is called. SetNames turns a null input into an empty array, so
        /// after an answer it is never null.
        /// </summary>
        public String[] SettingNames { get; private set; }

        public void SetValue(Boolean found, String settingValue)
        {
            this.Found = found;
            this.SettingValue = settingValue;
        }

        /// <summary>
        /// The names are copied into an array, so later changes to the source sequence do not show
        /// up here.
        /// </summary>
        public void SetNames(IEnumerable<String> settingNames) => this.SettingNames = settingNames?.ToArray() ?? Array.Empty<String>();
    }

    /// <summary>
    /// Same shape as PluginDynamicPageActionsChangedEventArgs: the plugin name plus the name of the
    /// page whose action names changed.
    /// </summary>
    public class DynamicPageActionsChangedEventArgs : PluginEventArgs
    {
        public DynamicPageActionsChangedEventArgs(String pluginName, String pageName)
            : base(pluginName)
        {
            this.PageName = pageName;
        }

        public String PageName { get; }
    }

    /// <summary>
    /// Events of a plugin's action editors, with the editor (action) and control they concern.
    /// </summary>
    public class PluginActionEditorControlsInvalidatedEventArgs : PluginEventArgs
    {
        /// <summary>
        /// ActionName identifies the action editor whose controls must be rebuilt.
        /// </summary>
        public PluginActionEditorControlsInvalidatedEventArgs(String pluginName, String actionName)
            : base(pluginName)
        {
            this.ActionName = actionName;
        }

        public String ActionName { get; }
    }

    public class PluginActionEditorListboxItemsChangedEventArgs : PluginEventArgs
    {
        /// <summary>
        /// ControlName names the list box whose items the editor must reload.
        /// </summary>
        public PluginActionEditorListboxItemsChangedEventArgs(String pluginName, String actionName, String controlName)
            : base(pluginName)
        {
            this.ActionName = actionName;
            this.ControlName = controlName;
        }

        public String ActionName { get; }

        public String ControlName { get; }
    }

    /// <summary>
    /// A value of an action editor's control that the service set (a recorded key): the action (by its action string,
    /// as the editor's session and the handlers that route the event by it name it), the control, the value and its
    /// display name.
    /// </summary>
    public class PluginActionEditorControlValueChangedEventArgs : PluginEventArgs
    {
        /// <summary>
        /// The plugin name is not passed in; ActionString parses it out of actionName. ActionName
        /// keeps the whole string, so handlers can route the event by the exact action string.
        /// </summary>
        public PluginActionEditorControlValueChangedEventArgs(String actionName, String controlName, String value, String displayName)
            : base(new ActionString(actionName).PluginName)
        {
            this.ActionName = actionName;
            this.ControlName = controlName;
            this.Value = value;
            this.DisplayName = displayName;
        }

        public String ActionName { get; }

        public String ControlName { get; }

        public String Value { get; }

        public String DisplayName { get; }
    }

    /// <summary>A property of an action editor's control that the service changed (whether it records): as above.</summary>
    public class PluginActionEditorControlPropertyValueChangedEventArgs : PluginEventArgs
    {
        /// <summary>
        /// Like the value-changed event above, the plugin name is parsed from the action string.
        /// The property name and value are plain strings, with no typing or validation.
        /// </summary>
        public PluginActionEditorControlPropertyValueChangedEventArgs(String actionName, String controlName, String propertyName, String propertyValue)
            : base(new ActionString(actionName).PluginName)
        {
            this.ActionName = actionName;
            this.ControlName = controlName;
            this.PropertyName = propertyName;
            this.PropertyValue = propertyValue;
        }

        public String ActionName { get; }

        public String ControlName { get; }

        public String PropertyName { get; }

        public String PropertyValue { get; }
    }
}
