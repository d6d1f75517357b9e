namespace EvteFen
{
    using System;

    using Zalbevan;

    /// <summary>
    /// The page navigation commands that the touch pages' arrow controls run: the generic plugin's
    /// previous and next page actions.
    /// </summary>
    public static class NavigationPlugin
    {
        public static readonly ActionString PrevPageCommand = new ActionString(DefaultPlugins.NavigationPlugin.InternalFolderName, CommonStrings.GenericPageActionGoToPreviousPage, null);

        public static readonly ActionString NextPageCommand = new ActionString(DefaultPlugins.NavigationPlugin.InternalFolderName, CommonStrings.GenericPageActionGoToNextPage, null);
    }

    /// <summary>
    /// The plugins the service ships and the folders they load from.
    /// </summary>
    public static class DefaultPlugins
    {
        public static class NavigationPlugin
        {
            // Page navigation belongs to the generic plugin.
            public const String InternalFolderName = CommonStrings.GenericPluginName;
        }
    }
}
