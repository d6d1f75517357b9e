/*
 * Drives one Zalbevan1 device by turning its button presses and encoder rotations into color-mode
 * changes, LED updates, keyboard input or profile actions. Button events are handled at once on
 * the thread that raises them, and per-button timers repeat held arrow buttons. Encoder events go
 * into a queue that a background task drains, so rotations that arrive before the task takes them
 * are summed into one step per control. While the soft or secondary function button is held, both
 * paths use the secondary action set, and keyboard mode remaps buttons to plain keys. OnStart and
 * OnStop start and stop the task and attach and detach the device handlers.
 */
namespace EvteFen.Devices.Zalbevan1Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using EvteFen = global::Zalbevan.EvteFen;

    public class DeviceState10 : DeviceState
    {
        /// <summary>
        /// Due time, in milliseconds, before a held arrow button starts repeating; passed to the
        /// Timer constructor.
        /// </summary>
        private readonly int _autoDelayMs = EmbeddedData.GetInt(159);

        /// <summary>
        /// Period, in milliseconds, between repeats once repeating has started.
        /// </summary>
        private readonly int _autoIntervalMs = EmbeddedData.GetInt(60);

        private readonly Zalbevan1Device _device;

        /// <summary>
        /// Holds one repeat timer for each arrow button currently held; every access locks the
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<DeviceControlCode, Timer> _holdTimers = new Dictionary<DeviceControlCode, Timer>();

        /// <summary>
        /// Pending encoder rotations, filled by OnEncoderEvent and drained by ProcessEncoderEvents
        /// on the background task.
        /// </summary>
        private readonly EncoderEventQueue _queue = new EncoderEventQueue();

        private readonly INativeGui _nativeGui;

        private readonly BackgroundTask _backgroundTask;

        /// <summary>
        /// Extra button that acts like the soft key when it equals an incoming control code.
        /// </summary>
        private DeviceControlCode _secondaryFunctionButton;

        /// <summary>
        /// True while the soft key or secondary function button is held; it selects the secondary
        /// action set and the alternate key mappings.
        /// </summary>
        private bool _secondaryFunctionModeActive;

        /// <summary>
        /// Set when the secondary button goes down and cleared by any other button or encoder
        /// event; if it is still set on release, the active plugin's client application is brought
        /// forward.
        /// </summary>
        private bool _forceOpenPlugin;

        private bool _keyboardMode;

        /// <summary>
        /// Members below use this without a null check, so they expect the profile state to be a
        /// ProfileState10.
        /// </summary>
        private ProfileState10 ProfileState10 => this.ProfileState as ProfileState10;

        public DeviceControlCode SecondaryFunctionButton
        {
            get => this._secondaryFunctionButton;
            set => this._secondaryFunctionButton = value;
        }

        public bool KeyboardMode
        {
            get => this._keyboardMode;
            // Every assignment traces and shows a balloon tip, even when the value is unchanged;
            // callers toggle it through !KeyboardMode.
            set
            {
                this._keyboardMode = value;
                Tracer.Trace($"KeyboardMode: {this._keyboardMode}");
                _nativeApi.GetNativeGui().ShowBalloonTip("Keyboard Mode: " + (this._keyboardMode ? "on" : "off"), "", BalloonTipIcon.Info);
            }
        }

        public DeviceState10(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode)
            : base(nativeApi, evteFen, deviceInfo, deviceMode)
        {
            this._device = deviceInfo as Zalbevan1Device;
            this._nativeGui = nativeApi.GetNativeGui();
            // The task runs ProcessEncoderEvents when signalled, and its name carries the device
            // id.
            this._backgroundTask = new BackgroundTask(this.ProcessEncoderEvents, "DeviceState_" + this.DeviceInfo.DeviceId);
        }

        protected override void OnStart()
        {
            // The task is started before the handlers are attached, and OnStop stops it before
            // detaching them.
            this._backgroundTask.Start();
            this._device.ButtonEvent += this.OnButtonEvent;
            this._device.EncoderEvent += this.OnEncoderEvent;
        }

        protected override void OnStop()
        {
            this._backgroundTask.Stop();
            this._device.ButtonEvent -= this.OnButtonEvent;
            this._device.EncoderEvent -= this.OnEncoderEvent;
            // Disposing the timers stops held arrow buttons from repeating after the device state
            // is stopped.
            lock (this._holdTimers)
            {
                foreach (var timer in this._holdTimers.Values)
                {
                    timer.Dispose();
                }

                this._holdTimers.Clear();
            }
        }

        protected override void OnRedrawDevice()
        {
            // At most one of the three color-mode LEDs is lit; in Custom color mode none of them
            // is, while the Custom LED follows the separate CustomMode flag.
            this._device.SwitchLed(Zalbevan1Led.Advanced, this.ProfileState10.HueSatLum == Zalbevan1ColorMode.Advanced);
            this._device.SwitchLed(Zalbevan1Led.Standard, this.ProfileState10.HueSatLum == Zalbevan1ColorMode.Standard);
            this._device.SwitchLed(Zalbevan1Led.HueFlat, this.ProfileState10.HueSatLum == Zalbevan1ColorMode.HueSatFlat);
            this._device.SwitchLed(Zalbevan1Led.Custom, this.ProfileState10.CustomMode);
        }

        protected override void OnResetDevice()
        {
            // Turns every LED that OnRedrawDevice controls off.
            this._device.SwitchLed(Zalbevan1Led.Advanced, false);
            this._device.SwitchLed(Zalbevan1Led.Standard, false);
            this._device.SwitchLed(Zalbevan1Led.HueFlat, false);
            this._device.SwitchLed(Zalbevan1Led.Custom, false);
        }

        protected override void OnProfileStateChanged(ProfileState profileState)
        {
            // A profile switch can change both HueSatLum and CustomMode, so all LEDs are redrawn.
            this.OnRedrawDevice();
        }

        private void OnButtonEvent(object s, DeviceButtonEventArgs e)
        {
            this._nativeGui.ResetSystemIdleTimer();

            // The device control id is used directly as a DeviceControlCode.
            var controlCode = (DeviceControlCode)e.ControlId;

            bool isPress = e.IsPress();

            lock (this._holdTimers)
            {
                // arrow buttons repeat while held
                if (controlCode >= DeviceControlCode.Up && controlCode <= DeviceControlCode.Left)
                {
                    if (isPress)
                    {
                        if (!this._holdTimers.ContainsKey(controlCode))
                        {
                            this._holdTimers[controlCode] = new Timer(
                                _ =>
                                {
                                    this.ProcessButtonEvent(controlCode, true);
                                },
                                controlCode,
                                this._autoDelayMs,
                                this._autoIntervalMs);
                        }
                    }
                    else if (this._holdTimers.ContainsKey(controlCode))
                    {
                        this._holdTimers[controlCode].Dispose();
                        this._holdTimers.Remove(controlCode);
                    }
                }
            }

            // The real event is always processed here once, so the first step happens at once and
            // the timer only adds repeats.
            this.ProcessButtonEvent(controlCode, isPress, e);
        }

        private void ProcessButtonEvent(DeviceControlCode controlCode, bool isPress, DeviceButtonEventArgs e = null)
        {
            // Color mode buttons set HueSatLum and do not return, so a mapped action below can
            // still run for them.
            switch (controlCode)
            {
                case DeviceControlCode.Alpha:
                    this.ProfileState10.HueSatLum = Zalbevan1ColorMode.HueSatFlat;
                    break;

                case DeviceControlCode.Beta:
                    this.ProfileState10.HueSatLum = Zalbevan1ColorMode.Standard;
                    break;

                case DeviceControlCode.Gamma:
                    this.ProfileState10.HueSatLum = Zalbevan1ColorMode.Advanced;
                    break;

                case DeviceControlCode.Omega:
                    this.ProfileState10.HueSatLum = Zalbevan1ColorMode.Custom;
                    break;
            }

            // the soft key or the secondary function button activates the secondary function mode while held
            if (controlCode == DeviceControlCode.Soft || this.SecondaryFunctionButton == controlCode)
            {
                if (isPress)
                {
                    this._secondaryFunctionModeActive = true;
                    this._forceOpenPlugin = true;
                    return;
                }

                this._secondaryFunctionModeActive = false;

                if (this._forceOpenPlugin)
                {
                    // Null when no non-default profile is active, and then nothing is activated.
                    var activePlugin = this.NonDefaultProfileState?.Application.NativePluginName;

                    if (!string.IsNullOrEmpty(activePlugin))
                    {
                        this._evteFen.PluginManager.GetPlugin(activePlugin)?.ClientApplication.Activate();
                    }
                }

                this._forceOpenPlugin = false;
                return;
            }
            else
            {
                // any other key => don't open the plugin when the secondary function button is released
                this._forceOpenPlugin = false;
            }

            // arrow buttons pressed while modifier keys are held
            if (isPress && controlCode >= DeviceControlCode.Up && controlCode <= DeviceControlCode.Left)
            {
                // Only presses made while at least one modifier key is held take this path, timer
                // repeats included. Example: Right with a modifier sends ADD, or MULTIPLY while
                // the secondary button is held.
                var modifierKey = this._nativeGui.GetModifierKeys();
                if (modifierKey != 0)
                {
                    switch (controlCode)
                    {
                        case DeviceControlCode.Right:
                            this.SendModifiedArrowKey(VirtualKeyCode.ADD, VirtualKeyCode.MULTIPLY, modifierKey);
                            return;

                        case DeviceControlCode.Up:
                            this.SendModifiedArrowKey(VirtualKeyCode.SEPARATOR, VirtualKeyCode.DIVIDE, modifierKey);
                            return;

                        case DeviceControlCode.Left:
                            this.SendModifiedArrowKey(VirtualKeyCode.SUBTRACT, VirtualKeyCode.MULTIPLY, modifierKey);
                            return;

                        case DeviceControlCode.Down:
                            this.SendModifiedArrowKey(VirtualKeyCode.DECIMAL, VirtualKeyCode.HOME, modifierKey);
                            return;
                    }
                }
            }

            // process custom button outside the secondary function mode (toggle custom mode)
            if (isPress && DeviceControlCode.Custom == controlCode && !this._secondaryFunctionModeActive && !this.KeyboardMode)
            {
                this.ProfileState10.CustomMode = !this.ProfileState10.CustomMode;
                this._device.SwitchLed(Zalbevan1Led.Custom, this.ProfileState10.CustomMode);
                return;
            }

            // process "secondary function button + custom keyboard button" (toggle custom keyboard mode)
            if (isPress && this._secondaryFunctionModeActive && DeviceControlCode.Power == controlCode)
            {
                this.KeyboardMode = !this.KeyboardMode;
                return;
            }

            // process custom keyboard mode
            if (this.KeyboardMode)
            {
                // keyboard mode + secondary function button => special (transient) mappings

                if (this._secondaryFunctionModeActive)
                {
                    // These mappings use SendKeyOnPress, so only the press produces a key and the
                    // release is consumed without effect.
                    switch (controlCode)
                    {
                        case DeviceControlCode.Fn1:
                        case DeviceControlCode.Fn1Long:
                            this.SendKeyOnPress(VirtualKeyCode.MEDIA_PLAY_PAUSE, isPress);
                            return;

                        case DeviceControlCode.Fn2:
                        case DeviceControlCode.Fn2Long:
                            this.SendKeyOnPress(VirtualKeyCode.VOLUME_UP, isPress);
                            return;

                        // Windows only
                        case DeviceControlCode.Fn3:
                        case DeviceControlCode.Fn3Long:
                            // On other platforms Fn3 sends nothing, but it still returns and so
                            // skips the action lookup.
                            if (Helpers.IsWindows())
                            {
                                this.SendKeyOnPress(VirtualKeyCode.LWIN, isPress);
                            }

                            return;

                        case DeviceControlCode.Fn4:
                        case DeviceControlCode.Fn4Long:
                            this.SendKeyOnPress(VirtualKeyCode.MEDIA_PREV_TRACK, isPress);
                            return;

                        case DeviceControlCode.Fn5:
                        case DeviceControlCode.Fn5Long:
                            this.SendKeyOnPress(VirtualKeyCode.VOLUME_DOWN, isPress);
                            return;
                    }
                }
                else
                {
                    // keyboard mode only mappings

                    switch (controlCode)
                    {
                        // leave keyboard mode
                        case DeviceControlCode.Power:
                            // Leaves keyboard mode on press; the release is consumed so it
                            // triggers no action.
                            if (isPress)
                            {
                                this.KeyboardMode = false;
                            }

                            return;

                        case DeviceControlCode.Up:
                        case DeviceControlCode.UserPage:
                            this.SendKeyEvent(VirtualKeyCode.UP, isPress);
                            return;

                        case DeviceControlCode.Down:
                        case DeviceControlCode.Custom:
                            this.SendKeyEvent(VirtualKeyCode.DOWN, isPress);
                            return;

                        case DeviceControlCode.Right:
                        case DeviceControlCode.HueFlat:
                            this.SendKeyEvent(VirtualKeyCode.RIGHT, isPress);
                            return;

                        case DeviceControlCode.Left:
                        case DeviceControlCode.Standard:
                            this.SendKeyEvent(VirtualKeyCode.LEFT, isPress);
                            return;

                        case DeviceControlCode.Button:
                        case DeviceControlCode.Advanced:
                            this.SendKeyOnPress(VirtualKeyCode.RETURN, isPress);
                            return;
                    }
                }
            }

            string actionName;
            // The profile supplies the action for the current mode; a found entry may still carry
            // a null name, and then nothing happens.
            if (this.ProfileState10.TryGetPressActionName(this._secondaryFunctionModeActive, controlCode, out actionName))
            {
                if (null != actionName)
                {
                    var actionString = new ActionString(actionName);

                    // e is null for timer repeats, which skip telemetry and TryProcessButtonEvent
                    // and go straight to SendAction.
                    if (e != null)
                    {
                        if (e.EventType == DeviceButtonEventArgs.ButtonEventType.ButtonPress)
                        {
                            // Telemetry is registered only for ButtonPress events, not for
                            // releases.
                            ServiceTelemetrySender.RegisterButtonClick(this.DeviceInfo, actionString, e.ControlId, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name, -1);
                        }

                        var dateTime = DateTime.Now;

                        // The event carries the current time in ticks and 1 or 0 for the secondary
                        // mode; if the handler accepts it, no SendAction follows.
                        if (this.TryProcessButtonEvent(actionString, new DeviceButtonEvent2(dateTime.Ticks, this.DeviceInfo.Type, this._device.DeviceId, 
                            e.ControlId, this._secondaryFunctionModeActive ? 1 : 0, e.EventType, 0)))
                        {
                            return;
                        }
                    }

                    // The fallback runs only on press, with zero clicks, so unhandled releases are
                    // dropped.
                    if (isPress)
                    {
                        this.SendAction(actionString, 0);
                    }
                }
            }
        }

        private void OnEncoderEvent(object s, DeviceEncoderEventArgs e)
        {
            this._nativeGui.ResetSystemIdleTimer();

            // Any rotation while the secondary button is held stops that button's release from
            // opening the plugin.
            this._forceOpenPlugin = false;

            // Locks the queue object; EnqueueOrUpdate also locks its inner list.
            var queue = this._queue;
            lock (queue)
            {
                this._queue.EnqueueOrUpdate(e);
            }

            // signal the background task
            this._backgroundTask.Signal();
        }

        private void ProcessEncoderEvents()
        {
            bool lastEvent;
            PendingEncoderEvent item;

            // The loop drains until the queue is empty, so one signal also covers events that
            // arrived while earlier ones were processed.
            do
            {
                lock (this._queue)
                {
                    item = this._queue.Dequeue();
                }

                if (item != null)
                {
                    // A summed diff of zero is dropped, for example +2 followed by -2 on the same
                    // control. The secondary mode is read when the event is processed, not when
                    // the dial was turned.
                    if (item.Diff != 0 && this.ProfileState10.TryGetRotateActionName(this._secondaryFunctionModeActive, item.ControlCode, out var action) && action != null)
                    {
                        var dateTime = DateTime.Now;

                        var encoderEvent = new DeviceEncoderEvent(dateTime.Ticks, this.DeviceInfo.Type, this._device.DeviceId, 
                            (int)item.ControlCode, this._secondaryFunctionModeActive ? 1 : 0, item.Diff);

                        var actionString = new ActionString(action);

                        ServiceTelemetrySender.RegisterEncoderRotation(this.DeviceInfo, actionString, encoderEvent.ControlId, encoderEvent.Clicks, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name, -1);

                        // Telemetry is always registered first; SendAction runs only if
                        // TryProcessEncoderEvent declines, with the summed diff as clicks.
                        if (!this.TryProcessEncoderEvent(actionString, encoderEvent))
                        {
                            this.SendAction(actionString, item.Diff);
                        }
                    }
                }

                lock (this._queue)
                {
                    lastEvent = this._queue.IsEmpty();
                }
            }
            while (!lastEvent);
        }

        protected override bool OnSendActionFallback(ActionString actionString, int clicks)
        {
            // A generic-plugin action named Keyboard.Mode, matched without regard to case, toggles
            // keyboard mode and reports the action as handled.
            if (ServiceStrings.IsGenericPlugin(actionString) && actionString.ActionName.EqualsNoCase("Keyboard.Mode"))
            {
                this.KeyboardMode = !this.KeyboardMode;
                return true;
            }

            return false;
        }

        private void SendModifiedArrowKey(VirtualKeyCode key, VirtualKeyCode secondaryKey, ModifierKey modifierKey)
        {
            // Secondary mode chooses secondaryKey. Example: Down gives DECIMAL normally and HOME
            // while the secondary button is held.
            VirtualKeyCode vk = (this._secondaryFunctionModeActive ? secondaryKey : key);
            this._nativeMethods.SendKeyboardShortcut(vk, ModifierKey.None);
            Tracer.Trace($"Sending key {vk} (with modifiers {modifierKey})");
        }

        /// <summary>
        /// Sends the key only on press; the release is ignored.
        /// </summary>
        private void SendKeyOnPress(VirtualKeyCode key, bool isPress)
        {
            if (isPress)
            {
                this._nativeMethods.SendKeyboardShortcut(key, ModifierKey.None);
            }
        }

        /// <summary>
        /// Forwards both press and release, so a held button holds the key.
        /// </summary>
        private void SendKeyEvent(VirtualKeyCode key, bool isPress)
        {
            this._nativeMethods.SendKeyboardEvent(isPress, key, ModifierKey.None);
        }

        /// <summary>
        /// One queued rotation for a control; Diff is settable so later rotations can add to it in
        /// place.
        /// </summary>
        private class PendingEncoderEvent
        {
            public DeviceControlCode ControlCode { get; }

            public int Diff { get; set; }

            public PendingEncoderEvent(DeviceControlCode controlCode, int diff)
            {
                this.ControlCode = controlCode;
                this.Diff = diff;
            }
        }

        /// <summary>
        /// Orders pending rotations by first arrival, keeps at most one entry per control, and can
        /// scale clicks for quick repeated turns.
        /// </summary>
        private class EncoderEventQueue : IDisposable
        {
            private readonly List<PendingEncoderEvent> _queue = new List<PendingEncoderEvent>();

            private bool _allowDialAcceleration; // allow dial acceleration
            private bool _allowKbdAcceleration; // allow keyboard acceleration
            private bool _allowMouseAcceleration; // allow mouse acceleration

            private long _prevTs; // time of last rotation in ticks

            private DeviceControlCode _prevControlCode; // id of last modified control

            private bool _disposed;

            public EncoderEventQueue()
            {
                this.ReadOptions();
                // The handler is attached to the settings singleton, and Dispose detaches it.
                ZalbevanSettings.Instance.SettingChanged += this.OnSettingChanged;
            }

            private void OnSettingChanged(object s, ZalbevanSettingsChangedEventArgs e)
            {
                // Options are reloaded only when the changed key ends with this suffix, compared
                // without regard to case.
                if (e.Key.EndsWithNoCase("EventQueue.OnChange()"))
                {
                    this.ReadOptions();
                }
            }

            public void ReadOptions()
            {
                // Each acceleration kind defaults to enabled when its setting is absent.
                this._allowDialAcceleration = ZalbevanSettings.Instance.Get("DeviceEventQueue.AllowDialAcceleration", defaultValue: true);
                Tracer.Trace($"AllowDialAcceleration: {this._allowDialAcceleration}");
                this._allowMouseAcceleration = ZalbevanSettings.Instance.Get("DeviceEventQueue.AllowMouseAcceleration", defaultValue: true);
                Tracer.Trace($"AllowMouseAcceleration: {this._allowMouseAcceleration}");
                this._allowKbdAcceleration = ZalbevanSettings.Instance.Get("DeviceEventQueue.AllowKbdAcceleration", defaultValue: true);
                Tracer.Trace($"AllowKbdAcceleration: {this._allowKbdAcceleration}");
            }

            public bool IsEmpty()
            {
                lock (this._queue)
                {
                    return this._queue.Count == 0;
                }
            }

            public void EnqueueOrUpdate(DeviceEncoderEventArgs eeArgs)
            {
                lock (this._queue)
                {
                    var controlCode = (DeviceControlCode)eeArgs.ControlId;
                    var clicks = eeArgs.Clicks;

                    // The classification relies on enum order: codes up to ARight count as mouse,
                    // Clock as keyboard, and every other code above ARight as dial.
                    bool isMouse = controlCode <= DeviceControlCode.ARight;
                    bool isKbd = controlCode == DeviceControlCode.Clock;
                    bool isDial = !isKbd && controlCode > DeviceControlCode.ARight;

                    // When acceleration is off for the control's kind, clicks pass unchanged and
                    // the last control and timestamp keep their old values.
                    if ((isDial && this._allowDialAcceleration) || (isMouse && this._allowMouseAcceleration) || (isKbd && this._allowKbdAcceleration))
                    {
                        var now = DateTime.Now;
                        var nowTicks = now.Ticks;

                        // modify +/- difference on same events
                        if (this._prevControlCode == controlCode)
                        {
                            // The gap since the previous rotation of the same control is ticks
                            // divided by an EmbeddedData value. Under the outer limit clicks are
                            // multiplied, by the EmbeddedData factor if the gap is also under the
                            // inner limit and by 2 otherwise. Example: a 1-click turn under the
                            // outer limit but not the inner one is queued as 2.
                            var diffMs = (nowTicks - this._prevTs) / EmbeddedData.GetInt(189);

                            if (diffMs < EmbeddedData.GetInt(231))
                            {
                                if (diffMs < EmbeddedData.GetInt(154))
                                {
                                    clicks *= EmbeddedData.GetInt(19);
                                }
                                else
                                {
                                    clicks *= 2;
                                }
                            }
                        }
                        else
                        {
                            // first event to control
                            this._prevControlCode = controlCode;
                        }

                        // The timestamp is updated for every event whose kind allows acceleration,
                        // scaled or not.
                        this._prevTs = nowTicks;
                    }

                    // finally enqueue or update event in queue
                    foreach (var item in this._queue.Where(item => item.ControlCode == controlCode))
                    {
                        item.Diff += clicks;
                        Tracer.Trace($"Update {controlCode} by {clicks}");
                        return;
                    }

                    // With no pending entry for the control, a new one is appended at the end.
                    var eventItem = new PendingEncoderEvent(controlCode, clicks);
                    this._queue.Add(eventItem);
                    Tracer.Trace($"Enqueue {controlCode} by {clicks}");
                }
            }

            /// <summary>
            /// Removes and returns the oldest entry, or null when the queue is empty.
            /// </summary>
            public PendingEncoderEvent Dequeue()
            {
                PendingEncoderEvent result;
                lock (this._queue)
                {
                    if (this._queue.Count == 0)
                    {
                        return null;
                    }

                    var queueItem = this._queue[0];
                    this._queue.RemoveAt(0);

                    Tracer.Verbose($"Dequeue {queueItem.ControlCode} * {queueItem.Diff}");
                    result = queueItem;
                }

                return result;
            }

            /// <summary>
            /// Detaches the settings handler at most once, because _disposed makes repeated calls
            /// do nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!this._disposed)
                {
                    if (disposing)
                    {
                        ZalbevanSettings.Instance.SettingChanged -= this.OnSettingChanged;
                    }

                    this._disposed = true;
                }
            }

            public void Dispose()
            {
                this.Dispose(disposing: true);
            }
        }
    }
}
