/*
 * Builds telemetry events for the two device families, either returning them (Create) or creating
 * and tracking them at once (Track), with every failure logged rather than thrown. Each event
 * starts from the telemetry enabled flag, category and id. Events for the second family also get a
 * branded device type and a SHA-256 hash of the serial number. Other helpers give the same hash
 * format, a user id that depends on consent, and error details stored as a JSON object under
 * "exception".
 */
namespace Zalbevan
{
    using System;
    using System.Security.Cryptography;
    using EvteFen;
    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using Newtonsoft.Json.Linq;

    public static class ScarifDeviceTelemetryExtensions
    {
        public static void TrackDeviceEvent(this ScarifTelemetry scarifTelemetry, ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId, Zalbevan1Device device)
        {
            try
            {
                // Exceptions from Track are caught here too, so tracking never throws to the
                // caller.
                ScarifDeviceTelemetryExtensions.CreateDeviceEvent(scarifTelemetry, telemetryEventCategory, telemetryEventId, device)?.Track();
            }
            catch (Exception e)
            {
                Tracer.Error(e, "TrackDeviceEvent failed");
            }
        }

        public static ScarifTelemetryEvent CreateDeviceEvent(this ScarifTelemetry scarifTelemetry, ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId, Zalbevan1Device device)
        {
            try
            {
                // For this device family the event carries only the enabled flag, category and id;
                // no device properties are added.
                return CreateDeviceInfoEvent(scarifTelemetry, telemetryEventCategory, telemetryEventId, device);
            }
            catch (Exception e)
            {
                Tracer.Error(e, "CreateDeviceEvent failed");
                // A failure still yields a non-null, default-constructed event.
                return new ScarifTelemetryEvent();
            }
        }

        public static void TrackDeviceEvent(this ScarifTelemetry scarifTelemetry, ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId, Zalbevan2Device device)
        {
            try
            {
                ScarifDeviceTelemetryExtensions.CreateDeviceEvent(scarifTelemetry, telemetryEventCategory, telemetryEventId, device)?.Track();
            }
            catch (Exception e)
            {
                Tracer.Error(e, "TrackDeviceEvent failed");
            }
        }

        public static ScarifTelemetryEvent CreateDeviceEvent(this ScarifTelemetry scarifTelemetry, ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId, Zalbevan2Device device)
        {
            try
            {
                var telemetryEvent = CreateDeviceInfoEvent(scarifTelemetry, telemetryEventCategory, telemetryEventId, device);
                // Both Live subtypes report "Zalbevan-Live"; every other subtype reports
                // "CreativeRemote".
                telemetryEvent.AddProperty("deviceTypeBranded", device.SubType == DeviceSubType.ZalbevanLive || device.SubType == DeviceSubType.ZalbevanLiveS ? "Zalbevan-Live" : "CreativeRemote");
                // The hash is upper-case hex with the dashes removed: bytes AB CD become "AB-CD"
                // and then "ABCD", which gives 64 characters for SHA-256. A null serial number
                // makes ComputeHash throw, so the empty event below is returned.
                using (var sha256Hash = SHA256.Create())
                {
                    var hash = sha256Hash.ComputeHash(device.SerialNumber);
                    telemetryEvent.AddProperty("serialNumberHash", BitConverter.ToString(hash).Replace("-", ""));
                }
                return telemetryEvent;
            }
            catch (Exception e)
            {
                Tracer.Error(e, "CreateDeviceEvent failed");
                return new ScarifTelemetryEvent();
            }
        }

        private static ScarifTelemetryEvent CreateDeviceInfoEvent(this ScarifTelemetry scarifTelemetry, ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId, DeviceInfo deviceInfo)
        {
            return new ScarifTelemetryEvent(scarifTelemetry.IsEnabled, telemetryEventCategory, telemetryEventId);
        }

        /// <summary>
        /// Uses the same format as the "serialNumberHash" property, so the values can be compared
        /// directly.
        /// </summary>
        public static String GetSerialNumberHash(this ScarifTelemetry scarifTelemetry, Byte[] serialNumber)
        {
            using (var sha256Hash = SHA256.Create())
            {
                var hash = sha256Hash.ComputeHash(serialNumber);
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        public static String GetMcuIdString(this ScarifTelemetry scarifTelemetry, Zalbevan2Device device) => device.McuIdString;

        public static String GetUserIdString(this ScarifTelemetry scarifTelemetry, EvteFen evteFen)
        {
            // Without consent the literal "deleted" is returned; with consent but no user info the
            // result is null.
            return scarifTelemetry.PersonalDataConsent ? evteFen.CloudManager.UserInfo?.Id : "deleted";
        }

        public static void AddErrorDetail(this ScarifTelemetryObject scarifTelemetryEvent, ZalbevanErrorCodes errorCode, String errorMessage) =>
            AddErrorDetail(scarifTelemetryEvent, (Int32)errorCode, errorMessage);

        public static void AddErrorDetail(this ScarifTelemetryObject scarifTelemetryEvent, Int32 errorNumber, String errorMessage)
        {
            // Builds a JSON object such as {"errno":5,"message":""}; a null message becomes an
            // empty string.
            dynamic errorDetail = new JObject();
            errorDetail.errno = errorNumber;
            errorDetail.message = errorMessage ?? "";
            scarifTelemetryEvent.AddProperty("exception", errorDetail);
        }
    }
}
