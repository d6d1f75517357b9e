/*
 * Builds and sends telemetry events that describe devices of two families, and supplies helpers
 * for hashed serial numbers, user-id redaction and error details. Each Track method creates its
 * event through the matching Create method and calls Track on it, logging any exception instead of
 * throwing. The Create methods start from a base event holding only the telemetry-enabled flag,
 * the category and the id. On failure they log and return a default-constructed event, so callers
 * still receive an object. Second-family devices also get a color property, and their serial
 * number goes in only as a SHA-256 hex hash.
 */
namespace Zalbevan
{
    using System;
    using System.Security.Cryptography;
    using global::EvteFen;
    using global::EvteFen.Devices.Zalbevan1Devices;
    using global::EvteFen.Devices.Zalbevan2Devices;

    using Newtonsoft.Json.Linq;


    public static class ScarifDeviceTelemetryExtensions
    {
        public static void TrackDeviceEvent(this ScarifTelemetry scarifTelemetry,
                                            ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId,
                                            Zalbevan1Device device)
        {
            try
            {
                // The null-conditional call skips tracking when no event comes back.
                scarifTelemetry.CreateDeviceEvent(telemetryEventCategory, telemetryEventId, device)?.Track();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(ScarifDeviceTelemetryExtensions)}.{nameof(TrackDeviceEvent)}(); Exception occurred");
            }
        }

        public static ScarifTelemetryEvent CreateDeviceEvent(this ScarifTelemetry scarifTelemetry,
                                            ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId,
                                            Zalbevan1Device device)
        {          
            try
            {
                return scarifTelemetry.CreateDeviceInfoEvent(telemetryEventCategory, telemetryEventId, device);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(ScarifDeviceTelemetryExtensions)}.{nameof(TrackDeviceEvent)}(); Exception occurred");
                // A default-constructed event is returned instead of null, so callers can keep
                // adding properties.
                return new ScarifTelemetryEvent();
            }
        }

        public static void TrackDeviceEvent(this ScarifTelemetry scarifTelemetry,
                                            ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId,
                                            Zalbevan2Device device)
        {
            try
            {
                scarifTelemetry.CreateDeviceEvent(telemetryEventCategory, telemetryEventId, device)?.Track();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(ScarifDeviceTelemetryExtensions)}.{nameof(TrackDeviceEvent)}(); Exception occurred");
            }
        }

        public static ScarifTelemetryEvent CreateDeviceEvent(this ScarifTelemetry scarifTelemetry,
                                            ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId,
                                            Zalbevan2Device device)
        {
            try
            {
                var telemetryEvent = scarifTelemetry.CreateDeviceInfoEvent(telemetryEventCategory, telemetryEventId, device);
                // ZalbevanLive and ZalbevanLiveS report "Black". Every other subtype reports
                // "White".
                telemetryEvent.AddProperty("Scarif_DeviceColor", device.SubType == Zalbevan2DeviceSubType.ZalbevanLive || device.SubType == Zalbevan2DeviceSubType.ZalbevanLiveS ? "Black" : "White");

                // The hasher is disposed when the method returns, whether it succeeds or throws.
                using var sha256 = SHA256.Create();
                // A null serial number makes ComputeHash throw, and the catch below then returns
                // the fallback event.
                var hash = sha256.ComputeHash(device.SerialNumber);
                // BitConverter gives pairs such as "3F-A0-…", and removing the dashes leaves 64
                // uppercase hex characters for the 32-byte hash.
                telemetryEvent.AddProperty("Scarif_DeviceSerialNumSha256", BitConverter.ToString(hash).Replace("-", ""));
                return telemetryEvent;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(ScarifDeviceTelemetryExtensions)}.{nameof(TrackDeviceEvent)}(); Exception occurred");
                return new ScarifTelemetryEvent();
            }
        }

        /// <summary>
        /// The device argument is not read here, so both device families share the same base
        /// fields.
        /// </summary>
        private static ScarifTelemetryEvent CreateDeviceInfoEvent(this ScarifTelemetry scarifTelemetry,
                                            ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId,
                                            DeviceInfo device) => new ScarifTelemetryEvent(scarifTelemetry.IsEnabled, telemetryEventCategory, telemetryEventId);

        public static String GetSerialNumberHash(this ScarifTelemetry scarifTelemetry,
                                                 Byte[] serialNumber)
        {
            // Unlike the event builder, this method has no catch, so a null serial number
            // propagates as an exception.
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(serialNumber);
            return BitConverter.ToString(hash).Replace("-", "");
        }

        public static String GetMcuIdString(this ScarifTelemetry scarifTelemetry, Zalbevan2Device device)
        {
            return device.McuIdString;
        }

        public static String GetUserIdString(this ScarifTelemetry scarifTelemetry, EvteFen evteFen)
        {
            // Without consent the result is the literal "[Redacted]"; with consent but no user
            // info it is null.
            return scarifTelemetry.PersonalDataConsent ? evteFen.CloudManager.UserInfo?.Id : "[Redacted]";
        }

        /// <summary>
        /// The enum is cast to its integer value, so both overloads store the same number format.
        /// </summary>
        public static void AddErrorDetail(this ScarifTelemetryObject scarifTelemetryEvent, ZalbevanErrorCodes errorCode, String errorMessage) => scarifTelemetryEvent.AddErrorDetail((Int32)errorCode, errorMessage);

        public static void AddErrorDetail(this ScarifTelemetryObject scarifTelemetryEvent, Int32 errorNumber, String errorMessage)
        {
            // The result is a JSON object such as {"ErrorNumber": 5, "ErrorMessage": "…"}; a null
            // message is stored as an empty string.
            dynamic properties = new JObject();
            properties.ErrorNumber = errorNumber;
            properties.ErrorMessage = errorMessage ?? "";
            scarifTelemetryEvent.AddProperty("Scarif_ErrorDetail", properties);
        }
    }
}
