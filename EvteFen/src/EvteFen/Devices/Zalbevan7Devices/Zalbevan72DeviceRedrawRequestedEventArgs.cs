/*
 * Carries the width and height of a requested redraw, fixed at construction and exposed read-only.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;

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
