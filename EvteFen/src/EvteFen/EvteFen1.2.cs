/*
 * Wraps the device manager for one device family: the constructor builds it from the native API,
 * Start begins discovery over Ethernet and USB, and Stop ends discovery and drops the manager.
 * Each method traces its entry, its completion and any exception, and does not rethrow, so a
 * caller can't tell that a failed Start or Stop went wrong.
 */
namespace EvteFen
{
    using System;

    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public class EvteFen1 : EvteFenManagerBase
    {
        public Zalbevan1DeviceManager DeviceManager { get; private set; }

        public EvteFen1(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen) =>
            this.DeviceManager = new Zalbevan1DeviceManager(nativeApi);

        public void Start()
        {
            try
            {
                Tracer.Trace(nameof(this.Start));

                this.DeviceManager.Start(Service.Devices.DeviceDiscoveryMediaType.EthernetAndUsb);

                Tracer.Trace($"{nameof(this.Start)}: done");
            }
            catch (Exception ex)
            {
                Tracer.Trace($"{nameof(this.Start)}: {ex.Message}", ex);
            }
        }

        public void Stop()
        {
            try
            {
                Tracer.Trace(nameof(this.Stop));

                // If this call throws, the assignment below is skipped and the manager stays set.
                this.DeviceManager.Stop();
                // Clearing the manager means Start cannot be called again after Stop; a second
                // Stop throws a null reference that the catch below only traces.
                this.DeviceManager = null;

                Tracer.Trace($"{nameof(this.Stop)}: done");
            }
            catch (Exception ex)
            {
                Tracer.Trace($"{nameof(this.Stop)}: {ex.Message}", ex);
            }
        }
    }
}
