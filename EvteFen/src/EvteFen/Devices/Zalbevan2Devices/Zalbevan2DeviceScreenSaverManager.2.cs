/*
 * Runs a screen saver on attached devices after a period with no activity. Start finds screen
 * saver classes in the executing assembly by reflection, records their name and display name, and
 * subscribes to device-state events. A System.Timers timer fires after ScreenSaverTimeout seconds,
 * and StartScreenSaver then puts each DeviceState20 device into software mode and starts one
 * screen saver instance per device. A device being added or removed, or a reset request, stops the
 * running savers, puts devices back into native mode with a redraw, and restarts the countdown.
 * The active flag and the running list are guarded by locking on the timer object.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Timers;
    using Zalbevan.Devices.Zalbevan2Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public class Zalbevan2DeviceScreenSaverManager : EvteFenManagerBase
    {
        private const String DefaultScreenSaverName = "ZalbevanCt";

        private const String SettingsEntryName = "ScreenSaverName";

        private const String SettingsEntryTimeout = "ScreenSaverTimeout";

        private Zalbevan2DeviceManager _deviceManager;

        private DeviceStateManager _stateManager;

        private readonly List<ScreenSaverInfo> _availableScreenSaverInfos;

        private readonly Timer _timer;

        private Boolean _isScreenSaverActive;

        private readonly List<ScreenSaver> _runningScreenSavers;

        private Boolean _isEnabled;

        /// <summary>
        /// Both the flag and a non-empty name are needed, so clearing the name keeps StartTimer
        /// from starting the countdown.
        /// </summary>
        public Boolean IsEnabled => this._isEnabled && String.IsNullOrEmpty(this.ScreenSaverName) == false;

        public String ScreenSaverName { get; private set; }

        public Int32 ScreenSaverTimeout { get; private set; }

        internal Zalbevan2DeviceScreenSaverManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            this._availableScreenSaverInfos = new List<ScreenSaverInfo>();
            this._timer = new Timer();
            this._runningScreenSavers = new List<ScreenSaver>();
            this._isEnabled = true;
            // The fallback is 600 seconds when the settings read below finds no stored timeout.
            this.ScreenSaverTimeout = 600;
            // The default is null, so IsEnabled stays false until a name is stored or set.
            this.ScreenSaverName = ZalbevanSettings.Instance.Get<String>(Zalbevan2DeviceScreenSaverManager.SettingsEntryName, null, Constants.ManagerSection);
            this.ScreenSaverTimeout = ZalbevanSettings.Instance.Get<Int32>(Zalbevan2DeviceScreenSaverManager.SettingsEntryTimeout, this.ScreenSaverTimeout, Constants.ManagerSection);
        }

        public Boolean SetScreenSaverName(String screenSaverName)
        {
            var isNameValidOrEmpty = String.IsNullOrEmpty(screenSaverName) == false;
            // The comparison ignores case, so a name that differs only in letter case returns true
            // without restarting anything or saving.
            if (this.ScreenSaverName.EqualsNoCase(screenSaverName))
            {
                Tracer.Trace($"Zalbevan2DeviceScreenSaverManager.SetScreenSaverName() Already using screen saver name {this.ScreenSaverName}. No change required.");
                return true;
            }
            if (isNameValidOrEmpty)
            {
                // The name has to match an entry found by Start, so before Start runs the list is
                // empty and this returns false.
                var screenSaverinfo = this._availableScreenSaverInfos.FirstOrDefault(x => x.Name.EqualsNoCase(screenSaverName));
                if (screenSaverinfo == null)
                {
                    Tracer.Warning($"Zalbevan2DeviceScreenSaverManager.SetScreenSaverName() Could not use {screenSaverName} as screen saver name because there were no available screen saver info.");
                    return false;
                }
                this.ScreenSaverName = screenSaverName;
                // Stops any saver of the old type and restores native mode first; StartTimer then
                // counts down from zero again.
                this.StopScreenSaver(true);

                this.StartTimer();
            }
            else if (isNameValidOrEmpty == false && this.IsEnabled)
            {
                this.ScreenSaverName = null;
                this.StopScreenSaver(true);
            }
            // The name is written back even when it was cleared, so null is stored.
            ZalbevanSettings.Instance.Set<String>(Zalbevan2DeviceScreenSaverManager.SettingsEntryName, this.ScreenSaverName, EvteFen.SettingsFilename);
            return true;
        }

        public void SetScreenSaverTimeout(Int32 screenSaverTimeout)
        {
            if (this.ScreenSaverTimeout == screenSaverTimeout)
            {
                return;
            }
            // The timer is stopped before the interval changes, so the countdown restarts with the
            // new value.
            this._timer.Stop();
            this.ScreenSaverTimeout = screenSaverTimeout;
            ZalbevanSettings.Instance.Set<Int32>(Zalbevan2DeviceScreenSaverManager.SettingsEntryTimeout, this.ScreenSaverTimeout, EvteFen.SettingsFilename);
            // The timeout is in seconds and Interval is in milliseconds; for example, 300 becomes
            // 300000.
            this._timer.Interval = this.ScreenSaverTimeout * 1000;
            this.StartTimer();
        }

        public IEnumerable<ScreenSaverInfo> GetAvailableScreenSavers() => this._availableScreenSaverInfos.AsEnumerable();

        public void Start()
        {
            // Start has to run before StartTimer or any event handler, because these use
            // _stateManager.
            this._deviceManager = this.EvteFen.EvteFen2.DeviceManager;
            this._stateManager = this.EvteFen.StateManager;
            this._availableScreenSaverInfos.Clear();
            var type = typeof(ScreenSaver).FullName;
            // Each discovered class is instantiated once, only to read its names, and then
            // disposed. A class that fails or has the wrong type is logged and skipped.
            foreach (var screenSaverType in Assembly.GetExecutingAssembly().GetClasses(type))
            {
                try
                {
                    Tracer.Trace($"Zalbevan2DeviceScreenSaverManager.Start() Detected screen saver {screenSaverType.Name}");
                    if (screenSaverType.CreateInstance() is ScreenSaver screenSaver)
                    {
                        this._availableScreenSaverInfos.Add(new ScreenSaverInfo(screenSaver.Name, screenSaver.GetDisplayName()));
                        screenSaver.Dispose();
                    }
                    else
                    {
                        Tracer.Warning("Zalbevan2DeviceScreenSaverManager.Start() Failed to instantiate screen saver");
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, $"Zalbevan2DeviceScreenSaverManager.Start() Exception thrown while instantiating screen saver {screenSaverType.Name}");
                }
            }
            var blankScreenSaverName = typeof(BlankScreenSaver).FullName;
            // BlankScreenSaver is placed first and the rest are sorted by display name. For
            // example, display names "Waves", BlankScreenSaver and "Clock" give Blank, Clock,
            // Waves.
            this._availableScreenSaverInfos.Sort((a, b) => a.Name.EqualsNoCase(blankScreenSaverName) ? -1 : b.Name.EqualsNoCase(blankScreenSaverName) ? 1 : a.DisplayName.CompareTo(b.DisplayName));
            Tracer.Trace($"Zalbevan2DeviceScreenSaverManager.Start() Found {this._availableScreenSaverInfos.Count} screen savers");
            this._stateManager.DeviceStateAdded += this.OnDeviceStateAdded;
            this._stateManager.DeviceStateRemoved += this.OnDeviceStateRemoved;
            this._stateManager.ResetScreenSaverRequest += this.OnResetScreenSaverRequest;
            this._timer.Interval = this.ScreenSaverTimeout * 1000;
            this._timer.Elapsed += this.OnTimerElapsed;
            // Start turns the manager back on even after a Disable.
            this._isEnabled = true;
            this.StartTimer();
        }

        public void Stop()
        {
            this._timer.Stop();
            this._timer.Elapsed -= this.OnTimerElapsed;
            this._stateManager.DeviceStateAdded -= this.OnDeviceStateAdded;
            this._stateManager.DeviceStateRemoved -= this.OnDeviceStateRemoved;
            this._stateManager.ResetScreenSaverRequest -= this.OnResetScreenSaverRequest;
            // This uses the default redraw, so devices are put back into native mode before the
            // list is cleared.
            this.StopScreenSaver();
            this._availableScreenSaverInfos.Clear();
        }

        public void Enable()
        {
            // Every method that changes timer or saver state locks _timer. Monitor locks are
            // reentrant, so the nested locks in ResetScreenSaver and in these calls do not block.
            lock (_timer)
            {
                this._isEnabled = true;
                this.StartTimer();
            }
        }

        public void Disable()
        {
            lock (_timer)
            {
                this._isEnabled = false;
                this.StopScreenSaver();
            }
        }

        private void StartTimer()
        {
            lock (_timer)
            {
                // The countdown starts only if the manager is enabled and at least one device
                // state exists.
                if (this.IsEnabled && this._stateManager.HasDeviceStates())
                {
                    this._timer.Start();
                }
            }
        }

        public void StartScreenSaver()
        {
            lock (_timer)
            {
                // The timer is stopped so that it does not fire again while the saver runs. If the
                // saver is already active, the call returns at once.
                this._timer.Stop();
                if (this._isScreenSaverActive == true)
                {
                    return;
                }
                this._isScreenSaverActive = true;
                // Every device is switched to software mode before any screen saver instance
                // starts.
                foreach (var deviceState in this.GetDeviceStates())
                {
                    deviceState.SetDeviceMode(DeviceMode.Software);
                }
                // The class is looked up by the stored name, which is the ScreenSaver.Name
                // recorded when Start ran.
                var screenSaverClass = Assembly.GetExecutingAssembly().GetClass(this.ScreenSaverName);
                foreach (var deviceState in this.GetDeviceStates())
                {
                    var device = this._deviceManager.GetDevice(deviceState.DeviceInfo.DeviceId);
                    // A new instance is created for each device. If a device's instance cannot be
                    // created, that device is skipped but stays in software mode.
                    if (screenSaverClass.CreateInstance() is ScreenSaver screenSaver == false)
                    {
                        Tracer.Warning($"Zalbevan2DeviceScreenSaverManager.StartScreenSaver() Could not create instance of screen saving class {this.ScreenSaverName}");
                        continue;
                    }
                    var screenSaverDevice = new ScreenSaverDevice(device, deviceState);
                    // The Device property is set through the reflection helper, and the instance
                    // is kept so StopScreenSaver can stop it later.
                    new ReflectionClass<ScreenSaver>(screenSaver).SetProperty("Device", screenSaverDevice);
                    this._runningScreenSavers.Add(screenSaver);
                    screenSaver.Start();
                }
            }
        }

        /// <summary>
        /// When redraw is false, the savers are stopped but devices are left in software mode with
        /// no redraw.
        /// </summary>
        private void StopScreenSaver(Boolean redraw = true)
        {
            lock (_timer)
            {
                this._timer.Stop();
                if (this._isScreenSaverActive == false)
                {
                    return;
                }
                this._isScreenSaverActive = false;
                foreach (var screenSaver in this._runningScreenSavers)
                {
                    screenSaver.Stop();
                }
                this._runningScreenSavers.Clear();
                if (redraw == false)
                {
                    return;
                }
                // Only after all savers have stopped are devices returned to native mode and
                // redrawn.
                foreach (var deviceState in this.GetDeviceStates())
                {
                    deviceState.SetDeviceMode(DeviceMode.Native);
                    deviceState.RedrawDevice();
                }
            }
        }

        /// <summary>
        /// Both steps run under one lock, so a timer callback cannot start the saver between the
        /// stop and the restart of the countdown.
        /// </summary>
        public void ResetScreenSaver()
        {
            lock (_timer)
            {
                this.StopScreenSaver();
                this.StartTimer();
            }
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, which is why StartScreenSaver
        /// takes the lock.
        /// </summary>
        private void OnTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            this.StartScreenSaver();
        }

        private void OnDeviceStateAdded(Object sender, DeviceStateChangedEventArgs e)
        {
            this.ResetScreenSaver();
        }

        private void OnDeviceStateRemoved(Object sender, DeviceStateRemovedEventArgs e)
        {
            this.ResetScreenSaver();
        }

        private void OnResetScreenSaverRequest(Object sender, EventArgs e)
        {
            this.ResetScreenSaver();
        }

        /// <summary>
        /// Only DeviceState20 entries are handled; other state types are left alone.
        /// </summary>
        private IEnumerable<DeviceState> GetDeviceStates() => this._stateManager.GetDeviceStates().Where(x => x is DeviceState20);
    }

}
