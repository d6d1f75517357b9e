/*
 * Extension methods that read device message parameters under fixed resource keys, each through a
 * required-parameter getter of ZalbevanMessageBase. GetControlId also turns the wrapper's 1-based
 * control index into a 0-based one, for example 5 becomes 4.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    public static class ExtendedDevicesMessageHandlerExtensions1
    {
        public static string GetDeviceId(this ZalbevanMessageBase zalbevanMessageBase)
        {
            return zalbevanMessageBase.GetRequiredParameterString(StringResources.Lookup(89382));
        }

        public static int GetControlId(this ZalbevanMessageBase zalbevanMessageBase)
        {
            // In .NET Plugin API the index starts at 0. In the wrapper
            // the index starts at 1.
            return zalbevanMessageBase.GetRequiredParameterInt32(StringResources.Lookup(89536)) - 1;
        }

        public static int GetClicks(this ZalbevanMessageBase zalbevanMessageBase)
        {
            return zalbevanMessageBase.GetRequiredParameterInt32(StringResources.Lookup(89558));
        }

        public static int GetBrightness(this ZalbevanMessageBase zalbevanMessageBase)
        {
            return zalbevanMessageBase.GetRequiredParameterInt32(StringResources.Lookup(89662));
        }
    }
}
