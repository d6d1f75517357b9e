namespace EvteFen
{
    using System;

    public partial class VirtualPluginActionCollection
    {
        /// <summary>
        /// The language a new collection has, as the other copy of this class writes it.
        /// </summary>
        private static String GetDefaultLanguageCode() => "eng";
    }
}
