namespace BeldaZo.Native
{
    using System;

    using EvteFen;

    /// <summary>
    /// The NativeService helper's web socket endpoint on the service's local web socket server: where
    /// the helper connects, and its key events (requests "KeyEvent").
    /// </summary>
    public class NativeServiceWebSocketMessageHandler : NativeServiceMessageHandler
    {
        /// <summary>The setting (an environment variable, which the helper inherits) that moves the first port.</summary>
        public const String PortVariable = "ZALBEVAN_NATIVE_SERVICE_PORT";

        /// <summary>The ports the service listens on for the helper, the first one first.</summary>
        public static readonly Int32[] Ports = Int32.TryParse(Environment.GetEnvironmentVariable(PortVariable), out var port) && port > 0
            ? new[] { port }
            : new[] { 47152, 47153 };

        /// <summary>This machine: the helper runs beside the service.</summary>
        public static readonly String Host = "127.0.0.1";

        /// <summary>The endpoint (the protocol version in its path) that speaks version 1 of the helper's messages.</summary>
        public const String SubprotocolVersion01 = "nativeservice-v1";

        /// <summary>The helper reports one key pressed while it watches the keyboard.</summary>
        private Object KeyEvent(DuplexWebSocketRequest request)
        {
            this.OnKeyEventReceived(new NativeServiceKeyEventArgs(
                request.GetKeyCode(),
                request.GetModifierFlags(),
                request.GetCharacters(),
                request.GetCharactersWithoutModifiers(),
                request.GetKeyboardLayoutId(),
                request.GetKeyboardLayoutName()));

            return true;
        }
    }
}
