/*
 * Loads the default action symbol image once from embedded resources and exposes it as raw bytes
 * and as a Base64 string.
 */
namespace EvteFen
{
    using System;

    public class PluginActionSymbols
    {
        private static readonly Byte[] DefaultActionSymbolBytesValue;
        private static readonly String DefaultActionSymbolBase64Value;

        static PluginActionSymbols()
        {
            DefaultActionSymbolBytesValue = EmbeddedResources.ReadBinaryFile($@"embedded.Resources.{ServiceConstants.PATH_DEFAULT_ACTION_SYMBOL_IMAGE}");
            // The Base64 copy is built from the bytes property, so it must come after the resource
            // read.
            DefaultActionSymbolBase64Value = DefaultActionSymbolBytes.ToBase64String();
        }

        public static Byte[] DefaultActionSymbolBytes => DefaultActionSymbolBytesValue;
        public static String DefaultActionSymbolBase64 => DefaultActionSymbolBase64Value;
    }
}
