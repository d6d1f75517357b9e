/*
 * Starts and stops device detectors chosen by a flag mask, and keeps the running ones in a
 * dictionary keyed by type. Start creates each detector class found in the executing assembly with
 * the native API. It keeps the detectors whose type bits fit the request and that are not already
 * running. Their arrival and departure events are re-raised through this manager's own events.
 * DetectorTypes is rebuilt from the dictionary after each Start or Stop, and both methods measure
 * their results against it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EvteFen.Devices.Detection {
    public class ZalbevanDeviceDetectionManager : EvteFenManagerBase {
        public DeviceDetectorType DetectorTypes {
            get;
            private set;
        }

        public event EventHandler<DeviceArrivedEventArgs> DeviceArrived;
        public event EventHandler<DeviceDepartedEventArgs> DeviceDeparted;

        /// <summary>
        /// At most one running detector per DetectorType value.
        /// </summary>
        private readonly Dictionary<DeviceDetectorType, DeviceDetector> _detectors = new();

        public ZalbevanDeviceDetectionManager(INativeApi nativeApi) : base(nativeApi, null) { }

        public Boolean Start(DeviceDetectorType detectorTypes) {
            try {
                // Logs the mask in binary padded to eight digits, so a value of 5 prints as
                // 00000101.
                Tracer.Trace($"Starting DeviceDetectors: {detectorTypes} (0b{Convert.ToString((Int32)detectorTypes, 2).PadLeft(8, '0')})");
                Tracer.Trace($"Current DeviceDetectorTypes: {this.DetectorTypes}");
                foreach (var detectorType in Assembly.GetExecutingAssembly().GetClasses(typeof(DeviceDetector).FullName)) {
                    try {
                        Tracer.Trace($"Loading DeviceDetector: {detectorType.FullName}");
                        if (detectorType.CreateInstance(this.NativeApi) is not DeviceDetector detector) {
                            Tracer.Error("Unable to create DeviceDetector instance");
                            continue;
                        }
                        // Every bit of the detector's type must be in the request, so with a
                        // request of 0b0011 a detector of type 0b0110 is skipped.
                        if ((detectorTypes & detector.DetectorType) != detector.DetectorType) {
                            Tracer.Trace($"Skipping DeviceDetector (type={detector.DetectorType})");
                            continue;
                        }
                        Tracer.Trace($"Adding DeviceDetector (type={detector.DetectorType}): {detector.Name}");
                        // Skips a type that is already running, either as a key or as bits already
                        // in DetectorTypes.
                        if (this._detectors.ContainsKey(detector.DetectorType) || (this.DetectorTypes & detector.DetectorType) == detector.DetectorType) {
                            Tracer.Warning("DeviceDetector already added, ignoring");
                            continue;
                        }
                        // The handlers are attached before Start so that events raised during
                        // startup are forwarded, and detached again if Start reports failure.
                        detector.DeviceArrived += this.OnDeviceArrived;
                        detector.DeviceDeparted += this.OnDeviceDeparted;
                        if (!Helpers.TryExecuteBooleanFunc(detector.Start)) {
                            detector.DeviceArrived -= this.OnDeviceArrived;
                            detector.DeviceDeparted -= this.OnDeviceDeparted;
                            Tracer.Error("Failed to load DeviceDetector");
                            continue;
                        }
                        this._detectors[detector.DetectorType] = detector;
                        Tracer.Trace("Successfully started DeviceDetector");
                    }
                    catch (Exception e) {
                        Tracer.Warning(e, "Failed to load DeviceDetector");
                    }
                }
                // The outer catch does not return, so a result is still computed after a failure.
                this.UpdateDetectorTypes();
            }
            catch (Exception e) {
                Tracer.Error(e, "Failed to start DeviceDetector");
            }
            // True when nothing was requested or when running detectors cover every requested bit.
            // For example, requesting 0b0011 while only 0b0001 runs gives 0b0001, not 0b0011, so
            // the result is false.
            var result = ((DeviceDetectorType)0 == detectorTypes || detectorTypes == (this.DetectorTypes & detectorTypes));
            Tracer.Trace($"DeviceDetectorTypes = {this.DetectorTypes}, DetectorTypesAllStarted = {result}");
            return result;
        }

        public Boolean Stop(DeviceDetectorType detectorTypes) {
            try {
                Tracer.Trace($"Stopping DeviceDetectors: {detectorTypes} (0b{Convert.ToString((Int32)detectorTypes, 2).PadLeft(8, '0')})");
                Tracer.Trace($"Current DeviceDetectorTypes: {this.DetectorTypes}");
                // The types are collected first and removed in a separate loop, so the dictionary
                // is not changed while its Values are being enumerated.
                var stopped = new List<DeviceDetectorType>();
                foreach (var detector in this._detectors.Values) {
                    if ((detectorTypes & detector.DetectorType) == detector.DetectorType) {
                        stopped.Add(detector.DetectorType);
                    }
                }
                foreach (var detectorType in stopped) {
                    if (this._detectors.TryGetValue(detectorType, out var detector)) {
                        Tracer.Trace($"Removing DeviceDetector: {detectorType}");
                        // The handlers are detached first, so events raised while the detector
                        // stops are not re-raised here.
                        detector.DeviceArrived -= this.OnDeviceArrived;
                        detector.DeviceDeparted -= this.OnDeviceDeparted;
                        detector.Stop();
                        this._detectors.Remove(detectorType);
                        Tracer.Trace("DeviceDetector removed");
                    }
                }
                this.UpdateDetectorTypes();
            }
            catch (Exception e) {
                Tracer.Error(e, "Failed to stop DeviceDetector");
                return false;
            }
            // True when no requested bit remains in the running mask. With nothing requested, 0
            // AND anything is 0, so the result is true.
            var result = ((this.DetectorTypes & detectorTypes) == 0);
            Tracer.Trace($"DeviceDetectorTypes = {this.DetectorTypes}, DetectorTypesAllStopped = {result}");
            return result;
        }

        /// <summary>
        /// The iterator is lazy: the dictionary is read only when the result is enumerated, not
        /// when GetDevices is called.
        /// </summary>
        public IEnumerable<DetectedDevice> GetDevices() {
            foreach (var detector in this._detectors.Values) {
                foreach (var device in detector.GetDevices()) {
                    yield return device;
                }
            }
        }

        private void UpdateDetectorTypes() {
            // The OR of every stored detector's type, which is 0 when no detectors are stored.
            var detectorTypes = (DeviceDetectorType)0;
            foreach (var detector in this._detectors.Values) {
                detectorTypes |= detector.DetectorType;
            }
            this.DetectorTypes = detectorTypes;
        }

        private void OnDeviceArrived(Object sender, DeviceArrivedEventArgs args) {
            // The handler is read into a local so that one removed after the null check cannot
            // cause a null call. The manager, not the detector, is passed as the sender.
            var handler = this.DeviceArrived;
            if (handler != null) {
                Helpers.BeginInvoke(handler, this, args);
            }
        }

        private void OnDeviceDeparted(Object sender, DeviceDepartedEventArgs args) {
            var handler = this.DeviceDeparted;
            if (handler != null) {
                Helpers.BeginInvoke(handler, this, args);
            }
        }
    }
}
