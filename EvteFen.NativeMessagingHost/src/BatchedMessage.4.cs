/*
 * Holds one outbound payload with its priority, its creation time in UTC and its byte size, all
 * captured once at construction for later batching.
 */
using System;

namespace EvteFen
{
    public class BatchedMessage
    {
        public BatchedMessage(byte[] data, MessagePriority priority)
        {
            Data = data;
            Priority = priority;
            Timestamp = DateTime.UtcNow;
            // A null payload is accepted and counts as size zero.
            Size = data?.Length ?? 0;
        }

        public byte[] Data { get; set; }
        public MessagePriority Priority { get; set; }
        public DateTime Timestamp { get; set; }
        public int Size { get; set; } // Track message size for batching
    }
}
