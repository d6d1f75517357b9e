/*
 * Extension methods classify a NativeUsbDevice by its vendor id (Vid) and product id (Pid), and
 * every id they compare against is read from EmbeddedData. A vendor check compares Vid with a
 * single stored value. A model check first requires the vendor match, then builds an array of
 * accepted product ids and hands it to PidIsOneOf, which tests Pid for membership.
 */
namespace EvteFen.Devices
{
    using System;

    public static class NativeUsbDeviceExtensions
    {
        public static bool IsZalbevanDevice(this NativeUsbDevice nativeUsbDevice)
        {
            return EmbeddedData.GetInt(209) == nativeUsbDevice.Vid;
        }

        public static bool IsZalbevan1Device(this NativeUsbDevice nativeUsbDevice)
        {
            if (nativeUsbDevice.IsZalbevanDevice())
            {
                // The array length comes from EmbeddedData.GetInt(9), and two slots are filled, at
                // indexes GetInt(0) and GetInt(1). Any other slots keep the default 0 and still
                // take part in the Pid match.
                var pids = new int[EmbeddedData.GetInt(9)];
                pids[EmbeddedData.GetInt(0)] = EmbeddedData.GetInt(1);
                pids[EmbeddedData.GetInt(1)] = EmbeddedData.GetInt(9);
                return nativeUsbDevice.PidIsOneOf(pids);
            }

            // When the vendor does not match, Pid is not examined and the result is
            // EmbeddedData.GetInt(0) compared with zero.
            return EmbeddedData.GetInt(0) != 0;
        }

        private static bool IsIxtelinDevice(this NativeUsbDevice nativeUsbDevice)
        {
            return EmbeddedData.GetInt(211) == nativeUsbDevice.Vid;
        }

        public static bool IsIxtelinDeckDevice(this NativeUsbDevice nativeUsbDevice)
        {
            if (nativeUsbDevice.IsIxtelinDevice())
            {
                var pids = new int[EmbeddedData.GetInt(9)];
                pids[EmbeddedData.GetInt(0)] = EmbeddedData.GetInt(212);
                pids[EmbeddedData.GetInt(1)] = EmbeddedData.GetInt(213);
                return nativeUsbDevice.PidIsOneOf(pids);
            }

            return EmbeddedData.GetInt(0) != 0;
        }

        private static bool PidIsOneOf(this NativeUsbDevice nativeUsbDevice, params int[] pids)
        {
            // A null or empty pids array is rejected through CheckNullOrEmptyArgument before the
            // search. Contains then scans the span linearly for an equal value.
            ArrayExtensions.CheckNullOrEmptyArgument<int>(pids, StringResources.GetString2(93602));
            return new ReadOnlySpan<int>(pids).Contains(nativeUsbDevice.Pid);
        }
    }
}
