namespace BeldaZo.Native
{
    using System;

    using EvteFen;

    using Zalbevan;

    /// <summary>
    /// The service's side of the connection with the NativeService helper process, which watches the
    /// keyboard for the service (macOS lets only a trusted helper see other applications' keys): it
    /// asks the helper to start and stop watching and to quit, and raises the key events it reports.
    /// </summary>
    public abstract class NativeServiceMessageHandler : DuplexWebSocketServerMessageHandler
    {
        public const String StartNativeKeyboardMonitoringRequest = "StartNativeKeyboardMonitoring";

        public const String StopNativeKeyboardMonitoringRequest = "StopNativeKeyboardMonitoring";

        public const String TerminateRequest = "Terminate";

        private EventHandler<NativeServiceKeyEventArgs> _keyEventReceived;

        /// <summary>A key went down while the helper watches the keyboard.</summary>
        public event EventHandler<NativeServiceKeyEventArgs> KeyEventReceived
        {
            add => Helpers.ThreadSafeEventAdd(ref this._keyEventReceived, value);
            remove => Helpers.ThreadSafeEventRemove(ref this._keyEventReceived, value);
        }

        /// <summary>True while a helper is connected.</summary>
        public Boolean IsNativeServiceConnected => this.ClientIds.Length > 0;

        public Boolean StartNativeKeyboardMonitoring() => this.SendToNativeService(StartNativeKeyboardMonitoringRequest);

        public Boolean StopNativeKeyboardMonitoring() => this.SendToNativeService(StopNativeKeyboardMonitoringRequest);

        /// <summary>Asks the helper to quit; it is not restarted by this.</summary>
        public Boolean TerminateNativeService() => this.SendToNativeService(TerminateRequest);

        protected void OnKeyEventReceived(NativeServiceKeyEventArgs e)
        {
            var handler = this._keyEventReceived;
            handler?.Invoke(this, e);
        }

        private Boolean SendToNativeService(String requestName)
        {
            if (!this.IsNativeServiceConnected)
            {
                Tracer.Warning($"{this.GetType().Name}: the native service is not connected, '{requestName}' not sent");
                return false;
            }

            var response = this.SendRequest(new DuplexWebSocketRequest(requestName));
            if (response == null)
            {
                Tracer.Warning($"{this.GetType().Name}: the native service did not answer '{requestName}'");
                return false;
            }

            return true;
        }
    }
}
