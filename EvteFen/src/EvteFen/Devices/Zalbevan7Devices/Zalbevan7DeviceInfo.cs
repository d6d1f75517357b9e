/*
 * Mutable description of one extended-family device, covering identity, firmware, image limits,
 * display and button areas, and keep-alive bounds. Zalbevan7Device accepts it only if DeviceType
 * is in the extended family, copies its identity fields into a base DeviceInfo, and traces
 * FirmwareInfo when opening.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;

    using EvteFen.CanvasDrawing;

    public class Zalbevan7DeviceInfo
    {
        public DeviceType DeviceType { get; set; }

        public String DeviceId { get; set; }

        public Int32 Pid { get; set; }

        public String DisplayName { get; set; }

        public String SerialNumber { get; set; }

        public String FirmwareVersion { get; set; }

        /// <summary>
        /// May be null; Open then skips the per-entry firmware trace.
        /// </summary>
        public Zalbevan7DeviceFirmwareInfo[] FirmwareInfo { get; set; }

        public UInt32 MaxImageFps { get; set; }

        public UInt32 MaxImageSize { get; set; }

        public CanvasArea DisplayArea { get; set; }

        public CanvasArea[] ButtonsAreas { get; set; }

        public Int32 KeepAliveTimeoutMin { get; set; }

        public Int32 KeepAliveTimeoutMax { get; set; }

        public Boolean DeviceAdopted { get; set; }

        public Int32 ImageWidth { get; set; }

        public Int32 ImageHeight { get; set; }

        public Zalbevan7DeviceInfo()
        {
        }

        /// <summary>
        /// Sets only type, id, serial number, firmware version, display name and image size. Every
        /// other property keeps its default value until assigned, including FirmwareInfo, the
        /// areas, the FPS and size limits, the keep-alive bounds and DeviceAdopted.
        /// </summary>
        public Zalbevan7DeviceInfo(DeviceType deviceType, String deviceId, String serialNumber, String firmwareVersion, String displayName, Int32 imageWidth, Int32 imageHeight)
        {
            this.DeviceType = deviceType;
            this.DeviceId = deviceId;
            this.SerialNumber = serialNumber;
            this.FirmwareVersion = firmwareVersion;
            this.DisplayName = displayName;
            this.ImageWidth = imageWidth;
            this.ImageHeight = imageHeight;
        }
    }
}
