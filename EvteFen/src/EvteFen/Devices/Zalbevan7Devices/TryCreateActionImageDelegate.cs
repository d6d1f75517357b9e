/*
 * Callback that tries to build a named action's image, returning success and the bitmap through
 * out.
 */
using System;

namespace EvteFen.Devices.Zalbevan7Devices
{
    public delegate Boolean TryCreateActionImageDelegate(String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags, out BitmapImage bitmapImage);
}
