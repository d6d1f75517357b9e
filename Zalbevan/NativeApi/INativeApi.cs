namespace Zalbevan
{
    using Zalbevan.Midi;

    /// <summary>
    /// The operating system as the service sees it: every native object the service and its
    /// components use comes from here (on macOS, BeldaZo's NativeAppMac).
    /// </summary>
    public interface INativeApi
    {
        void Start();

        void Stop();

        INativeMethods GetNativeMethods();

        INativeGui GetNativeGui();

        INativeService GetNativeService();

        INativeSystemEvents GetNativeSystemEvents();

        INativeProcessEvents GetNativeProcessEvents();

        INativeKeyboard GetNativeKeyboard();

        INativeUsbEvents GetNativeUsbEvents();

        /// <summary>Null where the platform has no Bluetooth layer.</summary>
        INativeBluetooth GetNativeBluetooth();

        IZalbevanMidiDevices GetZalbevanMidiDevices();

        IMidiDevice GetMidiDevice();

        INativeOverlay GetNativeOverlay();

        INativeBlock GetNativeBlock();

        INativeSoundPlayer CreateNativeSoundPlayer();
    }
}
