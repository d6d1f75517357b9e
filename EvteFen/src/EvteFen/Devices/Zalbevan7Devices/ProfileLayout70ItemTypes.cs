/*
 * Flag set of profile layout item kinds, one bit each; PluginActionImage is another name for the
 * ActionImage bit, 64.
 */
using System;

namespace EvteFen.Devices.Zalbevan7Devices
{
    [Flags]
    public enum ProfileLayout70ItemTypes
    {
        PluginActionImage = ActionImage,
        None = 0,
        TouchPage = 1,
        EncoderPage = 2,
        Workspace = 8,
        ActionImage = 64,
        Profile = 128,
        FolderPage = 256,
        Layout = 16,
        AdjustmentAsCommandImage = 32,
        Document = 512,
    }
}
