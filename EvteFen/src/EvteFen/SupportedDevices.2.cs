/*
 * Holds the per-model facts and factories that the rest of the program looks up by DeviceType. A
 * fixed list and a model-name map decide which types count as supported and how model strings
 * convert to and from types. Four factory methods choose the profile layout, layout mode, device
 * state and profile state classes through family checks. When no check matches, they throw the
 * exception built by GetNotSupportedException. The hardware section reports per-model counts
 * through switches, and each Has method is true when its count is above zero; HasLeds keeps its
 * own switch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan2Devices;
using EvteFen.Devices.Zalbevan7Devices;

namespace EvteFen
{
    using System.Diagnostics.CodeAnalysis;

    using ProfileLayout10 = EvteFen.Devices.Zalbevan1Devices.ProfileLayout10;
    using ProfileLayoutMode10 = EvteFen.Devices.Zalbevan1Devices.ProfileLayoutMode10;
    using ProfileLayoutMode7 = EvteFen.Devices.Zalbevan7Devices.ProfileLayoutMode7;

    public static class SupportedDevices
    {
        /// <summary>
        /// Only these three types pass IsDeviceSupported. They are the same three keys as
        /// _mapDeviceTypeToModel, so the supported set and the named models line up.
        /// </summary>
        private static readonly List<DeviceType> _deviceTypes = new List<DeviceType> 
        {
            DeviceType.ZalbevanOriginal, DeviceType.IxtelinStreamControllerOriginal, DeviceType.Unknown10
        };

        /// <summary>
        /// Display names keyed by type. TryGetAvailableDeviceType reads this map in reverse by
        /// scanning its values, so if two names matched the same input, the first in enumeration
        /// order would win.
        /// </summary>
        private static readonly Dictionary<DeviceType, string> _mapDeviceTypeToModel = new Dictionary<DeviceType, string>
        {
            [DeviceType.ZalbevanOriginal] = "Zalbevan Live",
            [DeviceType.IxtelinStreamControllerOriginal] = "Ixtelin Stream Controller",
            [DeviceType.Unknown10] = "Demo Device",
        };

        /// <summary>
        /// Returns the backing list itself, not a copy, so anything added or removed through it
        /// changes what IsDeviceSupported reports.
        /// </summary>
        public static List<DeviceType> DeviceTypes => _deviceTypes;

        /// <summary>
        /// Membership test on the three-entry list. Types that have hardware tables below, such as
        /// ZalbevanCt, still return false here.
        /// </summary>
        public static Boolean IsDeviceSupported(DeviceType deviceType) => DeviceTypes.Contains(deviceType);

        /// <summary>
        /// Reverse lookup by a linear scan over the map, comparing with EqualsNoCase. For example,
        /// "Demo Device" yields Unknown10, while a name not in the map returns false with
        /// deviceType set to Unknown.
        /// </summary>
        public static Boolean TryGetAvailableDeviceType(String deviceModel, out DeviceType deviceType)
        {
            foreach (var kvp in _mapDeviceTypeToModel)
            {
                if (deviceModel.EqualsNoCase(kvp.Value))
                {
                    deviceType = kvp.Key;
                    return true;
                }
            }

            deviceType = DeviceType.Unknown;
            return false;
        }

        /// <summary>
        /// Succeeds only for the three mapped types. For any other type, Dictionary.TryGetValue
        /// leaves deviceModel null.
        /// </summary>
        public static Boolean TryGetDeviceModel(DeviceType deviceType, out String deviceModel)
            => _mapDeviceTypeToModel.TryGetValue(deviceType, out deviceModel);

        /// <summary>
        /// Falls back to the enum name, so ZalbevanCt, which has no entry, comes back as
        /// "ZalbevanCt", while ZalbevanOriginal gives "Zalbevan Live".
        /// </summary>
        public static String GetDeviceModel(DeviceType deviceType)
            => TryGetDeviceModel(deviceType, out var deviceModel) ? deviceModel : deviceType.ToString();

        // ------ Custom services ------

        public static ProfileLayout CreateProfileLayout(DeviceType deviceType, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
        {
            // The first family test that passes decides the class. A type in none of the three
            // families throws, with this method's name as the reason.
            if (deviceType.IsZalbevanOriginalFamily())
            {
                return new ProfileLayout10(deviceType, modes, profileFlags);
            }
            else if (deviceType.IsZalbevanCtFamily())
            {
                return new ProfileLayout20(deviceType, modes, profileFlags);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                return new ProfileLayout7(deviceType, modes, profileFlags);
            }
            throw GetNotSupportedException(deviceType, nameof(CreateProfileLayout));
        }

        public static ProfileLayoutMode CreateProfileLayoutMode(DeviceType deviceType, String modeName)
        {
            // Uses the same three checks in the same order as CreateProfileLayout, so any type
            // accepted by one of these factories is accepted by the other.
            if (deviceType.IsZalbevanOriginalFamily())
            {
                return new ProfileLayoutMode10(deviceType, modeName);
            }
            else if (deviceType.IsZalbevanCtFamily())
            {
                return new ProfileLayoutMode20(deviceType, modeName);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                return new ProfileLayoutMode7(deviceType, modeName);
            }
            throw GetNotSupportedException(deviceType, nameof(CreateProfileLayoutMode));
        }

        public static DeviceState CreateDeviceState(INativeApi nativeApi, EvteFen evteFen, DeviceInfo zalbevanDeviceInfo, DeviceMode deviceMode)
        {
            // Unlike the other factories, this one tests IsZalbevan70, IsZalbevan71 and
            // IsZalbevan72 one by one instead of IsZalbevanExtendedFamily, giving each its own
            // state class. A type that passes none of the five checks throws.
            if (zalbevanDeviceInfo.Type.IsZalbevanOriginalFamily())
            {
                return new EvteFen.Devices.Zalbevan1Devices.DeviceState10(nativeApi, evteFen, zalbevanDeviceInfo, deviceMode);
            }
            else if (zalbevanDeviceInfo.Type.IsZalbevanCtFamily())
            {
                return new EvteFen.Devices.Zalbevan2Devices.DeviceState20(nativeApi, evteFen, zalbevanDeviceInfo, deviceMode);
            }
            else if (zalbevanDeviceInfo.Type.IsZalbevan70())
            {
                return new DeviceState70(nativeApi, evteFen, zalbevanDeviceInfo, deviceMode);
            }
            else if (zalbevanDeviceInfo.Type.IsZalbevan71())
            {
                return new DeviceState71(nativeApi, evteFen, zalbevanDeviceInfo, deviceMode);
            }
            else if (zalbevanDeviceInfo.Type.IsZalbevan72())
            {
                return new DeviceState72(nativeApi, evteFen, zalbevanDeviceInfo, deviceMode);
            }
            throw GetNotSupportedException(zalbevanDeviceInfo.Type, nameof(CreateDeviceState));
        }

        public static ProfileState CreateProfileState(EvteFen evteFen, DeviceType deviceType, SupportedApplication activeApplication, String modeName, ApplicationProfile profile, ProfileLayoutMode layoutMode)
        {
            // deviceType only steers the choice of class here. It is not forwarded; the
            // constructors get just the application, mode name, profile and layout mode.
            if (deviceType.IsZalbevanOriginalFamily())
            {
                return new EvteFen.Devices.Zalbevan1Devices.ProfileState10(evteFen, activeApplication, modeName, profile, layoutMode);
            }
            else if (deviceType.IsZalbevanCtFamily())
            {
                return new EvteFen.Devices.Zalbevan2Devices.ProfileState20(evteFen, activeApplication, modeName, profile, layoutMode);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                return new EvteFen.Devices.Zalbevan7Devices.ProfileState7(evteFen, activeApplication, modeName, profile, layoutMode);
            }
            throw GetNotSupportedException(deviceType, nameof(CreateProfileState));
        }

        // ------ Hardware description ------

        public static Exception GetNotSupportedException(DeviceType deviceType, String reason)
        {
            // The exception is returned rather than thrown so that callers write the throw
            // themselves, which lets the compiler see that every path ends. With reason taken from
            // nameof, a failure in the wheel count reads "Reason: GetNumberOfWheels".
            return new NotSupportedException($"Not supported yet on DeviceType: {deviceType}, Reason: {reason}");
        }

        /// <summary>
        /// Because this calls the count method, it throws for the same unlisted types instead of
        /// returning false.
        /// </summary>
        public static Boolean HasTouchButtons(DeviceType deviceType)
            => GetNumberOfTouchButtons(deviceType) > 0;

        /// <summary>
        /// Touch key counts per model. For example, ZalbevanLive has 12 touch keys, 6 dials and 8
        /// round buttons, and no square buttons or wheels.
        /// </summary>
        public static Int32 GetNumberOfTouchButtons(DeviceType deviceType)
        {
            // Types sharing case labels share a count. For example, ZalbevanLive and
            // IxtelinStreamController both give 12, while both original models give 0, so
            // HasTouchButtons is false for them.
            switch (deviceType)
            {
                case DeviceType.ZalbevanOriginal:
                case DeviceType.IxtelinStreamControllerOriginal:
                    return 0;
                case DeviceType.ZalbevanCt:
                case DeviceType.ZalbevanLive:
                case DeviceType.IxtelinStreamController:
                    return 12;
                case DeviceType.ZalbevanLiveS:
                case DeviceType.IxtelinStreamControllerX:
                    return 15;
                case DeviceType.Zalbevan70:
                    return 9;
                case DeviceType.Zalbevan71:
                    return 4;
                case DeviceType.Zalbevan72:
                    return 8;
                // Any type without a label, such as Unknown or Unknown10, lands here and throws
                // instead of reporting zero.
                default:
                    throw GetNotSupportedException(deviceType, nameof(GetNumberOfTouchButtons));
            }
        }

        public static Boolean HasEncoders(DeviceType deviceType)
            => GetNumberOfEncoders(deviceType) > 0;

        /// <summary>
        /// Counts rotary encoders (dials). IxtelinStreamControllerX reports 0 here even though it
        /// shares the 15-key layout with ZalbevanLiveS, which has 2.
        /// </summary>
        public static Int32 GetNumberOfEncoders(DeviceType deviceType)
        {
            // Zalbevan72 reports 8 encoders, the most of any listed model, while Zalbevan70
            // reports none, so HasEncoders is false for it despite its 9 touch keys.
            switch (deviceType)
            {
                case DeviceType.ZalbevanOriginal:
                case DeviceType.IxtelinStreamControllerOriginal:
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
                default:
                    throw GetNotSupportedException(deviceType, nameof(GetNumberOfEncoders));
            }
        }

        public static Boolean HasRoundButtons(DeviceType deviceType)
            => GetNumberOfRoundButtons(deviceType) > 0;

        public static Int32 GetNumberOfRoundButtons(DeviceType deviceType)
        {
            // Only ZalbevanCt, ZalbevanLive and IxtelinStreamController (8 each) and ZalbevanLiveS
            // (4) have round buttons. Zalbevan70, Zalbevan71 and Zalbevan72 all report 0.
            switch (deviceType)
            {
                case DeviceType.ZalbevanOriginal:
                case DeviceType.IxtelinStreamControllerOriginal:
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
                default:
                    throw GetNotSupportedException(deviceType, nameof(GetNumberOfRoundButtons));
            }
        }

        public static Boolean HasSquareButtons(DeviceType deviceType)
            => GetNumberOfSquareButtons(deviceType) > 0;

        /// <summary>
        /// Only ZalbevanCt has square buttons, and they match its 12 touch keys in number.
        /// </summary>
        public static Int32 GetNumberOfSquareButtons(DeviceType deviceType)
        {
            // Every known type other than ZalbevanCt is listed with 0, so HasSquareButtons answers
            // false for them instead of throwing.
            switch (deviceType)
            {
                case DeviceType.ZalbevanOriginal:
                case DeviceType.IxtelinStreamControllerOriginal:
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
                default:
                    throw GetNotSupportedException(deviceType, nameof(GetNumberOfSquareButtons));
            }
        }

        public static Boolean HasWheels(DeviceType deviceType)
            => GetNumberOfWheels(deviceType) > 0;

        /// <summary>
        /// ZalbevanCt is the only model with a wheel.
        /// </summary>
        public static Int32 GetNumberOfWheels(DeviceType deviceType)
        {
            // Listing the zero cases keeps HasWheels false, rather than throwing, for every known
            // type other than ZalbevanCt.
            switch (deviceType)
            {
                case DeviceType.ZalbevanOriginal:
                case DeviceType.IxtelinStreamControllerOriginal:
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
                default:
                    throw GetNotSupportedException(deviceType, nameof(GetNumberOfWheels));
            }
        }

        public static Boolean HasLeds(DeviceType deviceType)
        {
            // Answers from its own switch rather than from a count, so it does not track the other
            // tables. For example, Zalbevan70, Zalbevan71 and Zalbevan72 report lights although
            // they have no round or square buttons.
            switch (deviceType)
            {
                case DeviceType.ZalbevanCt:
                case DeviceType.ZalbevanLive:
                case DeviceType.IxtelinStreamController:
                case DeviceType.ZalbevanLiveS:
                    return true;
                case DeviceType.ZalbevanOriginal:
                case DeviceType.IxtelinStreamControllerOriginal:
                // IxtelinStreamControllerX has no lights, unlike ZalbevanLiveS, which otherwise
                // resembles it.
                case DeviceType.IxtelinStreamControllerX:
                    return false;
                case DeviceType.Zalbevan70:
                case DeviceType.Zalbevan71:
                case DeviceType.Zalbevan72:
                    return true;
                // Unlisted types throw here too, so HasLeds gives no default answer for Unknown or
                // Unknown10.
                default:
                    throw GetNotSupportedException(deviceType, nameof(HasLeds));
            }
        }
    }
}
