namespace EvteFen
{
    using System;

    /// <summary>
    /// Action names of the actions the service builds for a plugin's own objects.
    /// </summary>
    public static class ApplicationActionType
    {
        // The action that opens one dynamic folder; the parameter names the folder.
        public const String DynamicFolder = "Button folder";
    }
}
