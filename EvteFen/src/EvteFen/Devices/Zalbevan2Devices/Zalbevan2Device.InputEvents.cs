/*
 * Turns raw input reports from a Zalbevan2 device into button, encoder, touch, MIDI and trace
 * events, and also handles disposal and a few display-image helpers. EventQueueHandler reads the
 * event type from byte 1 of each report, checks a minimum length, and passes the report to a
 * handler for that kind. Button presses feed a press repeater. Encoder steps go into encoderQueue,
 * which ProcessEncoderEvents drains. Touch down and up reports update per-finger state in one of
 * two TouchTracker instances, which is used to classify taps, double taps, swipes and long
 * presses. CreateEventHelpers must run before any button or touch report is handled, because those
 * handlers use the repeater and trackers it creates.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Zalbevan2 device.
    /// </summary>
    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        #region IDispose

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        /// <param name="disposing">True to disposing.</param>
        protected virtual void Dispose(Boolean disposing)
        {
            // The isDisposed flag makes later calls no-ops. When disposing is false, only the flag
            // is set and nothing else is released.
            if (!isDisposed)
            {
                if (disposing)
                {
                    // Close runs while subscribers are still attached. The handler fields are
                    // cleared afterwards, so the raisers in this file find null from then on.
                    Close();

                    this.RawDataReceived = null;
                    this.RawDataDispatched = null;
                    this.ButtonEvent2 = null;
                    this.EncoderEvent2 = null;
                    this.TouchEvent2 = null;
                    this.MidiEvent2 = null;
                    this.ErrorEvent2 = null;
                    this.TraceEvent2 = null;
                    this.UnhandledRawData = null;

                    // This calls Clear on the repeater and both trackers, so CreateEventHelpers
                    // must have run before disposal.
                    DestroyEventHelpers();

                    this.encoderQueue.Dispose();
                }

                isDisposed = true;
            }
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #region Device handling

        /// <summary>
        /// Returns true for exactly the eight type codes that EventQueueHandler has a case for. Any
        /// other byte gives false.
        /// </summary>
        private Boolean IsDeviceEvent(Byte eventType)
        {
            switch (eventType)
            {
                case DeviceEventType.Button:
                case DeviceEventType.EncoderRotate:
                case DeviceEventType.TouchDown:
                case DeviceEventType.TouchUp:
                case DeviceEventType.TouchDisplayDown:
                case DeviceEventType.TouchDisplayUp:
                case DeviceEventType.Trace:
                case DeviceEventType.Midi:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Byte 1 is read before any length check, so a report must hold at least two bytes.
        /// Payload fields start at byte 3. The minimum lengths cover the highest index each handler
        /// reads: 5 for button and encoder (bytes 3 and 4), 8 for touch (uid at 3, x at 4–5, y at
        /// 6–7) and 7 for MIDI (bytes 3–6). A report that fails ValidateDataLength leaves the
        /// method without raising anything.
        /// </summary>
        private void EventQueueHandler(DeviceRawDataEventArgs e)
        {
            // packet is only handed by reference to ValidateDataLength; nothing else in this
            // method reads it.
            var packet = new Packet { RawArgs = e };

            Tracer.Verbose($"Zalbevan2Device.EventQueueHandler() - DeviceId: {DeviceId}, Length: {e.Data.Length}, Data: {e.Data.GetExtract()}.");

            var type = e.Data[1];

            switch (type)
            {
                case DeviceEventType.Button:
                {
                    if (!this.ValidateDataLength(5, ref packet))
                    {
                        return;
                    }
                    Tracer.Verbose("Zalbevan2Device.EventQueueHandler() - EventType.Button");
                    OnButtonEvent(e);
                    break;
                }

                case DeviceEventType.EncoderRotate:
                {
                    if (!this.ValidateDataLength(5, ref packet))
                    {
                        return;
                    }
                    Tracer.Verbose("Zalbevan2Device.EventQueueHandler() - EventType.EncoderRotate");
                    OnEncoderEvent(e);
                    break;
                }

                case DeviceEventType.TouchDown:
                {
                    if (!this.ValidateDataLength(8, ref packet))
                    {
                        return;
                    }
                    Tracer.Verbose("Zalbevan2Device.EventQueueHandler() - EventType.TouchDown");
                    // Touch-panel reports carry ItemIdentifier.TouchPanel as the sensor id.
                    // GetTouchData uses it to shift y and to pick the 480 by 265 clamp instead of
                    // 270 by 270.
                    OnTouchDownEvent(ItemIdentifier.TouchPanel, e);
                    break;
                }

                case DeviceEventType.TouchUp:
                {
                    if (!this.ValidateDataLength(8, ref packet))
                    {
                        return;
                    }
                    Tracer.Verbose("Zalbevan2Device.EventQueueHandler() - EventType.TouchUp");
                    OnTouchUpEvent(ItemIdentifier.TouchPanel, e);
                    break;
                }

                case DeviceEventType.TouchDisplayDown:
                {
                    if (!this.ValidateDataLength(8, ref packet))
                    {
                        return;
                    }
                    Tracer.Verbose("Zalbevan2Device.EventQueueHandler() - EventType.TouchDisplayDown");
                    // Sensor id 0 selects screenTouchTracker, and ItemIdentifier.TouchPanel
                    // selects touchPanelTracker.
                    OnTouchDownEvent(0, e);
                    break;
                }

                case DeviceEventType.TouchDisplayUp:
                {
                    if (!this.ValidateDataLength(8, ref packet))
                    {
                        return;
                    }
                    Tracer.Verbose("Zalbevan2Device.EventQueueHandler() - EventType.TouchDisplayUp");
                    OnTouchUpEvent(0, e);
                    break;
                }

                case DeviceEventType.Trace:
                {
                    // The trace text starts at byte 3, so a report of three bytes or fewer is
                    // dropped without any event or log. For example, an 8-byte report yields 5
                    // ASCII characters.
                    if (e.Data.Length > 3)
                    {
                        // Prepare data ...
                        var text = Encoding.ASCII.GetString(e.Data, 3, e.Data.Length - 3);

                        Tracer.Verbose("Zalbevan2Device.EventQueueHandler() - EventType.Trace");
                        Tracer.Warning($"Zalbevan2Device.EventQueueHandler() - TRACE EVENT: '{text}'");

                        // Trace and MIDI subscribers are raised through Helpers.BeginInvoke, while
                        // the unhandled-data handler below is called directly on this thread.
                        var handler = this.TraceEvent2;
                        if (handler != null)
                        {
                            // Publish event ...
                            Helpers.BeginInvoke(handler, this, new DeviceTraceEventArgs(e, text));
                        }
                    }
                    break;
                }

                case DeviceEventType.Midi:
                {
                    if (!this.ValidateDataLength(7, ref packet))
                    {
                        return;
                    }
                    Tracer.Verbose("Zalbevan2Device.EventQueueHandler() - EventType.MIDI");
                    // The MIDI args receive bytes 3, 4, 5 and 6 in that order, all of which the
                    // 7-byte check guarantees.
                    var handler = this.MidiEvent2;
                    if (handler != null)
                    {
                        // Publish event ...
                        Helpers.BeginInvoke(handler, this, new ZalbevanDeviceMidiShortEventArgs(e, e.Data[3], e.Data[4], e.Data[5], e.Data[6]));
                    }
                    break;
                }

                default:
                {
                    Tracer.Warning($"Zalbevan2Device.EventQueueHandler() - UNKNOWN EVENT DATA! Type: {type}");
                    // Unknown type codes are logged as a warning, and the raw args are passed on
                    // unchanged.
                    var handler = this.UnhandledRawData;
                    if (handler != null)
                    {
                        // Publish event ...
                        handler(this, e);
                    }
                    break;
                }
            }
        }

        #endregion

        #region Button/encoder/touch event handling

        /// <summary>
        /// Both trackers report through the same OnLongPressTimerEvent callback. They differ only
        /// in the sensor id they are built with, which matches what GetTouchInfo expects for each.
        /// </summary>
        private void CreateEventHelpers()
        {
            this.buttonRepeater = new DevicePressEventRepeater(OnButtonPressRepeaterEvent);

            this.touchPanelTracker   = new TouchTracker(ItemIdentifier.TouchPanel, OnLongPressTimerEvent);
            this.screenTouchTracker  = new TouchTracker(0,                         OnLongPressTimerEvent);
        }

        private void DestroyEventHelpers()
        {
            this.buttonRepeater.Clear();

            this.touchPanelTracker.Clear();
            this.screenTouchTracker.Clear();
        }

        /// <summary>
        /// Byte 3 is the button id. A value of 0x00 in byte 4 means pressed, and any other value
        /// means released.
        /// </summary>
        private void OnButtonEvent(DeviceRawDataEventArgs e)
        {
            var buttonId = e.Data[3];
            var buttonStatePressed = e.Data[4] == 0x00;
            Tracer.Verbose($"Zalbevan2Device.OnButtonEvent() - ControlId: {buttonId} ({buttonId}), ButtonState.Press: {buttonStatePressed}.");

            switch (buttonStatePressed)
            {
                case true:
                {
                    this.ButtonEvent2?.Invoke(this,
                        new DeviceButtonEventArgs(e, buttonId, DeviceButtonEventType.Press, -1));
                    // Press is raised before the repeater starts, so subscribers get Press ahead
                    // of any repeater callback. Press carries -1 as its click count, while Up
                    // carries whatever Stop returns.
                    this.buttonRepeater.Start(e.TimeStamp, buttonId, null);
                }
                break;

                default:
                {
                    var clicks = this.buttonRepeater.Stop(buttonId);

                    this.ButtonEvent2?.Invoke(this,
                        new DeviceButtonEventArgs(e, buttonId, DeviceButtonEventType.Up, clicks));
                }
                break;
            }
        }

        /// <summary>
        /// The repeater's tickCount becomes the event's count argument.
        /// </summary>
        private void OnButtonPressRepeaterEvent(UInt64 buttonId, Boolean isHeld, Boolean isRepeating, Int32 tickCount, Object state)
        {
            // A held button gives Repeat (the repeater sets isHeld on every tick, so Down is not
            // raised here); a callback with neither flag set throws.
            var buttonType = isHeld ? DeviceButtonEventType.Repeat : isRepeating ? DeviceButtonEventType.Down : throw new InvalidOperationException();
            // The button id is cast to Int32. The timestamp is wall-clock ticks,
            // not the device timestamp.
            this.ButtonEvent2?.Invoke(this, new DeviceButtonEventArgs(DateTime.Now.Ticks, Type, DeviceId, (Int32)buttonId, buttonType, tickCount));
        }

        /// <summary>
        /// Byte 4 equal to 0x01 counts as +1, and any other value as -1. Nothing is raised here:
        /// EncoderEvent2 is raised only from ProcessEncoderEvents, after the step has gone through
        /// encoderQueue.
        /// </summary>
        private void OnEncoderEvent(DeviceRawDataEventArgs e)
        {
            var id     = e.Data[3];
            var clicks = e.Data[4] == 0x01 ? 1 : -1;
            this.encoderQueue.EnqueueOrUpdate(e.TimeStamp, id, clicks);
            this.encoderTask.Signal();
        }

        /// <summary>
        /// The loop drains encoderQueue until Dequeue returns null. The lock covers only each
        /// Dequeue call, so EncoderEvent2 subscribers run synchronously with the queue unlocked.
        /// Items whose Clicks is 0 are taken off the queue and dropped without an event.
        /// </summary>
        private void ProcessEncoderEvents()
        {
            while (true)
            {
                Zalbevan2DeviceEncoderEventQueueItem item = null;
                lock (this.encoderQueue)
                {
                    item = this.encoderQueue.Dequeue();
                }
                if (item != null)
                {
                    if (item.Clicks != 0)
                    {
                        Tracer.Verbose($"Zalbevan2Device.ProcessEncoderEvents() - EncoderId: {(Zalbevan2DeviceControlCode)item.ControlId} ({item.ControlId}), Clicks: {item.Clicks}.");

                        var handler = this.EncoderEvent2;
                        if (handler != null)
                        {
                            // Publish event ...
                            handler(this, new DeviceEncoderEventArgs(item.TimeStamp, Type, DeviceId, item.ControlId, item.Clicks));
                        }
                    }
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Any sensor id other than ItemIdentifier.TouchPanel maps to screenTouchTracker, not only
        /// 0.
        /// </summary>
        private TouchTracker GetTouchInfo(Int32 sensorId)
        {
            return IsTouchPanel(sensorId) ? this.touchPanelTracker : this.screenTouchTracker;
        }

        private Boolean IsTouchPanel(Int32 sensorId)
        {
            return ItemIdentifier.TouchPanel == sensorId;
        }

        /// <summary>
        /// Down is raised asynchronously for every report before the lock is taken. Inside the
        /// lock, a uid whose FingerT1 is 0 is a new finger. It is counted, its start and last-move
        /// points and times are set to this report, Move is raised, and the long-press timer
        /// starts. Later down reports for a uid that is already held are handled by the Slide
        /// branch.
        /// </summary>
        private void OnTouchDownEvent(Int32 sensorId, DeviceRawDataEventArgs e)
        {
            this.GetTouchData(sensorId, e, out var uid, out var x, out var y);

            var downHandler = this.TouchEvent2;
            if (downHandler != null)
            {
                Helpers.BeginInvoke(downHandler, this, new DeviceTouchEventArgs(e, sensorId, DeviceTouchEventType.Down, uid, x, y, 0, 0));
            }

            // The touchPanelTracker lock guards both trackers, so all touch-down and touch-up handling is
            // serialized across both sensors.
            lock (this.touchPanelTracker)
            {
                var touchTracker = this.GetTouchInfo(sensorId);

                var now = e.TimeStamp;
                // A FingerT1 of 0 marks a uid as not down; OnTouchUpEvent resets it to 0 on
                // release.
                if (touchTracker.FingerT1[uid] == 0)
                {
                    ++touchTracker.FingersDown;

                    touchTracker.FingerX1[uid] = x;
                    touchTracker.FingerY1[uid] = y;
                    touchTracker.FingerT1[uid] = now;

                    touchTracker.FingerXM[uid] = x;
                    touchTracker.FingerYM[uid] = y;
                    touchTracker.FingerTM[uid] = now;

                    var moveHandler = this.TouchEvent2;
                    if (moveHandler != null)
                    {
                        Helpers.BeginInvoke(moveHandler, this, new DeviceTouchEventArgs(e, sensorId, DeviceTouchEventType.Move, uid, x, y, 0, 0));
                    }

                    touchTracker.StartLongPressTimer(e.TimeStamp, uid);
                }
                else if (now - touchTracker.FingerTM[uid] > 0.1 * 1000 * 1000 * 10)
                {
                    // Slide fires only when more than 1,000,000 ticks (0.1 s in 100 ns ticks) have
                    // passed since the last recorded move. Its deltas are measured from that move
                    // point, not from the touch start. For example, with the last move at x 100
                    // and a report at x 130 after 150 ms, dX is 30 and the move point becomes 130.
                    var dX = x - touchTracker.FingerXM[uid];
                    var dY = y - touchTracker.FingerYM[uid];

                    TouchEvent2?.Invoke(this, new DeviceTouchEventArgs(e, sensorId, DeviceTouchEventType.Slide, uid, x, y, dX, dY));

                    touchTracker.FingerTM[uid] = now;
                    touchTracker.FingerXM[uid] = x;
                    touchTracker.FingerYM[uid] = y;
                }
            }
        }

        /// <summary>
        /// Long-press timer events carry -1 as the timestamp and zero deltas, and they pass the
        /// tracker's type, position and sensor id straight through.
        /// </summary>
        private void OnLongPressTimerEvent(Int32 uid, DeviceTouchEventType type, Int32 x, Int32 y, Int32 sensorId)
        {
            this.TouchEvent2?.Invoke(this, new DeviceTouchEventArgs(-1, Type, DeviceId, uid, type, x, y, sensorId, 0, 0));
        }

        /// <summary>
        /// Classifies a release from the elapsed time since touch-down, the number of fingers down
        /// and the movement from the start point. The reported position is the midpoint of the
        /// start and end points. For example, start (100,50) and end (140,60) give dX 40 and dY 10.
        /// If 40 is not below tapMovementLimit, the result is SwipeHorizontal at (120,55) with
        /// deltas 40 and 10.
        /// </summary>
        private void OnTouchUpEvent(Int32 sensorId, DeviceRawDataEventArgs e)
        {
            this.GetTouchData(sensorId, e, out var uid, out var x, out var y);

            var upHandler = this.TouchEvent2;
            if (upHandler != null)
            {
                Helpers.BeginInvoke(upHandler, this, new DeviceTouchEventArgs(e, sensorId, DeviceTouchEventType.Up, uid, x, y, 0, 0));
            }

            lock (this.touchPanelTracker)
            {
                var touchTracker = this.GetTouchInfo(sensorId);

                // The long-press timer is stopped before classification, for every release.
                touchTracker.StopLongPressTimer(uid);

                var x1 = touchTracker.FingerX1[uid];
                var y1 = touchTracker.FingerY1[uid];

                var deltaX = x - x1;
                var deltaY = y - y1;

                var dX = Math.Abs(deltaX);
                var dY = Math.Abs(deltaY);

                // Integer division truncates, so x1 100 and x 101 give tx 100.
                var tx = (x + x1) / 2;
                var ty = (y + y1) / 2;

                // FingerT1 was stored from e.TimeStamp, so this comparison needs both in DateTime
                // ticks.
                var now = DateTime.Now;
                var nowTicks = now.Ticks;

                if (nowTicks - touchTracker.FingerT1[uid] < this.longPressTime)
                {
                    if (1 == touchTracker.FingersDown)
                    {
                        // Movement below tapMovementLimit on both axes counts as stationary; anything
                        // larger is a swipe.
                        if (dX < this.tapMovementLimit && dY < this.tapMovementLimit)
                        {
                            // FingerT2 holds the time of the last single tap. A second tap within
                            // doubleTapTime raises TouchMulti and resets FingerT2 to 0, so a third
                            // tap is judged as a new first tap. FingerX2 and FingerY2 are written
                            // in the other branch but are not read in this file.
                            if (nowTicks - touchTracker.FingerT2[uid] < this.doubleTapTime)
                            {
                                touchTracker.FingerT2[uid] = 0;

                                this.TouchEvent2?.Invoke(this, new DeviceTouchEventArgs(e, sensorId, DeviceTouchEventType.TouchMulti, uid, tx, ty, 0, 0));
                            }
                            else
                            {
                                touchTracker.FingerT2[uid] = nowTicks;

                                touchTracker.FingerX2[uid] = tx;
                                touchTracker.FingerY2[uid] = ty;

                                this.TouchEvent2?.Invoke(this, new DeviceTouchEventArgs(e, sensorId, DeviceTouchEventType.Tap, uid, tx, ty, 0, 0));
                            }
                        }
                        else
                        {
                            // Equal absolute movement on both axes gives SwipeVertical. The signed
                            // deltas keep the direction.
                            var swipeType = dX > dY ? DeviceTouchEventType.SwipeHorizontal : DeviceTouchEventType.SwipeVertical;
                            this.TouchEvent2?.Invoke(this, new DeviceTouchEventArgs(e, sensorId, swipeType, uid, tx, ty, deltaX, deltaY));
                        }
                    }
                    else if (2 == touchTracker.FingersDown && dX < this.tapMovementLimit && dY < this.tapMovementLimit)
                    {
                        this.TouchEvent2?.Invoke(this, new DeviceTouchEventArgs(e, sensorId, DeviceTouchEventType.TouchDouble, uid, tx, ty, 0, 0));
                    }
                }
                else
                {
                    // With three or more fingers down, or any movement at or above
                    // tapMovementLimit, no gesture event follows; only Up is raised.
                    if (1 == touchTracker.FingersDown && dX < this.tapMovementLimit && dY < this.tapMovementLimit)
                    {
                        this.TouchEvent2?.Invoke(this, new DeviceTouchEventArgs(e, sensorId, DeviceTouchEventType.LongPress, uid, tx, ty, 0, 0));
                    }
                }

                // These two steps run for every release, whatever gesture was raised, so
                // FingersDown drops by one and the uid is marked as not down.
                --touchTracker.FingersDown;
                touchTracker.FingerT1[uid] = 0;
            }
        }

        #endregion

        #region Get touch event data

        /// <summary>
        /// Reads uid from byte 3, x from bytes 4–5 and y from bytes 6–7 through GetInt. For the
        /// touch panel only, y is lowered by 1 before clamping. Coordinates are then clamped to
        /// 0–480 by 0–265 for the panel and 0–270 on both axes for other sensors. For example, a
        /// panel raw y of 0 becomes -1 and then 0, and a raw y of 300 becomes 299 and then 265.
        /// </summary>
        private void GetTouchData(Int32 sensorId, DeviceRawDataEventArgs data, out Int32 uid, out Int32 x, out Int32 y)
        {
            uid = data.Data[3];
            x = data.GetInt(4, 5);
            y = data.GetInt(6, 7);

            var isTouchPanel = IsTouchPanel(sensorId);

            if (isTouchPanel)
            {
                y -= 1;
            }

            // Adjust x/y values ...
            if (x < 0) x = 0;
            if (y < 0) y = 0;
            if (isTouchPanel)
            {
                if (x > 480)
                {
                    x = 480;
                }
                if (y > 265)
                {
                    y = 265;
                }
            }
            else
            {
                if (x > 270)
                {
                    x = 270;
                }
                if (y > 270)
                {
                    y = 270;
                }
            }
        }

        #endregion

        #region Upload/draw image/display

        /// <summary>
        /// Show image on devices display.
        /// </summary>
        private void ShowDisplayImage(Zalbevan2DeviceDisplayType display)
        {
            // This gives "EvteFen.Devices.Zalbevan2Devices.{display}-alt.png", using the enum
            // value name.
            var resource = $"{typeof(Zalbevan2Device).Namespace}.{display}-alt.png";
            // The resource name is built from the enum value's name, so each display type needs a
            // matching embedded image.
            DisplayEmbeddedImage(display, resource);
        }

        /// <summary>
        /// Show image on devices display.
        /// </summary>
        private void DisplayEmbeddedImage(Zalbevan2DeviceDisplayType display, String resource)
        {
            // Any failure in reading, uploading or drawing is logged as a warning and swallowed,
            // so callers never see the exception. Upload and draw both pass 0 as the second
            // argument.
            try
            {
                using (var image = EmbeddedResources.ReadImage(resource))
                {
                    UploadImage(display, 0, image);
                    DrawImage(display, 0);
                }

                Tracer.Trace($"{this} - Test image '{display}' from '{resource}' uploaded.");
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{this} - Test image '{display}' from '{resource}' failed!");
            }
        }

        /// <summary>
        /// Clear display.
        /// </summary>
        private void DrawDisplayBuffer(Zalbevan2DeviceDisplayType display, Int32 width, Int32 height)
        {
            // The bitmap is sized exactly width by height and drawn at origin 0,0 across that
            // whole area. It is disposed once DrawDisplay returns.
            using (var image = new BitmapBuilder(width, height))
            {
                DrawDisplay(display, image.ToArray(), 0, 0, width, height, false);
            }
        }

        #endregion
    }
}
