/*
 * Watches for a Zalbevan1 console on USB and reports it as a MIDI discovery once its MIDI input
 * and output ports can be found. OnStart builds the native USB-event and MIDI-device APIs on a
 * background task. It then hooks USB connect and disconnect events and starts a one-second polling
 * timer. Both paths lead into OnDeviceConnected and OnDeviceDisconnected. The shared state is the
 * tracked key in _initialDeviceId with its vid and pid: null means no console is reported, and
 * only one console is tracked at a time.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    using Zalbevan.Midi;

    public class MidiDiscovery : DeviceDiscovery
    {
        /// <summary>
        /// Non-null only after background initialization has created both native APIs; OnStop
        /// disposes it and sets it back to null.
        /// </summary>
        private INativeUsbEvents _signalApi;
        private IZalbevanMidiDevices _zalbevanMidiDevices;
        private readonly System.Timers.Timer _timer = new System.Timers.Timer();

        /// <summary>
        /// Key of the console currently reported as available. Null means none, which lets the next
        /// connect through and makes disconnects be ignored.
        /// </summary>
        private String _initialDeviceId;
        /// <summary>
        /// Vid and pid of the tracked console, kept so the poll in ProcessDevices can report its
        /// removal without a USB event.
        /// </summary>
        private Int32 _initialVid;
        private Int32 _initialPid;
        /// <summary>
        /// Cancelled by OnStop to end OnStart's wait early and to make an initialization that
        /// finishes late dispose what it created.
        /// </summary>
        private CancellationTokenSource _ctsInitSignal;

        public MidiDiscovery(INativeApi nativeApi)
            : base(DeviceDiscoveryMediaType.Midi, typeof(MidiAdapter), nativeApi)
        {
        }

        protected override void OnStart()
        {
            // Initialize the native api in another thread because it can block for a while
            this._ctsInitSignal = new CancellationTokenSource();
            // Waits at most 30*60*1000 = 1,800,000 ms, which is 30 minutes; on timeout OnStart
            // returns and discovery stays inactive.
            if (!Helpers.StartNewTask(this.InitializeNativeApisInBackground, this._ctsInitSignal.Token, TaskCreationOptions.LongRunning)
                .Wait(30*60*1000, this._ctsInitSignal.Token))
            {
                return;
            }

            // Initialization logs an error and leaves both fields null when either API could not
            // be created, so nothing is hooked.
            if (this._signalApi == null || this._zalbevanMidiDevices == null)
            {
                return;
            }

            // Handlers are attached before StartListening, and the ProcessDevices call then picks
            // up a console that was already plugged in before listening began.
            this._signalApi.DeviceConnected += this.OnDeviceConnected;
            this._signalApi.DeviceDisconnected += this.OnDeviceDisconnected;
            this._signalApi.StartListening();
            this.ProcessDevices();

            // The 1000 ms poll reconciles the tracked console with the devices actually present.
            this._timer.Interval = 1000;
            this._timer.Elapsed += this.OnTimerElapsed;
            this._timer.Enabled = true;
        }

        private void InitializeNativeApisInBackground()
        {
            IZalbevanMidiDevices zalbevanMidiDevices = null;
            try
            {
                var signal = this._nativeApi.GetNativeUsbEvents();
                zalbevanMidiDevices = this._nativeApi.GetZalbevanMidiDevices();
                // The APIs are created before this check because the creation calls are what can
                // block; if OnStop cancelled in the meantime, the results are dropped and the
                // fields stay null.
                if (this._ctsInitSignal.IsCancellationRequested)
                {
                    // If we were cancelled while waiting to create an instance, cleanup
                    signal?.Dispose();
                    return;
                }

                if (signal == null || zalbevanMidiDevices == null)
                {
                    Tracer.Error("USB Midi discovery, Failed to initialize IUsbSignal");
                    return;
                }

                // Fields are assigned only when both APIs exist, so OnStart's null check sees
                // either both or neither.
                this._signalApi = signal;
                this._zalbevanMidiDevices = zalbevanMidiDevices;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "USB Midi discovery, Failed to load Zalbevan MIDI devices");
            }
        }

        protected override void OnStop()
        {
            // Cancelling first ends a pending OnStart wait and tells any still-running
            // initialization to discard its objects.
            this._ctsInitSignal?.Cancel();

            this._timer.Enabled = false;
            this._timer.Elapsed -= this.OnTimerElapsed;

            if (this._signalApi != null)
            {
                this._signalApi.StopListening();
                this._signalApi.DeviceConnected -= this.OnDeviceConnected;
                this._signalApi.DeviceDisconnected -= this.OnDeviceDisconnected;
                this._signalApi.Dispose();
                this._signalApi = null;
            }

            if (this._zalbevanMidiDevices != null)
            {
                this._zalbevanMidiDevices = null;
            }
        }

        protected void OnTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            // Disabling the timer while processing keeps Elapsed callbacks from overlapping, since
            // a connect can retry for about 11 seconds, far longer than the 1000 ms interval.
            this._timer.Enabled = false;

            this.ProcessDevices();

            this._timer.Enabled = true;
        }

        private void ProcessDevices()
        {
            Tracer.Verbose("USB Midi Discovery, Processing Devices...");

            if (this._signalApi == null)
            {
                return;
            }

            var devices = this._signalApi.GetSerialUsbDevices();
            if (devices == null)
            {
                return;
            }

            Tracer.Verbose($"USB Midi Discovery, Looking for connected devices. Found {devices.Length}");
            var isDetected = false;
            // Only Zalbevan1 serial devices count. With nothing tracked, the first match triggers
            // a connect attempt and the scan ends. With a console tracked, any match counts as
            // still present, without comparing device ids.
            foreach (var device in devices)
            {
                if (!device.IsZalbevan1Device())
                {
                    continue;
                }

                Tracer.Verbose($"[TEST] USB Midi Discovery, Found Serial device, Vid = {device.Vid}, Pid = {device.Pid}, DeviceId = {device.DeviceId}");

                if (this._initialDeviceId == null)
                {
                    this.OnDeviceConnected(device.DeviceId, device.Vid, device.Pid);
                    return;
                }

                isDetected = true;
                break;
            }

            // Example: the tracked key is "LD1-0-1" and no Zalbevan1 device is in the list, so
            // isDetected stays false and the stored id, vid and pid are reported as disconnected.
            if (isDetected || this._initialDeviceId == null)
            {
                return;
            }

            this.OnDeviceDisconnected(this._initialDeviceId, this._initialVid, this._initialPid);
        }

        // The USB event and the timer's poll connect one at a time, so a second arrival during the
        // detection loop below waits and then finds the console already tracked.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnDeviceConnected(String deviceId, Int32 vid, Int32 pid)
        {
            // The USB event can report any device, so vid and pid pairs that are not Zalbevan1 are
            // ignored.
            if (!DeviceHelpers.IsZalbevan1Device(vid, pid))
            {
                return;
            }

            Tracer.Trace($"USB Midi Discovery, Trying to find Midi device, Vid = {vid}, Pid = {pid}, DeviceId = {deviceId}");

            if (this._initialDeviceId != null)
            {
                Tracer.Warning("USB Midi discovery, Already found initial device");
                return;
            }

            // Detection is retried 12*17 = 204 times with 55 ms sleeps, about 11.2 seconds, before
            // giving up without tracking anything; the next poll then finds the device untracked
            // and tries again.
            for (var retries = 0; retries < 12 * 17; retries++)
            {
                if (this.DetectDevice(out var inputDeviceIndex, out var outputDeviceIndex))
                {
                    Tracer.Trace("USB Midi discovery, Initial device detected");

                    // Only vid and pid are stored here; the tracked key itself is set inside
                    // SendDiscoveryEvent. The deviceId argument is used only for tracing.
                    this._initialVid = vid;
                    this._initialPid = pid;
                    this.SendDiscoveryEvent(pid, inputDeviceIndex, outputDeviceIndex);
                    return;
                }

                Thread.Sleep(55);
            }

            Tracer.Error("USB Midi discovery, Midi device for LD detected too late");
        }

        private void OnDeviceDisconnected(String deviceId, Int32 vid, Int32 pid)
        {
            if (!DeviceHelpers.IsZalbevan1Device(vid, pid))
            {
                return;
            }

            Tracer.Trace($"USB Midi Discovery, Trying to find Midi device, Vid = {vid}, Pid = {pid}, DeviceId = {deviceId}");

            if (String.IsNullOrEmpty(this._initialDeviceId))
            {
                Tracer.Warning("USB Midi discovery, Don't have a reference device");
                return;
            }

            // The stored key replaces the one passed in, because the announced key is the LD form
            // rather than the USB device id. Any Zalbevan1 removal therefore clears the tracked
            // console and reports it as unavailable with no port info.
            deviceId = this._initialDeviceId;
            this._initialDeviceId = null;
            this.SendDiscoveryEvent(false, deviceId, null);
        }

        /// <summary>
        /// Builds the key and the port info from the detected indexes and passes them to the
        /// Boolean overload with available set to true; ports 0 and 1 give info "0:1".
        /// </summary>
        private void SendDiscoveryEvent(Int32 pid, Int32 inputDeviceIndex, Int32 outputDeviceIndex)
        {
            // The key follows the form LD<pid>-<in>-<out>; pid 1 with ports 0 and 1 gives
            // "LD1-0-1". Setting it here is what marks a console as connected.
            // (The key began "pid=", but Zalbevan1Device takes its type from an "LD1"/"LD2" prefix, and
            // MidiAdapter reads the ports as "<in>:<out>", not "<in>-<out>": neither could be read.)
            this._initialDeviceId = $"LD{pid}-{inputDeviceIndex}-{outputDeviceIndex}";
            var available = true;
            var deviceId = this._initialDeviceId;
            var info = $"{inputDeviceIndex}:{outputDeviceIndex}";
            this.SendDiscoveryEvent(available, deviceId, info);
        }

        private Boolean DetectDevice(out Int32 inputDeviceIndex, out Int32 outputDeviceIndex)
        {
            // Without the MIDI API both indexes are -1, so the caller's retry loop runs out.
            if (this._zalbevanMidiDevices == null)
            {
                inputDeviceIndex = -1;
                outputDeviceIndex = -1;
                return false;
            }

            inputDeviceIndex = this._zalbevanMidiDevices.GetFirstInputDeviceIndex();
            outputDeviceIndex = this._zalbevanMidiDevices.GetFirstOutputDeviceIndex();
            // Each index must be non-negative: input 0 with output -1 counts as not found, and the
            // caller retries.
            if (inputDeviceIndex < 0 || outputDeviceIndex < 0)
            {
                return false;
            }

            return true;
        }
    }
}
