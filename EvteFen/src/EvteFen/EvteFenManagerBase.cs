namespace EvteFen
{
    public abstract class EvteFenManagerBase
    {
        protected INativeApi NativeApi { get; }

        protected EvteFen EvteFen { get; }

        public EvteFenManagerBase(INativeApi nativeApi, EvteFen evteFen)
        {
            this.NativeApi = nativeApi;
            this.EvteFen = evteFen;
        }

        /// <summary>
        /// A null evteFen does not throw here; both NativeApi and EvteFen are then null.
        /// </summary>
        public EvteFenManagerBase(EvteFen evteFen)
            : this(evteFen?.NativeApi, evteFen)
        {
        }
    }
}
