/*
 * Command subclass whose overrides do nothing: load and unload report success, running a command
 * has no effect, and button and touch events return false. Parameters, display name, library
 * image, image and profile action data all return null. Both constructors only forward to the
 * base.
 */
namespace EvteFen.PluginHost;

using System;

public class RemotePluginDynamicCommand : PluginDynamicCommand
{
    public RemotePluginDynamicCommand(DeviceType supportedDevices)
        : base(supportedDevices)
    {
    }

    public RemotePluginDynamicCommand(String displayName, String description, String groupName, DeviceType supportedDevices)
        : base(displayName, description, groupName, supportedDevices)
    {
    }

    protected override Boolean OnLoad()
    {
        // Reports that loading succeeded, although nothing is set up.
        return true;
    }

    protected override Boolean OnUnload()
    {
        return true;
    }

    protected override PluginActionParameter[] GetParameters()
    {
        return null;
    }

    protected override void RunCommand(String actionParameter)
    {
    }

    protected override Boolean ProcessButtonEvent2(String actionParameter, DeviceButtonEvent2 buttonEvent)
    {
        // False leaves the button event unhandled, as ProcessTouchEvent does for touches.
        return false;
    }

    protected override Boolean ProcessTouchEvent(String actionParameter, DeviceTouchEvent touchEvent)
    {
        return false;
    }

    protected override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize)
    {
        return null;
    }

    protected override LibraryImage GetCommandLibraryImage(String actionParameter)
    {
        return null;
    }

    protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
    {
        return null;
    }

    protected override PluginProfileActionData GetProfileActionData()
    {
        return null;
    }
}
