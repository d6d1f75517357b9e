namespace Zalbevan
{
    using System;

    /// <summary>The kinds of device controls an action list is meant for.</summary>
    [Flags]
    public enum DeviceControlType
    {
        None = 0,
        Button = 1,
        Encoder = 2,
    }
}
