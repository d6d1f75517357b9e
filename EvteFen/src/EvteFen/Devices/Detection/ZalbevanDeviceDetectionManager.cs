/*
 * Starts and stops device detectors chosen by flag values, keeps at most one running detector per
 * type, and passes their arrival and departure events on to this manager's subscribers. Start
 * scans the executing assembly for detector classes and creates each one with the native API. It
 * keeps only those the request covers, then subscribes to, starts and stores each of them. Stop
 * unsubscribes from, stops and removes the matching stored detectors. After either call,
 * DetectorTypes is rebuilt from the stored detectors. GetDevices walks the running detectors
 * lazily, and the event-args types carry the detected device through unchanged.
 */
namespace EvteFen.Devices.Detection
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// Event data for a departure, holding the device exactly as the detector passed it.
    /// </summary>
    public class DeviceDepartedEventArgs : DeviceDetectorEventArgs
    {
        public DeviceDepartedEventArgs(DetectedDevice device) : base(device)
        {
        }
    }

    /// <summary>
    /// Shared base for detector events; it only holds the device given to its constructor.
    /// </summary>
    public abstract class DeviceDetectorEventArgs : EventArgs
    {
        private readonly DetectedDevice _device;

        public DetectedDevice Device => _device;

        protected DeviceDetectorEventArgs(DetectedDevice device)
        {
            this._device = device;
        }
    }
}

internal static class DetectorTypeExtensions
{
    /// <summary>
    /// Upper-cases the enum's ToString text with the invariant culture, so the result does not
    /// change with the current culture.
    /// </summary>
    public static System.String ToUpper(this EvteFen.Devices.Detection.DeviceDetectorType detectorType)
    {
        return detectorType.ToString().ToUpperInvariant();
    }
}

