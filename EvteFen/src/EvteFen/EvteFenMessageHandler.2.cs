namespace EvteFen
{
    public abstract class EvteFenMessageHandler : ZalbevanMessageHandler
    {
        protected EvteFen EvteFen { get; private set; }

        protected INativeApi NativeApi { get; private set; }

        /// <summary>
        /// When no native API is passed in, the handler uses the one from EvteFen. Because of
        /// that, evteFen must not be null in that case.
        /// </summary>
        public EvteFenMessageHandler(EvteFen evteFen, INativeApi nativeApi = null)
        {
            this.EvteFen = evteFen;
            this.NativeApi = nativeApi ?? this.EvteFen.NativeApi;
        }

        protected override bool TryPreProcessRequest(ZalbevanMessageRequest request, out object response)
        {
            // Every request counts as activity. The idle timer is reset before base
            // pre-processing, so the reset still happens even when the base call handles the
            // request itself.
            this.EvteFen.IdleTimer.Reset();
            return base.TryPreProcessRequest(request, out response);
        }
    }
}
