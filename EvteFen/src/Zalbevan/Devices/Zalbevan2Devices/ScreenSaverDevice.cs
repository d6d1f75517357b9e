/*
 * Narrows a Zalbevan2Device to the operations screen savers need: clearing, drawing to the
 * rectangular or round display, and setting LED colours by index.
 */
namespace Zalbevan.Devices.Zalbevan2Devices {
    using System;
    using global::EvteFen;
    using global::EvteFen.Devices.Zalbevan2Devices;

    public class ScreenSaverDevice
    {
        private readonly Zalbevan2Device _device;
        private readonly DeviceState _deviceState;

        public ScreenSaverDevice(Zalbevan2Device device, DeviceState deviceState)
        {
            this._device = device;
            this._deviceState = deviceState;
        }
        public void ClearDevice() => this._device.ClearDevice();

        public void DrawRectangularDisplay(BitmapImage bitmapImage) => this._device.DrawDisplay(Zalbevan2DeviceDisplayType.Rectangular, bitmapImage, false);

        /// <summary>
        /// A round display is taken to exist exactly when the device has a wheel; DrawRoundDisplay
        /// does nothing otherwise.
        /// </summary>
        public Boolean HasRoundDisplay => this._device.HasWheel;

        public void DrawRoundDisplay(BitmapImage bitmapImage)
        {
            if (this.HasRoundDisplay)
            {
                this._device.DrawDisplay(Zalbevan2DeviceDisplayType.Round, bitmapImage, false);
            }
        }

        public Int32 GetLedCount()
        {
            var rgbSender = this._device.CreateRgbSender();

            // The LED range is inclusive, so First 3 and Last 7 give 5 LEDs.
            return (Int32)rgbSender.Last - (Int32)rgbSender.First + 1;
        }
        /// <summary>
        /// LED indexes are offsets from the Logo control code, so index 0 addresses Logo itself.
        /// </summary>
        public void SetLedColor(Int32 ledIndex, UInt32 rgbColor) => this._device.SetRgb(Zalbevan2DeviceControlCode.Logo + ledIndex, rgbColor);
        public void SetLedColor(Int32 ledIndex, Byte r, Byte g, Byte b) => this._device.SetRgb(Zalbevan2DeviceControlCode.Logo + ledIndex, r, g, b);
    }
}
