/*
 * Abstract base for WebSocket servers that need the native API and the EvteFen object, storing
 * both for derived classes. The alias makes EvteFen here mean global::Zalbevan.EvteFen rather than
 * the enclosing namespace.
 */
namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    #region Usings


    using Zalbevan.SimpleWebSocket;

    using Newtonsoft.Json;

    #endregion

    public abstract class ServiceWebSocketServer : SimpleWebSocketServer
    {
        #region Private Fields

        private readonly INativeApi _nativeApi;
        private readonly EvteFen _evteFen;

        #endregion

        #region Protected Properties

        protected INativeApi NativeApi => this._nativeApi;

        protected EvteFen EvteFen => this._evteFen;

        #endregion

        #region Constructors

        public ServiceWebSocketServer(INativeApi nativeApi, EvteFen evteFen)
        {
            this._nativeApi = nativeApi;
            this._evteFen = evteFen;
        }

        /// <summary>
        /// Passes the encoding to the base server; the other constructor uses the base's
        /// parameterless one.
        /// </summary>
        public ServiceWebSocketServer(INativeApi nativeApi, EvteFen evteFen, System.Text.Encoding encoding)
            : base(encoding)
        {
            this._nativeApi = nativeApi;
            this._evteFen = evteFen;
        }

        #endregion
    }
}
