/*
 * Event arguments that carry the width and height of an image to redraw; both values are set once,
 * in the constructor.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;

public class DeviceState72DeviceRedrawRequestedEventArgs : EventArgs
{
    public Int32 ImageWidth { get; }

    public Int32 ImageHeight { get; }

    public DeviceState72DeviceRedrawRequestedEventArgs(Int32 imageWidth, Int32 imageHeight)
    {
        this.ImageWidth = imageWidth;
        this.ImageHeight = imageHeight;
    }
}
