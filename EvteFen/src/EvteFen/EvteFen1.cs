/*
 * Owns a Zalbevan1DeviceManager created in the constructor, starts it with USB discovery only, and
 * stops it on request; exceptions from either step are traced and not rethrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Zalbevan;
using EvteFen.Devices;
using EvteFen.Devices.Zalbevan1Devices;
namespace EvteFen
{
	public class EvteFen1 : EvteFenManagerBase
	{
		public Zalbevan1DeviceManager DeviceManager { get; private set; }

		public EvteFen1(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
		{
			this.DeviceManager = new Zalbevan1DeviceManager(nativeApi);
		}

		public void Start()
		{
			try
			{
				Tracer.Trace("EvteFen1.Start");
				this.DeviceManager.Start(DeviceDiscoveryMediaType.USB);
				Tracer.Trace("EvteFen1.Start: DeviceManager == null");
			}
			catch (Exception ex)
			{
				Tracer.Trace("EvteFen1.Start: Exception {0}", new object[]
				{
					ex
				});
			}
		}

		public void Stop()
		{
			try
			{
				Tracer.Trace("EvteFen1.Stop");
				this.DeviceManager.Stop();
				// After Stop the property is null, so a later Start or Stop throws inside its try
				// and the exception is only traced.
				this.DeviceManager = null;
				Tracer.Trace("EvteFen1.Stop: DeviceManager == null");
			}
			catch (Exception ex)
			{
				Tracer.Trace("EvteFen1.Stop: Exception {0}", new object[]
				{
					ex
				});
			}
		}
	}
}
