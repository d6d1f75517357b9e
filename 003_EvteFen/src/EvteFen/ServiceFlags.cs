namespace EvteFen
{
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
