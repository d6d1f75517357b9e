/*
 * A background accept loop waits for a client on one pipe instance, wraps it in a
 * LocalPipeConnection with a fresh GUID id, creates the next instance and waits again. Connections
 * live in a concurrent dictionary keyed by id. Send and SendToAll look them up there, and each
 * connection removes itself when it closes. Start and Stop bracket the loop through a cancellation
 * source, whose presence marks the listener as listening.
 */
namespace Zalbevan.LocalConnection
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The server end of the local transport: accepts any number of clients on one named pipe, each under a
    /// new client id, and sends to one client or to all.
    /// </summary>
    internal sealed class LocalPipeListener
    {
        private readonly ConcurrentDictionary<String, LocalPipeConnection> _connections = new ConcurrentDictionary<String, LocalPipeConnection>();
        private CancellationTokenSource _cancellation;
        private String _serverName;

        public Boolean IsListening => this._cancellation != null;

        public event Action<String> ClientConnected;

        public event Action<String> ClientDisconnected;

        public event Action<String, Byte[]> MessageReceived;

        public Boolean Start(String serverName)
        {
            if (this.IsListening || String.IsNullOrEmpty(serverName))
            {
                return false;
            }

            // The first instance is created synchronously, so a name that cannot be listened on
            // shows in Start's return value and not only in the log.
            NamedPipeServerStream first;
            try
            {
                first = CreateStream(serverName);
            }
            catch (IOException ex)
            {
                Tracer.Error($"LocalPipeListener: cannot listen on '{serverName}': {ex.Message}");
                return false;
            }

            this._serverName = serverName;
            this._cancellation = new CancellationTokenSource();
            var token = this._cancellation.Token;
            Task.Run(() => this.AcceptLoopAsync(first, token));
            Tracer.Trace($"LocalPipeListener: listening on '{serverName}'");
            return true;
        }

        public Boolean Stop()
        {
            // Taking the source out atomically lets only one concurrent Stop cancel. Closing each
            // connection raises its Closed event, which removes it and raises ClientDisconnected.
            var cancellation = Interlocked.Exchange(ref this._cancellation, null);
            if (cancellation == null)
            {
                return false;
            }

            cancellation.Cancel();
            foreach (var connection in this._connections.Values)
            {
                connection.Close();
            }

            Tracer.Trace($"LocalPipeListener: stopped '{this._serverName}'");
            return true;
        }

        public Boolean Send(String clientId, Byte[] message)
            => clientId != null && this._connections.TryGetValue(clientId, out var connection) && connection.Send(message);

        public Boolean SendToAll(Byte[] message)
        {
            // The result is true when at least one client got the message, and false with no
            // clients or when every send failed.
            var sent = false;
            foreach (var connection in this._connections.Values)
            {
                // Using |= rather than || keeps sending to the remaining clients after one
                // succeeds.
                sent |= connection.Send(message);
            }

            return sent;
        }

        /// <summary>
        /// MaxAllowedServerInstances lets one pipe name serve many clients at once, with one server
        /// stream per client.
        /// </summary>
        private static NamedPipeServerStream CreateStream(String serverName)
            => new NamedPipeServerStream(serverName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        private async Task AcceptLoopAsync(NamedPipeServerStream stream, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await stream.WaitForConnectionAsync(token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is IOException || ex is ObjectDisposedException)
                {
                    // Cancellation from Stop arrives here as OperationCanceledException, so only
                    // other failures are logged. The waiting instance is disposed either way.
                    stream.Dispose();
                    if (!token.IsCancellationRequested)
                    {
                        Tracer.Warning($"LocalPipeListener({this._serverName}): accept failed: {ex.Message}");
                    }

                    return;
                }

                var connection = new LocalPipeConnection(stream, Guid.NewGuid().ToString("N"));
                // The connection is registered and its handlers attached before StartReading, so
                // no message or close can arrive for an unknown id.
                this._connections[connection.ClientId] = connection;
                connection.MessageReceived += (c, message) => this.MessageReceived?.Invoke(c.ClientId, message);
                connection.Closed += this.OnConnectionClosed;
                this.ClientConnected?.Invoke(connection.ClientId);
                connection.StartReading();

                try
                {
                    // The next client needs a new instance, because the accepted stream now
                    // belongs to its connection.
                    stream = CreateStream(this._serverName);
                }
                catch (IOException ex)
                {
                    Tracer.Error($"LocalPipeListener({this._serverName}): cannot accept more clients: {ex.Message}");
                    return;
                }
            }

            stream.Dispose();
        }

        private void OnConnectionClosed(LocalPipeConnection connection)
        {
            // TryRemove makes ClientDisconnected fire only once per id.
            if (this._connections.TryRemove(connection.ClientId, out _))
            {
                this.ClientDisconnected?.Invoke(connection.ClientId);
            }
        }
    }
}
