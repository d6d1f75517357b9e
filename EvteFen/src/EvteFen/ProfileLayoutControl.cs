/*
 * Base for a single physical control whose action slots are public String properties. A slot is
 * any property whose name parses, ignoring case, as a DeviceControlActionType value, so subclasses
 * add slots just by declaring properties. Reads, writes, searches and removals all reach these
 * slots through reflection.
 */
namespace EvteFen;

using System;
using System.Reflection;

public abstract class ProfileLayoutControl
{
    /// <summary>
    /// Returns null when the property holds null or a value that is not a String.
    /// </summary>
    public String GetAction(PropertyInfo propertyInfo) => propertyInfo.GetValue(this) as String;

    public String GetAction(DeviceControlActionType actionType)
    {
        if (!this.GetPropertyInfo(actionType, out var foundPropertyInfo))
        {
            return null;
        }
        return this.GetAction(foundPropertyInfo);
    }

    /// <summary>
    /// The property must take a String, or SetValue throws.
    /// </summary>
    public void SetAction(PropertyInfo propertyInfo, String action) => propertyInfo.SetValue(this, action);

    public Boolean SetAction(DeviceControlActionType actionType, String action)
    {
        if (this.GetPropertyInfo(actionType, out var propertyInfo))
        {
            this.SetAction(propertyInfo, action);
            return true;
        }
        return false;
    }

    public Boolean HasAction(String actionName, Boolean affectsAllParameters)
    {
        var actionFound = false;
        // The |= keeps visiting the remaining slots after a match, but only the overall result is
        // kept.
        this.ForEachAction((type, propertyInfo) => actionFound |= this.HasAction(propertyInfo, actionName, affectsAllParameters));
        return actionFound;
    }

    public Boolean HasAction(DeviceControlActionType actionType, String actionName, Boolean affectsAllParameters)
    {
        var actionFound = false;
        this.ForEachAction(actionType, propertyInfo => actionFound |= this.HasAction(propertyInfo, actionName, affectsAllParameters));
        return actionFound;
    }

    private Boolean HasAction(PropertyInfo propertyInfo, String exactActionName, Boolean affectsAllParameters)
    {
        var name = this.GetAction(propertyInfo);
        if (name != null)
        {
            // With affectsAllParameters a prefix match is enough, so "{A|" matches "{A|x" and
            // "{A|y"; otherwise the whole name must be equal, ignoring case.
            if (affectsAllParameters)
            {
                if (name.StartsWithNoCase(exactActionName))
                {
                    return true;
                }
            }
            else if (exactActionName.EqualsNoCase(name))
            {
                return true;
            }
        }
        return false;
    }

    public Int32 RemoveAction(String actionName)
    {
        var removedCount = 0;
        this.ForEachAction((type, propertyInfo) =>
        {
            // Only exact case-insensitive matches are cleared; each cleared slot adds one to the
            // count.
            if (propertyInfo.GetValue(this) is String action && action.EqualsNoCase(actionName))
            {
                propertyInfo.SetValue(this, null);
                ++removedCount;
            }
        });
        return removedCount;
    }

    public void ForEachAction(Action<DeviceControlActionType, PropertyInfo> action)
    {
        var propertyInfos = this.GetType().GetProperties();
        for (var i = 0; i < propertyInfos.Length; i++)
        {
            var info = propertyInfos[i];
            // The ignoreCase flag lets a property such as "pressaction" match an enum member
            // written in any case.
            if (Enum.TryParse<DeviceControlActionType>(info.Name, true, out var type))
            {
                action(type, info);
            }
        }
    }

    public void ForEachAction(DeviceControlActionType actionType, Action<PropertyInfo> action)
    {
        var actionTypename = actionType.ToString();
        var propertyInfos = this.GetType().GetProperties();
        for (var i = 0; i < propertyInfos.Length; i++)
        {
            var info = propertyInfos[i];
            // The name comparison ignores case, so more than one property could match the same
            // action type.
            if (info.Name.EqualsNoCase(actionTypename))
            {
                action(info);
            }
        }
    }

    private Boolean GetPropertyInfo(DeviceControlActionType actionType, out PropertyInfo propertyInfo)
    {
        var propertyName = actionType.ToString();
        // GetProperty with just a name compares case-sensitively, unlike the ForEachAction scans;
        // a missing property is logged and reported as false.
        propertyInfo = this.GetType().GetProperty(propertyName);
        if (propertyInfo == null)
        {
            Tracer.Warning($"GetPropertyInfo: Action property [{propertyName}] not found in '{GetType().Name}'");
            return false;
        }
        return true;
    }
}
