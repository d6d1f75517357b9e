/*
 * Base for duplex WebSocket server handlers that holds a native API and an EvteFen instance for
 * subclasses, both assigned only by this constructor.
 */
namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    /// <inheritdoc />
    public abstract class WebSocketMultiServerMessageHandler : DuplexWebSocketServerMessageHandler
    {
        protected INativeApi NativeApi { get; private set; }
        /// <summary>
        /// EvteFen here resolves through the using alias to Zalbevan.EvteFen, not to the enclosing
        /// namespace.
        /// </summary>
        protected EvteFen EvteFen { get; private set; }

        /// <inheritdoc />
        public WebSocketMultiServerMessageHandler(INativeApi nativeApi, EvteFen evteFen)
        {
            this.NativeApi = nativeApi; 
            this.EvteFen = evteFen;
        }
    }
}
