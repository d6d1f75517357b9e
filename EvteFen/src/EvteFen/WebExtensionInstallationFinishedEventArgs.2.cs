/*
 * Reports the end of a plugin installation operation for a web extension, with the client id, the
 * extension, the operation and whether it succeeded. All values are set once in the constructor
 * and are read-only afterwards.
 */
namespace EvteFen
{
    using System;

    public class WebExtensionInstallationFinishedEventArgs : EventArgs
    {
        public String ClientId { get; }
        public WebExtension WebExtension { get; }
        public PluginInstallationOperation Operation { get; }
        public bool IsSuccess { get; }

        public WebExtensionInstallationFinishedEventArgs(String clientId, WebExtension webExtension, PluginInstallationOperation operation, bool isSuccess)
        {
            this.ClientId = clientId;
            this.WebExtension = webExtension;
            this.Operation = operation;
            this.IsSuccess = isSuccess;
        }
    }
}
