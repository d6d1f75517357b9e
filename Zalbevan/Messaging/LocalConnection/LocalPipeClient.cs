/*
 * Keeps at most one LocalPipeConnection to a named server and forwards its messages and its
 * closing as plain events. Connect drops any previous connection first. A connection that closes
 * by itself clears the field only while it is still the current one.
 */
namespace Zalbevan.LocalConnection
{
    using System;
    using System.Threading;

    /// <summary>
    /// The client end of the local transport: one connection to a server by name.
    /// </summary>
    internal sealed class LocalPipeClient
    {
        private const Int32 ConnectTimeoutMilliseconds = 3000;

        private LocalPipeConnection _connection;

        public Boolean IsConnected => this._connection?.IsConnected == true;

        public event Action<Byte[]> MessageReceived;

        public event Action<String> Disconnected;

        public Boolean Connect(String serverName)
        {
            this.Disconnect();
            var connection = LocalPipeConnection.Connect(serverName, ConnectTimeoutMilliseconds);
            if (connection == null)
            {
                return false;
            }

            // Handlers are attached before StartReading, so no frame read on the background loop
            // is missed.
            connection.MessageReceived += (c, message) => this.MessageReceived?.Invoke(message);
            connection.Closed += this.OnClosed;
            this._connection = connection;
            connection.StartReading();
            return true;
        }

        public Boolean Disconnect()
        {
            // Close raises the connection's Closed event, so Disconnected fires here as well. The
            // result is false when nothing was connected.
            var connection = Interlocked.Exchange(ref this._connection, null);
            connection?.Close();
            return connection != null;
        }

        public Boolean Send(Byte[] message) => this._connection?.Send(message) == true;

        private void OnClosed(LocalPipeConnection connection)
        {
            // The compare-exchange leaves a newer connection in place when an older one closes
            // late.
            Interlocked.CompareExchange(ref this._connection, null, connection);
            this.Disconnected?.Invoke(connection.ClientId);
        }
    }
}
