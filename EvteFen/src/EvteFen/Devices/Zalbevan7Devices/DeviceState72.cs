/*
 * Drives a device whose controls are shown by the radial menu message handler. A collection of
 * control assignments is built from the current Workspace page and pushed whole on each redraw.
 * Single assignments are pushed when a plugin action's state, image or adjustment value changes.
 * Button and encoder events are resolved through that same collection rather than through the
 * profile directly. OnStart reads the image size and does a first redraw. OnStop detaches the
 * handlers and clears the collection.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
	using System.Text;

	public class DeviceState72 : DeviceState7
	{
		#region Private Fields

		/// <summary>
		/// Null when evteFen is null; every use is guarded by IsRadialMenuAvailable.
		/// </summary>
		private readonly Zalbevan7DeviceManager _zalbevan7DeviceManager;

		/// <summary>
		/// Null when Device is some other type; OnStart then skips the size, the redraw
		/// subscription and the plugin subscriptions.
		/// </summary>
		private readonly Zalbevan72Device _zalbevan72Device;

		/// <summary>
		/// Uses CreateControlActionAssignment as its factory, so every action assignment is built
		/// by that method.
		/// </summary>
		private readonly DeviceState72ControlAssignmentCollection _deviceState72ControlAssignmentCollection;

		/// <summary>
		/// CreateControlActionAssignment casts this width to PluginImageSize, so action images are
		/// sized from the width.
		/// </summary>
		private int _imageWidth;

		private int _imageHeight;

		#endregion
		#region Constructors

		public DeviceState72(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode)
			: base(nativeApi, evteFen, deviceInfo, deviceMode)
		{
			this._zalbevan7DeviceManager = evteFen?.Zalbevan7DeviceManager;
			this._zalbevan72Device = this.Device as Zalbevan72Device;
			this._deviceState72ControlAssignmentCollection = new DeviceState72ControlAssignmentCollection(this.CreateControlActionAssignment);
		}

		#endregion
		#region Methods

		protected override void OnStart()
		{
			if (this._zalbevan72Device != null)
			{
				// The size is read before the first redraw so the first images match the device.
				this._imageWidth = this._zalbevan72Device.ImageWidth;
				this._imageHeight = this._zalbevan72Device.ImageHeight;

				this._zalbevan72Device.DeviceRedrawRequested += this.OnDeviceRedrawRequested;

				// The initial full page push happens before base.OnStart runs.
				this.OnRedrawDevice();

				// Plugin events are only subscribed when the device is an Zalbevan72Device.
				// Removing unsubscribed handlers in OnStop has no effect.
				if (this._evteFen?.PluginManager is PluginManager pluginManager)
				{
					this._evteFen.PluginManager.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
					this._evteFen.PluginManager.PluginActionExecuted += this.OnPluginActionExecuted;
					this._evteFen.PluginManager.PluginActionStateChanged += this.OnPluginActionStateChanged;
				}
			}

			base.OnStart();
		}

		protected override void OnStop()
		{
			base.OnStop();

			if (this._evteFen?.PluginManager is PluginManager pluginManager)
			{
				this._evteFen.PluginManager.PluginAdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
				this._evteFen.PluginManager.PluginActionExecuted -= this.OnPluginActionExecuted;
				this._evteFen.PluginManager.PluginActionStateChanged -= this.OnPluginActionStateChanged;
			}

			if (this._zalbevan72Device != null)
			{
				this._zalbevan72Device.DeviceRedrawRequested -= this.OnDeviceRedrawRequested;
			}

			// Discards the assignments built while started.
			this._deviceState72ControlAssignmentCollection.Clear();
		}

		private void OnDeviceRedrawRequested(object sender, Zalbevan72DeviceRedrawRequestedEventArgs e)
		{
			// The new size is stored before the redraw so rebuilt images use it.
			this._imageWidth = e.ImageWidth;
			this._imageHeight = e.ImageHeight;

			this.OnRedrawDevice();
		}

		/// <summary>
		/// Every push to the radial menu checks this first.
		/// </summary>
		private bool IsRadialMenuAvailable() => this._zalbevan7DeviceManager?.RadialMenuMessageHandler is not null;

		protected override void OnRedrawDevice()
		{
			// Needs the handler and a Workspace page in a ProfileLayout7 layout. Otherwise nothing
			// is sent, and the collection keeps its earlier contents.
			if (this.IsRadialMenuAvailable() && this.GetCurrentProfilePage(out var layout, out var page))
			{
				// The rebuilt page is sent whole, with the mode name and the settings' scale
				// factor.
				var controlAssignments = this._deviceState72ControlAssignmentCollection.UpdateControlAssignments(layout, page);
				this._zalbevan7DeviceManager.RadialMenuMessageHandler.OnPageChanged(this.Device.DeviceId, this.ApplicationProfile, this.ProfileState.ModeName, controlAssignments, this._zalbevan7DeviceManager.DeviceSettings.ScaleFactor);
			}
		}

		protected override void OnProfileStateChanged(ProfileState profileState)
		{
			// Base handling runs first, so the redraw reads the state it leaves.
			base.OnProfileStateChanged(profileState);

			this.OnRedrawDevice();
		}

		protected override void OnPluginLanguageChanged()
		{
			this.OnRedrawDevice();
		}

		protected override void OnPluginActionsChanged(string pluginName, bool commandsModified, bool adjustmentsModified)
		{
			this.OnRedrawDevice();
		}

		protected override void OnPluginStatusChanged(PluginStatusMessage pluginStatusMessage)
		{
			this.OnRedrawDevice();
		}

		protected override void OnResetDevice()
		{
			this.OnRedrawDevice();
		}

		protected override void OnApplicationProfileLayoutModified(object elementType, string elementName)
		{
			// A named SubModeIcon change refreshes only the controls bound to that action. A
			// DialImage change redraws the whole page. With SubModeIcon|DialImage and name "X",
			// only "X" is refreshed. With SubModeIcon alone and a null name, nothing happens.
			var profileLayout7ItemTypes = (ProfileLayout70ItemTypes)elementType;

			if (elementName is not null && profileLayout7ItemTypes.HasFlag(ProfileLayout70ItemTypes.SubModeIcon))
			{
				this.OnPluginActionImageChanged(elementName);
			}
			else if (profileLayout7ItemTypes.HasFlag(ProfileLayout70ItemTypes.DialImage))
			{
				this.OnRedrawDevice();
			}
		}

		protected override void OnPluginActionImageChanged(string actionName, bool affectsAllParameters = false)
		{
			// Only the name is used here.
			this.RedrawControl(actionName);
		}

		private void OnPluginActionStateChanged(object sender, PluginActionStateChangedEventArgs e)
		{
			this.RedrawControl(e.ActionName);
		}

		private void RedrawControl(string actionName)
		{
			if (this.IsRadialMenuAvailable())
			{
				// Each assignment returned for the name is rebuilt and sent on its own; the rest
				// of the page is not resent.
				foreach (var controlAssignment in this._deviceState72ControlAssignmentCollection.GetControlAssignments(actionName))
				{
					this._deviceState72ControlAssignmentCollection.UpdateControlAssignment(controlAssignment);
					this._zalbevan7DeviceManager.RadialMenuMessageHandler.InvokeControlAssignmentChanged(this.Device.DeviceId, controlAssignment, this._zalbevan7DeviceManager.DeviceSettings.ScaleFactor);
				}
			}
		}

		private void OnPluginAdjustmentValueChanged(object sender, PluginAdjustmentValueChangedEventArgs e)
		{
			if (this.IsRadialMenuAvailable())
			{
				var actionName = e.ActionName;

				foreach (var controlAssignment in this._deviceState72ControlAssignmentCollection.GetControlAssignments(actionName))
				{
					// Sends both the value text and the full value; the text is null when the
					// value is null.
					this._zalbevan7DeviceManager.RadialMenuMessageHandler.InvokeAdjustmentValueChanged(this._zalbevan72Device.DeviceId, controlAssignment.ControlId, actionName, e.AdjustmentValue?.ValueString, e.AdjustmentValue);
				}

				// After the value, the images of the same action are refreshed.
				this.OnPluginActionImageChanged(actionName);
			}
		}

		private void OnPluginActionExecuted(object sender, PluginActionExecutedEventArgs e)
		{
			// Zero-click executions are skipped. With Clicks = 3, each control bound to the action
			// receives 3.
			if (this.IsRadialMenuAvailable() && e.Clicks != 0)
			{
				foreach (var controlAssignment in this._deviceState72ControlAssignmentCollection.GetControlAssignments(e.ActionName))
				{
					this._zalbevan7DeviceManager.RadialMenuMessageHandler.InvokeAdjustmentValueChanged(this._zalbevan72Device.DeviceId, controlAssignment.ControlId, e.ActionName, e.Clicks);
				}
			}
		}

		private DeviceState72ControlActionAssignment CreateControlActionAssignment(string actionName)
		{
			var actionString = new ActionString(actionName);
			// Non-action names yield null, so such controls carry no action assignment.
			if (!actionString.IsAction())
			{
				return default;
			}

			// The display name uses the original name and falls back to a string resource.
			var actionDisplayName = ApplicationProfileImages.GetActionDisplayName(this._evteFen, this.ApplicationProfile, actionName, PluginImageSize.None, StringResources.GetString(83394));

			// If the plugin reports a current state, the name gains that state. The images,
			// colors, adjustment lookup and stored name all then use the stated name.
			if (this._evteFen.PluginManager.TryGetPluginActionCurrentStateName(actionString, this.ApplicationProfile, out var stateName))
			{
				actionName = actionString.WithStateName(stateName).ToString();
			}

			const	ActionImageBuilderFlags actionImageBuilderFlags = ActionImageBuilderFlags.Height | ActionImageBuilderFlags.DefaultImageFallback;
			// The press and active images differ only by the State flag.
			var pressImage = ApplicationProfileImages.CreateActionImage(this._evteFen, this, actionName, (PluginImageSize)this._imageWidth, BitmapRotation.Normal, actionImageBuilderFlags);
			var activeImage = ApplicationProfileImages.CreateActionImage(this._evteFen, this, actionName, (PluginImageSize)this._imageWidth, BitmapRotation.Normal, actionImageBuilderFlags | ActionImageBuilderFlags.State);

			var pluginBackgroundColor = ApplicationProfileImages.GetPluginBackgroundColor(this._evteFen, this.ApplicationProfile, actionName, 0);
			var pluginForegroundColor = ApplicationProfileImages.GetPluginForegroundColor(this._evteFen, this.ApplicationProfile, actionName, 0);
			var backgroundColor = ApplicationProfileImages.GetActionBackgroundColor(this._evteFen, this.ProfileState, actionName, 0);
			var foregroundColor = ApplicationProfileImages.GetActionForegroundColor(this._evteFen, this.ProfileState, actionName, 0);

			var adjustmentValue = this._evteFen.PluginManager.TryGetPluginAdjustmentValue(actionName, out var pluginAdjustmentValue) ? pluginAdjustmentValue : null;

			return new DeviceState72ControlActionAssignment(actionName, actionDisplayName, activeImage, pressImage, pluginBackgroundColor, pluginForegroundColor, backgroundColor, foregroundColor, adjustmentValue);
		}

		protected override void OnButtonEvent(DeviceButtonEvent2 deviceButtonEvent)
		{
			// Ignored when the event or ProfileState7 is null, or when the control has no press
			// action in the collection.
			if (deviceButtonEvent is null || this.ProfileState7 is null || !this._deviceState72ControlAssignmentCollection.TryGetPressActionName(deviceButtonEvent.ControlId, out var actionName))
			{
				return;
			}

			// An explicit no-action assignment also stops here, before telemetry.
			if (ActionString.IsNoAction(actionName))
			{
				return;
			}

			var action = new ActionString(actionName);

			//Registre Click Button Telemetry
			if (deviceButtonEvent.IsPress())
			{
				ServiceTelemetrySender.RegisterButtonClick(this.DeviceInfo, action, deviceButtonEvent.ControlId, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name);
			}

			// A handled event ends here; otherwise only presses are sent.
			if (this.TryProcessButtonEvent(action, deviceButtonEvent))
			{
				return;
			}

			if (deviceButtonEvent.IsPress())
			{
				this.SendAction(action);
			}
		}

		protected override void OnEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
		{
			// Same guards as buttons, but for rotate actions; telemetry below counts rotations
			// even if TryProcessEncoderEvent handles them.
			if (deviceEncoderEvent is null || this.ProfileState7 is null || !this._deviceState72ControlAssignmentCollection.TryGetRotateActionName(deviceEncoderEvent.ControlId, out var actionName))
			{
				return;
			}

			if (ActionString.IsNoAction(actionName))
			{
				return;
			}

			var action = new ActionString(actionName);

			//Registre Click Encoder Telemetry
			ServiceTelemetrySender.RegisterEncoderRotation(this.DeviceInfo, action, deviceEncoderEvent.ControlId, deviceEncoderEvent.Clicks, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name);

			if (!this.TryProcessEncoderEvent(action, deviceEncoderEvent))
			{
				this.SendAction(action, deviceEncoderEvent.Clicks);
			}
		}

		/// <summary>
		/// Returns false with page null when the layout is not a ProfileLayout7 or the Workspace
		/// page is missing.
		/// </summary>
		private bool GetCurrentProfilePage(out ProfileLayout7 layout, out ProfileLayoutPage7 page)
		{
			page = null;

			if ((layout = this.ProfileState7?.Layout as ProfileLayout7) is not null)
			{
				return this.ProfileState7.TryGetPage(ProfileLayoutWorkspace7PageType.Workspace, out page);
			}

			return false;
		}

		#endregion
	}
}
