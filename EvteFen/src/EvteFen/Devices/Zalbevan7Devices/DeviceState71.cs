/*
 * Turns raw input from one device into profile actions. A button maps to the Press action on the
 * Workspace page. An encoder maps either to the contextual wheel's adjustment (center encoder
 * only) or to the Rotate action on the Encoder page. Redraw and reset do nothing, and start and
 * stop only defer to the base class.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
	using System.Text;
	using EvteFen = global::Zalbevan.EvteFen;

	public class DeviceState71 : DeviceState7
	{
		#region Constructors

		public DeviceState71(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode)
			: base(nativeApi, evteFen, deviceInfo, deviceMode)
		{
		}

		#endregion
		#region Methods

		protected override void OnStart()
		{
			base.OnStart();
		}

		protected override void OnStop()
		{
			base.OnStop();
		}

		protected override void OnRedrawDevice()
		{
		}

		protected override void OnResetDevice()
		{
		}

		protected override void OnButtonEvent(DeviceButtonEvent2 deviceButtonEvent)
		{
			if (deviceButtonEvent is null)
			{
				return;
			}

			// A found but null action name is treated like no mapping, so nothing is counted or
			// sent.
			if (this.ProfileState7.TryGetActionName(ProfileLayoutWorkspace7PageType.Workspace, deviceButtonEvent.ControlId, DeviceControlActionType.Press, out var actionName) && actionName is not null)
			{
				var action = new ActionString(actionName);

				//Registre Click Button Telemetry
				if (deviceButtonEvent.EventType == DeviceButtonEventType.Press)
				{
					// Telemetry counts only Press events, the press edge that the device reports;
					// releases are not counted.
					ServiceTelemetrySender.RegisterButtonClick(this.DeviceInfo, action, deviceButtonEvent.ControlId, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name);
				}

				// TryProcessButtonEvent gets first chance. Only when it declines and the event is
				// a press is the action sent, so releases of unhandled buttons are dropped.
				if (!this.TryProcessButtonEvent(action, deviceButtonEvent))
				{
					if (deviceButtonEvent.IsPress())
					{
						this.SendAction(action);
					}
				}
			}
		}

		protected override void OnEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
		{
			if (deviceEncoderEvent is not null)
			{
				// The center encoder prefers the contextual wheel whenever it reports an
				// adjustment. Otherwise, and for every other encoder, the Encoder page Rotate
				// mapping is used.
				if (DeviceState.CenterEncoderId == deviceEncoderEvent.ControlId && this._evteFen.ContextualWheel.TryGetAdjustment(out var wheelActionName, out var parameterIndex))
				{
					RotateAction(wheelActionName, parameterIndex);
				}
				else if (this.ProfileState7.TryGetActionName(ProfileLayoutWorkspace7PageType.Encoder, deviceEncoderEvent.ControlId, DeviceControlActionType.Rotate, out var actionName))
				{
					RotateAction(actionName);
				}
			}

			// parameterIndex stays -1 for page mappings; only the wheel path supplies a real
			// index.
			void RotateAction(string actionName, int parameterIndex = -1)
			{
				var action = new ActionString(actionName);

				// Telemetry below is recorded whether or not TryProcessEncoderEvent handled the
				// rotation.
				if (!TryProcessEncoderEvent(action, deviceEncoderEvent))
				{
					this.SendAction(action, deviceEncoderEvent.Clicks, parameterIndex);
				}

				//Registre Click Encoder Telemetry
				ServiceTelemetrySender.RegisterEncoderRotation(this.DeviceInfo, action, deviceEncoderEvent.ControlId, deviceEncoderEvent.Clicks, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name);
			}
		}

		#endregion
	}
}
