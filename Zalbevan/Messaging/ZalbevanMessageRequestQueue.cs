namespace Zalbevan
{
    using System;
    using System.Threading;

    /// <summary>
    /// Runs the requests given to it one at a time, in order, so that requests about one session (e.g. an
    /// action editor) don't overlap. A stopped queue refuses requests with InvalidRequest.
    /// </summary>
    public class ZalbevanMessageRequestQueue
    {
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private Boolean _started;

        public void Start() => this._started = true;

        public void Stop() => this._started = false;

        public Object ProcessRequest(ZalbevanMessageRequest request, Func<ZalbevanMessageRequest, Object> process)
        {
            if (!this._started)
            {
                throw new ZalbevanException($"Request '{request.Name}' arrived while its queue is stopped", ZalbevanErrorCodes.InvalidRequest, null);
            }

            this._gate.Wait();
            try
            {
                return process(request);
            }
            finally
            {
                this._gate.Release();
            }
        }
    }
}
