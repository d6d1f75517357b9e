/*
 * Wraps a device whose descriptive details are fixed at construction. Open and Close call virtual
 * hooks that subclasses override, log any exception from them and report it as false. Callers feed
 * button, encoder and redraw notifications in through the three On...Received/Requested methods,
 * which republish them as events. Dispose closes the device at most once.
 */
using System;
using EvteFen.Devices;
using Zalbevan;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class Zalbevan3Device : DeviceInfo, IDisposable
    {
        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;
        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;
        public event EventHandler<DeviceRedrawRequestedEventArgs> DeviceRedrawRequested;
        /// <summary>
        /// Set on the first Dispose so that later Dispose calls do not call Close again; Open and
        /// Close do not check it.
        /// </summary>
        private bool _disposed = false;

        public Zalbevan3Device(DeviceType deviceType, string deviceId, string deviceModel, string firmwareVersion, string serialNumber) : base(deviceType, deviceId, deviceModel, firmwareVersion, new Version(), null, serialNumber)
        {
        }

        #region METHODS

        public bool Open()
        {
            try
            {
                // An exception thrown by an override is logged as a warning and turned into false,
                // so callers only need to check the return value.
                return OnOpen();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{Type}: Error opening device with ID: {DeviceId}");
                return false;
            }
        }

        protected virtual bool OnOpen()
        {
            return true;
        }

        public bool Close()
        {
            try
            {
                return OnClose();
            }
            catch (Exception ex)
            {
                // Close failures are logged at error level, while Open failures are logged as
                // warnings.
                Tracer.Error(ex, $"{Type}: Error closing device with ID: {DeviceId}");
                return false;
            }
        }

        protected virtual bool OnClose()
        {
            return true;
        }

        public void OnButtonEventReceived(DeviceButtonEventArgs e)
        {
            // Handlers run synchronously on the caller's thread; with no subscribers the event
            // args are dropped.
            ButtonEvent?.Invoke(this, e);
        }

        public void OnEncoderEventReceived(DeviceEncoderEventArgs e)
        {
            EncoderEvent?.Invoke(this, e);
        }

        public void OnDeviceRedrawRequested(DeviceRedrawRequestedEventArgs e)
        {
            DeviceRedrawRequested?.Invoke(this, e);
        }

        #endregion

        #region DISPOSE

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Close();
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            // Dispose closes the device through the virtual OnClose, so subclass cleanup can go
            // there or in an override of Dispose(bool).
            Dispose(true);
        }
        #endregion
    }
}
