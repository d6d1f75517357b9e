/*
 * Offers brightness steps and AppleScript execution through one NativeMethodsMac built from the
 * given INativeGui; brightness changes are sent as multimedia key events of the matching
 * NX_KEYTYPE.
 */
using static BeldaZo.Native.NativeMethodsMac;

namespace NativeMac.Native
{
	using Zalbevan;

	public class SystemFeatures
	{
		private readonly BeldaZo.Native.NativeMethodsMac _nativeMethodsMac;

		public SystemFeatures(INativeGui nativeGui)
		{
			this._nativeMethodsMac = new BeldaZo.Native.NativeMethodsMac(nativeGui);
		}

		public void BrightnessDown()
		{
			this._nativeMethodsMac.SendMultimediaKey(NX_KEYTYPE.NX_KEYTYPE_BRIGHTNESS_DOWN);
		}

		public void BrightnessUp()
		{
			this._nativeMethodsMac.SendMultimediaKey(NX_KEYTYPE.NX_KEYTYPE_BRIGHTNESS_UP);
		}

		[System.Obsolete]
		public void RunAppleScript(string script)
		{
			this._nativeMethodsMac.RunAppleScript(script);
		}
	}
}
