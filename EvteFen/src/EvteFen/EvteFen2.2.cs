/*
 * Owns the device manager and screen saver manager for this device family and drives their
 * lifecycle. Start begins device discovery before the screen saver, and Stop shuts them down in
 * reverse order; both log failures instead of throwing them. GoToSleep and WakeUp stop and resume
 * device discovery only, and they share the field that remembers which media types were active.
 */
namespace EvteFen
{
    using System;

    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public class EvteFen2 : EvteFenManagerBase
    {
        private readonly Zalbevan2DeviceManager deviceManager;
        private readonly Zalbevan2DeviceScreenSaverManager screenSaverManager;
        
        /// <summary>
        /// Holds the media types that were active at the last GoToSleep that found discovery
        /// running. WakeUp restarts discovery with this value, and Start and Stop leave it
        /// unchanged.
        /// </summary>
        private DeviceDiscoveryMediaType deviceDiscoveryMediaType;


        public Zalbevan2DeviceManager DeviceManager => this.deviceManager;

        public Zalbevan2DeviceScreenSaverManager ScreenSaverManager => this.screenSaverManager;

        public EvteFen2(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            this.deviceManager = new Zalbevan2DeviceManager(nativeApi);
            this.screenSaverManager = new Zalbevan2DeviceScreenSaverManager(nativeApi, evteFen);
        }

        public void Start()
        {
            try
            {
                Tracer.Trace(nameof(this.Start));

                // USB discovery is always requested; HTTP is OR-ed into these flags below.
                var discoveryMediaType = DeviceDiscoveryMediaType.Usb;

                // HTTP discovery is added only when the setting reads true; the setting defaults
                // to true, so by default both USB and HTTP are enumerated.
                if (ZalbevanSettings.Instance.Get("EnumerateHttpDevices", true, GetType().Name))
                {
                    Tracer.Trace($"{nameof(this.Start)}: adding HTTP device discovery");
                    discoveryMediaType = discoveryMediaType | DeviceDiscoveryMediaType.HTTP;
                }

                this.DeviceManager.Start(discoveryMediaType);
                this.ScreenSaverManager.Start();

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

                // This reverses the order in Start, so the screen saver stops before the device
                // manager it was started after.
                this.ScreenSaverManager.Stop();
                this.DeviceManager.Stop();

                Tracer.Trace($"{nameof(this.Stop)}: done");
            }
            catch (Exception ex)
            {
                Tracer.Trace($"{nameof(this.Stop)}: {ex.Message}", ex);
            }
        }

        public void GoToSleep()
        {
            Tracer.Trace($"{nameof(this.GoToSleep)}");

            // Save DeviceDiscoveryMediaType when going to sleep

            var deviceDiscoveryMediaTypes = DeviceManager.DiscoveryManager.GetMediaTypes();
            // Only a non-None value is stored, so a second GoToSleep while discovery is already
            // stopped keeps the types saved earlier.
            if (deviceDiscoveryMediaTypes != DeviceDiscoveryMediaType.None)
            {
                this.deviceDiscoveryMediaType = deviceDiscoveryMediaTypes;
            }

            // The screen saver manager is not stopped here; only device discovery stops.
            this.DeviceManager?.Stop();
            Tracer.Trace($"{nameof(this.GoToSleep)}: DeviceDiscoveryMediaType = {this.deviceDiscoveryMediaType}");
        }

        public void WakeUp()
        {
            Tracer.Trace($"{nameof(this.WakeUp)}: Stored deviceDiscoveryMediaType = {this.deviceDiscoveryMediaType}");

            // This is null when DeviceManager is null. Null compares unequal to None, so the check
            // below then returns early too.
            var availableDok2MediaTypes = this.DeviceManager?.DiscoveryManager.GetMediaTypes();

            // Resume with the media type saved when going to sleep, unless discovery is already running
            if (this.deviceDiscoveryMediaType == DeviceDiscoveryMediaType.None || availableDok2MediaTypes != DeviceDiscoveryMediaType.None)
            {
                Tracer.Trace(
                    // NOTE: localization is purposely skipped here, as these are only tracing here
                    $"{nameof(this.WakeUp)}: DOK2 device discovery not resumed, skip WakeUp ({nameof(availableDok2MediaTypes)}: {availableDok2MediaTypes})");
                return;
            }

            // The saved value is not cleared afterwards. A later WakeUp while discovery is running
            // is turned away by the check above instead.
            this.DeviceManager?.Start(this.deviceDiscoveryMediaType); // Resume using previous discovered media type
            Tracer.Trace($"{nameof(this.WakeUp)}: DOK2 device discovery resumed");
        }
    }
}
