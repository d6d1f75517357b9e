namespace EvteFen
{
    using System;

    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan2Devices;

    using Zalbevan;

    public partial class ZalbevanWebSocketServer
    {
        public partial class WizardDeviceButtonEventModel
        {
            /// <summary>
            /// A button event of the setup wizard: which button, whether it is down now, whether
            /// it was held long, and for how long.
            /// </summary>
            public WizardDeviceButtonEventModel(DeviceButtonEventArgs eventArgs)
            {
                this.DeviceId = eventArgs.DeviceId;
                this.ControlId = eventArgs.ControlId;
                this.IsPressed = eventArgs.EventType.IsButtonPressed();
                this.IsLongPress = eventArgs.EventType.IsLongPress();
                this.PressDuration = eventArgs.PressDuration;
            }
        }

        public partial class ZalbevanDeviceInfo2Model
        {
            /// <summary>
            /// A connected console of the second family with what it offers and how it is set.
            /// </summary>
            public ZalbevanDeviceInfo2Model(Zalbevan2Device device) : base(device)
            {
                this.McuId = device.McuIdString;
                this.BluetoothAvailable = device.IsBluetoothAvailable;
                this.BluetoothEnabled = device.IsBluetoothEnabled();
                this.IsBluetoothConnection = device.IsBluetoothConnection;
                this.FlashDriveAvailable = device.IsFlashDriveAvailable;
                this.FlashDriveEnabled = device.IsFlashDriveEnabled();
                this.MidiAvailable = device.IsMidiAvailable;
                this.MidiEnabled = device.IsMidiEnabled();
                this.BacklightLevel = device.GetBacklightLevel();
                this.VibrationWaveformIndex = device.GetVibraWaveformIndex();
            }
        }
    }
}
