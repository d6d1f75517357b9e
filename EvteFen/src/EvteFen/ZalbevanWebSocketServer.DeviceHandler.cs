namespace EvteFen
{
    using System;
    using System.Diagnostics;
    using System.Text.RegularExpressions;

    using Zalbevan;

    public partial class ZalbevanWebSocketServer
    {
        /// <summary>
        /// The devices of the service, as the requests tell all of them something.
        /// </summary>
        private DeviceMessageSender ZalbevanDeviceHandler => new DeviceMessageSender(this.evteFen);

        private sealed class DeviceMessageSender
        {
            // "ForceTriggerPlugin <name='PluginName'>": the plugin's images changed (its colors).
            private static readonly Regex ForceTriggerPlugin = new Regex(@"^ForceTriggerPlugin\s*<name='(?<name>[^']*)'>$", RegexOptions.Compiled);

            private readonly EvteFen _evteFen;

            public DeviceMessageSender(EvteFen evteFen)
            {
                this._evteFen = evteFen;
            }

            /// <summary>
            /// Every device draws again what a plugin shows (after the plugin's colors changed).
            /// </summary>
            public void SendMessageToAllDevices(String message, TraceLevel traceLevel)
            {
                var match = ForceTriggerPlugin.Match(message ?? "");
                if (!match.Success)
                {
                    Tracer.Warning($"ZalbevanDeviceHandler: unknown device message '{message}'");
                    return;
                }

                if (traceLevel >= TraceLevel.Verbose)
                {
                    Tracer.Trace($"ZalbevanDeviceHandler: redrawing the devices for plugin '{match.Groups["name"].Value}'");
                }

                this._evteFen.StateManager.RedrawDevices(DeviceType.All);
            }
        }
    }
}
