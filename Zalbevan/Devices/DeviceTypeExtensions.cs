namespace Zalbevan
{
    using System;
    using System.Xml;

    /// <summary>
    /// Family tests and conversions of <see cref="DeviceType"/>.
    /// </summary>
    public static class DeviceTypeExtensions
    {
        private const DeviceType OriginalFamily = DeviceType.Zalbevan1 | DeviceType.Zalbevan1a | DeviceType.Zalbevan2 | DeviceType.BlackLabel | DeviceType.Rainbow;

        private const DeviceType BlockFamily = DeviceType.Zalbevan3 | DeviceType.ZalbevanRazer | DeviceType.ZalbevanWow | DeviceType.RaiderMolly
            | DeviceType.HyperblockEmu | DeviceType.HyperblockEmuWindowed;

        private const DeviceType CtFamily = DeviceType.ZalbevanCt | DeviceType.ZalbevanLive | DeviceType.ZalbevanLiveS
            | DeviceType.Zalbevan5 | DeviceType.Zalbevan20 | DeviceType.Wheel
            | DeviceType.IxtelinStreamController | DeviceType.IxtelinStreamControllerX | DeviceType.IxtelinStreamControllerPro | DeviceType.IxtelinStreamControllerPlus;

        private const DeviceType ExtendedFamily = DeviceType.Zalbevan7 | DeviceType.Zalbevan7Live | DeviceType.Zalbevan70 | DeviceType.Zalbevan71
            | DeviceType.Zalbevan72 | DeviceType.Zalbevan72Radial | DeviceType.RadialMenu72 | DeviceType.ZalbevanMX70 | DeviceType.ZalbevanContextualWheel;

        /// <summary>True when the value names exactly one kind of device.</summary>
        public static Boolean IsSingleDevice(this DeviceType deviceType)
        {
            var value = (UInt32)deviceType;
            return value != 0 && (value & (value - 1)) == 0;
        }

        public static Boolean IsSingleDeviceOrNone(this DeviceType deviceType) => deviceType == DeviceType.None || deviceType.IsSingleDevice();

        public static Boolean IsZalbevanOriginalFamily(this DeviceType deviceType) => IsInFamily(deviceType, OriginalFamily);

        public static Boolean IsZalbevanBlockFamily(this DeviceType deviceType) => IsInFamily(deviceType, BlockFamily);

        public static Boolean IsZalbevanCtFamily(this DeviceType deviceType) => IsInFamily(deviceType, CtFamily);

        public static Boolean IsZalbevanExtendedFamily(this DeviceType deviceType) => IsInFamily(deviceType, ExtendedFamily);

        public static Boolean IsZalbevan70(this DeviceType deviceType) => deviceType == DeviceType.Zalbevan70;

        public static Boolean IsZalbevan71(this DeviceType deviceType) => deviceType == DeviceType.Zalbevan71;

        public static Boolean IsZalbevan72(this DeviceType deviceType)
            => deviceType == DeviceType.Zalbevan72 || deviceType == DeviceType.Zalbevan72Radial || deviceType == DeviceType.RadialMenu72;

        /// <summary>The Zalbevan 2.0 console (the Ct family's first model).</summary>
        public static Boolean IsZalbevan20(this DeviceType deviceType) => deviceType == DeviceType.Zalbevan20 || deviceType == DeviceType.ZalbevanCt;

        /// <summary>The Zalbevan 3.0 console (the Live).</summary>
        public static Boolean IsZalbevan30(this DeviceType deviceType) => deviceType == DeviceType.ZalbevanLive;

        /// <summary>The Zalbevan 5.0 console, whose touch buttons show the adjustment page.</summary>
        public static Boolean IsZalbevan50(this DeviceType deviceType) => deviceType == DeviceType.Zalbevan5;

        /// <summary>The Zalbevan 6.0 consoles (the stream controllers with large keys).</summary>
        public static Boolean IsZalbevan60(this DeviceType deviceType)
            => deviceType == DeviceType.IxtelinStreamControllerX || deviceType == DeviceType.IxtelinStreamControllerPro || deviceType == DeviceType.IxtelinStreamControllerPlus;

        /// <summary>
        /// The number that stands for the kind in file and folder names (its value); the inverse
        /// of parsing it back with <see cref="ToDeviceType"/>.
        /// </summary>
        public static UInt32 GetDeviceTypeNumber(this DeviceType deviceType) => (UInt32)deviceType;

        /// <summary>
        /// Reads a device type from its name (any case, several names separated by commas) or its
        /// number; answers <paramref name="defaultValue"/> for anything else.
        /// </summary>
        public static DeviceType ToDeviceType(this String text, DeviceType defaultValue = DeviceType.None)
        {
            return text.TryParseDeviceType(out var deviceType) ? deviceType : defaultValue;
        }

        /// <summary>
        /// Reads a device type from its name or number; false (and None) for anything else.
        /// </summary>
        public static Boolean TryParseDeviceType(this String text, out DeviceType deviceType)
        {
            deviceType = DeviceType.None;
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim();
            if (UInt32.TryParse(text, out var number))
            {
                deviceType = (DeviceType)number;
                return true;
            }

            return Enum.TryParse(text, true, out deviceType);
        }

        public static Boolean IsNone(this DeviceType deviceType) => deviceType == DeviceType.None;

        /// <summary>The device type an XML element names in an attribute (None when it names none).</summary>
        public static DeviceType FromXmlDeviceTypeAttribute(this XmlNode node, String attributeName)
            => node?.Attributes?[attributeName]?.Value.ToDeviceType() ?? DeviceType.None;

        private static Boolean IsInFamily(DeviceType deviceType, DeviceType family) => deviceType != DeviceType.None && (deviceType & ~family) == 0;
    }
}
