namespace EvteFen
{
    using System;

    /// <summary>
    /// The parameters of the browser extension's requests that the service reads, named as the web-extension
    /// events name their data (WebExtensionEventNames): the tab's address, its title and the CSS cursor.
    /// </summary>
    public static class WebExtensionMessageParameterNames
    {
        public const String ParameterNamePageUrl = "pageUrl";

        public const String ParameterNameTitle = "pageTitle";

        public const String ParameterNameCursorType = "cursor";
    }
}
