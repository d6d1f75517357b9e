/*
 * Lets clients read and set the plugin manager's developer mode, and forwards developer-mode
 * change notifications as a DeveloperModeChanged event.
 */
namespace EvteFen
{
    using System;

    using Newtonsoft.Json;

    public partial class PluginManagementMessageHandler : EvteFenMessageHandler
    {
        private Object GetDeveloperMode(ZalbevanMessageRequest request)
        {
            return new { enabled = this.EvteFen.PluginManager.IsDeveloperMode };
        }

        private Object SetDeveloperMode(ZalbevanMessageRequest request)
        {
            var enabled = request.GetEnabled();
            var restartRequired = false;
            var result = this.EvteFen.PluginManager.SetDeveloperMode(enabled, out restartRequired);
            // The flag is read back after the call, so the reply reports the mode actually in
            // effect rather than echoing the requested value.
            var enabledNow = this.EvteFen.PluginManager.IsDeveloperMode;
            return new { result, enabledNow, restartRequired };
        }

        private void OnDeveloperModeChanged(Object sender, DeveloperModeChangedEventArgs e)
        {
            this.SendEvent(ServiceStrings.DeveloperModeChanged, e);
        }
    }
}
