/*
 * Runs a Zalbevan2DeviceManager and a Zalbevan2DeviceScreenSaverManager, both created in the
 * constructor. Start picks the discovery media, then starts the device manager before the screen
 * saver; Stop stops them in the reverse order, and both only trace exceptions. GoToSleep and
 * WakeUp pause and resume discovery alone, sharing _wakeUpMediatypes to remember which media to
 * restore.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Zalbevan;
using EvteFen.Devices;
using EvteFen.Devices.Zalbevan2Devices;
namespace EvteFen
{
	public class EvteFen2 : EvteFenManagerBase
	{
		public Zalbevan2DeviceManager DeviceManager { get; }

		public Zalbevan2DeviceScreenSaverManager ScreenSaverManager { get; }

		public EvteFen2(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
		{
			this.DeviceManager = new Zalbevan2DeviceManager(nativeApi);
			this.ScreenSaverManager = new Zalbevan2DeviceScreenSaverManager(nativeApi, evteFen);
		}

		public void Start()
		{
			try
			{
				Tracer.Trace("EvteFen2.Start");
				DeviceDiscoveryMediaType deviceDiscoveryMediaType = DeviceDiscoveryMediaType.USB;
				// WIFI is added to USB only when the InsecureWebSockets setting is true; the
				// setting defaults to false.
				if (ZalbevanSettings.Instance.Get<bool>("InsecureWebSockets", false))
				{
					deviceDiscoveryMediaType |= DeviceDiscoveryMediaType.WIFI;
				}
				this.DeviceManager.Start(deviceDiscoveryMediaType);
				this.ScreenSaverManager.Start();
			}
			catch (Exception ex)
			{
				Tracer.Trace("EvteFen2.Start: Exception {0}", new object[]
				{
					ex
				});
			}
		}

		public void Stop()
		{
			try
			{
				Tracer.Trace("EvteFen2.Stop");
				this.ScreenSaverManager.Stop();
				this.DeviceManager.Stop();
				Tracer.Trace("EvteFen2.Stop: stopped");
			}
			catch (Exception ex)
			{
				Tracer.Trace("EvteFen2.Stop: Exception {0}", new object[]
				{
					ex
				});
			}
		}

		public void GoToSleep()
		{
			Tracer.Trace("EvteFen2.GoToSleep");
			DeviceDiscoveryMediaType mediaTypes = this.DeviceManager.DiscoveryManager.GetMediaTypes();
			// A None reading, as when discovery is already stopped, keeps the previously saved
			// types, so a second GoToSleep does not lose them.
			if (mediaTypes != DeviceDiscoveryMediaType.None)
			{
				this._wakeUpMediatypes = mediaTypes;
			}
			Zalbevan2DeviceManager deviceManager = this.DeviceManager;
			if (deviceManager != null)
			{
				deviceManager.Stop();
			}
			Tracer.Trace(string.Format("Last mediatypes: {0}", this._wakeUpMediatypes));
		}

		public void WakeUp()
		{
			Tracer.Trace(string.Format("LastMediaType: {0}", this._wakeUpMediatypes));
			Zalbevan2DeviceManager deviceManager = this.DeviceManager;
			DeviceDiscoveryMediaType? deviceDiscoveryMediaType = (deviceManager != null) ? new DeviceDiscoveryMediaType?(deviceManager.DiscoveryManager.GetMediaTypes()) : null;
			// Restarts only when types were saved and discovery now reports None. With a null
			// manager the nullable comparison is false, so nothing restarts. Example: USB|WIFI was
			// saved at sleep and None is reported now, so both are restarted.
			if (this._wakeUpMediatypes != DeviceDiscoveryMediaType.None && deviceDiscoveryMediaType == DeviceDiscoveryMediaType.None)
			{
				Zalbevan2DeviceManager deviceManager2 = this.DeviceManager;
				if (deviceManager2 != null)
				{
					deviceManager2.Start(this._wakeUpMediatypes);
				}
				Tracer.Trace("EvteFen2.WakeUp");
			}
			else
			{
				Tracer.Trace(string.Format("Previous mediatypes: {0}", deviceDiscoveryMediaType));
			}
		}

		/// <summary>
		/// Stays None until GoToSleep first sees active media, so a WakeUp before that does
		/// nothing.
		/// </summary>
		private DeviceDiscoveryMediaType _wakeUpMediatypes;
	}
}
