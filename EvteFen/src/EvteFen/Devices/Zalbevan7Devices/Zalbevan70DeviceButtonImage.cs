/*
 * Pairs a control id with image bytes, keeping the given array reference as it is.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;

public class Zalbevan70DeviceButtonImage
{
    public Int32 ControlId { get; }

    public Byte[] ImageBytes { get; }

    public Zalbevan70DeviceButtonImage(Int32 controlId, Byte[] imageBytes)
    {
        this.ControlId = controlId;
        this.ImageBytes = imageBytes;
    }
}
