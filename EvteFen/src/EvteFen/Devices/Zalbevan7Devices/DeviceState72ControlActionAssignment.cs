/*
 * Snapshot of one action as the radial menu draws it. It holds the stated action name, display
 * name, base64 press and active images, plugin and action colors, and the adjustment value as both
 * text and data. The constructor converts the images and values once. ContainsActionName lets
 * lookups match the action under either of its names.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
	public class DeviceState72ControlActionAssignment
	{
		/// <summary>
		/// Computed once from the action name so ContainsActionName can also match the
		/// adjustment-as-command form.
		/// </summary>
		private readonly string _adjustmentAsCommandActionName;

		public string ActionName { get; set; }

		public string DisplayName { get; set; }

		public string Image { get; set; }

		public string ActiveImage { get; set; }

		public uint PluginBackgroundColor { get; set; }

		public uint PluginForegroundColor { get; set; }

		public uint BackgroundColor { get; set; }

		public uint ForegroundColor { get; set; }

		public string AdjustmentValue { get; set; }

		public PluginAdjustmentValue AdjustmentValueData { get; set; }

		public DeviceState72ControlActionAssignment()
		{
		}

		public DeviceState72ControlActionAssignment(string actionName, string displayName, BitmapImage image, BitmapImage activeImage, uint pluginBackgroundColor, uint pluginForegroundColor, uint backgroundColor, uint foregroundColor, PluginAdjustmentValue adjustmentValue)
		{
			// Null or empty names are rejected before any field is set.
			actionName.CheckNullOrEmptyArgument(nameof(actionName));

			this.ActionName = actionName;
			this.DisplayName = displayName;

			// A null image gives a null string.
			this.Image = image?.ToBase64String();
			this.ActiveImage = activeImage?.ToBase64String();

			this.PluginBackgroundColor = pluginBackgroundColor;
			this.PluginForegroundColor = pluginForegroundColor;

			this.BackgroundColor = backgroundColor;
			this.ForegroundColor = foregroundColor;

			this.AdjustmentValue = adjustmentValue?.GetValueString();
			this.AdjustmentValueData = adjustmentValue;

			this._adjustmentAsCommandActionName = ServiceHelpers.CreateAdjustmentAsCommandActionName(actionName);
		}

		/// <summary>
		/// Case-insensitive prefix match on either name: a stored "ABC" matches a query of "ab".
		/// </summary>
		public bool ContainsActionName(string actionName) => this.ActionName.StartsWithNoCase(actionName) || this._adjustmentAsCommandActionName.StartsWithNoCase(actionName);
	}
}
