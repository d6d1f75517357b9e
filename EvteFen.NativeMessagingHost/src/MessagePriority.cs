namespace EvteFen
{
    /// <summary>Priority of a message queued for the browser; every message the host sends is Normal.</summary>
    public enum MessagePriority
    {
        Normal
    }
}
