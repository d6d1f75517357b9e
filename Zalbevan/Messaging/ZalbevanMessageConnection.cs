namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Channels;
    using System.Threading.Tasks;

    /// <summary>
    /// What both ends of the message server share: the name of the attach message, sequence numbers, the
    /// responses awaited by SendAndReceiveMessage, and the in-order processing of one peer's messages off the
    /// reading thread (so a handler may itself wait for an answer from that peer).
    /// </summary>
    internal sealed class ZalbevanMessageConnection
    {
        /// <summary>Sent by a client right after connecting: attaches it to its channel under its client type.</summary>
        public const String AttachMessageName = "$attach";

        private readonly ConcurrentDictionary<Int64, TaskCompletionSource<ZalbevanMessageResponse>> _pendingResponses = new ConcurrentDictionary<Int64, TaskCompletionSource<ZalbevanMessageResponse>>();
        private readonly Channel<ZalbevanMessageBase> _incoming = Channel.CreateUnbounded<ZalbevanMessageBase>(new UnboundedChannelOptions { SingleReader = true });
        private static Int64 s_lastSequenceNumber;

        public ZalbevanMessageConnection(Action<ZalbevanMessageBase> process)
        {
            Task.Run(async () =>
            {
                while (await this._incoming.Reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    while (this._incoming.Reader.TryRead(out var message))
                    {
                        try
                        {
                            process(message);
                        }
                        catch (Exception ex)
                        {
                            Tracer.Error(ex, $"ZalbevanMessageConnection: processing {message} failed");
                        }
                    }
                }
            });
        }

        public static Int64 NextSequenceNumber() => Interlocked.Increment(ref s_lastSequenceNumber);

        /// <summary>Responses complete their waiter at once; requests and events are queued in arrival order.</summary>
        public void Receive(ZalbevanMessageBase message)
        {
            if (message is ZalbevanMessageResponse response)
            {
                if (this._pendingResponses.TryRemove(response.SequenceNumber, out var waiter))
                {
                    waiter.TrySetResult(response);
                }

                return;
            }

            this._incoming.Writer.TryWrite(message);
        }

        /// <summary>Sends the request with a new sequence number and waits for its response; false on a failed send, a timeout or an error response.</summary>
        public Boolean SendAndReceive(ZalbevanMessageBase request, Func<ZalbevanMessageBase, Boolean> send, TimeSpan timeout, out ZalbevanMessageResponse response)
        {
            request.SequenceNumber = NextSequenceNumber();
            var waiter = new TaskCompletionSource<ZalbevanMessageResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            this._pendingResponses[request.SequenceNumber] = waiter;
            try
            {
                if (!send(request) || !waiter.Task.Wait(timeout))
                {
                    Tracer.Warning($"ZalbevanMessageConnection: no response to {request} within {timeout.TotalSeconds} s");
                    response = null;
                    return false;
                }
            }
            finally
            {
                this._pendingResponses.TryRemove(request.SequenceNumber, out _);
            }

            response = waiter.Task.Result;
            if (!response.IsSuccess)
            {
                Tracer.Warning($"ZalbevanMessageConnection: {request.Name} failed: {response.ErrorCode} {response.ErrorMessage}");
                return false;
            }

            return true;
        }

        public void Close()
        {
            this._incoming.Writer.TryComplete();
            foreach (var waiter in this._pendingResponses.Values)
            {
                waiter.TrySetCanceled();
            }
        }
    }
}
