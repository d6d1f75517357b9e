/*
 * Exposes connected devices to WebSocket clients. It lists the devices, pushes a DeviceListChanged
 * event whenever one connects or disconnects, and sets or resets owner-drawn LED colors. Start
 * subscribes to the device manager's connect and disconnect events, and Stop removes those same
 * handlers, so the two are meant to be paired. LED requests find the device through the required
 * DeviceId parameter and act only when it is in normal mode.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using Zalbevan;
    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using WebSocketSharp.Server;

    public class DeviceControlMessageHandler : WebSocketMultiServerMessageHandler
    {
        public DeviceControlMessageHandler(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
        }

        public override Boolean Start()
        {
            // Each call adds the handlers again, so calling Start twice without Stop would send
            // every change event twice.
            this.EvteFen.EvteFen2.DeviceManager.DeviceConnected += this.OnDeviceConnected;
            this.EvteFen.EvteFen2.DeviceManager.DeviceDisconnected += this.OnDeviceDisconnected;
            return true;
        }

        public override Boolean Stop()
        {
            this.EvteFen.EvteFen2.DeviceManager.DeviceConnected -= this.OnDeviceConnected;
            this.EvteFen.EvteFen2.DeviceManager.DeviceDisconnected -= this.OnDeviceDisconnected;
            return true;
        }

        private Object GetDeviceList(DuplexWebSocketRequest request)
        {
            var devices = this.EvteFen.EvteFen2.DeviceManager.GetDevices();
            var deviceList = new List<DeviceInfo>();
            // Each device is reduced to a DeviceInfo, so the reply carries only its name, display
            // name, serial number and LED count. No devices gives an empty list.
            for (var i = 0; i < devices.Length; i++)
            {
                var device = devices[i];
                deviceList.Add(new DeviceInfo(device));
            }
            return deviceList;
        }

        private void OnDeviceConnected(Object sender, DeviceConnectedEventArgs e) => this.SendDeviceListChangedEvent(e);

        private void OnDeviceDisconnected(Object sender, DeviceDisconnectedEventArgs e) => this.SendDeviceListChangedEvent(e);

        /// <summary>
        /// The connect or disconnect arguments are dropped and the event carries null data, so
        /// clients learn only that the list changed, not which device.
        /// </summary>
        private void SendDeviceListChangedEvent(DeviceEventArgs e) => this.SendEvent("DeviceListChanged", null);

        private Object SetLedColors(DuplexWebSocketRequest request)
        {
            if (this.TryGetNormalDeviceState(request, out var deviceState))
            {
                // The request data is read as an array of UInt32 colors and handed to the device
                // state unchanged.
                var ledColors = request.GetDataAsArray<UInt32>();
                deviceState.SetOwnerDrawLedColors(ledColors);
                return true;
            }
            return false;
        }

        private Object ResetLedColors(DuplexWebSocketRequest request)
        {
            if (this.TryGetNormalDeviceState(request, out var deviceState))
            {
                deviceState.ResetOwnerDrawLedColors();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only a device outside normal mode yields false, after a warning is traced and the out
        /// value is set to null. An unknown DeviceId throws from GetDeviceState instead.
        /// </summary>
        private Boolean TryGetNormalDeviceState(DuplexWebSocketRequest request, out DeviceState20 deviceState)
        {
            deviceState = this.GetDeviceState(request);
            if (!deviceState.DeviceMode.IsNormalMode())
            {
                Tracer.Warning($"DeviceId {deviceState.DeviceInfo.DeviceId} must be in Normal mode to set LED colors.  It is currently in {deviceState.DeviceMode}.");
                deviceState = null;
                return false;
            }
            return true;
        }

        private DeviceState20 GetDeviceState(DuplexWebSocketRequest request)
        {
            var deviceId = request.GetRequiredParameterString("DeviceId");
            // The pattern fails both when no state exists and when the state is not a
            // DeviceState20, and both cases throw the same InvalidOperation error.
            if (!(this.EvteFen.StateManager.GetDeviceState(deviceId) is DeviceState20 deviceState))
            {
                throw new ZalbevanException("Device with specified DeviceId does not exist", ZalbevanErrorCodes.InvalidOperation, null);
            }
            return deviceState;
        }

        private class DeviceInfo
        {
            public String Name { get; set; }

            public String DisplayName { get; set; }

            public String SerialNumber { get; set; }

            public Int32 NumberOfLeds { get; set; }

            public DeviceInfo(Zalbevan2Device device)
            {
                this.Name = device.DeviceId;
                this.DisplayName = device.Type.GetDisplayName();
                this.SerialNumber = device.SerialNumberString;
                // The LED count comes from the Count of a newly created RGB sender for the device.
                this.NumberOfLeds = device.CreateRgbSender().Count;
            }
        }
    }
}
