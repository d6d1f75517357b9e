/*
 * Stores button, encoder and wheel layouts, where each control keeps its assigned action names in
 * string properties whose names match DeviceControlActionType members. ProfileLayoutControl finds
 * those properties by reflection, so Get, Set, Has and Remove work on any subclass without
 * per-type code. ProfileLayoutPage<T> holds a fixed array of controls and routes index-based calls
 * to them after a bounds check. Wheel pages instead keep free-form parameters in a
 * case-insensitive dictionary, and modes give overridable defaults.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public abstract class ProfileLayoutControl
    {
        public string GetAction(PropertyInfo propertyInfo) => propertyInfo.GetValue(this) as string;

        /// <summary>
        /// Returns null both when the control type has no property for this action type and when
        /// the property is unassigned.
        /// </summary>
        public string GetAction(DeviceControlActionType actionType)
        {
            if (!this.GetPropertyInfo(actionType, out var propertyInfo))
            {
                return null;
            }

            return this.GetAction(propertyInfo);
        }

        public void SetAction(PropertyInfo propertyInfo, string action) => propertyInfo.SetValue(this, action);

        /// <summary>
        /// Returns false without writing anything when the property lookup fails; the warning comes
        /// from GetPropertyInfo.
        /// </summary>
        public Boolean SetAction(DeviceControlActionType actionType, string action)
        {
            if (!this.GetPropertyInfo(actionType, out var propertyInfo))
            {
                return false;
            }

            this.SetAction(propertyInfo, action);
            return true;
        }

        public Boolean HasAction(string actionName, Boolean affectsAllParameters)
        {
            var result = false;
            // The |= runs the check on every action property even after a match, and the result is
            // true if any one matches.
            this.ForEachAction((actionType, propertyInfo) => result |= this.HasAction(propertyInfo, actionName, affectsAllParameters));

            return result;
        }

        public Boolean HasAction(DeviceControlActionType actionType, string actionName, Boolean affectsAllParameters)
        {
            var result = false;
            this.ForEachAction(actionType, propertyInfo => result |= this.HasAction(propertyInfo, actionName, affectsAllParameters));

            return result;
        }

        /// <summary>
        /// With affectsAllParameters a prefix match is enough: stored "VolumeUp" matches "Volume"
        /// only when it is true, while an exact case-insensitive match is needed otherwise.
        /// </summary>
        private Boolean HasAction(PropertyInfo propertyInfo, string actionName, Boolean affectsAllParameters)
        {
            if (!(this.GetAction(propertyInfo) is { } action))
            {
                return false;
            }

            if (affectsAllParameters)
            {
                return action.StartsWithNoCase(actionName);
            }

            return action.EqualsNoCase(actionName);
        }

        // Removes all matching actions
        public Int32 RemoveAction(string actionName)
        {
            var removed = 0;
            this.ForEachAction
            (
                (x, y) =>
                {
                    // Unlike HasAction, this uses ordinal, case-sensitive equality, so "Mute" does
                    // not remove "mute". If both PressAction and FnPressAction hold the name, both
                    // are cleared and 2 is returned.
                    if (this.GetAction(y) == actionName)
                    {
                        this.SetAction(y, null);
                        ++removed;
                    }
                }
            );

            return removed;
        }

        public void ForEachAction(Action<DeviceControlActionType, PropertyInfo> action)
        {
            var properties = this.GetType().GetProperties();
            for (var i = 0; i < properties.Length; ++i)
            {
                var x = properties[i];
                // Only properties whose names parse as a DeviceControlActionType, ignoring case,
                // count as action slots, and any other property is skipped.
                if (Enum.TryParse(x.Name, true, out DeviceControlActionType actionType))
                {
                    action.Invoke(actionType, x);
                }
            }
        }

        public void ForEachAction(DeviceControlActionType actionType, Action<PropertyInfo> action)
        {
            var targetName = actionType.ToString();
            var properties = this.GetType().GetProperties();
            for (var i = 0; i < properties.Length; ++i)
            {
                var x = properties[i];
                if (x.Name.EqualsNoCase(targetName))
                {
                    action.Invoke(x);
                }
            }
        }

        private Boolean GetPropertyInfo(DeviceControlActionType actionType, out PropertyInfo propertyInfo)
        {
            var actionTypeName = actionType.ToString();
            // GetProperty here is case-sensitive, so Get and Set need the property name to match
            // the enum name exactly, while ForEachAction accepts any casing.
            propertyInfo = this.GetType().GetProperty(actionTypeName);
            if (null != propertyInfo)
            {
                return true;
            }

            Tracer.Warning($"Property '{actionTypeName}' in '{this.GetType().Name}' not found");
            return false;
        }
    }

    /// <summary>
    /// Adds the rotate slots to those inherited from the button, which GetRotateAction reads
    /// through the same reflection lookup.
    /// </summary>
    public class ProfileLayoutEncoder : ProfileLayoutButton
    {
        public string RotateAction { get; set; }

        public string FnRotateAction { get; set; }
    }

    public class ProfileLayoutEncoderPage : ProfileLayoutPage<ProfileLayoutEncoder>
    {
        public ProfileLayoutEncoderPage()
        {
        }

        public ProfileLayoutEncoderPage(Int32 controlCount, string displayName)
            : base(controlCount, displayName)
        {
        }

        public ProfileLayoutEncoderPage(Int32 controlCount, string displayName, string dynamicPageName, string dynamicPagePluginName)
            : base(controlCount, displayName, dynamicPageName, dynamicPagePluginName)
        {
        }
    }

    public abstract class ProfileLayoutItem
    {
        /// <summary>
        /// Each new item gets a fresh GUID string as its name unless a caller assigns one.
        /// </summary>
        public string Name { get; set; } = Helpers.NewGuid();

        public string DisplayName { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Overwrites both fields, even with null, and always reports true.
        /// </summary>
        public Boolean Modify(string displayName, string description)
        {
            this.DisplayName = displayName;
            this.Description = description;
            return true;
        }
    }

    public abstract class ProfileLayoutMode
    {
        public DeviceType DeviceType { get; set; }

        public string ModeName { get; set; }

        public string ParentModeName { get; set; }

        /// <summary>
        /// Typed as object, so the shape of the actions is left to subclasses and callers.
        /// </summary>
        public object Actions { get; set; }

        public List<PluginDynamicButtonPage> DynamicButtonPages { get; set; }

        public List<PluginDynamicEncoderPage> DynamicEncoderPages { get; set; }

        public ProfileLayoutMode()
        {
        }

        public ProfileLayoutMode(DeviceType deviceType, string modeName)
        {
            this.DeviceType = deviceType;
            this.ModeName = modeName;
        }

        /// <summary>
        /// The base mode has nothing to clean and reports no change, so subclasses override this to
        /// unassign plugin actions.
        /// </summary>
        public virtual Boolean CleanupPluginActions(Func<string, string, Boolean> shouldActionBeUnassigned) => false;

        public virtual ApplicationProfilePreview GetProfilePreview(EvteFen evteFen, ApplicationProfile applicationProfile) => null;
    }

    public abstract class ProfileLayoutPage<T> : ProfileLayoutItem
        where T : ProfileLayoutControl
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, until a caller sets it.
        /// </summary>
        public T[] Controls { get; set; }

        public string DynamicPageName { get; set; }

        public string DynamicPagePluginName { get; set; }

        public Int32 DynamicPageNumber { get; set; }

        public ProfileLayoutPage()
        {
        }

        public ProfileLayoutPage(Int32 controlCount, string displayName)
        {
            // A negative controlCount throws when the array is allocated, and zero gives a page
            // with no controls.
            this.Controls = new T[controlCount];
            for (var i = 0; i < this.Controls.Length; ++i)
            {
                // Fills every slot so lookups never hit a null control, which needs T to have a
                // public parameterless constructor.
                this.Controls[i] = Activator.CreateInstance(typeof(T)) as T;
            }

            this.DisplayName = displayName;
        }

        public ProfileLayoutPage(Int32 controlCount, string displayName, string dynamicPageName, string dynamicPagePluginName)
            : this(controlCount, displayName)
        {
            // A missing name only triggers a debug break, and the values are still stored as
            // given.
            if (String.IsNullOrEmpty(dynamicPageName) || String.IsNullOrEmpty(dynamicPagePluginName))
            {
                Helpers.BreakInDebug();
            }

            this.DynamicPageName = dynamicPageName;
            this.DynamicPagePluginName = dynamicPagePluginName;
            this.DynamicPageNumber = 0;
        }

        /// <summary>
        /// Returns null for an out-of-range index as well as for an unassigned action, so callers
        /// can't tell the two apart.
        /// </summary>
        public string GetAction(Int32 controlIndex, DeviceControlActionType actionType)
        {
            if (!this.TryGetControl(controlIndex, out var controlInfo))
            {
                return null;
            }

            return controlInfo.GetAction(actionType);
        }

        /// <summary>
        /// Picks the Fn variant of the action type when the Fn modifier is held, and the plain one
        /// otherwise.
        /// </summary>
        public string GetPressAction(Int32 controlIndex, Boolean isFnPressed) => this.GetAction(controlIndex, isFnPressed ? DeviceControlActionType.FnPressAction : DeviceControlActionType.PressAction);

        public string GetRotateAction(Int32 controlIndex, Boolean isFnPressed) => this.GetAction(controlIndex, isFnPressed ? DeviceControlActionType.FnRotateAction : DeviceControlActionType.RotateAction);

        public Boolean SetAction(Int32 controlIndex, DeviceControlActionType actionType, string action)
        {
            if (this.TryGetControl(controlIndex, out var controlInfo))
            {
                controlInfo.SetAction(actionType, action);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stops at the first control that matches, unlike the per-control version, which checks
        /// every property.
        /// </summary>
        public Boolean HasAction(string actionName, Boolean affectsAllParameters)
        {
            for (var i = 0; i < this.Controls.Length; ++i)
            {
                if (this.Controls[i].HasAction(actionName, affectsAllParameters))
                {
                    return true;
                }
            }

            return false;
        }

        public Boolean HasAction(DeviceControlActionType actionType, string actionName, Boolean affectsAllParameters)
        {
            for (var i = 0; i < this.Controls.Length; ++i)
            {
                if (this.Controls[i].HasAction(actionType, actionName, affectsAllParameters))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Both the plugin name and the page name must match, ignoring case.
        /// </summary>
        public Boolean IsDynamicPage(string dynamicPagePluginName, string dynamicPageName)
        {
            if (!this.DynamicPagePluginName.EqualsNoCase(dynamicPagePluginName))
            {
                return false;
            }

            return this.DynamicPageName.EqualsNoCase(dynamicPageName);
        }

        private Boolean TryGetControl(Int32 index, out T info)
        {
            info = null;

            // With four controls, index 4 or -1 logs "range 0..3" and returns false, leaving info
            // null.
            if (index < 0 || index >= this.Controls.Length)
            {
                Tracer.Warning($"Invalid control index: {index}. Must be in range 0..{this.Controls.Length - 1}");
                return false;
            }

            info = this.Controls[index];
            return true;
        }
    }

    public class ProfileLayoutWheelPage : ProfileLayoutItem
    {
        /// <summary>
        /// Initialized here so a wheel page built by the constructor always has a dictionary,
        /// though the Parameters setter can replace it.
        /// </summary>
        private StringDictionaryNoCase parameters = new StringDictionaryNoCase();

        public string TemplateName { get; set; }

        public StringDictionaryNoCase Parameters { get => this.parameters; set => this.parameters = value; }

        public ProfileLayoutWheelPage(string templateName, IReadOnlyDictionary<string, string> parameters, string displayName)
        {
            this.TemplateName = templateName;
            // Copies the given entries into the case-insensitive dictionary, so later lookups
            // ignore key casing.
            this.parameters.AddRange(parameters);
            this.DisplayName = displayName;
        }

        public void SetParameter(string parameterName, string parameterValue) => this.parameters[parameterName] = parameterValue;

        private const string AdjustmentNameParameterName = "adjustmentName";

        private const string ActionNamesParameterName = "actionNames";

        /// <summary>
        /// A template whose name starts with the dynamic prefix counts as generic, ignoring case.
        /// </summary>
        public Boolean IsWheelToolGeneric() => this.TemplateName.StartsWithNoCase(WheelTemplateInfo.DynamicTemplateNamePrefix);

        public Boolean TryGetAdjustmentName(out string adjustmentName) => this.parameters.TryGetValueSafe(ProfileLayoutWheelPage.AdjustmentNameParameterName, out adjustmentName);

        public void SetAdjustmentName(string adjustmentName) => this.parameters[ProfileLayoutWheelPage.AdjustmentNameParameterName] = adjustmentName;

        public Boolean TryGetActionNames(out string[] actionNames)
        {
            if (this.parameters.TryGetValueSafe(ProfileLayoutWheelPage.ActionNamesParameterName, out var actionNamesStr))
            {
                // Accepts either '|' or ',' as a separator and drops empty pieces, so "a|b,,c"
                // gives ["a", "b", "c"].
                actionNames = actionNamesStr.Split(new Char[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries);
                return true;
            }

            actionNames = null;
            return false;
        }

        public void SetActionNames(IEnumerable<string> actionNames)
        {
            // A null list stores a null value under the key rather than removing the entry.
            var actionNamesParamValue = actionNames == null ? null : String.Join(DefinitionSource.DefinitionDataProvider.ToolOptionsActionNamesSeparator, actionNames);
            this.parameters[ProfileLayoutWheelPage.ActionNamesParameterName] = actionNamesParamValue;
        }
    }

    public abstract class ProfileLayoutWorkspace : ProfileLayoutItem
    {
    }
}
