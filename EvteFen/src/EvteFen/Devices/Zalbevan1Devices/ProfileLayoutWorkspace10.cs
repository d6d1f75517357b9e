/*
 * Stores one workspace's action names in two parallel arrays, one for press and one for rotate.
 * Each array is indexed by a DeviceControlCode cast to int and has BuiltInEnd entries.
 */
namespace EvteFen.Devices.Zalbevan1Devices;

using System;

public class ProfileLayoutWorkspace10 : ProfileLayoutWorkspace
{
    public String[] PressActions { get; set; } = new String[(Int32)DeviceControlCode.BuiltInEnd];

    public String[] RotateActions { get; set; } = new String[(Int32)DeviceControlCode.BuiltInEnd];

    public ProfileLayoutWorkspace10()
    {
    }

    public Boolean TryGetPressActionName(DeviceControlCode deviceControlCode, out String? actionName)
    {
        return this.PressActions.TryGetItem((Int32)deviceControlCode, out actionName);
    }

    /// <summary>
    /// Indexes the array directly, so a code below zero or at or beyond BuiltInEnd throws
    /// IndexOutOfRangeException. SetRotateActionName behaves the same way.
    /// </summary>
    public void SetPressActionName(DeviceControlCode deviceControlCode, String actionName)
    {
        this.PressActions[(Int32)deviceControlCode] = actionName;
    }

    public Boolean TryGetRotateActionName(DeviceControlCode deviceControlCode, out String? actionName)
    {
        return this.RotateActions.TryGetItem((Int32)deviceControlCode, out actionName);
    }

    public void SetRotateActionName(DeviceControlCode deviceControlCode, String actionName)
    {
        this.RotateActions[(Int32)deviceControlCode] = actionName;
    }
}
