namespace EvteFen.Devices.Zalbevan7Devices
{
    /// <summary>
    /// Class representing the <see cref="Zalbevan7Device.AdjustmentValueChangedEvent" /> event subscribers arguments.
    /// </summary>
    public class RadialMenuAdjustmentValueChangedEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Gets or sets the <see cref="Zalbevan.Control.Id"/> of the adjustment value changed event.
        /// </summary>
        /// <value>The <see cref="Zalbevan.Control.Id"/> of the adjustment value changed event.</value>
        public int ControlId { get; set; }
        /// <summary>
        /// Gets or sets the name of the plugin action the change event relates to.
        /// </summary>
        /// <value>The name of the plugin action the change event relates to.</value>
        public string ActionName { get; set; }
        /// <summary>
        /// Gets or sets the new string adjustment value of the adjustment or null if not set.
        /// </summary>
        /// <value>The new string adjustment value of the adjustment or null if not set.</value>
        public string AdjustmentValue { get; set; }
        /// <summary>
        /// Gets or sets the new <see cref="PluginAdjustmentValue"/> adjustment value of the adjustment or null if not set.
        /// </summary>
        /// <value>The new <see cref="PluginAdjustmentValue"/> adjustment value of the adjustment or null if not set.</value>
        public PluginAdjustmentValue AdjustmentValueData { get; set; }
        /// <summary>
        /// Gets or sets the adjustment clicks since the last heartbeat or 0 if the adjustment was not rotated ot if the adjustment value was set without action focus.
        /// </summary>
        /// <value>The adjustment clicks since the last heartbeat or 0 if the adjustment was not rotated ot if the adjustment value was set without action focus.</value>
        public int AdjustmentClicks { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RadialMenuAdjustmentValueChangedEventArgs" /> class.
        /// </summary>
        public RadialMenuAdjustmentValueChangedEventArgs()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="RadialMenuAdjustmentValueChangedEventArgs" /> class.
        /// </summary>
        /// <param name="deviceId">The id of the affected device id.</param>
        /// <param name="controlId">The <see cref="Zalbevan.Control.Id"/> of the adjustment value changed event.</param>
        /// <param name="actionName">The name of the plugin action the change event relates to.</param>
        /// <param name="adjustmentValue">The new string adjustment value of the adjustment or null if not set.</param>
        /// <param name="adjustmentValueData">The new <see cref="PluginAdjustmentValue"/> adjustment value of the adjustment or null if not set.</param>
        public RadialMenuAdjustmentValueChangedEventArgs(string deviceId, int controlId, string actionName, string adjustmentValue, PluginAdjustmentValue adjustmentValueData)
            : base(deviceId)
        {
            // AdjustmentClicks stays 0 in this overload, so a value-set event looks like "not
            // rotated".
            this.ControlId = controlId;
            this.ActionName = actionName;
            this.AdjustmentValue = adjustmentValue;
            this.AdjustmentValueData = adjustmentValueData;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RadialMenuAdjustmentValueChangedEventArgs" /> class.
        /// </summary>
        /// <param name="deviceId">The id of the affected device id.</param>
        /// <param name="controlId">The <see cref="Zalbevan.Control.Id"/> of the adjustment value changed event.</param>
        /// <param name="actionName">The name of the plugin action the change event relates to.</param>
        /// <param name="adjustmentClicks">The clicks the adjustment controller was rotated by or 0 if the adjustment was not rotated ot if the adjustment value was set without action focus.</param>
        public RadialMenuAdjustmentValueChangedEventArgs(string deviceId, int controlId, string actionName, int adjustmentClicks)
            : base(deviceId)
        {
            // AdjustmentValue and AdjustmentValueData stay null in this overload, so subscribers
            // tell the two kinds apart by which fields are set.
            this.ControlId = controlId;
            this.ActionName = actionName;
            this.AdjustmentClicks = adjustmentClicks;
        }
    }
}
