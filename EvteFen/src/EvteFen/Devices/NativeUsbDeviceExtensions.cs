/*
 * Classifies a NativeUsbDevice by comparing its Vid and Pid with fixed constants.
 * IsZalbevan2Device works by exclusion: any device with the vendor id that is not in the
 * IsZalbevan1Device Pid list qualifies, so Vid 0x2EC2 with Pid 0x0003 counts. IsIxtelinDeckDevice
 * gives the same answer as IsRazerDeckDevice.
 */
using System;
using System.Linq;

namespace EvteFen.Devices
{
	public static class NativeUsbDeviceExtensions
	{
		public static Boolean IsZalbevanDevice(this NativeUsbDevice nativeUsbDevice) => nativeUsbDevice.Vid == 0x2EC2;

		public static Boolean IsZalbevan1Device(this NativeUsbDevice nativeUsbDevice) => nativeUsbDevice.IsZalbevanDevice() && nativeUsbDevice.PidIsOneOf(0x0001, 0x0002);

		private static Boolean IsRazerDevice(this NativeUsbDevice device) => device.Vid == 0x1532;

		public static Boolean IsRazerDeckDevice(this NativeUsbDevice nativeUsbDevice) => nativeUsbDevice.IsRazerDevice() && nativeUsbDevice.PidIsOneOf(0x0D06, 0x0D09);

		/// <summary>
		/// The touch consoles: the vendor's serial devices other than the MIDI consoles.
		/// </summary>
		public static Boolean IsZalbevan2Device(this NativeUsbDevice nativeUsbDevice) => nativeUsbDevice.IsZalbevanDevice() && !nativeUsbDevice.IsZalbevan1Device();

		public static Boolean IsIxtelinDeckDevice(this NativeUsbDevice nativeUsbDevice) => nativeUsbDevice.IsRazerDeckDevice();

		/// <summary>
		/// Linear Contains over the params array; every caller here passes literal Pids, so the
		/// list is never empty.
		/// </summary>
		private static Boolean PidIsOneOf(this NativeUsbDevice device, params Int32[] pids)
		{
			ArrayExtensions.CheckNullOrEmptyArgument(pids, nameof(pids));
			return pids.Contains(device.Pid);
		}
	}
}
