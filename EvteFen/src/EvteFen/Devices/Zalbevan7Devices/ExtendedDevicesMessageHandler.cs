/*
 * Bridges a device manager and a separate wrapper process over the "zalbevan7_devices" message
 * channel. Public methods build a named request, put the device id under "id" plus any extra
 * parameters as text, and then either wait for a reply with SendAndReceiveMessage or only send
 * with SendMessage. Private event methods read the device id and other required parameters from an
 * incoming event, look the device up through the shared Zalbevan7DeviceManager and pass the values
 * on to it. Connect, disconnect and wrapper start or loss go to the manager itself. The wrapper's
 * client id is kept from WrapperStarted so that only that client's disconnect closes the manager's
 * connection.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    using Newtonsoft.Json;

    /// <summary>
    /// Handler for the "zalbevan7_devices" channel. Request methods report a failed exchange as
    /// false, null, -1 or Error. Events are routed to a device by its "id" parameter and are
    /// dropped when no device has that id.
    /// </summary>
    public class ExtendedDevicesMessageHandler : ZalbevanMessageHandler
    {
        /// <summary>
        /// Passed in by the constructor's caller; every device lookup and every connect or
        /// disconnect notification goes through it.
        /// </summary>
        private readonly Zalbevan7DeviceManager _zalbevan7DeviceManager;
        /// <summary>
        /// Client id of the wrapper process, set by WrapperStarted and cleared when that client
        /// disconnects; it stays null until a wrapper has started.
        /// </summary>
        private String _wrapperId;
        private Mutex _mutex;

        public ExtendedDevicesMessageHandler(Zalbevan7DeviceManager deviceManager)
        {
            this._zalbevan7DeviceManager = deviceManager;
            this.MessageTimeout = 70;
            this.ChannelName = "zalbevan7_devices";
        }

        protected override Boolean OnStop()
        {
            // The Stop message goes out before the mutex is released and dropped, and OnStop
            // reports true whatever the send did.
            this.SendStopRequest();

            if (this._mutex != null)
            {
                this._mutex?.ReleaseMutex();
                this._mutex?.Close();
                this._mutex = null;
            }

            return true;
        }

        private ZalbevanMessageRequest CreateRequest(String method) => new ZalbevanMessageRequest(method);

        /// <summary>
        /// Every device-specific request carries the device id under "id", the same key GetDeviceId
        /// reads back from events.
        /// </summary>
        private ZalbevanMessageRequest CreateRequest(String method, String deviceId)
        {
            var request = this.CreateRequest(method);
            request.Parameters["id"] = deviceId;
            return request;
        }

        private Boolean TryGetDevice(ZalbevanMessageBase zalbevanMessage, out Zalbevan7Device device)
        {
            var deviceId = zalbevanMessage.GetDeviceId();
            return this._zalbevan7DeviceManager.TryGetDevice(deviceId, out device);
        }

        /// <summary>
        /// Narrower lookup used by the DFU, state, brightness and keep-alive events; it succeeds
        /// only for devices the manager returns as Zalbevan70Device, while button and encoder
        /// events use TryGetDevice.
        /// </summary>
        private Boolean TryGetDevice70(ZalbevanMessageBase zalbevanMessage, out Zalbevan70Device device)
        {
            var deviceId = zalbevanMessage.GetDeviceId();
            return this._zalbevan7DeviceManager.TryGetDevice70(deviceId, out device);
        }

        /// <summary>
        /// Returns null both when the exchange fails and when the response data cannot be read as
        /// Zalbevan7DeviceInfo, so a caller cannot tell the two apart.
        /// </summary>
        public Zalbevan7DeviceInfo GetDeviceInfo(String deviceId)
        {
            var request = this.CreateRequest("GetDeviceInfo", deviceId);
            if(!this.SendAndReceiveMessage(request, out var response))
            {
                return null;
            }
            return response.TryGetDataAsObject<Zalbevan7DeviceInfo>(out var info) ? info : null;
        }

        public Boolean ForceDeviceReset(String deviceId)
        {
            var request = this.CreateRequest("ForceDeviceReset", deviceId);
            return this.SendAndReceiveMessage(request, out _);
        }

        public Boolean StartAuthentificationSession(String deviceId, String sessionName, String sessionPassword)
        {
            var request = this.CreateRequest("StartAuthentificationSession", deviceId);
            request.Parameters["sessionName"] = sessionName;
            request.Parameters["sessionPassword"] = sessionPassword;
            var response = this.SendAndReceiveMessage(request, out _);
            return response;
        }

        public Boolean EndAuthentificationSession(String deviceId, String sessionName)
        {
            var request = this.CreateRequest("EndAuthentificationSession", deviceId);
            request.Parameters["sessionName"] = sessionName;
            return this.SendAndReceiveMessage(request, out _);
        }

        public Boolean EnterDfuMode(String deviceId, Int32 dfuControlParam)
        {
            var request = this.CreateRequest("EnterDfuMode", deviceId);
            // The integer is sent as decimal text, as are the other numeric parameters here; for
            // example 2 becomes "2".
            request.Parameters["dfuControlParam"] = $"{dfuControlParam}";
            return this.SendAndReceiveMessage(request, out _);
        }

        public Boolean ExitDfuMode(String deviceId)
        {
            var request = this.CreateRequest("ExitDfuMode", deviceId);
            return this.SendAndReceiveMessage(request, out _);
        }

        private void DfuTimeout(ZalbevanMessageEvent zalbevanMessage)
        {
            if (this.TryGetDevice70(zalbevanMessage, out var device))
            {
                device.OnDfuTimeout();
            }
        }

        /// <summary>
        /// Three outcomes: a failed exchange gives Error, a reply with "state" gives that integer
        /// cast to the enum, and a reply without it casts -1, which is not checked against the
        /// enum's members.
        /// </summary>
        public Zalbevan70DeviceState GetDeviceState(String deviceId)
        {
            var request = this.CreateRequest("GetDeviceState", deviceId);
            if(!this.SendAndReceiveMessage(request, out var response))
            {
                return Zalbevan70DeviceState.Error;
            }
            else
            {
                return (Zalbevan70DeviceState)response.GetParameterInt32("state", -1);
            }
        }

        public Boolean SetDeviceState(String deviceId, Zalbevan70DeviceState deviceState)
        {
            var request = this.CreateRequest("SetDeviceState", deviceId);
            // The enum goes out as its underlying integer, the same form GetDeviceState and the
            // state-changed event read back.
            request.Parameters["state"] = $"{(Int32)deviceState}";
            return this.SendAndReceiveMessage(request, out _);
        }

        private void DeviceStateChanged(ZalbevanMessageEvent zalbevanMessage)
        {
            if (this.TryGetDevice70(zalbevanMessage, out var device))
            {
                // Both "oldState" and "state" are read as required parameters and cast to the enum
                // without validation before the device is told.
                var oldDeviceState = (Zalbevan70DeviceState)zalbevanMessage.GetRequiredParameterInt32("oldState");
                var newDeviceState = (Zalbevan70DeviceState)zalbevanMessage.GetRequiredParameterInt32("state");
                device.OnDeviceStateChangedEvent(oldDeviceState, newDeviceState);
            }
        }

        private void BrightnessChanged(ZalbevanMessageEvent zalbevanMessage)
        {
            if (this.TryGetDevice70(zalbevanMessage, out var device))
            {
                var brightness = zalbevanMessage.GetBrightness();
                device.OnBrightnessChangedEvent(brightness);
            }
        }

        /// <summary>
        /// Returns -1 for a failed exchange and also for a reply that lacks "brightness".
        /// </summary>
        public Int32 GetBrightness(String deviceId)
        {
            var request = this.CreateRequest("GetBrightness", deviceId);
            if(!this.SendAndReceiveMessage(request, out var response))
            {
                return -1;
            }
            return response.GetParameterInt32("brightness", -1);
        }

        public Boolean SetBrightness(String deviceId, Int32 brightness)
        {
            var request = this.CreateRequest("SetBrightness", deviceId);
            request.Parameters["brightness"] = $"{brightness}";
            return this.SendAndReceiveMessage(request, out _);
        }

        public Boolean ClearScreen(String deviceId)
        {
            var request = this.CreateRequest("ClearScreen", deviceId);
            return this.SendAndReceiveMessage(request, out _);
        }

        /// <summary>
        /// interval and timeout are passed through as text with no range check here.
        /// </summary>
        public Boolean StartKeepAlive(String deviceId, Int32 interval, Int32 timeout)
        {
            var request = this.CreateRequest("StartKeepAlive", deviceId);
            request.Parameters["interval"] = $"{interval}";
            request.Parameters["timeout"] = $"{timeout}";
            return this.SendAndReceiveMessage(request, out _);
        }

        public Boolean StopKeepAlive(String deviceId, Boolean terminate)
        {
            var request = this.CreateRequest("StopKeepAlive", deviceId);
            // Booleans are written as lowercase "true"/"false" literals rather than with
            // Boolean.ToString(), which would give "True"/"False".
            request.Parameters["terminate"] = terminate ? "true" : "false";
            return this.SendAndReceiveMessage(request, out _);
        }

        private void KeepAliveTimeout(ZalbevanMessageEvent zalbevanMessage)
        {
            if (this.TryGetDevice70(zalbevanMessage, out var device))
            {
                device.OnKeepAliveTimeoutEvent();
            }
        }

        private void DeviceConnected(ZalbevanMessageEvent zalbevanMessage)
        {
            // An event whose data cannot be read as Zalbevan7DeviceInfo is ignored without a log
            // entry.
            if (zalbevanMessage.TryGetDataAsObject<Zalbevan7DeviceInfo>(out var deviceInfo))
            {
                // The product id decides the device type: 0x4004 gives Zalbevan70 and 0x4007 gives
                // ZalbevanMX70. Any other value, for example 0x4005, logs "Unknown device type:
                // 4005" and returns early, so the manager is never told about that device.
                switch (deviceInfo.Pid)
                {
                    case 0x4004:
                        deviceInfo.DeviceType = DeviceType.Zalbevan70;
                        break;

                    case 0x4007:
                        deviceInfo.DeviceType = DeviceType.ZalbevanMX70;
                        break;

                    default:
                        Tracer.Error($"Unknown device type: {deviceInfo.Pid:X4}");
                        return;
                }

                this._zalbevan7DeviceManager.OnDeviceConnected(deviceInfo);
            }
        }

        private void DeviceDisconnected(ZalbevanMessageEvent zalbevanMessage)
        {
            // Unlike the other events there is no lookup here; the id goes straight to the manager
            // whether or not it knows the device.
            var deviceId = zalbevanMessage.GetDeviceId();
            this._zalbevan7DeviceManager.OnDeviceDisonnected(deviceId);
        }

        private void ButtonPressed(ZalbevanMessageEvent zalbevanMessage)
        {
            // Button and encoder events use the general lookup, so they reach any device the
            // manager finds, and the control index arrives already shifted by GetControlId.
            if (this.TryGetDevice(zalbevanMessage, out var device))
            {
                var controlId = zalbevanMessage.GetControlId();
                device.ProcessButtonPressedEvent(controlId);
            }
        }

        private void ButtonReleased(ZalbevanMessageEvent zalbevanMessage)
        {
            if (this.TryGetDevice(zalbevanMessage, out var device))
            {
                var controlId = zalbevanMessage.GetControlId();
                device.ProcessButtonReleasedEvent(controlId);
            }
        }

        private void EncoderRotated(ZalbevanMessageEvent zalbevanMessage)
        {
            if (this.TryGetDevice(zalbevanMessage, out var device))
            {
                var controlId = zalbevanMessage.GetControlId();
                // Clicks are passed on as received, with no sign or range handling here.
                var clicks = zalbevanMessage.GetClicks();

                device.ProcessEncoderRotatedEvent(controlId, clicks);
            }
        }

        protected override void OnClientDisconnected(String clientId)
        {
            // Disconnects of any other client are ignored; only the client recorded by
            // WrapperStarted resets _wrapperId and tells the manager that the connection closed.
            if (clientId.EqualsNoCase(this._wrapperId))
            {
                Tracer.Trace($"zalbevan7_devices: Wrapper process got disconnected (clientId: '{clientId}')");
                this._wrapperId = null;
                this._zalbevan7DeviceManager.OnClientConnectionClosed();
            }
        }

        public Boolean SetDisplayImage(String deviceId, Int32 x, Int32 y, Int32 width, Int32 height, BitmapImageFormat imageFormat, Byte[] imageBytes)
        {
            var request = this.CreateRequest("SetDisplayImage", deviceId);
            // Pixels travel as base64 text inside DisplayImageData, and the request is only sent,
            // so the return value is SendMessage's result and no reply is read.
            request.Data = new DisplayImageData(x, y, width, height, imageFormat, imageBytes.ToBase64String());
            return this.SendMessage(request);
        }

        private void WrapperStarted(ZalbevanMessageEvent zalbevanMessage)
        {
            // A later WrapperStarted overwrites _wrapperId, so after a restart only the newest
            // wrapper's disconnect is acted on.
            this._wrapperId = zalbevanMessage.ClientId;
            Tracer.Trace($"zalbevan7_devices: Wrapper process started (clientId: '{this._wrapperId}')");
            this._zalbevan7DeviceManager.ProcessWrapperStarted();
        }

        public Boolean SendStopRequest()
        {
            // The send result is discarded and true is always returned.
            this.SendMessage("Stop");
            return true;
        }

        public Boolean IsDevioLoggingEnabled()
        {
            var getLoggingCmd = this.CreateRequest("IsDevioLoggingEnabled");
            // False means either that the exchange failed or that the reply reported logging as
            // off.
            return this.SendAndReceiveMessage(getLoggingCmd, out var response) && response.GetRequiredParameterBoolean("enabled");
        }

        public Boolean EnableDevioLogging(Boolean enable)
        {
            var setLoggingCmd = this.CreateRequest("EnableDevioLogging");
            setLoggingCmd.Parameters["enable"] = enable ? "true" : "false";
            // Unlike the getter, this only sends the request, and no reply is read before
            // returning.
            return this.SendMessage(setLoggingCmd);
        }

        public Boolean GoSleep()
        {
            // GoSleep is sent while IsEnabled is still true and only then cleared; WakeUp reverses
            // the order, so both messages go out with IsEnabled true. Both methods always return
            // true.
            this.SendMessage("GoSleep");
            base.IsEnabled = false;
            return true;
        }

        public Boolean WakeUp()
        {
            base.IsEnabled = true;
            this.SendMessage("WakeUp");
            return true;
        }

        /// <summary>
        /// Payload assigned to request.Data by SetDisplayImage; its values are fixed at
        /// construction and read through get-only properties.
        /// </summary>
        private class DisplayImageData
        {
            private readonly Int32 _x;
            private readonly Int32 _y;
            private readonly Int32 _width;
            private readonly Int32 _height;
            private readonly String _imageFormat;
            private readonly String _image;

            public Int32 X => this._x;
            public Int32 Y => this._y;
            public Int32 Width => this._width;
            public Int32 Height => this._height;
            public String ImageFormat => this._imageFormat;
            public String Image => this._image;

            public DisplayImageData(Int32 x, Int32 y, Int32 width, Int32 height, BitmapImageFormat imageFormat, String image)
            {
                this._x = x;
                this._y = y;
                this._width = width;
                this._height = height;
                // Only Bgr565 keeps its own name; any other BitmapImageFormat value is sent as
                // "Bgr888".
                this._imageFormat = (BitmapImageFormat.Bgr565 == imageFormat) ? "Bgr565" : "Bgr888";
                this._image = image;
            }
        }
    }

    /// <summary>
    /// Readers for event parameters that the handler treats as required.
    /// </summary>
    public static class ExtendedDevicesMessageHandlerExtensions1
    {
        public static String GetDeviceId(this ZalbevanMessageBase zalbevanMessageBase) => zalbevanMessageBase.GetRequiredParameterString("id");

        /// <summary>
        /// The "index" parameter is reduced by 1, so index 1 becomes control 0 and index 0 becomes
        /// -1.
        /// </summary>
        public static Int32 GetControlId(this ZalbevanMessageBase zalbevanMessageBase) => zalbevanMessageBase.GetRequiredParameterInt32("index") - 1;

        public static Int32 GetClicks(this ZalbevanMessageBase zalbevanMessageBase) => zalbevanMessageBase.GetRequiredParameterInt32("clicks");

        public static Int32 GetBrightness(this ZalbevanMessageBase zalbevanMessageBase) => zalbevanMessageBase.GetRequiredParameterInt32("brightness");
    }
}
