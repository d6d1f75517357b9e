/*
 * Adapts the message-handler interface by passing each received byte array, unchanged, to the
 * wrapped client's SendMessage.
 */
namespace EvteFen
{
    public sealed class ProtocolForwardingHandler : IMessageHandler
    {
        private readonly LogiLocalClient _client;
        
        public ProtocolForwardingHandler(LogiLocalClient client)
        {
            _client = client;
        }
        
        public void HandleMessage(byte[] message)
        {
            _client.SendMessage(message);
        }
    }
}
