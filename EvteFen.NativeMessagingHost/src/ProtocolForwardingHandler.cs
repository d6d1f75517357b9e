/*
 * Passes each received byte array unchanged to the client's SendMessage, with no framing, copying
 * or error handling of its own.
 */
namespace EvteFen;

/// <summary>
/// Forwards incoming messages to the local client
/// </summary>
public sealed class ProtocolForwardingHandler(LogiLocalClient client) : IMessageHandler
{
    public void HandleMessage(System.Byte[] message)
    {
        client.SendMessage(message);
    }
}
