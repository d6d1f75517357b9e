/*
 * Decides from a device id string whether a serial device is supported. Because && binds tighter
 * than ||, any id containing VID_2EC2 matches, while an id containing VID_1532 matches only if it
 * also contains PID_0D06 or PID_0D09.
 */
using System;

namespace EvteFen.Devices
{
	public static class SerialDeviceFilter
	{
		private const String ZalbevanVid = "VID_2EC2";

		internal const String RazerVidKey = "VID_1532";

		internal const String Pid0D06Key = "PID_0D06";

		internal const String Pid0D09Key = "PID_0D09";

		internal const Int32 FirstDevicePid = 0x1532;

		internal const Int32 SecondDevicePid = 0x0D06;

		internal const Int32 ThirdDevicePid = 0x0D09;

		public static Boolean IsSupportedSerialDevice(String deviceId) => deviceId.ContainsNoCase("VID_2EC2") || deviceId.ContainsNoCase("VID_1532") && (deviceId.ContainsNoCase("PID_0D06") || deviceId.ContainsNoCase("PID_0D09"));
	}
}
