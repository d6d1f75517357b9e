namespace EvteFen
{
    using System;

    using Zalbevan;

    public partial class ScarifTelemetrySender
    {
        public const String TelemetryBaseUrlVariable = "ZALBEVAN_TELEMETRY_BASE_URL";

        /// <summary>
        /// The telemetry receiver that stands for the named server: the setting "TelemetryBaseUrl" (section
        /// "Service"), else $ZALBEVAN_TELEMETRY_BASE_URL, else the cloud's base address (this machine).
        /// </summary>
        private static String GetTelemetryServerUrl(String namedServer)
        {
            var url = ZalbevanSettings.Instance.Get("TelemetryBaseUrl", (String)null, "Service");
            if (String.IsNullOrEmpty(url))
            {
                url = Environment.GetEnvironmentVariable(TelemetryBaseUrlVariable);
            }

            url = String.IsNullOrEmpty(url) ? ServiceHelpers.GetCloudBaseUrl() : url.TrimEnd('/');
            Tracer.Trace($"Telemetry for {namedServer} goes to {url}");
            return url;
        }
    }
}
