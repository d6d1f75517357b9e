/*
 * Models one telemetry event: two enums name its category and kind, a base object gathers named
 * JSON properties, and the event adds metrics and an enabled flag fixed when it is created.
 * Callers chain Add calls and then call Track, which queues enabled events in ScarifTelemetry;
 * that class's Flush turns each queued event into JSON through ToJson.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json.Linq;

    /// <summary>Categories of the service's telemetry events.</summary>
    public enum ScarifTelemetryEventCategory
    {
        Service,
        Application,
        Configuration,
        ConfigurationWindow,
        Device,
        Plugins,
        Profile,
        Settings,
        User,
    }

    /// <summary>The service's telemetry events.</summary>
    public enum ScarifTelemetryEventId
    {
        AddProfile,
        RemoveProfile,
        ApplicationButtonMap,
        ApplicationSwitch,
        AutoStartup,
        ButtonClick,
        EncoderRotation,
        DeviceConnect,
        DeviceDisconnect,
        FirmwareFlashStart,
        FirmwareFlashSuccess,
        FirmwareFlashError,
        HapticsChange,
        LibraryPackageInstalled,
        LibraryPackageUninstalled,
        Overlay,
        OverlayChanged,
        OverlaySettingChanged,
        OverlayStatusChanged,
        PluginNotLoaded,
        PluginUse,
        PluginUserFeedback,
        SignIn,
        SignOut,
    }

    /// <summary>A telemetry object: named properties that are written as one JSON object.</summary>
    public class ScarifTelemetryObject
    {
        protected JObject Properties { get; } = new JObject();

        public ScarifTelemetryObject AddProperty(String name, Object value)
        {
            // A null value is stored as an explicit JSON null, so the name still appears in the
            // output; adding a name again replaces its earlier value.
            this.Properties[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            return this;
        }
    }

    /// <summary>
    /// One telemetry event. It takes the telemetry's enabled state when it is created; a disabled
    /// event (also the empty one that device code gets on failure) is dropped by <see cref="Track"/>.
    /// </summary>
    public class ScarifTelemetryEvent : ScarifTelemetryObject
    {
        private readonly Boolean _isEnabled;
        private readonly Dictionary<String, Double> _metrics = new Dictionary<String, Double>();

        /// <summary>
        /// This leaves _isEnabled false, so Track drops the event; Category and EventId take their
        /// first members and TimestampUtc is DateTime.MinValue.
        /// </summary>
        public ScarifTelemetryEvent()
        {
        }

        public ScarifTelemetryEvent(Boolean isEnabled, ScarifTelemetryEventCategory category, ScarifTelemetryEventId eventId)
        {
            this._isEnabled = isEnabled;
            this.Category = category;
            this.EventId = eventId;
            // The time is taken when the event is created, not when it is tracked or flushed.
            this.TimestampUtc = DateTime.UtcNow;
        }

        public ScarifTelemetryEventCategory Category { get; }

        public ScarifTelemetryEventId EventId { get; }

        public DateTime TimestampUtc { get; }

        /// <summary>
        /// Hiding the base method keeps chained calls typed as the event; a call through a
        /// ScarifTelemetryObject reference returns the base type instead.
        /// </summary>
        public new ScarifTelemetryEvent AddProperty(String name, Object value)
        {
            base.AddProperty(name, value);
            return this;
        }

        /// <summary>
        /// The number goes into Properties like any other value; only AddMetric writes under
        /// "Metrics".
        /// </summary>
        public ScarifTelemetryEvent AddNumericProperty(String name, Double value)
        {
            base.AddProperty(name, value);
            return this;
        }

        public ScarifTelemetryEvent AddJObjectProperty(String name, JObject value)
        {
            base.AddProperty(name, value);
            return this;
        }

        public ScarifTelemetryEvent AddMetric(String name, Double value)
        {
            // A repeated name overwrites the earlier value.
            this._metrics[name] = value;
            return this;
        }

        /// <summary>Hands the event to the telemetry, which writes it out at its next flush.</summary>
        public void Track()
        {
            // The flag was set when the event was created, so changing the setting afterwards does
            // not affect this event.
            if (this._isEnabled)
            {
                ScarifTelemetry.Instance.Add(this);
            }
        }

        internal JObject ToJson()
        {
            // Enums are written by name, for example "Plugins" and "PluginUserFeedback".
            var json = new JObject
            {
                ["Category"] = this.Category.ToString(),
                ["EventId"] = this.EventId.ToString(),
                ["TimestampUtc"] = this.TimestampUtc,
                ["Properties"] = this.Properties,
            };

            // Without metrics the object has only its four base keys, as for the event that
            // SendPluginUserFeedback tracks.
            if (this._metrics.Count > 0)
            {
                json["Metrics"] = JObject.FromObject(this._metrics);
            }

            return json;
        }
    }
}
