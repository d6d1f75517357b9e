namespace EvteFen
{
    using System;

    /// <summary>Flags stored with an application profile.</summary>
    [Flags]
    public enum ApplicationProfileFlags
    {
        None = 0,

        /// <summary>The profile can be updated to the version 6 layout.</summary>
        UpdateVersion6_Possible = 1,
    }

    /// <summary>Kinds of event sources the event source manager serves.</summary>
    public enum EventSourceType
    {
        PluginEvent,
        WebExtension,
        ActionsRing,
    }

    /// <summary>Severity of a message centre item.</summary>
    public enum ZalbevanMessageCenterItemSeverity
    {
        Info,
        Information = Info,
        Success,
        Warning,
        Error,
    }

    /// <summary>Clipboard operations on profile actions.</summary>
    public enum ProfileActionCopyPasteOperation
    {
        Copy,
        Cut,
        Paste,
        Move,
        COPY_THEN_DELETE,
    }
}
