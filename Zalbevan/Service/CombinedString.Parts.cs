namespace Zalbevan
{
    using System;

    /// <summary>
    /// A name read back into its parts: "plugin___name" gives the plugin and the name, a name
    /// without the separator is one part. The parts are separated as in action strings.
    /// </summary>
    public partial class CombinedString
    {
        private readonly String[] _parts;

        public CombinedString(String value)
        {
            this._parts = (value ?? "").Split(new[] { ActionString.PluginNamePartSeparator }, 2, StringSplitOptions.None);
        }

        public Int32 PartsCount => this._parts.Length;

        public String String1 => this._parts[0];

        public String String2 => this._parts.Length > 1 ? this._parts[1] : null;
    }
}
