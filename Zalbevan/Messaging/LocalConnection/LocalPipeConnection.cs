/*
 * Frames byte messages over a pipe stream, each as a 4-byte little-endian length followed by that
 * many bytes. StartReading runs a background loop that raises MessageReceived once per frame. Send
 * may be called from any thread and writes under a lock. A read or write failure, a bad length or
 * an explicit Close all end in Close, which runs once and then raises Closed.
 */
namespace Zalbevan.LocalConnection
{
    using System;
    using System.Buffers.Binary;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The local transport of the message server, the binary channels and their clients: a named pipe
    /// (a Unix domain socket on Linux and macOS, a pipe on Windows) carrying frames of a 4-byte little-endian
    /// length and that many bytes.
    /// </summary>
    internal sealed class LocalPipeConnection : IDisposable
    {
        /// <summary>
        /// This is 268,435,456 bytes. A received header outside 0 to this value closes the
        /// connection instead of allocating the buffer.
        /// </summary>
        public const Int32 MaxFrameLength = 256 * 1024 * 1024;

        private readonly PipeStream _stream;
        private readonly Object _writeLock = new Object();
        /// <summary>
        /// The field is 0 while open and 1 once Close has run. It changes only through
        /// Interlocked.Exchange, so concurrent closes dispose the stream and notify only once.
        /// </summary>
        private Int32 _closed;

        public LocalPipeConnection(PipeStream stream, String clientId)
        {
            this._stream = stream;
            this.ClientId = clientId;
        }

        public String ClientId { get; }

        public Boolean IsConnected => this._closed == 0 && this._stream.IsConnected;

        public event Action<LocalPipeConnection, Byte[]> MessageReceived;

        public event Action<LocalPipeConnection> Closed;

        /// <summary>
        /// LongRunning asks for a dedicated thread, because the loop blocks in Read for the whole
        /// life of the connection.
        /// </summary>
        public void StartReading() => Task.Factory.StartNew(this.ReadLoop, TaskCreationOptions.LongRunning);

        public Boolean Send(Byte[] message)
        {
            if (message == null || !this.IsConnected)
            {
                return false;
            }

            var header = new Byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, message.Length);
            try
            {
                // The lock keeps one frame's header, body and flush together when several threads
                // send at once. Interleaved writes would break the length framing for the reader.
                lock (this._writeLock)
                {
                    this._stream.Write(header, 0, header.Length);
                    this._stream.Write(message, 0, message.Length);
                    this._stream.Flush();
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                Tracer.Warning($"LocalPipeConnection({this.ClientId}): send failed: {ex.Message}");
                this.Close();
                return false;
            }
        }

        private void ReadLoop()
        {
            var header = new Byte[4];
            try
            {
                while (this.IsConnected)
                {
                    if (!this.ReadExactly(header))
                    {
                        break;
                    }

                    // Header bytes 10 00 00 00 give 16, and the frame must then yield exactly 16
                    // more bytes.
                    var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length < 0 || length > MaxFrameLength)
                    {
                        Tracer.Error($"LocalPipeConnection({this.ClientId}): invalid frame length {length}, closing");
                        break;
                    }

                    // A length of 0 gives an empty array, for which ReadExactly returns true at
                    // once, so empty messages are delivered.
                    var message = new Byte[length];
                    if (!this.ReadExactly(message))
                    {
                        break;
                    }

                    // A handler's exception is logged and swallowed, so one bad message does not
                    // end the read loop.
                    try
                    {
                        this.MessageReceived?.Invoke(this, message);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, $"LocalPipeConnection({this.ClientId}): message handler failed");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                Tracer.Trace($"LocalPipeConnection({this.ClientId}): read ended: {ex.Message}");
            }

            // The loop gets here on end of stream, a bad length, a stream error or IsConnected
            // turning false. Close does nothing if a failed Send or a caller already ran it.
            this.Close();
        }

        private Boolean ReadExactly(Byte[] buffer)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                // A pipe may return fewer bytes than asked for, so reads repeat until the buffer
                // is full. A result of 0 means the other end closed, which counts as failure even
                // in the middle of a frame.
                var read = this._stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                {
                    return false;
                }

                offset += read;
            }

            return true;
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref this._closed, 1) != 0)
            {
                return;
            }

            try
            {
                this._stream.Dispose();
            }
            catch (IOException)
            {
            }

            // This is raised after disposal, on whichever thread closed the connection: the read
            // loop, a failing sender or a caller.
            this.Closed?.Invoke(this);
        }

        public void Dispose() => this.Close();

        /// <summary>Connects to the server of that name; false when none listens within the timeout.</summary>
        public static LocalPipeConnection Connect(String serverName, Int32 timeoutMilliseconds)
        {
            var stream = new NamedPipeClientStream(".", serverName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                stream.Connect(timeoutMilliseconds);
                // The server name becomes the ClientId of a client-side connection.
                return new LocalPipeConnection(stream, serverName);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException)
            {
                Tracer.Trace($"LocalPipeConnection: cannot connect to '{serverName}': {ex.Message}");
                stream.Dispose();
                return null;
            }
        }
    }
}
