namespace EvteFen
{
    using System;

    /// <summary>
    /// Texts that older virtual plugin files stored in place of a real value.
    /// </summary>
    public static class TextService
    {
        /// <summary>
        /// The group name older files gave actions without a group.
        /// </summary>
        public const String LegacyFallbackGroupName = VirtualPlugin.NoGroupName;
    }
}
