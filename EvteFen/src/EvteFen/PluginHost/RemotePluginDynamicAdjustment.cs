/*
 * Adjustment subclass whose overrides do nothing: applying a change has no effect, encoder events
 * return false, and the display name, library image, image and value lookups all return null. Both
 * constructors pass their arguments straight to the base.
 */
namespace EvteFen.PluginHost;

using System;

public class RemotePluginDynamicAdjustment : PluginDynamicAdjustment
{
    public RemotePluginDynamicAdjustment(Boolean hasReset, DeviceType supportedDevices)
        : base(hasReset, supportedDevices)
    {
    }

    public RemotePluginDynamicAdjustment(String displayName, String description, String groupName, Boolean hasReset, DeviceType supportedDevices)
        : base(displayName, description, groupName, hasReset, supportedDevices)
    {
    }

    protected override void ApplyAdjustment(String actionParameter, Int32 diff)
    {
    }

    protected override Boolean ProcessEncoderEvent(String actionParameter, DeviceEncoderEvent encoderEvent)
    {
        // False reports the encoder event as not handled.
        return false;
    }

    protected override String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize)
    {
        return null;
    }

    protected override LibraryImage GetAdjustmentLibraryImage(String actionParameter)
    {
        return null;
    }

    protected override BitmapImage GetAdjustmentImage(String actionParameter, PluginImageSize imageSize)
    {
        return null;
    }

    protected override String GetAdjustmentValue(String actionParameter)
    {
        return null;
    }
}
