/*
 * Turns one device's button presses and encoder rotations into profile actions, keyboard shortcuts
 * and LED states. Button events are handled inline on the device event thread. Held directional
 * keys also get repeat timers that replay presses with no event arguments. Encoder events are
 * merged per control in a shared queue, optionally accelerated, and drained by a background task
 * that sends one action per pending control. The secondary-function button sets two flags: one
 * selects shifted actions while it is held, and the other, if no other input came before release,
 * brings the plugin's application to the front.
 */
namespace EvteFen.Devices.Zalbevan1Devices
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class DeviceState10 : DeviceState
    {
        private readonly Zalbevan1Device _device;
        private readonly INativeGui _nativeGui;
        /// <summary>
        /// Both values are milliseconds, used as the due time and period of a
        /// System.Threading.Timer. A held key first repeats after 660 ms and then every 60 ms.
        /// </summary>
        private readonly int PressTimeoutStart = 11 * 60;
        private readonly int PressTimeoutRepeat = 60;

        /// <summary>
        /// Holds at most one repeat timer per held directional key. It is locked on itself because
        /// device events and OnStop both change it.
        /// </summary>
        private readonly Dictionary<DeviceControlCode, Timer> _timers = new Dictionary<DeviceControlCode, Timer>();
        private readonly BackgroundTask _encoderTask;
        /// <summary>
        /// Shared between the device event thread, which enqueues, and the background task, which
        /// dequeues; every access takes its lock.
        /// </summary>
        private readonly EncoderEventQueue _encoderQueue = new EncoderEventQueue();

        private DeviceControlCode _secondaryFunctionButton;
        /// <summary>
        /// True only while the secondary-function button is held. It picks shifted actions, shifted
        /// shortcut keys and the modifier value sent with events.
        /// </summary>
        private Boolean _isKeyboardShiftPressed;
        /// <summary>
        /// Set when the secondary-function button goes down and cleared by any other button or
        /// encoder event. If it is still set on release, the button was pressed and released alone.
        /// </summary>
        private Boolean _isKeyboardAltPressed;

        private Boolean _keyboardMode;

        /// <summary>
        /// Because it uses an as cast, this is null when the current profile state is not a
        /// ProfileState10. The members below use it without a check.
        /// </summary>
        private ProfileState10 ProfileState10 => this.ProfileState as ProfileState10;

        public DeviceControlCode SecondaryFunctionButton
        {
            get => this._secondaryFunctionButton;
            set => this._secondaryFunctionButton = value;
        }

        public Boolean KeyboardMode
        {
            get => this._keyboardMode;
            // The balloon tip is shown on every assignment, even when the value does not change.
            set
            {
                this._keyboardMode = value;
                Tracer.Trace($"Changed state of KeyboardMode to {this._keyboardMode}");
                this._nativeApi.GetNativeGui().ShowBalloonTip("Keyboard shortcuts mode: " + (this._keyboardMode ? "enabled" : "disabled"), "", BalloonTipIcon.Info);
            }
        }

        /// <summary>
        /// The device cast and the GUI lookup happen once here. The encoder task is created but
        /// does not run until OnStart.
        /// </summary>
        public DeviceState10(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode) : base(nativeApi, evteFen, deviceInfo, deviceMode)
        {
            this._device = deviceInfo as Zalbevan1Device;
            this._nativeGui = nativeApi.GetNativeGui();
            this._encoderTask = new BackgroundTask(this.ProcessEncoderEvents, "Keys and Encoders - " + this.DeviceInfo.DeviceId);
        }

        protected override void OnStart()
        {
            // The task is started before the handlers are attached, so the first encoder signal
            // reaches a running task.
            this._encoderTask.Start();
            this._device.EncoderEvent += this.OnEncoderEvent;
            this._device.ButtonEvent += this.OnButtonEvent;
        }

        protected override void OnStop()
        {
            this._encoderTask.Stop();
            this._device.EncoderEvent -= this.OnEncoderEvent;
            this._device.ButtonEvent -= this.OnButtonEvent;
            // Timers are disposed and the dictionary is cleared under the same lock OnButtonEvent
            // uses. A later release then finds no entry and a later press starts a fresh timer.
            lock (this._timers)
            {
                foreach (var timer in this._timers.Values)
                {
                    timer.Dispose();
                }
                this._timers.Clear();
            }
        }

        /// <summary>
        /// At most one of the three colour LEDs is lit. With SatDec, which LED4 selects, all three
        /// comparisons fail and all three go dark.
        /// </summary>
        protected override void OnRedrawDevice()
        {
            this._device.SwitchLed(Zalbevan1Led.HSL, this.ProfileState10.HueSatLum == Zalbevan1ColorMode.HueSatLum);
            this._device.SwitchLed(Zalbevan1Led.HUE, this.ProfileState10.HueSatLum == Zalbevan1ColorMode.Hue);
            this._device.SwitchLed(Zalbevan1Led.SAT, this.ProfileState10.HueSatLum == Zalbevan1ColorMode.Sat);
            this._device.SwitchLed(Zalbevan1Led.Custom, this.ProfileState10.CustomMode);
        }

        protected override void OnResetDevice()
        {
            this._device.SwitchLed(Zalbevan1Led.HSL, false);
            this._device.SwitchLed(Zalbevan1Led.HUE, false);
            this._device.SwitchLed(Zalbevan1Led.SAT, false);
            this._device.SwitchLed(Zalbevan1Led.Custom, false);
        }

        /// <summary>
        /// Any profile change repaints the LEDs from the new state rather than keeping the old
        /// ones.
        /// </summary>
        protected override void OnProfileStateChanged(ProfileState profileState) => this.OnRedrawDevice();

        /// <summary>
        /// Runs for every physical button change. For directional keys it first starts or cancels
        /// the repeat timer, then always passes the real event on with its arguments.
        /// </summary>
        private void OnButtonEvent(Object s, DeviceButtonEventArgs e)
        {
            this._nativeGui.ResetSystemIdleTimer();

            var controlCode = (DeviceControlCode) e.ControlId;
            var isPress = ButtonEventHelper.IsPress(e);

            // The range test relies on the directional codes sitting between HKey1 and VKey4 in
            // the enum.
            if (controlCode >= DeviceControlCode.HKey1 && controlCode <= DeviceControlCode.VKey4) 
            {
                lock (this._timers)
                {
                    if (isPress)
                    {
                        // A second press without a release does not stack a second timer.
                        if (!this._timers.ContainsKey(controlCode))
                        {
                            // Each tick replays a press with null arguments, so repeats skip
                            // telemetry and TryProcessButtonEvent. Held for one second, the key
                            // fires at 660, 720, 780, 840, 900 and 960 ms, giving six repeats
                            // after the real press.
                            this._timers[controlCode] = new Timer(_ => this.ProcessButtonEvent(controlCode, true, null), controlCode, PressTimeoutStart, PressTimeoutRepeat);
                        }
                    }
                    else
                    {
                        if (this._timers.ContainsKey(controlCode))
                        {
                            this._timers[controlCode].Dispose();
                            this._timers.Remove(controlCode);
                        }
                    }
                }
            }
            
            this.ProcessButtonEvent(controlCode, isPress, e);
        }

        /// <summary>
        /// Checks are applied in order, and the first one that returns wins: colour-mode LEDs, the
        /// secondary-function button, keyboard-modifier shortcuts, the custom-colour toggle, the
        /// keyboard-mode toggle, keyboard-mode mappings, and finally the profile's press action.
        /// </summary>
        private void ProcessButtonEvent(DeviceControlCode controlCode, Boolean isPress, DeviceButtonEventArgs deviceButtonEventArgs)
        {
            if (isPress)
            {
                // These cases do not return, so an LED press still goes on to the checks below.
                switch(controlCode) 
                {
                    case DeviceControlCode.LED1:
                        this.ProfileState10.HueSatLum = Zalbevan1ColorMode.HueSatLum;
                        break;
                    case DeviceControlCode.LED2:
                        this.ProfileState10.HueSatLum = Zalbevan1ColorMode.Hue;
                        break;
                    case DeviceControlCode.LED3:
                        this.ProfileState10.HueSatLum = Zalbevan1ColorMode.Sat;
                        break;
                    case DeviceControlCode.LED4:
                        this.ProfileState10.HueSatLum = Zalbevan1ColorMode.SatDec;
                        break;
                }
            }

            // Secondary function button (SF)
            if ((Int32) DeviceControlCode.ProfileButton == (Int32) controlCode || this.SecondaryFunctionButton == controlCode)
            {
                // Both flags go up together. Any other button (see the else branch) or encoder
                // event clears only the second flag, so on release it tells whether anything was
                // used while the button was held.
                if (isPress)
                {
                    this._isKeyboardShiftPressed = true;
                    this._isKeyboardAltPressed = true;
                }
                else
                {
                    this._isKeyboardShiftPressed = false;

                    // Go back to native plugin app
                    if (this._isKeyboardAltPressed)
                    {
                        // With no non-default profile, no plugin name, or no plugin of that name,
                        // nothing is activated.
                        var pluginName = this.NonDefaultProfileState?.Application.NativePluginName;
                        if (!String.IsNullOrEmpty(pluginName))
                        {
                            this._evteFen.PluginManager.GetPlugin(pluginName)?.ClientApplication.Activate();
                        }
                    }

                    this._isKeyboardAltPressed = false;
                }
                // The secondary-function button itself never reaches the action lookup, on press
                // or release.
                return;
            }
            else
            {
                this._isKeyboardAltPressed = false;
            }

            var modifierKeys = ModifierKey.None;

            // Physical keyboard modifiers are only queried for directional key presses. Releases
            // and other keys keep None and skip the shortcut switch.
            if (isPress && (Int32) controlCode >= (Int32) DeviceControlCode.HKey1 && (Int32) controlCode <= (Int32) DeviceControlCode.VKey4)
            {
                modifierKeys = this._nativeGui.GetModifierKeys();
            }

            if (modifierKeys != ModifierKey.None)
            {
                // Only four codes have mappings; the other directional keys fall through. The
                // shortcut is sent with ModifierKey.None, and modifierKeys only chooses this
                // branch and is traced.
                switch (controlCode)
                {
                    case DeviceControlCode.HKey1:
                        this.IterateKeyboardInputTriple(VirtualKeyCode.I, VirtualKeyCode.O, modifierKeys);
                        return;
                    case DeviceControlCode.HKey2:
                        this.IterateKeyboardInputTriple(VirtualKeyCode.A, VirtualKeyCode.P, modifierKeys);
                        return;
                    case DeviceControlCode.VKey1:
                        this.IterateKeyboardInputTriple(VirtualKeyCode.D, VirtualKeyCode.G, modifierKeys);
                        return;
                    case DeviceControlCode.VKey2:
                        this.IterateKeyboardInputTriple(VirtualKeyCode.H, VirtualKeyCode.Z, modifierKeys);
                        return;
                }
            }

            // Toggle colors display
            if (isPress && (Int32) DeviceControlCode.LED4 == (Int32) controlCode && !this._isKeyboardShiftPressed)
            {
                // This runs after the LED switch above has already set SatDec for this press. With
                // the secondary-function button held, LED4 skips the toggle and goes on to the
                // action lookup.
                this.ProfileState10.CustomMode = this.ProfileState10.CustomMode == false;
                this._device.SwitchLed(Zalbevan1Led.Custom, this.ProfileState10.CustomMode);
                return;
            }

            // Toggle keyboard shortcuts mode
            if (isPress && this._isKeyboardShiftPressed && (Int32) DeviceControlCode.Key0 == (Int32) controlCode)
            {
                // The secondary-function button plus Key0 toggles the mode both on and off.
                this.KeyboardMode = this.KeyboardMode == false;
                return;
            }

            if (this.KeyboardMode)
            {
                // Each pair of codes maps to one function key, sent once on press. Releases still
                // return, so these codes never reach the profile actions in this mode.
                if (this._isKeyboardShiftPressed)
                {
                    switch (controlCode)
                    {
                        case DeviceControlCode.VKey1:
                        case DeviceControlCode.HKey4:
                            this.IterateKeyboardInputSingle(VirtualKeyCode.F8, isPress);
                            return;
                        case DeviceControlCode.VKey2:
                        case DeviceControlCode.HKey3:
                            this.IterateKeyboardInputSingle(VirtualKeyCode.F2, isPress);
                            return;
                        case DeviceControlCode.VKey3:
                        case DeviceControlCode.HKey2:
                            // On other platforms this pair is swallowed without sending anything.
                            if (Helpers.IsWindows())
                            {
                                this.IterateKeyboardInputSingle(VirtualKeyCode.F12, isPress);
                            }
                            return;
                        case DeviceControlCode.VKey4:
                        case DeviceControlCode.HKey1:
                            this.IterateKeyboardInputSingle(VirtualKeyCode.F5, isPress);
                            return;
                        case DeviceControlCode.KeyN:
                        case DeviceControlCode.Key5:
                            this.IterateKeyboardInputSingle(VirtualKeyCode.F10, isPress);
                            return;
                    }
                }
                else
                {
                    switch (controlCode)
                    {
                        case DeviceControlCode.Key0:
                            if (isPress)
                            {
                                // Key0 on its own can only leave keyboard mode, never enter it.
                                this.KeyboardMode = false;
                            }
                            return;
                        case DeviceControlCode.Key1:
                        case DeviceControlCode.Key6:
                            // The key state is forwarded as a down or up event, so holding the
                            // device key holds the keyboard key until release.
                            this.IterateKeyboardActionTriple(VirtualKeyCode.F11, isPress);
                            return;
                        case DeviceControlCode.Key2:
                        case DeviceControlCode.Key7:
                            this.IterateKeyboardActionTriple(VirtualKeyCode.Up, isPress);
                            return;
                        case DeviceControlCode.Key3:
                        case DeviceControlCode.Key8:
                            this.IterateKeyboardActionTriple(VirtualKeyCode.Down, isPress);
                            return;
                        case DeviceControlCode.Key4:
                        case DeviceControlCode.Key9:
                            this.IterateKeyboardActionTriple(VirtualKeyCode.F3, isPress);
                            return;
                        case DeviceControlCode.Key5:
                        case DeviceControlCode.KeyN:
                            this.IterateKeyboardInputSingle(VirtualKeyCode.Escape, isPress);
                            return;
                    }
                }
            }

            // The lookup is keyed on the shift state and the control, so one key can carry two
            // actions. Codes with no action end here without effect.
            if (this.ProfileState10.TryGetPressActionName(this._isKeyboardShiftPressed, controlCode, out var pressActionName) && pressActionName != null)
            {
                var actionString = new ActionString(pressActionName);
                // Null arguments mean a repeat from a timer, which goes straight to SendAction.
                if (deviceButtonEventArgs != null)
                {
                    if (deviceButtonEventArgs.EventType == ButtonEventType.Press)
                    {
                        ServiceTelemetrySender.RegisterButtonClick(this.DeviceInfo, actionString, deviceButtonEventArgs.ControlId, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name, -1);
                    }
                    var ticks = DateTime.Now.Ticks;
                    // The modifier field is 1 while the secondary-function button is held,
                    // otherwise 0.
                    var evt = new DeviceButtonEvent2(ticks, this.DeviceInfo.Type, this._device.DeviceId, deviceButtonEventArgs.ControlId, this._isKeyboardShiftPressed ? 1 : 0, deviceButtonEventArgs.EventType, 0);
                    // If the event is handled as a button event, SendAction is not called as well.
                    if (this.TryProcessButtonEvent(actionString, evt))
                    {
                        return;
                    }
                }

                // Releases that were not handled send nothing, because actions are sent only on
                // press, with zero clicks.
                if (isPress)
                {
                    this.SendAction(actionString, 0);
                }
            }
        }

        /// <summary>
        /// Runs on the device event thread. It only records the change, leaving the sending of
        /// actions to the background task.
        /// </summary>
        private void OnEncoderEvent(Object s, DeviceEncoderEventArgs e)
        {
            // Reset system idle timer
            this._nativeGui.ResetSystemIdleTimer();

            // Turning an encoder while the secondary-function button is held stops the plugin
            // activation on its release.
            this._isKeyboardAltPressed = false;

            lock (this._encoderQueue)
            {
                this._encoderQueue.EnqueueOrUpdate(e);
            }

            this._encoderTask.Signal();
        }

        /// <summary>
        /// Each item is dequeued under the lock but processed outside it, so events arriving
        /// meanwhile merge into new items. The loop ends once the queue is found empty after an
        /// item.
        /// </summary>
        private void ProcessEncoderEvents()
        {
            while (true)
            {
                PendingEncoderChange item;

                lock (this._encoderQueue)
                {
                    item = this._encoderQueue.Dequeue();
                }

                if (item != null)
                {
                    // A zero total is skipped. For example, +2 followed by -2 on one knob before
                    // dequeue merges to 0 and sends nothing.
                    if (item.Diff != 0 && this.ProfileState10.TryGetRotateActionName(this._isKeyboardShiftPressed, item.ControlCode, out var name) && name != null)
                    {
                        var evt = new DeviceEncoderEvent(DateTime.Now.Ticks, this.DeviceInfo.Type, this._device.DeviceId, (Int32) item.ControlCode, this._isKeyboardShiftPressed ? 1 : 0, item.Diff);
                        var actionString = new ActionString(name);
                        // Telemetry is recorded for every rotation that has an action, before it
                        // is known whether the event was handled.
                        ServiceTelemetrySender.RegisterEncoderRotation(this.DeviceInfo, actionString, evt.ControlId, evt.Clicks, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name, -1);
                        if (!this.TryProcessEncoderEvent(actionString, evt))
                        {
                            this.SendAction(actionString, item.Diff);
                        }
                    }
                }

                lock (this._encoderQueue)
                {
                    if (this._encoderQueue.IsEmpty())
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A generic-plugin action named KeyboardMode, matched without regard to case, toggles the
        /// mode. Anything else returns false and is left to the caller.
        /// </summary>
        protected override Boolean OnSendActionFallback(ActionString actionString, Int32 clicks)
        {
            if (ServiceStrings.IsGenericPlugin(actionString))
            {
                if (actionString.ActionName.EqualsNoCase("KeyboardMode"))
                {
                    this.KeyboardMode = this.KeyboardMode == false;
                    return true;
                }
            }
            return false;
        }

        private void IterateKeyboardInputTriple(VirtualKeyCode keyCode, VirtualKeyCode keyCodeShifted, ModifierKey modifierKeys)
        {
            // The shifted key is chosen while the secondary-function button is held. With it held,
            // HKey1 sends O; without it, HKey1 sends I.
            var k = this._isKeyboardShiftPressed ? keyCodeShifted : keyCode;
            Tracer.Trace($"Keyboard event with {k} - modifier: {modifierKeys}");
            this._nativeMethods.SendKeyboardShortcut(k, ModifierKey.None);
        }

        private void IterateKeyboardInputSingle(VirtualKeyCode keyCode, Boolean isPress)
        {
            if (isPress)
            {
                this._nativeMethods.SendKeyboardShortcut(keyCode, ModifierKey.None);
            }
        }

        /// <summary>
        /// Unlike the single variant, this forwards both press and release.
        /// </summary>
        private void IterateKeyboardActionTriple(VirtualKeyCode keyCode, Boolean isPress) => this._nativeMethods.SendKeyboardEvent(isPress, keyCode, ModifierKey.None);

        /// <summary>
        /// One pending rotation per control, whose Diff grows as more clicks arrive before it is
        /// dequeued.
        /// </summary>
        private class PendingEncoderChange
        {
            private readonly DeviceControlCode _controlCode;
            private Int32 _diff;

            public DeviceControlCode ControlCode => this._controlCode;

            public Int32 Diff
            {
                get => this._diff;
                set => this._diff = value;
            }

            public PendingEncoderChange(DeviceControlCode controlCode, Int32 diff)
            {
                this._controlCode = controlCode;
                this.Diff = diff;
            }
        }

        /// <summary>
        /// Behaves as a first-in, first-out list with at most one item per control, because
        /// EnqueueOrUpdate adds clicks to an existing item instead of adding another.
        /// </summary>
        private class EncoderEventQueue : IDisposable
        {
            /// <summary>
            /// Acceleration can be turned on or off per category: knobs, the wheel, and all other
            /// encoders.
            /// </summary>
            private Boolean _accelerateOthers;
            private Boolean _accelerateKnobs;
            private Boolean _accelerateWheel;
            /// <summary>
            /// Time and control of the last accelerated event. Only controls whose category is
            /// accelerated update these two fields.
            /// </summary>
            private Int64 _lastTicks;
            private DeviceControlCode _lastControlCode;
            private Boolean _disposed;

            private readonly List<PendingEncoderChange> _items = new List<PendingEncoderChange>();

            public EncoderEventQueue()
            {
                this.ReadOptions();
                ZalbevanSettings.Instance.SettingChanged += this.OnSettingChanged;
            }

            /// <summary>
            /// A change whose key ends with the resource-string suffix reloads all three flags, so
            /// changes apply without a restart.
            /// </summary>
            private void OnSettingChanged(Object s, ZalbevanSettingsChangedEventArgs e)
            {
                if (e.Key.EndsWithNoCase(StringResources.GetString(80222)))
                {
                    this.ReadOptions();
                }
            }

            /// <summary>
            /// Each flag defaults to true when the setting is absent.
            /// </summary>
            public void ReadOptions()
            {
                this._accelerateOthers = ZalbevanSettings.Instance.Get(StringResources.GetString(79962), true, null);
                Tracer.Trace($"{StringResources.GetString(80903)}{this._accelerateOthers}");

                this._accelerateKnobs = ZalbevanSettings.Instance.Get(StringResources.GetString(81423), true, null);
                Tracer.Trace($"{StringResources.GetString(79918)}{this._accelerateKnobs}");

                this._accelerateWheel = ZalbevanSettings.Instance.Get(StringResources.GetString(78824), true, null);
                Tracer.Trace($"{StringResources.GetString(78846)}{this._accelerateWheel}");
            }

            public Boolean IsEmpty()
            {
                lock (this._items)
                {
                    return this._items.Count == 0;
                }
            }

            /// <summary>
            /// Example: one knob sends 1 click, then 1 click 30 ms later, then 1 click 70 ms after
            /// that. The clicks count as 1, 4 and 2, so if all three are still queued the pending
            /// Diff is 7.
            /// </summary>
            public void EnqueueOrUpdate(DeviceEncoderEventArgs e)
            {
                lock (this._items)
                {
                    var controlCode = (DeviceControlCode) e.ControlId;
                    var clicks = e.Clicks;
                    // The categories rely on enum ordering: codes up to Knob8 are knobs, and
                    // anything after Knob8 other than the wheel is in the other category.
                    var isKnob = controlCode <= DeviceControlCode.Knob8;
                    var isWheel = controlCode == DeviceControlCode.Wheel;
                    var isOther = !isWheel && controlCode > DeviceControlCode.Knob8;

                    if ((isOther && this._accelerateOthers) || (isKnob && this._accelerateKnobs) || (isWheel && this._accelerateWheel))
                    {
                        var ticks = DateTime.Now.Ticks;
                        if (this._lastControlCode == controlCode)
                        {
                            // Ticks are 100-nanosecond units, so dividing by TicksPerMillisecond
                            // gives whole milliseconds.
                            var elapsedMilliseconds = (ticks - this._lastTicks) / TimeSpan.TicksPerMillisecond;
                            if (elapsedMilliseconds < 100)
                            {
                                if (elapsedMilliseconds < 50)
                                {
                                    clicks *= 4;
                                }
                                else
                                {
                                    clicks *= 2;
                                }
                            }
                        }
                        else
                        {
                            // The first event after switching controls is never multiplied; it
                            // only records the new control.
                            this._lastControlCode = controlCode;
                        }
                        // The time is updated on every accelerated event, so a steady fast spin
                        // keeps multiplying each event.
                        this._lastTicks = ticks;
                    }

                    // The accelerated click count is added to the control's existing pending
                    // change, if there is one.
                    foreach (var item in this._items)
                    {
                        if (item.ControlCode == controlCode)
                        {
                            item.Diff += clicks;
                            Tracer.Trace($"{StringResources.GetString(78408)}{controlCode}{StringResources.GetString(78410)}{clicks}");
                            return;
                        }
                    }

                    var newItem = new PendingEncoderChange(controlCode, clicks);
                    this._items.Add(newItem);
                    Tracer.Trace($"{StringResources.GetString(78176)}{controlCode}{StringResources.GetString(78410)}{clicks}");
                }
            }

            /// <summary>
            /// Removes from the front, so controls come out in the order they first arrived.
            /// Returns null when the list is empty.
            /// </summary>
            public PendingEncoderChange Dequeue()
            {
                lock (this._items)
                {
                    if (this._items.Count == 0)
                    {
                        return null;
                    }

                    var item = this._items[0];
                    this._items.RemoveAt(0);
                    Tracer.Verbose($"{StringResources.GetString(77861)}{item.ControlCode}{StringResources.GetString(77857)}{item.Diff}");
                    return item;
                }
            }

            /// <summary>
            /// The settings handler is removed only when disposing, and repeat calls do nothing
            /// once the flag is set.
            /// </summary>
            protected virtual void Dispose(Boolean disposing)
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

            public void Dispose() => this.Dispose(true);
        }
    }
}
