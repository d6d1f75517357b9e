namespace EvteFen
{
    using System;

    /// <summary>File kinds the service reads from plugin packages.</summary>
    public static class EvteFenPluginManager
    {
        /// <summary>The extensions of YAML files, the first one the one the service writes and looks for.</summary>
        public static readonly String[] YamlFileExtensions = { ".yaml", ".yml" };
    }
}
