/*
 * Base for a remote input device that turns raw button and encoder input into events for a
 * handler. Open and Close run the subclass hooks OnOpen and OnClose through
 * Helpers.TryExecuteBooleanFunc and log the result. A button press starts the repeater and reports
 * Press, and a release stops it and reports Release with the repeat count. The repeater's own
 * callback reports LongPress repeats. Every event goes to the handler passed at construction, and
 * nothing is sent when that handler is null.
 */
namespace EvteFen.Devices
{
    using System;
    using EvteFen.Devices.Zalbevan3Devices;

    public abstract class RemoteDevice : DeviceInfo
    {
        private readonly IRemoteDeviceEventHandler remoteDeviceEventHandler;

        private readonly DevicePressEventRepeater buttonRepeater;

        public RemoteDevice(IRemoteDeviceEventHandler remoteDeviceEventHandler, String deviceId)
        {
            this.DeviceId = deviceId;
            this.remoteDeviceEventHandler = remoteDeviceEventHandler;
            // The repeater calls back into OnButtonPressRepeaterEvent, so LongPress reports come
            // from it rather than from device input.
            this.buttonRepeater = new DevicePressEventRepeater(this.OnButtonPressRepeaterEvent);
        }

        public Boolean Open()
        {
            Tracer.Trace("RemoteDevice.Open " + this.DeviceId + "...");

            if (!Helpers.TryExecuteBooleanFunc(this.OnOpen))
            {
                Tracer.Error("RemoteDevice.Open " + this.DeviceId + " -> OnOpen failed");
                return false;
            }

            Tracer.Trace("RemoteDevice.Open " + this.DeviceId + " -> Succeded");

            return true;
        }

        protected virtual Boolean OnOpen() => true;


        public Boolean Close()
        {
            Tracer.Trace("RemoteDevice.Close " + this.DeviceId + "...");
            // Pending presses are cleared before the subclass hook runs, even if OnClose then
            // fails.
            this.buttonRepeater.Clear();

            if (!Helpers.TryExecuteBooleanFunc(this.OnClose))
            {
                Tracer.Error("RemoteDevice.Close " + this.DeviceId + " -> OnClose failed");
                return false;
            }

            Tracer.Trace("RemoteDevice.Close " + this.DeviceId + " -> Succeded");

            return true;
        }

        protected virtual Boolean OnClose() => true;

        protected void ProcessButtonEvent(Int32 controlId, Boolean isPressed)
        {
            if (isPressed)
            {
                // The control id is widened to UInt64 as the repeater key, and a release stops the
                // repeater by that same key.
                this.buttonRepeater.Start(DateTime.Now.Ticks, (UInt64)controlId, null);
                // Press is sent with a repeat count of -1, while Release and LongPress carry a
                // real count.
                this.InvokeButtonEvent(controlId, DeviceButtonEventType.Press, -1);
            }
            else
            {
                var repeatCount = this.buttonRepeater.Stop((UInt64)controlId);
                this.InvokeButtonEvent(controlId, DeviceButtonEventType.Release, repeatCount);
            }
        }

        private void OnButtonPressRepeaterEvent(UInt64 controlId, Boolean isRepeat, Boolean isRelease, Int32 repeatCount, Object userObject)
        {
            DeviceButtonEventType eventType;

            // A callback that is neither a repeat nor a release is not expected and throws.
            if (!isRepeat)
            {
                if (!isRelease)
                {
                    throw new InvalidOperationException();
                }
                eventType = DeviceButtonEventType.Release;
            }
            else
            {
                eventType = DeviceButtonEventType.LongPress;
            }

            this.InvokeButtonEvent((Int32)controlId, eventType, repeatCount);
        }

        private void InvokeButtonEvent(Int32 controlId, DeviceButtonEventType buttonEvent, Int32 repeatCount)
        {
            this.remoteDeviceEventHandler?.InvokeButtonEvent(new DeviceButtonEventArgs(-1, this.Type, this.DeviceId, controlId, buttonEvent, repeatCount));
        }

        protected void ProcessEncoderEvent(DeviceControlCode deviceControlCode, Boolean isClockwise)
        {
            // An encoder step maps to +1 for clockwise and -1 otherwise, and the timestamp is -1.
            this.remoteDeviceEventHandler?.InvokeEncoderEvent(new DeviceEncoderEventArgs(-1, this.Type, this.DeviceId, (Int32)deviceControlCode, isClockwise ? 1 : -1));
        }
    } // end class
} // end namespace
