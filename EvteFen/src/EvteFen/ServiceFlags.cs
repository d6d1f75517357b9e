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
        Move = Cut,
        COPY_THEN_DELETE = Cut,
    }

    public static class ProfileActionCopyPasteOperationExtensions
    {
        /// <summary>
        /// The operation a request names (any case).
        /// </summary>
        public static Boolean TryParseOperationName(this String operationName, out ProfileActionCopyPasteOperation operation)
            => Enum.TryParse(operationName, true, out operation) && Enum.IsDefined(operation);
    }
}
