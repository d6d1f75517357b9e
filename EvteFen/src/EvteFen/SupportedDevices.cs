/*
 * Records which device types are supported, what each one is called and which classes are built
 * for it. A static constructor fills the supported list with eleven types: eight listed directly,
 * then the three extended-family types appended. It also fills a two-entry map from type to model
 * name, which lookups by name search linearly. The factory methods test family predicates in a
 * fixed order, create that family's layout, layout-mode, device-state or profile-state class, and
 * throw NotSupportedException for anything else. Per-type switch tables give the control counts,
 * and each Has method except HasLeds is a count greater than 0, so an unlisted type throws from
 * both.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using EvteFen = global::Zalbevan.EvteFen;

    public static partial class SupportedDevices
    {
        /// <summary>
        /// Supported types in order: the eight listed directly, then Zalbevan70, 71 and 72.
        /// DeviceTypes returns this same list object, so a caller that adds or removes entries
        /// changes what IsDeviceSupported reports.
        /// </summary>
        private static readonly List<DeviceType> deviceTypes;
        /// <summary>
        /// Also forms the tail of deviceTypes, because the constructor appends it there.
        /// </summary>
        private static readonly List<DeviceType> extendedFamilyDeviceTypes;
        /// <summary>
        /// Only Zalbevan3 and IxtelinStreamController have entries, so name lookups for any other
        /// type find nothing here.
        /// </summary>
        private static readonly Dictionary<DeviceType, String> deviceModels;

        /// <summary>The types every count table below handles; model names as the other copy (SupportedDevices.2.cs) names them.</summary>
        static SupportedDevices()
        {
            // Must be built before deviceTypes calls AddRange with it; AddRange throws on a null
            // argument.
            extendedFamilyDeviceTypes = new List<DeviceType> { DeviceType.Zalbevan70, DeviceType.Zalbevan71, DeviceType.Zalbevan72 };
            deviceTypes = new List<DeviceType> { DeviceType.Zalbevan1, DeviceType.Zalbevan2, DeviceType.Zalbevan3, DeviceType.ZalbevanCt, DeviceType.ZalbevanLive, DeviceType.IxtelinStreamController, DeviceType.ZalbevanLiveS, DeviceType.IxtelinStreamControllerX };
            // deviceTypes now holds eleven entries, with the extended-family types last.
            deviceTypes.AddRange(extendedFamilyDeviceTypes);
            deviceModels = new Dictionary<DeviceType, String> { [DeviceType.Zalbevan3] = "Zalbevan Live", [DeviceType.IxtelinStreamController] = "Ixtelin Stream Controller" };
        }

        public static List<DeviceType> DeviceTypes => deviceTypes;

        /// <summary>
        /// Types absent from the list give false here. The count methods below throw for the types
        /// their switches do not list.
        /// </summary>
        public static Boolean IsDeviceSupported(DeviceType deviceType) => DeviceTypes.Contains(deviceType);

        public static List<DeviceType> ExtendedFamilyDeviceTypes => extendedFamilyDeviceTypes;

        /// <summary>
        /// Scans the map and compares with String.Equals, which is ordinal and case-sensitive.
        /// "Zalbevan Live" yields Zalbevan3, while "zalbevan live" or null matches nothing. The
        /// first matching entry wins.
        /// </summary>
        public static Boolean TryGetAvailableDeviceType(String deviceModel, out DeviceType deviceType)
        {
            foreach (KeyValuePair<DeviceType, String> pair in deviceModels)
            {
                if (String.Equals(pair.Value, deviceModel))
                {
                    deviceType = pair.Key;
                    return true;
                }
            }

            // An out parameter must be assigned on every path, so the enum default is set even
            // though false tells the caller to ignore it.
            deviceType = default;
            return false;
        }

        public static Boolean TryGetDeviceModel(DeviceType deviceType, out String deviceModel) => deviceModels.TryGetValue(deviceType, out deviceModel);

        /// <summary>
        /// A type without a model entry does not fail here; it falls back to the enum name, for
        /// example "Zalbevan70".
        /// </summary>
        public static String GetDeviceModel(DeviceType deviceType)
        {
            if (!TryGetDeviceModel(deviceType, out String deviceModel))
            {
                return deviceType.ToString();
            }

            return deviceModel;
        }

        /// <summary>
        /// Families are tested in the order original, Block, CT, extended, and the first match
        /// decides. A type in none of them throws rather than returning null.
        /// </summary>
        public static ProfileLayout CreateProfileLayout(DeviceType deviceType, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
        {
            if (deviceType.IsZalbevanOriginalFamily())
            {
                return new Devices.Zalbevan1Devices.ProfileLayout10(deviceType, modes, profileFlags);
            }

            if (deviceType.IsZalbevanBlockFamily())
            {
                return new Devices.Zalbevan3Devices.ProfileLayout30(deviceType, modes, profileFlags);
            }

            if (deviceType.IsZalbevanCtFamily())
            {
                // The CT family uses ProfileLayout20 from this namespace, while the other families
                // use classes under Devices.
                return new ProfileLayout20(deviceType, modes, profileFlags);
            }

            if (deviceType.IsZalbevanExtendedFamily())
            {
                return new Devices.Zalbevan7Devices.ProfileLayout7(deviceType, modes, profileFlags);
            }

            // Reached only when none of the four family tests matches.
            throw GetNotSupportedException(deviceType, "CreateProfileLayout");
        }

        /// <summary>
        /// Runs the same family tests in the same order as CreateProfileLayout, so a type gets its
        /// layout and its layout modes from the same family.
        /// </summary>
        public static ProfileLayoutMode CreateProfileLayoutMode(DeviceType deviceType, String modeName)
        {
            if (deviceType.IsZalbevanOriginalFamily())
            {
                return new Devices.Zalbevan1Devices.ProfileLayoutMode10(deviceType, modeName);
            }

            if (deviceType.IsZalbevanBlockFamily())
            {
                return new Devices.Zalbevan3Devices.ProfileLayoutMode30(deviceType, modeName);
            }

            if (deviceType.IsZalbevanCtFamily())
            {
                return new ProfileLayoutMode20(deviceType, modeName);
            }

            if (deviceType.IsZalbevanExtendedFamily())
            {
                return new Devices.Zalbevan7Devices.ProfileLayoutMode7(deviceType, modeName);
            }

            throw GetNotSupportedException(deviceType, "CreateProfileLayoutMode");
        }

        /// <summary>
        /// Unlike the other factories, the extended family is split by exact type, so Zalbevan70,
        /// 71 and 72 each get their own state class. These tests come after the original, Block and
        /// CT families. The EvteFen parameter type resolves through the using alias to
        /// Zalbevan.EvteFen.
        /// </summary>
        public static DeviceState CreateDeviceState(INativeApi nativeApi, EvteFen evteFen, DeviceInfo zalbevanDeviceInfo, DeviceMode deviceMode)
        {
            if (zalbevanDeviceInfo.Type.IsZalbevanOriginalFamily())
            {
                return new Devices.Zalbevan1Devices.DeviceState10(nativeApi, evteFen, zalbevanDeviceInfo, deviceMode);
            }

            if (zalbevanDeviceInfo.Type.IsZalbevanBlockFamily())
            {
                return new Devices.Zalbevan3Devices.DeviceState30(nativeApi, evteFen, zalbevanDeviceInfo, deviceMode);
            }

            if (zalbevanDeviceInfo.Type.IsZalbevanCtFamily())
            {
                return new Devices.Zalbevan2Devices.DeviceState20(nativeApi, evteFen, zalbevanDeviceInfo, deviceMode);
            }

            if (zalbevanDeviceInfo.Type.IsZalbevan70())
            {
                return new Devices.Zalbevan7Devices.DeviceState70(nativeApi, evteFen, zalbevanDeviceInfo, deviceMode);
            }

            if (zalbevanDeviceInfo.Type.IsZalbevan71())
            {
                return new Devices.Zalbevan7Devices.DeviceState71(nativeApi, evteFen, zalbevanDeviceInfo, deviceMode);
            }

            if (zalbevanDeviceInfo.Type.IsZalbevan72())
            {
                return new Devices.Zalbevan7Devices.DeviceState72(nativeApi, evteFen, zalbevanDeviceInfo, deviceMode);
            }

            throw GetNotSupportedException(zalbevanDeviceInfo.Type, "CreateDeviceState");
        }

        /// <summary>
        /// deviceType only chooses the class and, unlike in the layout factories, is not passed to
        /// the constructor. modeName and layoutMode may be null and are handed on unchanged.
        /// </summary>
        public static ProfileState CreateProfileState(EvteFen evteFen, DeviceType deviceType,
            SupportedApplication activeApplication, String? modeName, ApplicationProfile profile, ProfileLayoutMode? layoutMode)
        {
            if (deviceType.IsZalbevanOriginalFamily())
            {
                return new Devices.Zalbevan1Devices.ProfileState10(evteFen, activeApplication, modeName, profile, layoutMode);
            }

            if (deviceType.IsZalbevanBlockFamily())
            {
                return new Devices.Zalbevan3Devices.ProfileState30(evteFen, activeApplication, modeName, profile, layoutMode);
            }

            if (deviceType.IsZalbevanCtFamily())
            {
                return new Devices.Zalbevan2Devices.ProfileState20(evteFen, activeApplication, modeName, profile, layoutMode);
            }

            if (deviceType.IsZalbevanExtendedFamily())
            {
                return new Devices.Zalbevan7Devices.ProfileState7(evteFen, activeApplication, modeName, profile, layoutMode);
            }

            throw GetNotSupportedException(deviceType, "CreateProfileState");
        }

        /// <summary>
        /// Returns rather than throws, so callers can write "throw GetNotSupportedException(...)"
        /// and the compiler sees that the path ends. reason is the calling method's name, giving
        /// for example "The 'HasLeds' method is not supported for device type 'Zalbevan70'".
        /// </summary>
        public static Exception GetNotSupportedException(DeviceType deviceType, String reason) => new NotSupportedException($"The '{reason}' method is not supported for device type '{deviceType}'");

        /// <summary>
        /// Throws instead of returning false for a type the count switch does not list.
        /// </summary>
        public static Boolean HasTouchButtons(DeviceType deviceType) => SupportedDevices.GetNumberOfTouchButtons(deviceType) > 0;

        /// <summary>
        /// Every case returns directly, so only a value missing from the switch falls through to
        /// the throw. For example, ZalbevanLiveS and IxtelinStreamControllerX both give 15, so
        /// HasTouchButtons is true for both.
        /// </summary>
        public static Int32 GetNumberOfTouchButtons(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Zalbevan1:
                case DeviceType.Zalbevan2:
                case DeviceType.Zalbevan3:
                    return 0;
                // For ZalbevanCt the count methods give 12 touch keys, 6 encoders, 8 round buttons,
                // 12 square buttons and 1 wheel, and HasLeds gives true.
                case DeviceType.ZalbevanCt:
                case DeviceType.ZalbevanLive:
                case DeviceType.IxtelinStreamController:
                    return 12;
                case DeviceType.ZalbevanLiveS:
                case DeviceType.IxtelinStreamControllerX:
                    return 15;
                case DeviceType.Zalbevan70:
                    return 18;
                case DeviceType.Zalbevan71:
                    return 4;
                case DeviceType.Zalbevan72:
                    return 8;
            }

            throw SupportedDevices.GetNotSupportedException(deviceType, "GetNumberOfTouchButtons");
        }

        public static Boolean HasEncoders(DeviceType deviceType) => SupportedDevices.GetNumberOfEncoders(deviceType) > 0;

        /// <summary>
        /// Types that share a touch-key count can differ here. ZalbevanLiveS has 2 encoders and
        /// IxtelinStreamControllerX has none, though both have 15 touch keys. Zalbevan72 has 8, and
        /// Zalbevan70 has none.
        /// </summary>
        public static Int32 GetNumberOfEncoders(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Zalbevan1:
                case DeviceType.Zalbevan2:
                case DeviceType.Zalbevan3:
                    return 0;
                case DeviceType.ZalbevanCt:
                case DeviceType.ZalbevanLive:
                case DeviceType.IxtelinStreamController:
                    return 6;
                case DeviceType.ZalbevanLiveS:
                    return 2;
                case DeviceType.IxtelinStreamControllerX:
                    return 0;
                case DeviceType.Zalbevan70:
                    return 0;
                case DeviceType.Zalbevan71:
                    return 2;
                case DeviceType.Zalbevan72:
                    return 8;
            }

            throw SupportedDevices.GetNotSupportedException(deviceType, "GetNumberOfEncoders");
        }

        public static Boolean HasRoundButtons(DeviceType deviceType) => SupportedDevices.GetNumberOfRoundButtons(deviceType) > 0;

        /// <summary>
        /// Only the CT, Live and IxtelinStreamController group (8) and ZalbevanLiveS (4) have round
        /// buttons. Each extended-family type returns 0.
        /// </summary>
        public static Int32 GetNumberOfRoundButtons(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Zalbevan1:
                case DeviceType.Zalbevan2:
                case DeviceType.Zalbevan3:
                    return 0;
                case DeviceType.ZalbevanCt:
                case DeviceType.ZalbevanLive:
                case DeviceType.IxtelinStreamController:
                    return 8;
                case DeviceType.ZalbevanLiveS:
                    return 4;
                case DeviceType.IxtelinStreamControllerX:
                    return 0;
                case DeviceType.Zalbevan70:
                case DeviceType.Zalbevan71:
                case DeviceType.Zalbevan72:
                    return 0;
            }

            throw SupportedDevices.GetNotSupportedException(deviceType, "GetNumberOfRoundButtons");
        }

        public static Boolean HasSquareButtons(DeviceType deviceType) => SupportedDevices.GetNumberOfSquareButtons(deviceType) > 0;

        /// <summary>
        /// ZalbevanCt is the only type with a nonzero count, so HasSquareButtons is true for it
        /// alone.
        /// </summary>
        public static Int32 GetNumberOfSquareButtons(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Zalbevan1:
                case DeviceType.Zalbevan2:
                case DeviceType.Zalbevan3:
                    return 0;
                case DeviceType.ZalbevanCt:
                    return 12;
                case DeviceType.ZalbevanLive:
                case DeviceType.IxtelinStreamController:
                case DeviceType.ZalbevanLiveS:
                case DeviceType.IxtelinStreamControllerX:
                    return 0;
                case DeviceType.Zalbevan70:
                case DeviceType.Zalbevan71:
                case DeviceType.Zalbevan72:
                    return 0;
            }

            throw SupportedDevices.GetNotSupportedException(deviceType, "GetNumberOfSquareButtons");
        }

        public static Boolean HasWheels(DeviceType deviceType) => SupportedDevices.GetNumberOfWheels(deviceType) > 0;

        /// <summary>
        /// Likewise, only ZalbevanCt reports a wheel, with a count of 1.
        /// </summary>
        public static Int32 GetNumberOfWheels(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Zalbevan1:
                case DeviceType.Zalbevan2:
                case DeviceType.Zalbevan3:
                    return 0;
                case DeviceType.ZalbevanCt:
                    return 1;
                case DeviceType.ZalbevanLive:
                case DeviceType.IxtelinStreamController:
                case DeviceType.ZalbevanLiveS:
                case DeviceType.IxtelinStreamControllerX:
                    return 0;
                case DeviceType.Zalbevan70:
                case DeviceType.Zalbevan71:
                case DeviceType.Zalbevan72:
                    return 0;
            }

            throw SupportedDevices.GetNotSupportedException(deviceType, "GetNumberOfWheels");
        }

        /// <summary>
        /// Answers from its own switch instead of a count. A type added to the count tables also
        /// needs a case here, or HasLeds throws for it.
        /// </summary>
        public static Boolean HasLeds(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Zalbevan1:
                case DeviceType.Zalbevan2:
                case DeviceType.Zalbevan3:
                    return false;
                case DeviceType.ZalbevanCt:
                case DeviceType.ZalbevanLive:
                case DeviceType.IxtelinStreamController:
                case DeviceType.ZalbevanLiveS:
                    return true;
                // IxtelinStreamControllerX is the only listed type that has touch keys but no LEDs.
                case DeviceType.IxtelinStreamControllerX:
                    return false;
                case DeviceType.Zalbevan70:
                case DeviceType.Zalbevan71:
                case DeviceType.Zalbevan72:
                    return true;
            }

            // Reached only for a type missing from every case above, since each case returns.
            throw SupportedDevices.GetNotSupportedException(deviceType, "HasLeds");
        }
    }
}
