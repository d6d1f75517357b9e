namespace Zalbevan
{
    using System;

    /// <summary>
    /// The kinds of control hardware the service drives. One bit per kind, so that a plugin or an
    /// action can name the set of kinds it supports (<see cref="All"/> is every kind).
    /// The order matters: the button consoles of the first family come first, and the kinds from
    /// <see cref="Zalbevan"/> on get folders and dynamic actions.
    /// </summary>
    [Flags]
    public enum DeviceType : UInt32
    {
        None = 0,
        Unknown = None,
        Undefined = None,
        Unsupported = None,

        // Original family: MIDI consoles (ProfileLayout10).
        Zalbevan1 = 1u << 0,
        Zalbevan1a = 1u << 1,
        Zalbevan2 = 1u << 2,
        BlackLabel = 1u << 3,
        Rainbow = 1u << 4,

        // Block family: button grids (Zalbevan3 devices and their emulators).
        Zalbevan = Zalbevan3,
        Zalbevan3 = 1u << 5,
        ZalbevanRazer = 1u << 6,
        ZalbevanWow = 1u << 7,
        RaiderMolly = 1u << 8,
        HyperblockEmu = 1u << 9,
        HyperblockEmuWindowed = 1u << 10,

        // Ct family: touch consoles with encoders (ProfileLayout20).
        // The Live shows plugin pages on its own screen; the Live S pairs with them.
        PluginEmbeddedDevice = ZalbevanLive,
        PluginPairedDevice = ZalbevanLiveS,
        ZalbevanCt = 1u << 11,
        ZalbevanLive = 1u << 12,
        ZalbevanLiveS = 1u << 13,
        Zalbevan5 = 1u << 16,
        Zalbevan20 = 1u << 17,
        Wheel = 1u << 18,
        IxtelinStreamController = 1u << 19,
        IxtelinStreamControllerX = 1u << 20,
        IxtelinStreamControllerPro = 1u << 21,
        IxtelinStreamControllerPlus = 1u << 22,

        // Extended family: Zalbevan7 devices and the radial menu (ProfileLayout7).
        Zalbevan7 = 1u << 23,
        Zalbevan7Live = 1u << 24,
        Zalbevan70 = 1u << 25,
        Zalbevan71 = 1u << 26,
        Zalbevan72 = 1u << 27,
        Zalbevan72Radial = 1u << 28,
        RadialMenu72 = 1u << 29,
        ZalbevanMX70 = 1u << 30,
        ZalbevanContextualWheel = 1u << 31,

        All = UInt32.MaxValue,
    }
}
