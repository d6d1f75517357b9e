/*
 * Represents a Zalbevan72 device that keeps the image size requested for drawing and passes redraw
 * requests on to subscribers of DeviceRedrawRequested. Opening and closing do no work and report
 * success, and no message handler is given to the base class. The scale factor is written straight
 * into the shared device settings.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;

public class Zalbevan72Device : Zalbevan7Device
{
    public event EventHandler<Zalbevan72DeviceRedrawRequestedEventArgs> DeviceRedrawRequested;

    private readonly INativeApi _nativeApi;
    private readonly RadialMenuMessageHandler _radialMenuMessageHandler;
    private Int32 _imageWidth;
    private Int32 _imageHeight;

    public Int32 ImageWidth
    {
        get => this._imageWidth;
        private set => this._imageWidth = value;
    }

    public Int32 ImageHeight
    {
        get => this._imageHeight;
        private set => this._imageHeight = value;
    }

    public Zalbevan72Device(Zalbevan7DeviceInfo deviceInfo, Zalbevan7DeviceSettings deviceSettings,
                             RadialMenuMessageHandler radialMenuMessageHandler,
                             INativeApi nativeApi) : base(deviceInfo, null, deviceSettings)
    {
        if (deviceInfo == null || !deviceInfo.DeviceType.IsZalbevan72())
        {
            throw new ArgumentException("Ivalid if device info or device type is not Zalbevan72", nameof(deviceInfo));
        }

        this._nativeApi = nativeApi;
        this._radialMenuMessageHandler = radialMenuMessageHandler;
    }

    protected override Boolean OnOpen() => true;

    protected override Boolean OnClose() => true;

    public void SetImageSize(Int32 imageWidth, Int32 imageHeight)
    {
        this.ImageWidth = imageWidth;
        this.ImageHeight = imageHeight;
    }

    public void SetScaleFactor(Int32 scaleFactor)
    {
        this.DeviceSettings.ScaleFactor = scaleFactor;
    }

    /// <summary>
    /// Stores the new size before raising the event, so handlers that read ImageWidth and
    /// ImageHeight see the requested values.
    /// </summary>
    public void OnDeviceRedrawRequested(Int32 imageWidth, Int32 imageHeight)
    {
        this.SetImageSize(imageWidth, imageHeight);

        // Copying the delegate to a local keeps the null check and the call on the same subscriber
        // list, even if handlers are removed concurrently.
        var eventHandler = this.DeviceRedrawRequested;
        if (eventHandler == null)
        {
            return;
        }

        Helpers.BeginInvoke(eventHandler, this, new Zalbevan72DeviceRedrawRequestedEventArgs(imageWidth, imageHeight));
    }
}
