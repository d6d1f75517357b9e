/*
 * Keeps named settings as a JSON object of sections held in memory, loaded once from the file at
 * construction and written back whole after each change. Get and Set lock the same object. Set
 * skips unchanged values and raises SettingChanged only after a real change, once the lock is
 * released. A null or empty section means "General". Instance is a lazily built shared object for
 * Settings.json in the data directory, and other files can be opened through the public
 * constructor.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The member's name becomes the section name, so Device values live under "Device".
    /// </summary>
    public enum SettingsCategory
    {
        Device
    }

    public class ZalbevanSettingsChangedEventArgs : EventArgs
    {
        public ZalbevanSettingsChangedEventArgs(String key, String section)
        {
            this.Key = key;
            this.Section = section;
        }

        public String Key { get; }

        public String Section { get; }
    }

    /// <summary>
    /// The user's settings: named values in sections, kept in Settings.json in the data directory and written
    /// at each change. A value that is missing or of another type reads as the given default.
    /// </summary>
    public class ZalbevanSettings
    {
        public const String FileName = "Settings.json";

        private const String DefaultSection = "General";

        private const String LastSeenDeviceName = "LastSeenDevice";

        private const String OverlayEnabledName = "OverlayEnabled";

        private const String AlwaysShowEncoderPageName = "AlwaysShowEncoderPage";

        /// <summary>
        /// Built on first access; Lazy's default mode runs the factory once even when several
        /// threads ask at the same time.
        /// </summary>
        private static readonly Lazy<ZalbevanSettings> LazyInstance = new Lazy<ZalbevanSettings>(() => new ZalbevanSettings(Path.Combine(Helpers.GetZalbevanDataDirectory(), FileName)));

        private readonly String _filePath;

        /// <summary>
        /// Top-level properties are sections, each a JObject from name to value; this object is
        /// also the lock for every read and write.
        /// </summary>
        private readonly JObject _sections;

        public ZalbevanSettings(String filePath)
        {
            this._filePath = filePath;
            // Read once; changes that others make to the file afterwards are not seen and are
            // overwritten by the next Save.
            this._sections = Load(filePath);
        }

        public event EventHandler<ZalbevanSettingsChangedEventArgs> SettingChanged;

        public static ZalbevanSettings Instance => LazyInstance.Value;

        public T Get<T>(String name, T defaultValue = default, String section = null)
        {
            lock (this._sections)
            {
                // A section that is missing, or that holds something other than an object, reads
                // as absent, so the default is returned.
                var token = (this._sections[GetSection(section)] as JObject)?[name];
                if (token == null || token.Type == JTokenType.Null)
                {
                    return defaultValue;
                }

                try
                {
                    // A value that cannot be converted to T is logged and read as the default
                    // instead of being thrown.
                    return token.ToObject<T>();
                }
                catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidCastException || ex is ArgumentException)
                {
                    Tracer.Warning($"Setting '{GetSection(section)}/{name}' is not a {typeof(T).Name}: '{token}'");
                    return defaultValue;
                }
            }
        }

        public T Get<T>(String name, T defaultValue, SettingsCategory category) => this.Get(name, defaultValue, category.ToString());

        public void Set<T>(String name, T value, String section = null)
        {
            section = GetSection(section);
            lock (this._sections)
            {
                // A section value that is not an object is replaced by an empty one, and what it
                // held is dropped.
                if (!(this._sections[section] is JObject values))
                {
                    values = new JObject();
                    this._sections[section] = values;
                }

                // Null is stored as a JSON null, which Get reads back as the default.
                var token = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                // Setting OverlayEnabled to true twice in a row writes the file once and raises
                // one event.
                if (JToken.DeepEquals(values[name], token))
                {
                    return;
                }

                values[name] = token;
                // Saving inside the lock keeps two writers from interleaving in the file; a failed
                // save is not reported, and memory and the event still carry the new value.
                this.Save();
            }

            // Section is the normalized name here, so handlers never see null.
            this.SettingChanged?.Invoke(this, new ZalbevanSettingsChangedEventArgs(name, section));
        }

        public void Set<T>(String name, T value, SettingsCategory category) => this.Set(name, value, category.ToString());

        public DeviceType GetLastSeenDevice() => this.Get(LastSeenDeviceName, DeviceType.Unknown);

        /// <summary>Remembers the device type seen last.</summary>
        public void SetLastSeenDevice(DeviceType deviceType) => this.Set(LastSeenDeviceName, deviceType);

        public Boolean GetOverlayEnabled() => this.Get(OverlayEnabledName, true);

        public void SetOverlayEnabled(Boolean enabled) => this.Set(OverlayEnabledName, enabled);

        public Boolean GetAlwaysShowEncoderPage() => this.Get(AlwaysShowEncoderPageName, false);

        public void SetAlwaysShowEncoderPage(Boolean alwaysShow) => this.Set(AlwaysShowEncoderPageName, alwaysShow);

        private static String GetSection(String section) => String.IsNullOrEmpty(section) ? DefaultSection : section;

        private static JObject Load(String filePath)
        {
            // A missing, unreadable or blank file starts with empty settings.
            if (IoHelpers.TryReadTextFile(filePath, out var text) && !String.IsNullOrWhiteSpace(text))
            {
                try
                {
                    return JObject.Parse(text);
                }
                catch (JsonException ex)
                {
                    // The invalid content is not kept: the next Set writes the file with only the
                    // values set since then.
                    Tracer.Error(ex, $"Settings file '{filePath}' is not valid JSON; starting with empty settings");
                }
            }

            return new JObject();
        }

        private void Save()
        {
            // Written to a temporary file first, so that a crash never leaves a half-written settings file.
            var temporaryFilePath = this._filePath + ".tmp";
            // If the temporary file cannot be written, the existing settings file is left as it
            // was.
            if (IoHelpers.WriteTextFile(temporaryFilePath, this._sections.ToString(Formatting.Indented)))
            {
                IoHelpers.MoveFile(temporaryFilePath, this._filePath, true);
            }
        }
    }
}
