/*
 * Device subtypes kept as small integer codes; NotSet, Unknown and Undefined all share 255, so
 * they compare equal.
 */
namespace EvteFen.Devices.Zalbevan1Devices
{
    public enum Zalbevan1DeviceSubType
    {
        LDP = 80,
        LDX = 88,
        LDC = 67,
        NotSet = 255,
        Unknown = NotSet,
        Undefined = NotSet,
        Smart = 83,
        MCC = 77,
        Prototype = 84,
    }
}
