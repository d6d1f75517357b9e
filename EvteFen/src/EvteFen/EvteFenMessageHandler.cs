namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public abstract class EvteFenMessageHandler : ZalbevanMessageHandler
    {
        private EvteFen evteFen;
        private INativeApi nativeApi;

        protected EvteFen EvteFen
        {
            get
            {
                return this.evteFen;
            }
            private set
            {
                this.evteFen = value;
            }
        }
        protected INativeApi NativeApi
        {
            get
            {
                return this.nativeApi;
            }
            private set
            {
                this.nativeApi = value;
            }
        }
        /// <summary>
        /// When nativeApi is null, the handler takes it from evteFen. EvteFen must be assigned
        /// first for that fallback to read it, and a null evteFen then fails on that read.
        /// </summary>
        public EvteFenMessageHandler(EvteFen evteFen, INativeApi nativeApi = null)
        {
            EvteFen = evteFen;
            NativeApi = (nativeApi ?? EvteFen.NativeApi);
        }
        /// <summary>
        /// Every request resets the idle timer before base pre-processing runs, so even requests
        /// the base rejects keep the service awake.
        /// </summary>
        protected override bool TryPreProcessRequest(ZalbevanMessageRequest request, out object response)
        {
            EvteFen.IdleTimer.Reset();
            return base.TryPreProcessRequest(request, out response);
        }
    }
}
