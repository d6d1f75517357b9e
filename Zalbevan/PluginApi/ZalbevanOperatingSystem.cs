namespace Zalbevan
{
    using System;

    /// <summary>
    /// Operating systems a plugin, action, template or package supports.
    /// </summary>
    [Flags]
    public enum ZalbevanOperatingSystem
    {
        None = 0,
        Windows = 1,
        OsX = 2,
        Mac = OsX,
        macOS = OsX,
        All = Windows | OsX,
    }
}
