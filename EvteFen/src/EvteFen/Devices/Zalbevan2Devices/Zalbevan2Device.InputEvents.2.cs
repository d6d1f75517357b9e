/*
 * Turns raw input packets from the device into button, encoder, touch, trace and MIDI events,
 * handles disposal, and draws embedded images on the displays. EventQueueHandler reads the event
 * type from byte 1, checks the packet length and passes the packet to a per-type handler, which
 * raises events through the handler fields. Button presses go through a press repeater. Encoder
 * steps are queued in encoderQueue and raised by ProcessEncoderEvents. Touches are tracked per
 * finger in two TouchTracker instances, which both share the lock on repeatState and classify a
 * gesture on release. CreateEventHelpers must run before input arrives, and Dispose clears the
 * handlers and helpers.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Text;

    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        /// <summary>
        /// Passes the message straight to the transport and returns its reply; the timeout defaults
        /// to 2500 ms.
        /// </summary>
        public byte[] SendAndReceiveRaw(Byte[] message, Int32 timeoutInMilliseconds = 2500)
        {
            return transport.SendAndReceive(message, timeoutInMilliseconds);
        }

        /// <summary>
        /// Once isClosing is set, repeated calls return at once. Close runs whether or not
        /// disposing is true, but handlers, helpers and the encoder queue are released only when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (this.isClosing)
            {
                return;
            }
            this.Close();
            if (disposing)
            {
                // Every raise site reads a handler field and null-checks it, so once these fields
                // are null, packets still in flight raise nothing.
                this.buttonHandler = null;
                this.inputMessageHandler = null;
                this.errorHandler = null;
                this.midiHandler = null;
                this.traceHandler = null;
                this.encoderHandler = null;
                this.unhandledRawData = null;
                this.touchHandler = null;
                this.outputMessageHandler = null;
                this.DestroyEventHelpers();
                // Disposed last, after the helpers are cleared, so no step above still needs the
                // queue.
                this.encoderQueue.Dispose();
            }
            // Set only after cleanup, so a second Dispose or Dispose(false) call skips Close and
            // the cleanup.
            this.isClosing = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// True when eventType is 0, 1, or equal to one of the six values read from EmbeddedData.
        /// </summary>
        private Boolean IsDeviceEvent(Byte eventType)
        {
            return eventType == 0
                || eventType == 1
                || eventType == EmbeddedData.GetIntValue(81)
                || eventType == EmbeddedData.GetIntValue(247)
                || eventType == EmbeddedData.GetIntValue(241)
                || eventType == EmbeddedData.GetIntValue(183)
                || eventType == EmbeddedData.GetIntValue(122)
                || eventType == EmbeddedData.GetIntValue(162);
        }

        /// <summary>
        /// Byte 1 is read before any length check, so Data must hold at least two bytes. Each
        /// recognised type then calls ValidateDataLength with its minimum length. A packet that is
        /// too short returns quietly and does not reach the unhandled-data path at the end.
        /// </summary>
        private void EventQueueHandler(DeviceRawDataEventArgs e)
        {
            var packet = new PacketWrapper();
            packet.RawData = e;

            Tracer.Verbose($"{StringResources.Lookup(71471)}{DeviceId}{StringResources.Lookup(71469)}{packet.RawData.Data.Length}{StringResources.Lookup(71479)}{packet.RawData.Data.GetExtract(EmbeddedData.GetIntValue(93))}");

            Byte eventType = packet.RawData.Data[1];

            // This branch covers types 0, 1 and GetIntValue(81). Any other type at or below that
            // bound drops out of the if and ends at the unhandled warning.
            if (eventType <= EmbeddedData.GetIntValue(81))
            {
                if (eventType == 0)
                {
                    if (this.ValidateDataLength(EmbeddedData.GetIntValue(19), ref packet))
                    {
                        Tracer.Verbose(StringResources.Lookup(71475));
                        this.OnButtonEvent(packet.RawData);
                    }
                    return;
                }
                if (eventType == 1)
                {
                    if (this.ValidateDataLength(EmbeddedData.GetIntValue(19), ref packet))
                    {
                        Tracer.Verbose(StringResources.Lookup(71646));
                        this.OnEncoderEvent(packet.RawData);
                    }
                    return;
                }
                if (eventType == EmbeddedData.GetIntValue(81))
                {
                    if (this.ValidateDataLength(EmbeddedData.GetIntValue(139), ref packet))
                    {
                        Tracer.Verbose(StringResources.Lookup(71656));
                        // Touch events with this type are reported for control GetIntValue(89),
                        // which IsTouchPanel treats as the touch panel. The types handled below
                        // report control 0.
                        this.OnTouchDownEvent(EmbeddedData.GetIntValue(89), packet.RawData);
                    }
                    return;
                }
            }
            else
            {
                if (eventType == EmbeddedData.GetIntValue(241))
                {
                    if (this.ValidateDataLength(EmbeddedData.GetIntValue(139), ref packet))
                    {
                        Tracer.Verbose(StringResources.Lookup(71594));
                        this.OnTouchDownEvent(0, packet.RawData);
                    }
                    return;
                }
                if (eventType == EmbeddedData.GetIntValue(247))
                {
                    if (this.ValidateDataLength(EmbeddedData.GetIntValue(139), ref packet))
                    {
                        Tracer.Verbose(StringResources.Lookup(71560));
                        this.OnTouchUpEvent(EmbeddedData.GetIntValue(89), packet.RawData);
                    }
                    return;
                }
                // The offset from GetIntValue(183) selects the case: 0 is touch-up on control 0, 1
                // is device trace text, and 2 is a short MIDI message. For example, a type equal
                // to that value plus 2 lands in case 2.
                switch (eventType - EmbeddedData.GetIntValue(183))
                {
                    case 0:
                    {
                        if (this.ValidateDataLength(EmbeddedData.GetIntValue(139), ref packet))
                        {
                            Tracer.Verbose(StringResources.Lookup(71243));
                            this.OnTouchUpEvent(0, packet.RawData);
                        }
                        return;
                    }
                    case 1:
                    {
                        // The trace text starts at offset GetIntValue(13). A packet with no bytes
                        // past that offset is dropped without a warning.
                        if (packet.RawData.Data.Length <= EmbeddedData.GetIntValue(13))
                        {
                            return;
                        }

                        // Decodes every remaining byte as ASCII, from the offset to the end of the
                        // packet.
                        var errorText = Encoding.ASCII.GetString(packet.RawData.Data, EmbeddedData.GetIntValue(13), packet.RawData.Data.Length - EmbeddedData.GetIntValue(13));
                        Tracer.Verbose(StringResources.Lookup(71266));
                        Tracer.Warning(StringResources.Lookup(71278) + errorText + StringResources.Lookup(71471));

                        // Copying the field to a local means an unsubscribe on another thread
                        // between the null check and the call cannot leave a null delegate to
                        // invoke.
                        EventHandler<DeviceTraceEventArgs> eventHandler = this.traceHandler;
                        if (eventHandler == null)
                        {
                            return;
                        }
                        Helpers.BeginInvoke<DeviceTraceEventArgs>(eventHandler, this, new DeviceTraceEventArgs(packet.RawData, errorText));
                        return;
                    }
                    case 2:
                    {
                        if (this.ValidateDataLength(EmbeddedData.GetIntValue(21), ref packet))
                        {
                            Tracer.Verbose(StringResources.Lookup(71280));
                            EventHandler<DeviceMidiEventArgs> eventHandler = this.midiHandler;

                            if (eventHandler != null)
                            {
                                // Four consecutive payload bytes, at the offsets read from
                                // EmbeddedData, become the fields of the MIDI event arguments.
                                Helpers.BeginInvoke<DeviceMidiEventArgs>(eventHandler, this, new ZalbevanDeviceMidiShortEventArgs(packet.RawData, packet.RawData.Data[EmbeddedData.GetIntValue(13)], packet.RawData.Data[EmbeddedData.GetIntValue(18)], packet.RawData.Data[EmbeddedData.GetIntValue(19)], packet.RawData.Data[EmbeddedData.GetIntValue(20)]));
                            }
                        }
                        return;
                    }
                }
            }

            // Reached only by types that match no branch above. Subscribers to unhandledRawData
            // still receive the packet.
            Tracer.Warning($"{StringResources.Lookup(71197)}{eventType}");
            this.unhandledRawData?.Invoke(this, packet.RawData);
        }

        /// <summary>
        /// repeatState is bound to the touch-panel control id and releaseState to control 0. Both
        /// report long presses through OnLongPressTimerEvent, and GetTouchInfo picks between them.
        /// </summary>
        private void CreateEventHelpers()
        {
            this.buttonPressRepeater = new DevicePressEventRepeater(new Action<UInt64, Boolean, Boolean, Int32, Object>(this.OnButtonPressRepeaterEvent));
            this.repeatState = new TouchTracker(EmbeddedData.GetIntValue(89), this.OnLongPressTimerEvent);
            this.releaseState = new TouchTracker(0, this.OnLongPressTimerEvent);
        }

        private void DestroyEventHelpers()
        {
            this.buttonPressRepeater.Clear();
            this.repeatState.Clear();
            this.releaseState.Clear();
        }

        /// <summary>
        /// The button id comes from the byte at GetIntValue(13). A zero byte at GetIntValue(18)
        /// means pressed; any non-zero value means released.
        /// </summary>
        private void OnButtonEvent(DeviceRawDataEventArgs e)
        {
            UInt64 buttonId = e.Data[EmbeddedData.GetIntValue(13)];
            Boolean isDown = e.Data[EmbeddedData.GetIntValue(18)] == 0;

            Tracer.Verbose($"{StringResources.Lookup(71226)}{buttonId}{StringResources.Lookup(71229)}{buttonId}{StringResources.Lookup(71200)}{isDown}");
            if (isDown)
            {
                // The press event carries -1 repeats and is raised before the repeater starts, so
                // subscribers see the press before any repeat callback.
                this.buttonHandler?.Invoke(this, new DeviceButtonEventArgs(e, (Int32)buttonId, (DeviceButtonEventType)EmbeddedData.GetIntValue(1), -1));
                this.buttonPressRepeater.Start(e.TimeStamp, buttonId, null);
                return;
            }
            // Stop returns how many repeats fired while the button was held, and that count is
            // passed with the release event.
            Int32 repeats = this.buttonPressRepeater.Stop(buttonId);
            this.buttonHandler?.Invoke(this, new DeviceButtonEventArgs(e, (Int32)buttonId, (DeviceButtonEventType)EmbeddedData.GetIntValue(18), repeats));
        }

        /// <summary>
        /// The repeater calls this back. A held press maps to GetIntValue(9), and a repeat maps to
        /// GetIntValue(13). Any other combination throws InvalidOperationException. The event is
        /// stamped with DateTime.Now.Ticks, not a device timestamp.
        /// </summary>
        private void OnButtonPressRepeaterEvent(UInt64 buttonId, Boolean isPressed, Boolean isRepeated, Int32 repeats, Object state)
        {
            DeviceButtonEventType buttonEventType;
            if (isPressed)
            {
                buttonEventType = (DeviceButtonEventType)EmbeddedData.GetIntValue(9);
            }
            else
            {
                if (!isRepeated)
                {
                    throw new InvalidOperationException();
                }
                buttonEventType = (DeviceButtonEventType)EmbeddedData.GetIntValue(13);
            }
            this.buttonHandler?.Invoke(this, new DeviceButtonEventArgs(DateTime.Now.Ticks, Type, DeviceId, (Int32)buttonId, buttonEventType, repeats));
        }

        private void OnEncoderEvent(DeviceRawDataEventArgs e)
        {
            // Direction is +GetIntValue(1) when the byte at GetIntValue(18) equals that value,
            // otherwise -1. Signalling encoderTask after queuing lets the step be picked up.
            this.encoderQueue.EnqueueOrUpdate(e.TimeStamp, e.Data[EmbeddedData.GetIntValue(13)], EmbeddedData.GetIntValue(1) == e.Data[EmbeddedData.GetIntValue(18)] ? EmbeddedData.GetIntValue(1) : -1);
            this.encoderTask.Signal();
        }

        /// <summary>
        /// Each item is taken from the queue under the lock, but the handler runs outside the lock.
        /// Null items and items with zero clicks are skipped. The loop ends only when the queue is
        /// empty after an item has been handled.
        /// </summary>
        private void ProcessEncoderEvents()
        {
            while (true)
            {
                Zalbevan2DeviceEncoderEventQueueItem zalbevan2DeviceEncoderEventQueueItem;
                lock (this.encoderQueue)
                {
                    zalbevan2DeviceEncoderEventQueueItem = this.encoderQueue.Dequeue();
                }
                if (zalbevan2DeviceEncoderEventQueueItem != null && zalbevan2DeviceEncoderEventQueueItem.Clicks != 0)
                {
                    Tracer.Verbose($"{StringResources.Lookup(71217)}{(Zalbevan2DeviceControlCode)zalbevan2DeviceEncoderEventQueueItem.ControlId}{StringResources.Lookup(71371)}{zalbevan2DeviceEncoderEventQueueItem.ControlId}{StringResources.Lookup(71220)}{zalbevan2DeviceEncoderEventQueueItem.Clicks}");
                    this.encoderHandler?.Invoke(this, new DeviceEncoderEventArgs(zalbevan2DeviceEncoderEventQueueItem.TimeStamp, Type, DeviceId, zalbevan2DeviceEncoderEventQueueItem.ControlId, zalbevan2DeviceEncoderEventQueueItem.Clicks));
                }
                lock (this.encoderQueue)
                {
                    if (this.encoderQueue.IsEmpty())
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The touch panel uses repeatState; every other control id uses releaseState.
        /// </summary>
        private TouchTracker GetTouchInfo(Int32 controlId)
        {
            if (!this.IsTouchPanel(controlId))
            {
                return this.releaseState;
            }
            return this.repeatState;
        }

        private Boolean IsTouchPanel(Int32 controlId)
        {
            return EmbeddedData.GetIntValue(89) == controlId;
        }

        /// <summary>
        /// A raw touch event of type GetIntValue(21) is raised for every down report. Gesture state
        /// is then updated under the repeatState lock, which guards both trackers because
        /// GetTouchInfo can return either one.
        /// </summary>
        private void OnTouchDownEvent(Int32 controlId, DeviceRawDataEventArgs e)
        {
            this.GetTouchData(controlId, e, out var fingerId, out var x, out var y);
            EventHandler<DeviceTouchEventArgs> eventHandler = this.touchHandler;
            if (eventHandler != null)
            {
                Helpers.BeginInvoke<DeviceTouchEventArgs>(eventHandler, this, new DeviceTouchEventArgs(e, controlId, (DeviceTouchEventType)EmbeddedData.GetIntValue(21), fingerId, x, y, 0, 0));
            }
            lock (this.repeatState)
            {
                TouchTracker touchInfo = this.GetTouchInfo(controlId);
                Int64 time = e.TimeStamp;
                // A FingerT1 of 0 marks a finger as up. The first report therefore counts the
                // finger, records where and when it started and last moved, raises a
                // GetIntValue(140) event, and starts the long-press timer.
                if (touchInfo.FingerT1[fingerId] == 0L)
                {
                    touchInfo.FingersDown += 1;
                    touchInfo.FingerT1[fingerId] = time;
                    touchInfo.FingerX1[fingerId] = x;
                    touchInfo.FingerY1[fingerId] = y;
                    touchInfo.FingerTM[fingerId] = time;
                    touchInfo.FingerXM[fingerId] = x;
                    touchInfo.FingerYM[fingerId] = y;
                    eventHandler = this.touchHandler;
                    if (eventHandler != null)
                    {
                        Helpers.BeginInvoke<DeviceTouchEventArgs>(eventHandler, this, new DeviceTouchEventArgs(e, controlId, (DeviceTouchEventType)EmbeddedData.GetIntValue(140), fingerId, x, y, 0, 0));
                    }
                    touchInfo.StartLongPressTimer(e.TimeStamp, fingerId);
                }
                else if (time - touchInfo.FingerTM[fingerId] > EmbeddedData.GetIntValue(248))
                {
                    // The deltas are taken from the last reported move, not from the start. For
                    // example, a last move at x=100 and a report at x=130 gives deltaX 30.
                    Int32 deltaX = x - touchInfo.FingerXM[fingerId];
                    Int32 deltaY = y - touchInfo.FingerYM[fingerId];
                    this.touchHandler?.Invoke(this, new DeviceTouchEventArgs(e, controlId, (DeviceTouchEventType)EmbeddedData.GetIntValue(19), fingerId, x, y, deltaX, deltaY));
                    touchInfo.FingerTM[fingerId] = time;
                    touchInfo.FingerXM[fingerId] = x;
                    touchInfo.FingerYM[fingerId] = y;
                }
            }
        }

        private void OnLongPressTimerEvent(Int32 controlId, DeviceTouchEventType eventType, Int32 fingerId, Int32 x, Int32 y)
        {
            // Long-press events carry -1 as the timestamp and zero deltas.
            this.touchHandler?.Invoke(this, new DeviceTouchEventArgs(-1L, Type, DeviceId, controlId, eventType, fingerId, x, y, 0, 0));
        }

        /// <summary>
        /// A raw up event of type GetIntValue(17) is raised first. Under the lock, the finger's
        /// start data then picks exactly one gesture event.
        /// </summary>
        private void OnTouchUpEvent(Int32 controlId, DeviceRawDataEventArgs e)
        {
            this.GetTouchData(controlId, e, out var fingerId, out var x, out var y);
            EventHandler<DeviceTouchEventArgs> eventHandler = this.touchHandler;
            if (eventHandler != null)
            {
                Helpers.BeginInvoke<DeviceTouchEventArgs>(eventHandler, this, new DeviceTouchEventArgs(e, controlId, (DeviceTouchEventType)EmbeddedData.GetIntValue(17), fingerId, x, y, 0, 0));
            }
            lock (this.repeatState)
            {
                TouchTracker touchInfo = this.GetTouchInfo(controlId);
                touchInfo.StopLongPressTimer(fingerId);
                Int32 startX = touchInfo.FingerX1[fingerId];
                Int32 startY = touchInfo.FingerY1[fingerId];
                Int32 deltaX = x - startX;
                Int32 deltaY = y - startY;
                Int32 absDeltaX = Math.Abs(deltaX);
                Int32 absDeltaY = Math.Abs(deltaY);
                // The reported gesture position is the start and end coordinates added together
                // and divided by GetIntValue(9).
                Int32 centerX = (x + startX) / EmbeddedData.GetIntValue(9);
                Int32 centerY = (y + startY) / EmbeddedData.GetIntValue(9);
                Int64 ticks = DateTime.Now.Ticks;
                // Compares the current DateTime ticks against the finger's start time. Holding for
                // at least tapTimeout with one finger and little movement raises a GetIntValue(91)
                // event; otherwise nothing is raised for that hold.
                if (ticks - touchInfo.FingerT1[fingerId] >= this.tapTimeout)
                {
                    if (touchInfo.FingersDown == 1 && absDeltaX < this.screenWidth && absDeltaY < this.screenWidth)
                    {
                        this.touchHandler?.Invoke(this, new DeviceTouchEventArgs(e, controlId, (DeviceTouchEventType)EmbeddedData.GetIntValue(91), fingerId, centerX, centerY, 0, 0));
                    }
                }
                else if (touchInfo.FingersDown != 1)
                {
                    if (touchInfo.FingersDown == EmbeddedData.GetIntValue(9) && absDeltaX < this.screenWidth && absDeltaY < this.screenWidth)
                    {
                        this.touchHandler?.Invoke(this, new DeviceTouchEventArgs(e, controlId, (DeviceTouchEventType)EmbeddedData.GetIntValue(9), fingerId, centerX, centerY, 0, 0));
                    }
                }
                else if (absDeltaX >= this.screenWidth || absDeltaY >= this.screenWidth)
                {
                    this.touchHandler?.Invoke(this, new DeviceTouchEventArgs(e, controlId, (DeviceTouchEventType)(absDeltaX > absDeltaY ? EmbeddedData.GetIntValue(13) : EmbeddedData.GetIntValue(18)), fingerId, centerX, centerY, deltaX, deltaY));
                }
                else if (ticks - touchInfo.FingerT2[fingerId] < this.doubleTapTimeout)
                {
                    // Clearing FingerT2 makes a third quick tap start a new pair instead of
                    // counting as another double tap.
                    touchInfo.FingerT2[fingerId] = 0L;
                    this.touchHandler?.Invoke(this, new DeviceTouchEventArgs(e, controlId, (DeviceTouchEventType)EmbeddedData.GetIntValue(20), fingerId, centerX, centerY, 0, 0));
                }
                else
                {
                    // A single tap records its time and position, so a tap within doubleTapTimeout
                    // is reported as a double tap.
                    touchInfo.FingerT2[fingerId] = ticks;
                    touchInfo.FingerX2[fingerId] = centerX;
                    touchInfo.FingerY2[fingerId] = centerY;
                    this.touchHandler?.Invoke(this, new DeviceTouchEventArgs(e, controlId, (DeviceTouchEventType)EmbeddedData.GetIntValue(1), fingerId, centerX, centerY, 0, 0));
                }

                // Resetting FingerT1 to 0 marks the finger as up, so its next down report is
                // treated as a new touch.
                touchInfo.FingersDown -= 1;
                touchInfo.FingerT1[fingerId] = 0L;
            }
        }

        /// <summary>
        /// The finger id is the byte at GetIntValue(13). Coordinates are read with GetInt from two
        /// offset pairs and then clamped to 0 and an upper bound that differs between the touch
        /// panel and other controls.
        /// </summary>
        private void GetTouchData(Int32 controlId, DeviceRawDataEventArgs e, out Int32 fingerId, out Int32 x, out Int32 y)
        {
            fingerId = e.Data[EmbeddedData.GetIntValue(13)];
            x = e.GetInt(EmbeddedData.GetIntValue(18), EmbeddedData.GetIntValue(19));
            y = e.GetInt(EmbeddedData.GetIntValue(20), EmbeddedData.GetIntValue(21));
            var isTouchPanel = this.IsTouchPanel(controlId);
            if (isTouchPanel)
            {
                // The panel's y is shifted down by one before clamping, so a raw y of 0 becomes -1
                // and is then clamped back to 0.
                y--;
            }
            if (x < 0)
            {
                x = 0;
            }
            if (y < 0)
            {
                y = 0;
            }
            if (isTouchPanel)
            {
                if (x > EmbeddedData.GetIntValue(249))
                {
                    x = EmbeddedData.GetIntValue(249);
                }
                if (y > EmbeddedData.GetIntValue(250))
                {
                    y = EmbeddedData.GetIntValue(250);
                    return;
                }
            }
            else
            {
                if (x > EmbeddedData.GetIntValue(251))
                {
                    x = EmbeddedData.GetIntValue(251);
                }
                if (y > EmbeddedData.GetIntValue(251))
                {
                    y = EmbeddedData.GetIntValue(251);
                }
            }
        }

        private void ShowDisplayName(Zalbevan2DeviceDisplayType displayType)
        {
            // The resource name is the display type placed between two looked-up string fragments.
            this.DrawEmbeddedImage(displayType, $"{StringResources.Lookup(71368)}{displayType}{StringResources.Lookup(71310)}");
        }

        /// <summary>
        /// The image is uploaded to slot 0 and then drawn from slot 0, and the bitmap is disposed
        /// after both calls. Any exception is logged as a warning and swallowed, so callers never
        /// see a failure, and the trace line is written only on success.
        /// </summary>
        private void DrawEmbeddedImage(Zalbevan2DeviceDisplayType displayType, String resourceName)
        {
            try
            {
                using (var bitmapImage = EmbeddedResources.ReadImage(resourceName))
                {
                    this.UploadImage(displayType, 0, bitmapImage);
                    this.DrawImage(displayType, 0);
                }
                Tracer.Trace($"{displayType}{StringResources.Lookup(71305)}");
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{StringResources.Lookup(71298)}{displayType}{StringResources.Lookup(71305)}");
            }
        }
    }
}
