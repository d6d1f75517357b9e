/*
 * Event-argument types for radial menu notifications, each carrying the DeviceId from the shared
 * abstract base plus its own payload. Most types offer a parameterless constructor beside a full
 * one, so an instance can also be built empty and filled through its public setters. Payload
 * values are stored as given, except in the overlay arguments, which turn the primary icon into
 * base64 text and the secondary icon into its enum name.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    #region Event Args

    public abstract class RadialMenuEventArgs : EventArgs
    {
        public String DeviceId { get; set; }

        public RadialMenuEventArgs()
        {
        }

        public RadialMenuEventArgs(String deviceId) => this.DeviceId = deviceId;
    }

    public class RadialMenuMouseEnterEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Sets DeviceId through the property after the base's parameterless constructor runs,
        /// which ends in the same state as calling base(deviceId).
        /// </summary>
        public RadialMenuMouseEnterEventArgs(String deviceId) => this.DeviceId = deviceId;
    }

    public class RadialMenuMouseLeaveEventArgs : RadialMenuEventArgs
    {
        public RadialMenuMouseLeaveEventArgs(String deviceId) => this.DeviceId = deviceId;
    }

    public class RadialMenuShowDeviceEventArgs : RadialMenuEventArgs
    {
        public Boolean Show { get; set; }

        public RadialMenuShowDeviceEventArgs()
        {
        }

        public RadialMenuShowDeviceEventArgs(String deviceId, Boolean show)
            : base(deviceId) => this.Show = show;
    }

    public class RadialMenuPageChangedEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Passed together with ScaleFactor when a whole page changes, while the single-assignment
        /// arguments below carry one entry with its ScaleFactor.
        /// </summary>
        public List<DeviceState72ControlAssignment> ControlAssignments { get; set; }

        public Int32 ScaleFactor { get; set; }

        public RadialMenuPageChangedEventArgs()
        {
        }

        public RadialMenuPageChangedEventArgs(String deviceId, List<DeviceState72ControlAssignment> controlAssignments, Int32 scaleFactor)
            : base(deviceId)
        {
            this.ControlAssignments = controlAssignments;
            this.ScaleFactor = scaleFactor;
        }
    }

    public class RadialMenuControlAssignmentChangedEventArgs : RadialMenuEventArgs
    {
        public DeviceState72ControlAssignment ControlAssignment { get; set; }

        public Int32 ScaleFactor { get; set; }

        public RadialMenuControlAssignmentChangedEventArgs()
        {
        }

        public RadialMenuControlAssignmentChangedEventArgs(String deviceId, DeviceState72ControlAssignment controlAssignment, Int32 scaleFactor)
            : base(deviceId)
        {
            this.ControlAssignment = controlAssignment;
            this.ScaleFactor = scaleFactor;
        }
    }

    public class RadialMenuAdjustmentValueChangedEventArgs : RadialMenuEventArgs
    {
        public Int32 ControlId { get; set; }

        public String ActionName { get; set; }

        public String AdjustmentValue { get; set; }

        public PluginAdjustmentValue AdjustmentValueData { get; set; }

        public Int32 AdjustmentClicks { get; set; }

        public RadialMenuAdjustmentValueChangedEventArgs()
        {
        }

        /// <summary>
        /// Two shapes: this one carries the value text and its data and leaves AdjustmentClicks at
        /// 0, while the clicks constructor below leaves AdjustmentValue and AdjustmentValueData
        /// null.
        /// </summary>
        public RadialMenuAdjustmentValueChangedEventArgs(
            String deviceId,
            Int32 controlId,
            String actionName,
            String adjustmentValue,
            PluginAdjustmentValue adjustmentValueData)
            : base(deviceId)
        {
            this.ControlId = controlId;
            this.ActionName = actionName;
            this.AdjustmentValue = adjustmentValue;
            this.AdjustmentValueData = adjustmentValueData;
        }

        public RadialMenuAdjustmentValueChangedEventArgs(
            String deviceId,
            Int32 controlId,
            String actionName,
            Int32 adjustmentClicks)
            : base(deviceId)
        {
            this.ControlId = controlId;
            this.ActionName = actionName;
            this.AdjustmentClicks = adjustmentClicks;
        }
    }

    /// <summary>
    /// The max and min slider arguments hold only the device id; which limit was reached is told by
    /// the type alone.
    /// </summary>
    public class RadialMenuAdjustmentSliderMaxValueReachedEventArgs : RadialMenuEventArgs
    {
        public RadialMenuAdjustmentSliderMaxValueReachedEventArgs(String deviceId) => this.DeviceId = deviceId;
    }

    public class RadialMenuAdjustmentSliderMinValueReachedEventArgs : RadialMenuEventArgs
    {
        public RadialMenuAdjustmentSliderMinValueReachedEventArgs(String deviceId) => this.DeviceId = deviceId;
    }

    public class RadialMenuShowOverlayEventArgs : RadialMenuEventArgs
    {
        public String PrimaryText { get; set; }

        public String PrimaryIcon { get; set; }

        public String SecondaryText { get; set; }

        public String SecondaryIcon { get; set; }

        /// <summary>
        /// Colors are kept as raw 32-bit values, and no channel layout is applied here.
        /// </summary>
        public UInt32 BackgroundColor { get; set; }

        public UInt32 ForegroundColor { get; set; }

        public RadialMenuShowOverlayEventArgs() { }

        /// <summary>
        /// A null primaryIcon leaves PrimaryIcon null, and any other icon is turned into base64
        /// text. The secondary icon enum is stored as its name through ToString().
        /// </summary>
        public RadialMenuShowOverlayEventArgs(String deviceId, String primaryText, BitmapImage primaryIcon, String secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, UInt32 backgroundColor, UInt32 foregroundColor)
            : base(deviceId)
        {
            this.PrimaryText = primaryText;
            this.PrimaryIcon = primaryIcon?.ToBase64String();
            this.SecondaryText = secondaryText;
            this.SecondaryIcon = secondaryIcon.ToString();
            this.BackgroundColor = backgroundColor;
            this.ForegroundColor = foregroundColor;
        }
    }

    /// <summary>
    /// Holds only the device id, unlike the show overlay arguments with their text, icons and
    /// colors.
    /// </summary>
    public class RadialMenuHideOverlayEventArgs : RadialMenuEventArgs
    {
        public RadialMenuHideOverlayEventArgs() { }

        public RadialMenuHideOverlayEventArgs(String deviceId)
            : base(deviceId)
        {
        }
    }

    #endregion
}
