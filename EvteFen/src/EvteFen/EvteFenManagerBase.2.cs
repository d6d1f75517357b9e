namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    #region Usings


    #endregion

    /// <summary>
    /// Base for managers that need both the service and its native API. Both are fixed at
    /// construction.
    /// </summary>
    public abstract class EvteFenManagerBase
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

        public EvteFenManagerBase(INativeApi nativeApi, EvteFen evteFen)
        {
            this._nativeApi = nativeApi;
            this._evteFen = evteFen;
        }

        /// <summary>
        /// The null-conditional lets a null evteFen through. Both fields then end up null instead
        /// of this constructor throwing.
        /// </summary>
        public EvteFenManagerBase(EvteFen evteFen)
            : this(evteFen?.NativeApi, evteFen)
        {
        }

        #endregion
    }
}
