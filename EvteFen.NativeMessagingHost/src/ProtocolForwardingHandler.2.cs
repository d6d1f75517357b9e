namespace EvteFen
{
    /// <summary>
    /// Message handler that forwards messages through the protocol
    /// </summary>
    public sealed class ProtocolForwardingHandler : IMessageHandler
    {
        private readonly LogiLocalClient _client;

        /// <summary>
        /// The client is stored as given; no null check is made here.
        /// </summary>
        public ProtocolForwardingHandler(LogiLocalClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Each message goes to the client unchanged; this handler adds no framing or buffering.
        /// </summary>
        public void HandleMessage(byte[] message) => _client.SendMessage(message);
    } 
}
