/*
 * Connects a helper process's message channel to Zalbevan7DeviceManager. Most incoming event
 * messages carry a device id parameter, which is looked up through the manager. The matching
 * Zalbevan7Device or Zalbevan70Device then gets the event; if no device matches, the event is
 * ignored. Outgoing calls build a ZalbevanMessageRequest from an action name and, usually, a
 * device id. They either wait for a reply with SendAndReceiveMessage or send it without waiting
 * using SendMessage. The client id recorded by WrapperStarted is the only client whose disconnect
 * clears the manager's devices.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Routes the helper process's device messages to Zalbevan7DeviceManager and sends device
    /// requests back over the channel set in the constructor. The private event handlers below take
    /// an ZalbevanMessageEvent and are reached through the base class, not called here.
    /// </summary>
    public class ExtendedDevicesMessageHandler : ZalbevanMessageHandler
    {
        /// <summary>
        /// Every device-level event decoded here ends up in this manager, and device lookups by id
        /// go through its TryGetDevice and TryGetDevice70.
        /// </summary>
        private readonly Zalbevan7DeviceManager _deviceManager;

        /// <summary>
        /// Client id of the sender of WrapperStarted. It is null until then, and null again after
        /// that client disconnects.
        /// </summary>
        private string _wrapperId;

        /// <summary>
        /// Only touched in OnStop, where each step is null-conditional, so a null field is skipped.
        /// </summary>
        private Mutex deviceListMutex;

        public ExtendedDevicesMessageHandler(Zalbevan7DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;

            // Channel name and timeout are set on the base class in the constructor, so they are
            // in place before any instance method can send.
            base.ChannelName = StringResources.Lookup(78855);
            base.MessageTimeout = EmbeddedData.GetIntValue(71);
        }

        #region injected support functions

        void ButtonPressed(ZalbevanMessageEvent zalbevanMessage)
        {
            if (TryGetDevice(zalbevanMessage, out Zalbevan7Device zalbevan7Device))
            {
                // GetControlId subtracts one from the wrapper's index, so a control numbered 1 in
                // the message reaches the device as 0.
                var controlId = zalbevanMessage.GetControlId();

                zalbevan7Device.ProcessButtonPressedEvent(controlId);
            }
        }

        void ButtonReleased(ZalbevanMessageEvent zalbevanMessage)
        {
            if (TryGetDevice(zalbevanMessage, out Zalbevan7Device zalbevan7Device))
            {
                var controlId = zalbevanMessage.GetControlId();

                zalbevan7Device.ProcessButtonReleasedEvent(controlId);
            }
        }

        void EncoderRotated(ZalbevanMessageEvent zalbevanMessage)
        {
            if (TryGetDevice(zalbevanMessage, out Zalbevan7Device zalbevan7Device))
            {
                var controlId = 0;
                var clicks = 0;

                controlId = zalbevanMessage.GetControlId();
                clicks = zalbevanMessage.GetClicks();

                // Clicks are passed on unchanged, sign included.
                zalbevan7Device.ProcessEncoderRotatedEvent(controlId, clicks);
            }
        }

        protected override bool OnStop()
        {
            // The stop message goes out before the mutex is handled. Its result is discarded, and
            // OnStop returns true either way.
            _ = this.SendStopRequest();

            // Make sure we dispose the mutex properly
            this.deviceListMutex?.ReleaseMutex();
            this.deviceListMutex?.Close();
            this.deviceListMutex = null;

            return true;
        }

        #endregion

        #region implementation

        /// <summary>
        /// Plain form for requests that name no device, such as the logging queries and the sleep
        /// and stop messages.
        /// </summary>
        private ZalbevanMessageRequest CreateRequest(string actionName)
        {
            var request = new ZalbevanMessageRequest(actionName);

            return request;
        }

        private ZalbevanMessageRequest CreateRequest(string actionName, string deviceId)
        {
            var request = this.CreateRequest(actionName);
            // Adds the device id under a fixed key. The per-device API methods add their own
            // parameters after this.
            request.Parameters[StringResources.Lookup(67798)] = deviceId;

            return request;
        }

        /// <summary>
        /// Reads the device id parameter from the message and asks the manager for it. False means
        /// no Zalbevan7Device has that id, and the calling handler then does nothing.
        /// </summary>
        private bool TryGetDevice(ZalbevanMessageBase zalbevanMessage, out Zalbevan7Device zalbevan7Device)
        {
            var deviceId = zalbevanMessage.GetDeviceId();

            return _deviceManager.TryGetDevice(deviceId, out zalbevan7Device);
        }

        /// <summary>
        /// Same lookup for Zalbevan70Device, used by the DFU, state, brightness and keep-alive
        /// handlers.
        /// </summary>
        private bool TryGetDevice70(ZalbevanMessageBase zalbevanMessage, out Zalbevan70Device zalbevan70Device)
        {
            var deviceId = zalbevanMessage.GetDeviceId();

            return _deviceManager.TryGetDevice70(deviceId, out zalbevan70Device);
        }

        #endregion

        #region extended device specific API functions

        /// <summary>
        /// Returns null both when the exchange fails and when the response data can't be read as
        /// Zalbevan7DeviceInfo, so callers can't tell these cases apart.
        /// </summary>
        public Zalbevan7DeviceInfo GetDeviceInfo(string deviceId)
        {
            var request = this.CreateRequest(StringResources.Lookup(67834), deviceId);


            if (!this.SendAndReceiveMessage(request, out ZalbevanMessageResponse response))
            {
                return null;
            }

            if (!response.TryGetDataAsObject(out Zalbevan7DeviceInfo deviceInfo))
            {
                return null;
            }

            return deviceInfo;
        }

        public bool ForceDeviceReset(string deviceId)
        {
            var request = this.CreateRequest(StringResources.Lookup(67724), deviceId);


            return this.SendAndReceiveMessage(request, out ZalbevanMessageResponse _);
        }

        /// <summary>
        /// Name and password are added as request parameters as given, and only the success of the
        /// exchange is returned.
        /// </summary>
        public bool StartAuthentificationSession(string deviceId, string sessionName, string sessionPassword)
        {
            var request = this.CreateRequest(StringResources.Lookup(67737), deviceId);

            request.Parameters[StringResources.Lookup(69074)] = sessionName;

            request.Parameters[StringResources.Lookup(68458)] = sessionPassword;


            return this.SendAndReceiveMessage(request, out ZalbevanMessageResponse _);
        }

        public bool EndAuthentificationSession(string deviceId, string sessionName)
        {
            var request = this.CreateRequest(StringResources.Lookup(69463), deviceId);

            request.Parameters[StringResources.Lookup(69498)] = sessionName;


            return this.SendAndReceiveMessage(request, out ZalbevanMessageResponse _);
        }

        public bool EnterDfuMode(string deviceId, int dfuControlParam)
        {
            var request = this.CreateRequest(StringResources.Lookup(69422), deviceId);

            // Integers go out in string form, for example a dfuControlParam of 3 is sent as "3".
            request.Parameters[StringResources.Lookup(69574)] = $"{dfuControlParam}";

            return this.SendAndReceiveMessage(request, out ZalbevanMessageResponse _);
        }

        public bool ExitDfuMode(string deviceId)
        {
            var request = this.CreateRequest(StringResources.Lookup(65876), deviceId);

            return this.SendAndReceiveMessage(request, out ZalbevanMessageResponse _);
        }

        void DfuTimeout(ZalbevanMessageEvent zalbevanMessage)
        {
            if (TryGetDevice70(zalbevanMessage, out Zalbevan70Device zalbevan70Device))
            {
                zalbevan70Device.OnDfuTimeout();
            }
        }

        public Zalbevan70DeviceState GetDeviceState(string deviceId)
        {
            var request = this.CreateRequest(StringResources.Lookup(65914), deviceId);


            if (!this.SendAndReceiveMessage(request, out ZalbevanMessageResponse response))
            {
                return Zalbevan70DeviceState.Error;
            }

            // If the exchange fails, the result is Error. If the response lacks the state
            // parameter, the result is -1 cast to Zalbevan70DeviceState.
            return (Zalbevan70DeviceState)response.GetParameterInt32(StringResources.Lookup(65801), -1);
        }

        public bool SetDeviceState(string deviceId, Zalbevan70DeviceState deviceState)
        {
            var request = this.CreateRequest(StringResources.Lookup(65819), deviceId);

            // The enum is sent as its integer value in string form.
            request.Parameters[StringResources.Lookup(65833)] = $"{(int)deviceState}";


            return this.SendAndReceiveMessage(request, out ZalbevanMessageResponse _);
        }

        void DeviceStateChanged(ZalbevanMessageEvent zalbevanMessage)
        {
            if (TryGetDevice70(zalbevanMessage, out Zalbevan70Device zalbevan70Device))
            {
                // These Normal values are overwritten by the two required reads below before use.
                var oldState = Zalbevan70DeviceState.Normal;
                var newState = Zalbevan70DeviceState.Normal;

                oldState = (Zalbevan70DeviceState)zalbevanMessage.GetRequiredParameterInt32(StringResources.Lookup(66008));

                newState = (Zalbevan70DeviceState)zalbevanMessage.GetRequiredParameterInt32(StringResources.Lookup(65991));

                zalbevan70Device.OnDeviceStateChangedEvent(oldState, newState);
            }
        }

        void BrightnessChanged(ZalbevanMessageEvent zalbevanMessage)
        {
            if (TryGetDevice70(zalbevanMessage, out Zalbevan70Device zalbevan70Device))
            {
                var brightness = zalbevanMessage.GetBrightness();

                zalbevan70Device.OnBrightnessChangedEvent(brightness);
            }
        }

        public int GetBrightness(string deviceId)
        {
            var request = this.CreateRequest(StringResources.Lookup(66201), deviceId);


            if (!this.SendAndReceiveMessage(request, out ZalbevanMessageResponse response))
            {
                return -1;
            }

            // -1 stands for both a failed exchange and a missing brightness parameter.
            return response.GetParameterInt32(StringResources.Lookup(66234), -1);
        }

        public bool SetBrightness(string deviceId, int brightness)
        {
            var request = this.CreateRequest(StringResources.Lookup(66892), deviceId);

            request.Parameters[StringResources.Lookup(66910)] = $"{brightness}";


            return this.SendAndReceiveMessage(request, out ZalbevanMessageResponse _);
        }

        public bool ClearScreen(string deviceId)
        {
            var request = this.CreateRequest(StringResources.Lookup(66897), deviceId);


            return this.SendAndReceiveMessage(request, out ZalbevanMessageResponse _);
        }

        public bool StartKeepAlive(string deviceId, int interval, int timeout)
        {
            var request = this.CreateRequest(StringResources.Lookup(66937), deviceId);

            request.Parameters[StringResources.Lookup(66843)] = $"{interval}";

            request.Parameters[StringResources.Lookup(66834)] = $"{timeout}";

            return this.SendAndReceiveMessage(request, out ZalbevanMessageResponse _);
        }

        public bool StopKeepAlive(string deviceId, bool terminate)
        {
            var request = this.CreateRequest(StringResources.Lookup(66871), deviceId);

            // The bool is mapped to one of two resource strings, not to its ToString form.
            request.Parameters[StringResources.Lookup(67526)] = terminate ? StringResources.Lookup(67578) : StringResources.Lookup(67565);


            return this.SendAndReceiveMessage(request, out ZalbevanMessageResponse _);
        }

        void KeepAliveTimeout(ZalbevanMessageEvent zalbevanMessage)
        {
            if (TryGetDevice70(zalbevanMessage, out Zalbevan70Device zalbevan70Device))
            {
                zalbevan70Device.OnKeepAliveTimeoutEvent();
            }
        }

        void DeviceConnected(ZalbevanMessageEvent zalbevanMessage)
        {
            // Event data that can't be read as Zalbevan7DeviceInfo is dropped with no trace.
            if (zalbevanMessage.TryGetDataAsObject(out Zalbevan7DeviceInfo deviceInfo))
            {
                // The device type is set from the product id before the manager sees the info. An
                // unmatched Pid is logged as an error and the device is not passed on.
                if (deviceInfo.Pid == EmbeddedData.GetIntValue(287))
                {
                    deviceInfo.DeviceType = DeviceType.ZalbevanLive7i;
                }
                else if (deviceInfo.Pid == EmbeddedData.GetIntValue(288))
                {
                    deviceInfo.DeviceType = DeviceType.ZalbevanLive7;
                }
                else
                {
                    var sb = new StringBuilder();

                    _ = sb.Append($"Unknown Pid = {deviceInfo.Pid}");
                    _ = sb.Append(", bConnected = false.");

                    var message = $"{sb}";

                    Tracer.Error(message);

                    return;
                }

                _deviceManager.OnDeviceConnected(deviceInfo);
            }
        }

        void DeviceDisconnected(ZalbevanMessageEvent zalbevanMessage)
        {
            // Unlike the other handlers, this one does no device lookup; the id goes to the
            // manager exactly as read.
            var deviceId = zalbevanMessage.GetDeviceId();

            _deviceManager.OnDeviceDisonnected(deviceId);
        }

        protected override void OnClientDisconnected(string clientId)
        {
            // Disconnects from any client other than the recorded wrapper are ignored.
            if (StringExtensions.EqualsNoCase(clientId, _wrapperId))
            {
                // Cleared before notifying the manager, so a later WrapperStarted can record a new
                // client id.
                _wrapperId = null;

                var message = $"Wrapper (clientId = {clientId}) disconnected -> all devices will be deleted.";
                Tracer.Trace(message);

                _deviceManager.OnClientConnectionClosed();
            }
        }

        public bool SetDisplayImage(string deviceId, int x, int y, int width, int height, BitmapImageFormat imageFormat, byte[] imageBytes)
        {
            var request = this.CreateRequest(StringResources.Lookup(67234), deviceId);

            // Pixel bytes are Base64-encoded into DisplayImageData. The request is sent without
            // waiting, so the returned bool comes from SendMessage, not from a response.
            request.Data = new DisplayImageData(x, y, width, height, imageFormat, imageBytes.ToBase64String());

            return this.SendMessage(request);
        }

        void WrapperStarted(ZalbevanMessageEvent zalbevanMessage)
        {
            // Recorded so that OnClientDisconnected can recognise this client later.
            this._wrapperId = zalbevanMessage.ClientId;

            Tracer.Trace(StringResources.Lookup(72138) + this._wrapperId + StringResources.Lookup(72146));

            _deviceManager.ProcessWrapperStarted();
        }

        #endregion

        public bool SendStopRequest()
        {
            // The send result is discarded, and the method returns true either way.
            _ = this.SendMessage(StringResources.Lookup(71746));

            return true;
        }

        public bool IsDevioLoggingEnabled()
        {
            var request = this.CreateRequest(StringResources.Lookup(71766));

            if (this.SendAndReceiveMessage(request, out ZalbevanMessageResponse response))
            {
                // False covers both a failed exchange and logging that is off.
                return response.GetRequiredParameterBoolean(StringResources.Lookup(71794));
            }

            return false;
        }

        public bool EnableDevioLogging(bool enable)
        {
            var request = this.CreateRequest(StringResources.Lookup(71883));

            request.Parameters[StringResources.Lookup(71896)] = enable ? StringResources.Lookup(71919) : StringResources.Lookup(71889);

            // Sent without waiting for a response.
            return this.SendMessage(request);
        }

        public bool GoSleep()
        {
            // The sleep message is sent while IsEnabled is still true, and WakeUp sets IsEnabled
            // back to true before it sends.
            _ = this.SendMessage(StringResources.Lookup(71917));

            base.IsEnabled = false;

            return true;
        }

        public bool WakeUp()
        {
            base.IsEnabled = true;

            _ = this.SendMessage(StringResources.Lookup(72455));

            return true;
        }

        /// <summary>
        /// Payload for SetDisplayImage, assigned as the request's Data.
        /// </summary>
        private class DisplayImageData
        {
            public DisplayImageData(int x, int y, int width, int height, BitmapImageFormat imageFormat, string image)
            {
                this.X = x;
                this.Y = y;
                this.Width = width;
                this.Height = height;
                // Any format other than Rgb565 is labelled JPEG.
                this.ImageFormat = imageFormat == BitmapImageFormat.Rgb565 ? "RGB565" : "JPEG";
                this.Image = image;
            }

            public int X { get; }
            public int Y { get; }
            public int Width { get; }
            public int Height { get; }
            public string ImageFormat { get; }
            public string Image { get; }
        }
    }
}
