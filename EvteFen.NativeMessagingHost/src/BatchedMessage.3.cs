/*
 * Holds a message payload with its priority, a timestamp and a Size value that is set separately
 * from Data.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using EvteFen;

namespace EvteFen
{
    // Message that can be batched
    public class BatchedMessage
    {
        public byte[] Data { get; set; }
        public MessagePriority Priority { get; set; }
        public DateTime Timestamp { get; set; }
        public int Size { get; set; }
    }
}
