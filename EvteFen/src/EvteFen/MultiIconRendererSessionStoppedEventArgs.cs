namespace EvteFen
{
    using System;

    /// <summary>
    /// Custom <see cref="System.EventArgs"/> implementation for signaling that a MultiIconRenderer session has stopped
    /// </summary>
    public class MultiIconRendererSessionStoppedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Readonly fields make each instance immutable once raised.
        /// </summary>
        private readonly Int32 _sessionId;
        private readonly String _clientType;

        public Int32 SessionId => this._sessionId;
        public String ClientType => this._clientType;

        /// <summary>
        /// Values are stored as given; clientType is not checked for null or empty, so handlers
        /// should allow for either.
        /// </summary>
        public MultiIconRendererSessionStoppedEventArgs(Int32 sessionId, String clientType)
        {
            this._sessionId = sessionId;
            this._clientType = clientType;
        }
    }
}
