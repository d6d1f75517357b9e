namespace EvteFen
{
    /// <summary>
    /// Provides information about colors for the plugin's actions.
    /// </summary>
    public class PluginColors
    {
        /// <summary>
        /// The colour values are unsigned 32-bit integers whose channel layout is set by the code
        /// that reads them.
        /// </summary>
        public string PluginName { get; set; }

        public uint PluginForegroundColor { get; set; }

        public uint PluginTextColor { get; set; }

        public uint PluginBackgroundColor { get; set; }

        public uint UserForegroundColor { get; set; }

        public uint UserTextColor { get; set; }

        public uint UserBackgroundColor { get; set; }
    }
}
