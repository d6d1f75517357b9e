namespace EvteFen
{
    /// <summary>
    /// Provides information about a plugin's actions
    /// </summary>
    public class PluginActionSymbols
    {
        /// <summary>
        /// The image data for the plugin ("Windows") action symbol.
        /// </summary>
        public static byte[] DefaultActionSymbolBytes { get; } = EmbeddedResources.ReadBinaryFile(@"Assets/plugin_actionsymbol.png");

        /// <summary>
        /// The base 64 image data for the plugin ("Windows") action symbol.
        /// </summary>
        public static string DefaultActionSymbolBase64 { get; } = DefaultActionSymbolBytes.ToBase64String();
    }
}
