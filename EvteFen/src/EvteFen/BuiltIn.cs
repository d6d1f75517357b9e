namespace EvteFen
{
    using System;

    using Zalbevan;

    /// <summary>
    /// The plugins built into the service that profile actions name.
    /// </summary>
    public static class BuiltIn
    {
        /// <summary>
        /// The plugin whose dynamic actions change pages and workspaces: the generic plugin.
        /// </summary>
        public static class PagesPlugin
        {
            public const String FullPluginName = CommonStrings.GenericPluginName;
        }
    }
}
