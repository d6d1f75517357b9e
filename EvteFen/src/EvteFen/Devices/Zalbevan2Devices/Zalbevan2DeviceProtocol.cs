namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    /// <summary>
    /// The kinds of event a touch console sends on its own (byte 1 of the message; the payload
    /// starts at byte 3). Message types below 0x80 are replies to requests.
    /// </summary>
    public static class DeviceEventType
    {
        public const Byte Button = 0x80;
        public const Byte EncoderRotate = 0x81;
        public const Byte TouchDown = 0x82;
        public const Byte TouchUp = 0x83;
        public const Byte TouchDisplayDown = 0x84;
        public const Byte TouchDisplayUp = 0x85;
        public const Byte Trace = 0x86;
        public const Byte Midi = 0x88;
    }

    /// <summary>
    /// Sensor ids of touch events: the touch panel; the wheel's round display is sensor 0.
    /// </summary>
    public static class ItemIdentifier
    {
        public const Int32 TouchPanel = (Int32)Zalbevan2DeviceControlCode.TouchPanel;
    }

    /// <summary>
    /// The model a touch console reports in its hardware info.
    /// </summary>
    public enum Zalbevan2DeviceType : Byte
    {
        ZalbevanLive = 1,
        ZalbevanCt = 2,
        ZalbevanLiveS = 3,
        IxtelinStreamControllerX = 4,
        IxtelinStreamControllerPro = 5,
        IxtelinStreamControllerPlus = 6,
        ZalbevanLiveSBema = 7,
    }

    /// <summary>
    /// Message types (byte 1) of the requests the service sends to a touch console.
    /// </summary>
    public enum Zalbevan2DeviceMessageType : Byte
    {
        System_CoreReset = 0x10,
        System_UploadFile = 0x11,
        System_ReadConfigurationRegisters = 0x12,
        System_WriteConfigurationRegisters = 0x13,
        System_FlashFirmware = 0x14,
        TouchInterface_SetRgb = 0x20,
        LCD_SetBacklightBrightness = 0x30,
        LCD_DrawMemoryImage = 0x31,
        LCD_UploadUnencodedImage = 0x32,
        LCD_DrawMemoryImageEx = 0x33,
        LCD_UploadMemoryImageEx = 0x34,
        LCD_ClearMemoryImages = 0x35,
        MIDI_SendMessage = 0x40,
    }
}
