namespace Zalbevan.LocalConnection
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The client end of the local transport: one connection to a server by name; with AutoReconnect it
    /// connects again (once a second) after the server went away, until Disconnect.
    /// </summary>
    internal sealed class LocalPipeClient
    {
        private LocalPipeConnection _connection;
        private String _serverName;
        private Boolean _wantConnected;

        public Boolean AutoReconnect { get; set; }

        public Int32 ConnectTimeout { get; set; } = 3000;

        public Boolean IsConnected => this._connection?.IsConnected == true;

        public event Action<Byte[]> MessageReceived;

        public event Action<String> Disconnected;

        public Boolean Connect(String serverName)
        {
            this.Disconnect();
            this._serverName = serverName;
            this._wantConnected = true;
            return this.TryConnect();
        }

        public Boolean Disconnect()
        {
            this._wantConnected = false;
            var connection = Interlocked.Exchange(ref this._connection, null);
            connection?.Close();
            return connection != null;
        }

        public Boolean Send(Byte[] message) => this._connection?.Send(message) == true;

        private Boolean TryConnect()
        {
            var connection = LocalPipeConnection.Connect(this._serverName, this.ConnectTimeout);
            if (connection == null)
            {
                return false;
            }

            connection.MessageReceived += (c, message) => this.MessageReceived?.Invoke(message);
            connection.Closed += this.OnClosed;
            this._connection = connection;
            connection.StartReading();
            return true;
        }

        private void OnClosed(LocalPipeConnection connection)
        {
            Interlocked.CompareExchange(ref this._connection, null, connection);
            this.Disconnected?.Invoke(connection.ClientId);
            if (this.AutoReconnect && this._wantConnected)
            {
                Task.Run(async () =>
                {
                    while (this.AutoReconnect && this._wantConnected && !this.IsConnected && !this.TryConnect())
                    {
                        await Task.Delay(1000).ConfigureAwait(false);
                    }
                });
            }
        }
    }
}
