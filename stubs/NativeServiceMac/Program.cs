// Stand-in for the NativeService.Mac helper binary: the trusted helper process that watches the keyboard
// for the service and reports each key as a "KeyEvent" request over the service's web socket
// (ws://127.0.0.1:47152/nativeservice-v1, as NativeServiceWebSocketMessageHandler listens; the environment variable
// ZALBEVAN_NATIVE_SERVICE_PORT moves the port, as it does the service's). The keys the user
// types are, on this machine, the lines of <Zalbevan temp directory>/NativeService.Mac.keys, one key a line:
// keyCode TAB modifierFlags TAB characters TAB charactersWithoutModifiers TAB keyboardLayoutId TAB keyboardLayoutName.
// Only lines added while the service has keyboard monitoring on are reported.
namespace NativeServiceMac
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;

    using EvteFen;

    using WebSocketSharp;

    using Zalbevan;

    public static class Program
    {
        public const String KeysFileName = "NativeService.Mac.keys";

        private static readonly ManualResetEventSlim Closed = new ManualResetEventSlim(false);

        private static readonly Object MonitoringLock = new Object();

        private static WebSocket _socket;

        private static Boolean _monitoring;

        /// <summary>
        /// Byte offset in the keys file up to which lines have been reported. Starting monitoring
        /// sets it to the file's current length, and it then moves forward only past complete
        /// lines.
        /// </summary>
        private static Int64 _keysFilePosition;

        public static Int32 Main(String[] args)
        {
            var port = Int32.TryParse(Environment.GetEnvironmentVariable("ZALBEVAN_NATIVE_SERVICE_PORT"), out var setPort) && setPort > 0 ? setPort : 47152;
            var url = args.Length > 0 ? args[0] : $"ws://127.0.0.1:{port}/nativeservice-v1";
            var keysFilePath = Path.Combine(Helpers.GetZalbevanTempDirectory(), KeysFileName);

            // The service may still be starting: try for a while.
            for (var attempt = 0; attempt < 100 && !Closed.IsSet; attempt++)
            {
                using (var socket = new WebSocket(url))
                {
                    socket.OnMessage += (sender, e) => OnMessage(e.IsText ? Encoding.UTF8.GetBytes(e.Data) : e.RawData, keysFilePath);
                    socket.OnClose += (sender, e) => Closed.Set();
                    socket.Connect();
                    if (socket.ReadyState != WebSocketState.Open)
                    {
                        Thread.Sleep(200);
                        continue;
                    }

                    _socket = socket;
                    while (!Closed.Wait(50))
                    {
                        SendNewKeys(keysFilePath);
                    }

                    return 0;
                }
            }

            return 1;
        }

        private static void OnMessage(Byte[] bytes, String keysFilePath)
        {
            if (!ZalbevanMessageSerializer.TryDeserialize(bytes, out var message) || message.Type != ZalbevanMessageType.Request)
            {
                return;
            }

            switch (message.Name)
            {
                case "StartNativeKeyboardMonitoring":
                    lock (MonitoringLock)
                    {
                        // Keys typed before monitoring started are not reported.
                        _keysFilePosition = File.Exists(keysFilePath) ? new FileInfo(keysFilePath).Length : 0;
                        _monitoring = true;
                    }

                    break;
                case "StopNativeKeyboardMonitoring":
                    lock (MonitoringLock)
                    {
                        _monitoring = false;
                    }

                    break;
                case "Terminate":
                    Send(new ZalbevanMessageResponse(message, true));
                    Closed.Set();
                    return;
            }

            Send(new ZalbevanMessageResponse(message, true));
        }

        private static void SendNewKeys(String keysFilePath)
        {
            var lines = new List<String>();
            lock (MonitoringLock)
            {
                if (!_monitoring || !File.Exists(keysFilePath))
                {
                    return;
                }

                using (var stream = new FileStream(keysFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (stream.Length <= _keysFilePosition)
                    {
                        return;
                    }

                    stream.Position = _keysFilePosition;
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    var text = reader.ReadToEnd();
                    // Only text up to the last newline is taken, so a line still being written
                    // waits for a later poll. For example, with the text "a\nb", complete is 2,
                    // the offset moves 2 bytes and "b" stays unread.
                    var complete = text.LastIndexOf('\n') + 1;
                    // The offset counts UTF-8 bytes, not characters, because it is a position in
                    // the file stream.
                    _keysFilePosition += Encoding.UTF8.GetByteCount(text.Substring(0, complete));
                    lines.AddRange(text.Substring(0, complete).Split('\n', StringSplitOptions.RemoveEmptyEntries));
                }
            }

            foreach (var line in lines)
            {
                var fields = line.TrimEnd('\r').Split('\t');
                // A line with fewer than six tab-separated fields is dropped without a report, and
                // fields after the sixth are ignored.
                if (fields.Length < 6)
                {
                    continue;
                }

                var request = new DuplexWebSocketRequest("KeyEvent");
                request.Parameters[DuplexWebSocketParameters.Request.KeyCode] = fields[0];
                request.Parameters[DuplexWebSocketParameters.Request.ModifierFlags] = fields[1];
                request.Parameters[DuplexWebSocketParameters.Request.Characters] = fields[2];
                request.Parameters[DuplexWebSocketParameters.Request.CharactersWithoutModifiers] = fields[3];
                request.Parameters[DuplexWebSocketParameters.Request.KeyboardLayoutId] = fields[4];
                request.Parameters[DuplexWebSocketParameters.Request.KeyboardLayoutName] = fields[5];
                Send(request);
            }
        }

        private static void Send(ZalbevanMessageBase message)
        {
            try
            {
                _socket?.Send(Encoding.UTF8.GetString(ZalbevanMessageSerializer.Serialize(message)));
            }
            catch (InvalidOperationException)
            {
                Closed.Set();
            }
        }
    }
}
