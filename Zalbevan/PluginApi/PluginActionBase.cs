namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// What actions and their parameters share: names shown to the user, grouping, and where they
    /// apply (devices, operating systems, plugin modes). The setters return the object, so that
    /// a declaration can be written as one expression.
    /// </summary>
    public abstract class PluginActionBase<T> where T : PluginActionBase<T>
    {
        private String[] _supportedModes;

        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public String GroupName { get; set; }

        /// <summary>
        /// The group of the reset command that an adjustment with a reset gets.
        /// </summary>
        public String ResetGroupName { get; set; }

        public String SuperGroupName { get; set; }

        public virtual Boolean IsCommand { get; protected set; }

        public Boolean HasReset { get; protected set; }

        public Boolean IsHidden { get; set; }

        /// <summary>
        /// Whether the names are offered for translation.
        /// </summary>
        public Boolean Localize { get; private set; } = true;

        public DeviceType SupportedDevices { get; set; } = DeviceType.All;

        public ZalbevanOperatingSystem SupportedOs { get; private set; } = ZalbevanOperatingSystem.All;

        /// <summary>
        /// The plugin modes the action belongs to; null for every mode.
        /// </summary>
        public IEnumerable<String> SupportedModes => this._supportedModes;

        public Boolean IsDeviceSupported(DeviceType deviceType) => deviceType == DeviceType.None || (this.SupportedDevices & deviceType) != 0;

        public Boolean IsModeSupported(String modeName) => this._supportedModes == null || this._supportedModes.Length == 0 || this._supportedModes.Any(m => String.Equals(m, modeName, StringComparison.OrdinalIgnoreCase));

        public T SetDescription(String description)
        {
            this.Description = description;
            return (T)this;
        }

        public T SetHasReset(Boolean hasReset)
        {
            this.HasReset = hasReset;
            return (T)this;
        }

        public T SetLocalize(Boolean localize)
        {
            this.Localize = localize;
            return (T)this;
        }

        public T SetSupportedModes(IEnumerable<String> modeNames)
        {
            this._supportedModes = modeNames?.ToArray();
            return (T)this;
        }

        public T SetSupportedOs(ZalbevanOperatingSystem supportedOs)
        {
            this.SupportedOs = supportedOs;
            return (T)this;
        }
    }
}
