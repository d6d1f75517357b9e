namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    using Zalbevan;

    /// <summary>
    /// The state that the action-name listing and the icon-template lookup pass between their
    /// steps by ref, and the steps that take it.
    /// </summary>
    public partial class PluginManager
    {
        private struct ActionNameContext
        {
            // The plugin whose actions are listed.
            public String directory;

            // The action strings found so far.
            public List<String> files;
        }

        private struct PluginActionHolder
        {
            public PluginAction action;
        }

        private struct ActionIconTemplateSearch
        {
            public PluginManager manager;

            public ActionString actionString;

            // The plugin of the action string, found once before the first attempt.
            public Plugin plugin;
        }

        private void AddActionString(String parameterName, ref ActionNameContext context, ref PluginActionHolder holder)
            => AddActionString(parameterName, context.files, context.directory, holder.action);

        private Boolean TryLoadActionIcon(String iconTemplateFileName, out ActionIcon icon, ref ActionIconTemplateSearch search)
            => this.TryLoadActionIcon(iconTemplateFileName, out icon, search.plugin, search.actionString);
    }
}
