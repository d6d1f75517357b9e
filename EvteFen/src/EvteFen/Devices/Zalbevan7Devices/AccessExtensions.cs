namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;

    /// <summary>
    /// The generic plugin's folder action, as the extended family's layouts place it on a control.
    /// </summary>
    public static class AccessExtensions
    {
        /// <summary>The action a folder page is made from.</summary>
        public const String FolderName = GenericActions.GenericFolderActionName;

        /// <summary>The action that opens a folder page.</summary>
        public const String OpenFolder = GenericActions.GenericFolderActionName;
    }
}
