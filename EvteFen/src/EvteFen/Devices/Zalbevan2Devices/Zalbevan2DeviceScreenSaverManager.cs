/*
 * Runs an idle screen saver on attached devices: a timer counts down a configurable number of
 * seconds, and when it fires each filtered device state is switched to screen saver mode and gets
 * its own instance of the selected screen saver type. Device added or removed events and reset
 * requests stop any running screen saver and restart the countdown. Start must run before the
 * timer-driven methods, because it fetches the device and state managers and builds the list of
 * available screen savers. The name and timeout are persisted in settings, and one lock on the
 * timer object serializes all starting, stopping and resetting across the timer thread and
 * callers.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Timers;

    using Zalbevan.Devices.Zalbevan2Devices;

    public class Zalbevan2DeviceScreenSaverManager : EvteFenManagerBase
    {
        private const String ZalbevanCt = "ZalbevanCt";

        private const String ScreenSaverNameSettingName = "ScreenSaverName";
        private const String ScreenSaverTimeoutSettingName = "ScreenSaverTimeout";

        private Zalbevan2DeviceManager _deviceManager;

        private DeviceStateManager _stateManager;

        private readonly List<ScreenSaverInfo> _availableScreenSavers;

        private readonly Timer _screenSaverTimer;

        private Boolean _isScreenSaverRunning;

        private readonly List<ScreenSaver> _screenSavers;

        private Boolean _isEnabled;

        private String _screenSaverName;

        private Int32 _screenSaverTimeout;

        /// <summary>
        /// Both the flag and a non-empty name are required, so with no name configured the timer is
        /// never started.
        /// </summary>
        public Boolean IsEnabled => (this._isEnabled && String.IsNullOrEmpty(this.ScreenSaverName) == false);

        public String ScreenSaverName
        {
            get => this._screenSaverName;
            private set => this._screenSaverName = value;
        }

        public Int32 ScreenSaverTimeout
        {
            get => this._screenSaverTimeout;
            private set => this._screenSaverTimeout = value;
        }

        internal Zalbevan2DeviceScreenSaverManager(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
        {
            this._availableScreenSavers = new List<ScreenSaverInfo>();
            this._screenSaverTimer = new Timer();
            this._screenSavers = new List<ScreenSaver>();
            this._isEnabled = true;
            // Default timeout in seconds, kept when settings hold no stored value.
            this._screenSaverTimeout = 295;

            // A null default means no screen saver is selected until one is stored or set.
            this.ScreenSaverName = ZalbevanSettings.Instance.Get(ScreenSaverNameSettingName, null as String, ZalbevanCt);
            this.ScreenSaverTimeout = ZalbevanSettings.Instance.Get(ScreenSaverTimeoutSettingName, this.ScreenSaverTimeout, ZalbevanCt);
        }

        /// <summary>
        /// Returns true when the name already matches ignoring case, false for a name missing from
        /// the available list, and true otherwise. The list is filled only by Start, so before
        /// Start or after Stop every non-empty name is rejected.
        /// </summary>
        public Boolean SetScreenSaverName(String screenSaverName)
        {
            if (this.ScreenSaverName.EqualsNoCase(screenSaverName))
            {
                Tracer.Trace($"Screen saver {this.ScreenSaverName} already set. Invalid action: set screensaver name");
                return true;
            }

            if (String.IsNullOrEmpty(screenSaverName) == false)
            {
                if (this._availableScreenSavers.FirstOrDefault(screenSaverInfo => screenSaverInfo.Name.EqualsNoCase(screenSaverName)) == null)
                {
                    Tracer.Warning($"Starting screen saver service. Unknown screen saver {screenSaverName}. Invalid action: set screensaver name");
                    return false;
                }

                this.ScreenSaverName = screenSaverName;
                this.StopScreenSaver();
                // The old screen saver is stopped and the countdown restarted, so the new choice
                // shows only after a full idle period.
                this.StartTimer();
            }
            // Clearing happens only while enabled. If disabled, the current name is kept and
            // written back unchanged.
            if (String.IsNullOrEmpty(screenSaverName) && this.IsEnabled)
            {
                this.ScreenSaverName = null;
                this.StopScreenSaver();
            }

            ZalbevanSettings.Instance.Set(ScreenSaverNameSettingName, this.ScreenSaverName, ZalbevanCt);

            return true;
        }

        /// <summary>
        /// The value is in seconds. A running screen saver keeps running, and only the pending
        /// countdown is restarted with the new interval.
        /// </summary>
        public void SetScreenSaverTimeout(Int32 screenSaverTimeout)
        {
            if (this.ScreenSaverTimeout == screenSaverTimeout)
            {
                return;
            }
            this._screenSaverTimer.Stop();
            this.ScreenSaverTimeout = screenSaverTimeout;
            ZalbevanSettings.Instance.Set(ScreenSaverTimeoutSettingName, this.ScreenSaverTimeout, ZalbevanCt);
            // System.Timers.Timer takes milliseconds and rejects values of zero or below, so a
            // timeout of 60 gives 60000 and a timeout of 0 throws here.
            this._screenSaverTimer.Interval = this.ScreenSaverTimeout * 1000;
            this.StartTimer();
        }

        public IEnumerable<ScreenSaverInfo> GetAvailableScreenSavers()
        {
            return this._availableScreenSavers.AsEnumerable();
        }

        public void Start()
        {
            this._deviceManager = this.EvteFen.EvteFen2.DeviceManager;
            this._stateManager = this.EvteFen.StateManager;

            // Start rebuilds the list on every call, so repeated starts do not accumulate
            // duplicates.
            this._availableScreenSavers.Clear();

            var fullName = typeof(ScreenSaver).FullName;

            // Each matching type is instantiated only to read its name and display name and is
            // then disposed. A type that fails to construct is logged and skipped so the rest
            // still load.
            foreach (var type in Assembly.GetExecutingAssembly().GetClasses(fullName))
            {
                ScreenSaver screenSaver = null;
                try
                {
                    Tracer.Trace($"Loading screen saver {type.Name}");

                    screenSaver = type.CreateInstance() as ScreenSaver;
                    if (screenSaver == null)
                    {
                        Tracer.Warning("Invalid type");
                    }
                    else
                    {
                        this._availableScreenSavers.Add(new ScreenSaverInfo(screenSaver.Name, screenSaver.GetDisplayName()));
                        screenSaver.Dispose();
                    }
                }
                catch (Exception exception)
                {
                    Tracer.Warning(exception, $"Failed loading screen saver {type.Name}");
                }
            }

            var blankScreenSaverName = typeof(BlankScreenSaver).FullName;
            // The blank screen saver always sorts first and the rest follow by display name, so
            // display names Stars, Blank and Clock come out as Blank, Clock, Stars.
            this._availableScreenSavers.Sort((left, right) => left.Name.EqualsNoCase(blankScreenSaverName)
                ? (right.Name.EqualsNoCase(blankScreenSaverName) ? 0 : -1)
                : (right.Name.EqualsNoCase(blankScreenSaverName) ? 1 : left.DisplayName.CompareTo(right.DisplayName)));

            Tracer.Trace($"Screen saver manager available screen savers: {this._availableScreenSavers.Count}");

            this._stateManager.DeviceStateAdded += this.OnDeviceStateAdded;
            this._stateManager.DeviceStateRemoved += this.OnDeviceStateRemoved;
            this._stateManager.ResetScreenSaverRequest += this.OnResetScreenSaverRequest;

            this._screenSaverTimer.Interval = this.ScreenSaverTimeout * 1000;
            // Elapsed is raised on a thread pool thread, which is why the handlers it reaches take
            // the timer lock.
            this._screenSaverTimer.Elapsed += this.OnTimerElapsed;

            this._isEnabled = true;

            this.StartTimer();
        }

        /// <summary>
        /// Handlers are detached in reverse of Start. The enabled flag is left as is, and clearing
        /// the list makes SetScreenSaverName refuse names until the next Start.
        /// </summary>
        public void Stop()
        {
            this._screenSaverTimer.Stop();
            this._screenSaverTimer.Elapsed -= this.OnTimerElapsed;

            this._stateManager.DeviceStateAdded -= this.OnDeviceStateAdded;
            this._stateManager.DeviceStateRemoved -= this.OnDeviceStateRemoved;
            this._stateManager.ResetScreenSaverRequest -= this.OnResetScreenSaverRequest;

            this.StopScreenSaver();

            this._availableScreenSavers.Clear();
        }

        public void Enable()
        {
            // Monitor locks are reentrant, so the nested lock taken inside StartTimer and
            // StopScreenSaver on the same thread does not block.
            lock (this._screenSaverTimer)
            {
                this._isEnabled = true;
                this.StartTimer();
            }
        }

        public void Disable()
        {
            lock (this._screenSaverTimer)
            {
                this._isEnabled = false;
                this.StopScreenSaver();
            }
        }

        /// <summary>
        /// The timer starts only when enabled and at least one device state exists, so no countdown
        /// runs without devices.
        /// </summary>
        private void StartTimer()
        {
            lock (this._screenSaverTimer)
            {
                if (this.IsEnabled && this._stateManager.HasDeviceStates())
                {
                    this._screenSaverTimer.Start();
                }
            }
        }

        /// <summary>
        /// The timer is stopped first so the screen saver fires once per countdown, and the running
        /// flag makes repeated calls do nothing until it is stopped.
        /// </summary>
        public void StartScreenSaver()
        {
            lock (this._screenSaverTimer)
            {
                this._screenSaverTimer.Stop();

                if (this._isScreenSaverRunning)
                {
                    return;
                }
                this._isScreenSaverRunning = true;

                // All device modes are switched before any instance is created, so every device
                // leaves normal mode before a screen saver starts drawing.
                foreach (var deviceState in this.GetDeviceStates())
                {
                    deviceState.SetDeviceMode(DeviceMode.ScreenSaver);
                }

                // The type is resolved from the current name on each start, so a name change takes
                // effect the next time the screen saver runs.
                var type = Assembly.GetExecutingAssembly().GetClass(this.ScreenSaverName);
                foreach (var deviceState in this.GetDeviceStates())
                {
                    var device = this._deviceManager.GetDevice(deviceState.DeviceInfo.DeviceId);
                    var screenSaver = type.CreateInstance() as ScreenSaver;
                    if (screenSaver == null)
                    {
                        Tracer.Warning("Invalid screen saver");
                    }
                    else
                    {
                        var screenSaverDevice = new ScreenSaverDevice(device, deviceState);
                        // The device wrapper is assigned before Start so the instance has its
                        // target device when it begins.
                        new ReflectionClass<ScreenSaver>(screenSaver).SetProperty(nameof(ScreenSaver.Device), screenSaverDevice);
                        this._screenSavers.Add(screenSaver);
                        screenSaver.Start();
                    }
                }
            }
        }

        /// <summary>
        /// With setDeviceMode false the instances are stopped but the devices stay in screen saver
        /// mode and are not redrawn.
        /// </summary>
        private void StopScreenSaver(Boolean setDeviceMode = true)
        {
            lock (this._screenSaverTimer)
            {
                this._screenSaverTimer.Stop();

                if (this._isScreenSaverRunning == false)
                {
                    return;
                }
                this._isScreenSaverRunning = false;

                foreach (var screenSaver in this._screenSavers)
                {
                    screenSaver.Stop();
                }
                // Clearing the list keeps a later start from stopping instances that were already
                // stopped.
                this._screenSavers.Clear();

                if (setDeviceMode == false)
                {
                    return;
                }

                foreach (var deviceState in this.GetDeviceStates())
                {
                    deviceState.SetDeviceMode(DeviceMode.Normal);
                    // A redraw follows the mode change so normal content replaces the last screen
                    // saver frame.
                    deviceState.RedrawDevice();
                }
            }
        }

        public void ResetScreenSaver()
        {
            lock (this._screenSaverTimer)
            {
                // Stopping first also stops the timer, so the following start begins a fresh full
                // countdown and does not continue the old one.
                this.StopScreenSaver();
                this.StartTimer();
            }
        }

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

        private IEnumerable<DeviceState> GetDeviceStates()
        {
            // Only DeviceState20 states are used, so other state types are never switched to
            // screen saver mode or given a screen saver.
            return this._stateManager.GetDeviceStates().Where(deviceState => deviceState is DeviceState20);
        }
    }
}
