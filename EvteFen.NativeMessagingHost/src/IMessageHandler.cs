namespace EvteFen
{
    /// <summary>Takes one message from the browser, as the bytes of its frame.</summary>
    public interface IMessageHandler
    {
        void HandleMessage(byte[] message);
    }
}
