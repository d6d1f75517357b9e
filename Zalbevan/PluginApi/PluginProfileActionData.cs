namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// What an action stores in a profile for one assignment: its parameter values by name.
    /// </summary>
    public class PluginProfileActionData
    {
        public DictionaryNoCase<String> Values { get; } = new DictionaryNoCase<String>();
    }
}
