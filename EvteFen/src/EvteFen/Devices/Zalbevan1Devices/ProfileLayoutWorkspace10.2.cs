/*
 * Stores one workspace's press and rotate action names in two 127-entry arrays indexed by the
 * integer value of a control code. The Try getters go through TryGetItem, while the setters index
 * directly, so a code below 0 or above 126 makes a setter throw IndexOutOfRangeException. Slots
 * start null.
 */
using System;

namespace EvteFen.Devices.Zalbevan1Devices
{
    public class ProfileLayoutWorkspace10 : ProfileLayoutWorkspace
    {
        private const Int32 ArraySize = 127;

        public String[] PressActions { get; set; } = new String[ArraySize];

        public String[] RotateActions { get; set; } = new String[ArraySize];

        public ProfileLayoutWorkspace10()
        { }

        public Boolean TryGetPressActionName(DeviceControlCode deviceControlCode, out String actionName) => this.PressActions.TryGetItem((Int32)deviceControlCode, out actionName);

        public void SetPressActionName(DeviceControlCode deviceControlCode, String actionName) => this.PressActions[(Int32)deviceControlCode] = actionName;

        public Boolean TryGetRotateActionName(DeviceControlCode deviceControlCode, out String actionName) => this.RotateActions.TryGetItem((Int32)deviceControlCode, out actionName);

        public void SetRotateActionName(DeviceControlCode deviceControlCode, String actionName) => this.RotateActions[(Int32)deviceControlCode] = actionName;
    }
}
