namespace Zalbevan.ServiceRepresentation
{
    using System;

    /// <summary>
    /// The pages the service builds for a touch console's temporary folders (dynamic folders,
    /// command folders, adjustments as commands).
    /// </summary>
    public static class ButtonPageManager
    {
        /// <summary>
        /// The number of controls of a classic folder page: the touch buttons followed by the round
        /// buttons, so that a folder can place its keys on either.
        /// </summary>
        public const Int32 ClassicPageId = global::EvteFen.ProfileLayout20.NumberOfTouchButtons + global::EvteFen.ProfileLayout20.NumberOfRoundButtons;
    }

    /// <summary>
    /// Names shared between a folder page and the generic actions that run its keys.
    /// </summary>
    public static class HelpersSidechannel
    {
        /// <summary>
        /// Begins the parameter of an adjustment-as-command folder's start action, as the folder's
        /// own mode name does ("AAC_" and the adjustment name).
        /// </summary>
        public const String FolderActionNamePrefix = "AAC_";
    }

    /// <summary>
    /// How a folder's action is sent to the action executor: the click count it goes with.
    /// </summary>
    public static class ActionStringFlags
    {
        /// <summary>A command, sent with no clicks.</summary>
        public const Int32 None = 0;
    }
}
