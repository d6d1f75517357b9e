namespace Zalbevan.SimpleWebSocket
{
    using System.Text;

    /// <summary>The base of the service's websocket servers: the text encoding of their messages (UTF-8 unless given).</summary>
    public abstract class SimpleWebSocketServer
    {
        protected SimpleWebSocketServer() : this(new UTF8Encoding(false))
        {
        }

        protected SimpleWebSocketServer(Encoding encoding) => this.Encoding = encoding;

        public Encoding Encoding { get; }
    }
}
