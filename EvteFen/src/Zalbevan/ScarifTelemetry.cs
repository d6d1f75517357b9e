namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using global::EvteFen;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The service's telemetry: events tracked while it runs are written at each flush into one
    /// telemetry file in the telemetry directory, from where the telemetry sender uploads them (or,
    /// with uploading off, only renames them). The user's choices (telemetry on or off, personal data
    /// consent, upload, encryption) are kept in the service's settings.
    /// </summary>
    public sealed class ScarifTelemetry
    {
        public const String FILE_EXTENSION = ".scarif";
        public const String TEMP_FILE_EXTENSION = ".temp";
        public const String TMP_FILE_EXTENSION = ".tmp";

        private const String SettingsSection = "Telemetry";

        private readonly Object _lock = new Object();
        private readonly List<ScarifTelemetryEvent> _pendingEvents = new List<ScarifTelemetryEvent>();

        public static ScarifTelemetry Instance { get; } = new ScarifTelemetry();

        private ScarifTelemetry()
        {
        }

        public String TelemetryDirectoryPath => Path.Combine(Helpers.GetZalbevanDataDirectory(), "Telemetry");

        public Boolean IsEnabled => ZalbevanSettings.Instance.Get("Enabled", true, SettingsSection);

        public Boolean PersonalDataConsent => ZalbevanSettings.Instance.Get("PersonalDataConsent", false, SettingsSection);

        /// <summary>Whether the sender uploads the telemetry files; off, it only renames them.</summary>
        public Boolean SendToScarif => ZalbevanSettings.Instance.Get("SendToScarif", false, SettingsSection);

        public Boolean EncryptScarifFile => ZalbevanSettings.Instance.Get("EncryptScarifFile", false, SettingsSection);

        /// <summary>Turns telemetry on or off as the user chose it in the given configuration window.</summary>
        public void EnableTelemetry(ConfigurationWindowType source, Boolean enable)
        {
            Tracer.Trace($"ScarifTelemetry: telemetry {(enable ? "enabled" : "disabled")} from {source}");
            ZalbevanSettings.Instance.Set("Enabled", enable, SettingsSection);
            if (!enable)
            {
                lock (this._lock)
                {
                    this._pendingEvents.Clear();
                }
            }
        }

        public void SetPersonalDataConsent(Boolean consent)
        {
            ZalbevanSettings.Instance.Set("PersonalDataConsent", consent, SettingsSection);
        }

        public ScarifTelemetryEvent CreateEvent(ScarifTelemetryEventCategory category, ScarifTelemetryEventId eventId)
            => new ScarifTelemetryEvent(this.IsEnabled, category, eventId);

        public void SendPluginUserFeedback(String pluginName, Int32 rating, String title, String text)
        {
            this.CreateEvent(ScarifTelemetryEventCategory.Plugins, ScarifTelemetryEventId.PluginUserFeedback)
                .AddProperty("PluginName", pluginName)
                .AddNumericProperty("Rating", rating)
                .AddProperty("Title", title)
                .AddProperty("Text", text)
                .Track();
            this.Flush();
        }

        /// <summary>The device type as the hexadecimal number telemetry reports; null for no type.</summary>
        public static String GetDeviceHexIdString(DeviceType deviceType)
        {
            var value = Convert.ToUInt64(deviceType);
            return value == 0 ? null : $"0x{value:X4}";
        }

        /// <summary>Writes the events tracked since the last flush into a new telemetry file.</summary>
        public void Flush()
        {
            List<ScarifTelemetryEvent> events;
            lock (this._lock)
            {
                if (this._pendingEvents.Count == 0)
                {
                    return;
                }

                events = new List<ScarifTelemetryEvent>(this._pendingEvents);
                this._pendingEvents.Clear();
            }

            try
            {
                Directory.CreateDirectory(this.TelemetryDirectoryPath);
                var eventsArray = new JArray();
                foreach (var telemetryEvent in events)
                {
                    eventsArray.Add(telemetryEvent.ToJson());
                }

                // Written under a temporary name first, so the sender never reads a half-written file.
                var fileName = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
                var temporaryPath = Path.Combine(this.TelemetryDirectoryPath, fileName + ".writing");
                File.WriteAllText(temporaryPath, eventsArray.ToString());
                File.Move(temporaryPath, Path.Combine(this.TelemetryDirectoryPath, fileName + FILE_EXTENSION));
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ScarifTelemetry.Flush(): failed to write the telemetry file");
            }
        }

        internal void Add(ScarifTelemetryEvent telemetryEvent)
        {
            lock (this._lock)
            {
                this._pendingEvents.Add(telemetryEvent);
            }
        }
    }
}