namespace EvteFen.Devices.Detection
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public class ZalbevanDeviceDetectionManager : EvteFenManagerBase
    {
        /// <summary>
        /// Keyed by the type each instance reports; it holds only detectors whose Start returned
        /// true, so a type appears at most once.
        /// </summary>
        private readonly Dictionary<DeviceDetectorType, DeviceDetector> _detectors = new Dictionary<DeviceDetectorType, DeviceDetector>();

        /// <summary>
        /// Kept as the OR of the dictionary keys by UpdateDetectorTypes, which runs after every
        /// Start and Stop pass.
        /// </summary>
        public DeviceDetectorType DetectorTypes { get; private set; }

        public event EventHandler<DeviceArrivedEventArgs> DeviceArrived;

        public event EventHandler<DeviceDepartedEventArgs> DeviceDeparted;

        public ZalbevanDeviceDetectionManager(INativeApi nativeApi) : base(nativeApi, null)
        {
        }

        public Boolean Start(DeviceDetectorType detectorTypes)
        {
            try
            {
                // The flags are also logged as a binary string left-padded with zeros to 17
                // digits.
                Tracer.Trace($"ZalbevanDeviceDetectionManager: Starting detector types {detectorTypes} [int: {Convert.ToString((int)detectorTypes, 2).PadLeft(17, '0')}]"); // log on trace
                Tracer.Trace($"  Current Detector Types      :  {this.DetectorTypes}");                                               // log on trace

                var detectorBaseType = typeof(DeviceDetector).FullName;
                var detectorTypesAssembly = Assembly.GetExecutingAssembly();

                foreach (var detectorType in detectorTypesAssembly.GetClasses(detectorBaseType))
                {
                    try
                    {
                        Tracer.Trace($"  Instantiating detector type {detectorType.FullName}"); // log on trace
                        var detectorInstance = detectorType.CreateInstance(this.NativeApi) as DeviceDetector;
                        if (detectorInstance == null)
                        {
                            Tracer.Error("  Detector type is not an instance of type DeviceDetector");   // log it
                            continue;
                        }

                        // Every bit of the detector's type must be requested. For example, a
                        // request of 0b0101 accepts a detector typed 0b0100 (AND gives 0b0100),
                        // but skips one typed 0b0010 (AND gives 0).
                        if ((detectorTypes & detectorInstance.DetectorType) != detectorInstance.DetectorType)
                        {
                            Tracer.Trace($"  Detector {detectorInstance.DetectorType} supported only on request");   // log on trace
                            continue; // Don't start this time, maybe on the next request
                        }

                        Tracer.Trace($"  Starting detector {detectorInstance.DetectorType} ({detectorInstance.Name})");   // log on trace

                        // A type that is already running is skipped; the new instance is dropped
                        // without being started.
                        if (this._detectors.ContainsKey(detectorInstance.DetectorType) || this.DetectorTypes.HasFlag(detectorInstance.DetectorType))
                        {
                            Tracer.Warning("  A detector with this type has already started");
                            continue;
                        }

                        // Handlers are attached before Start so that events raised while starting
                        // still reach the manager; they are removed again if Start fails.
                        detectorInstance.DeviceArrived += this.OnDeviceArrived;
                        detectorInstance.DeviceDeparted += this.OnDeviceDeparted;

                        var wasStarted = Helpers.TryExecuteBooleanFunc(detectorInstance.Start);
                        if (!wasStarted)
                        {
                            detectorInstance.DeviceArrived -= this.OnDeviceArrived;
                            detectorInstance.DeviceDeparted -= this.OnDeviceDeparted;

                            Tracer.Error($"  Could not start detector");
                            continue;
                        }

                        // The detector is stored only after a successful start, so a failed
                        // detector never counts towards DetectorTypes.
                        this._detectors[detectorInstance.DetectorType] = detectorInstance;
                        Tracer.Trace($"  Detector successfully started");
                    }
                    catch (Exception ex)
                    {
                        // A failure in one detector is logged and the loop moves on to the next
                        // class.
                        Tracer.Warning(ex, "Could not start detector");
                    }
                }

                this.UpdateDetectorTypes();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Could not start detectors");
            }

            // The call succeeds when All was requested, or when every requested bit is covered by
            // running detectors, including ones started earlier. For example, a request of 0b0110
            // with only 0b0010 running gives 0b0010 after the AND, so the result is false.
            var isStarted = detectorTypes == DeviceDetectorType.All || detectorTypes == (this.DetectorTypes & detectorTypes);

            Tracer.Trace($"ZalbevanDeviceDetectionManager: started {this.DetectorTypes} (success: {isStarted})");
            return isStarted;
        }

        public Boolean Stop(DeviceDetectorType detectorTypes)
        {
            var isStopped = false;
            try
            {
                Tracer.Trace($"ZalbevanDeviceDetectionManager: Stopping detector types {detectorTypes} [int: {Convert.ToString((int)detectorTypes, 2).PadLeft(17, '0')}]"); // log on trace
                Tracer.Trace($"  Current Detector Types      :  {this.DetectorTypes}");                                               // log on trace

                // The keys are collected first because removing entries while enumerating Values
                // would make the enumeration throw.
                var toRemove = new List<DeviceDetectorType>();
                foreach (var detector in this._detectors.Values)
                {
                    // A detector is stopped only if the request covers all of its bits, using the
                    // same rule as in Start.
                    if ((detectorTypes & detector.DetectorType) == detector.DetectorType)
                    {
                        toRemove.Add(detector.DetectorType);
                    }
                }

                foreach (var detectorType in toRemove)
                {
                    if (this._detectors.TryGetValue(detectorType, out var detector))
                    {
                        Tracer.Trace($"  Closing detector {detectorType}");
                        detector.DeviceArrived -= this.OnDeviceArrived;
                        detector.DeviceDeparted -= this.OnDeviceDeparted;
                        detector.Stop();
                        this._detectors.Remove(detectorType);

                        Tracer.Trace("  Successfully closed");
                    }
                }

                this.UpdateDetectorTypes();

                // The call succeeds only when no requested bit is still running. A detector whose
                // type reaches beyond the request stays running and makes this false.
                isStopped = ((Int32)this.DetectorTypes & (Int32)detectorTypes) == 0;
                Tracer.Trace($"ZalbevanDeviceDetectionManager: current {this.DetectorTypes} (success: {isStopped})");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Error when closing device detector");
                isStopped = false;
            }
            return isStopped;
        }

        /// <summary>
        /// This is a deferred iterator over the live dictionary, so a Start or Stop that changes
        /// the dictionary during enumeration makes the enumeration throw.
        /// </summary>
        public IEnumerable<DetectedDevice> GetDevices()
        {
            foreach (var detector in this._detectors.Values)
            {
                foreach (var device in detector.GetDevices())
                {
                    yield return device;
                }
            }
        }

        private void UpdateDetectorTypes()
        {
            // The default value is zero, so an empty dictionary leaves DetectorTypes at zero.
            var detectorTypes = default(DeviceDetectorType);
            foreach (var detector in this._detectors.Values)
            {
                detectorTypes |= detector.DetectorType;
            }
            this.DetectorTypes = detectorTypes;
        }

        private void OnDeviceArrived(Object sender, DeviceArrivedEventArgs e)
        {
            // The handler is copied into a local so that an unsubscribe after the null check
            // cannot leave a null delegate to invoke.
            var handler = this.DeviceArrived;
            if (handler == null)
            {
                // No one is listening
                return;
            }

            // Subscribers receive the manager, not the originating detector, as the sender.
            Helpers.BeginInvoke(handler, this, e);
        }

        private void OnDeviceDeparted(Object sender, DeviceDepartedEventArgs e)
        {
            // The same local-copy pattern as for arrivals is used here.
            var handler = this.DeviceDeparted;
            if (handler == null)
            {
                // No one is listening
                return;
            }

            Helpers.BeginInvoke(handler, this, e);
        }
    }
}
