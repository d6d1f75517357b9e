/*
 * Represents a Zalbevan72 device that keeps the image size requested by the host and forwards
 * redraw requests to subscribers. It passes no message handler to its base, and its open and close
 * overrides return false without calling the base versions.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;

    public class Zalbevan72Device : Zalbevan7Device
    {
        // Values
        private readonly INativeApi _nativeApi;
        private readonly RadialMenuMessageHandler _radialMenuMessageHandler;

        // Events
        public event EventHandler<Zalbevan72DeviceRedrawRequestedEventArgs> DeviceRedrawRequested;

        public Int32 ImageWidth { get; private set; }

        public Int32 ImageHeight { get; private set; }

        // Constructors
        public Zalbevan72Device(Zalbevan7DeviceInfo deviceInfo, Zalbevan7DeviceSettings deviceSettings, RadialMenuMessageHandler radialMenuMessageHandler, INativeApi nativeApi)
            : base(deviceInfo, null, deviceSettings)
        {
            if (deviceInfo == null || deviceInfo.DeviceType.IsZalbevan72() == false)
            {
                // Wrong device info
                throw new ArgumentException("Invalid devie type", nameof(deviceInfo));
            }
            this._nativeApi = nativeApi;
            this._radialMenuMessageHandler = radialMenuMessageHandler;
        }

        // Methods
        protected override Boolean OnOpen()
        {
            return false;
        }

        protected override Boolean OnClose()
        {
            return false;
        }

        public void SetImageSize(Int32 imageWidth, Int32 imageHeight)
        {
            this.ImageWidth = imageWidth;
            this.ImageHeight = imageHeight;
        }

        public void SetScaleFactor(Int32 scaleFactor)
        {
            // Writes into the shared device settings object rather than a field of this class, so
            // other holders of those settings see the new scale factor.
            this.DeviceSettings.ScaleFactor = scaleFactor;
        }

        public void OnDeviceRedrawRequested(Int32 imageWidth, Int32 imageHeight)
        {
            // The size is stored before the subscriber check, so ImageWidth and ImageHeight update
            // even when nobody listens.
            this.SetImageSize(imageWidth, imageHeight);
            // Copied to a local so an unsubscribe on another thread between the null check and the
            // call cannot leave a null delegate to invoke.
            var eventHandler = this.DeviceRedrawRequested;
            if (eventHandler == null)
            {
                return;
            }
            Helpers.BeginInvoke(eventHandler, this, new Zalbevan72DeviceRedrawRequestedEventArgs(imageWidth, imageHeight));
        }
    }

    public class Zalbevan72DeviceRedrawRequestedEventArgs : EventArgs
    {
        private readonly Int32 _imageWidth;
        private readonly Int32 _imageHeight;

        public Int32 ImageWidth => this._imageWidth;
        public Int32 ImageHeight => this._imageHeight;

        public Zalbevan72DeviceRedrawRequestedEventArgs(Int32 imageWidth, Int32 imageHeight)
        {
            this._imageWidth = imageWidth;
            this._imageHeight = imageHeight;
        }
    }
}
