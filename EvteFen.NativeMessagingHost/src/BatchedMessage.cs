/*
 * Plain holder for one message's bytes, size, priority and timestamp, with no checks between them.
 */
namespace EvteFen;

public class BatchedMessage
{
    public byte[] Data { get; set; }
    public System.Int32 Size { get; set; }
    public MessagePriority Priority { get; set; }
    public System.DateTime Timestamp { get; set; }
}
