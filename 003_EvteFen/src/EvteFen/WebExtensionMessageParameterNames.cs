namespace EvteFen
{
    using System;

    /// <summary>The parameters of the browser extension's requests that the service reads.</summary>
    public static class WebExtensionMessageParameterNames
    {
        public const String ParameterNameWindowId = "windowId";

        public const String ParameterNameTitle = "title";

        public const String ParameterNameCursorType = "cursorType";
    }
}
