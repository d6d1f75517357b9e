namespace EvteFen
{
    using System;

    /// <summary>
    /// Arguments of a web extension installation finished event.
    /// </summary>
    public class WebExtensionInstallationFinishedEventArgs : EventArgs
    {
        /// <summary>
        /// All fields are readonly, so the arguments are fixed at construction and handlers cannot
        /// change them.
        /// </summary>
        private readonly String _clientId;
        private readonly WebExtension _webExtension;
        private readonly PluginInstallationOperation _operation;
        /// <summary>
        /// This gives only the outcome and carries no error details.
        /// </summary>
        private readonly Boolean _isSuccess;

        /// <summary>
        /// Gets the client ID of the web extension installation operation.
        /// </summary>
        public String ClientId => this._clientId;

        /// <summary>
        /// Gets the web extension obejct that has been used in the installation operation.
        /// </summary>
        public WebExtension WebExtension => this._webExtension;

        /// <summary>
        /// Gets the operation that has been performed.
        /// </summary>
        public PluginInstallationOperation Operation => this._operation;


        /// <summary>
        /// Gets a value indicating whether the operation was successful or not.
        /// </summary>
        public Boolean IsSuccess => this._isSuccess;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebExtensionInstallationFinishedEventArgs"/> class.
        /// </summary>
        /// <param name="clientId">The client ID of the installation operation.</param>
        /// <param name="webExtension">The web extension object that has been used in the installation operation.</param>
        /// <param name="operation">The operation that has been performed.</param>
        /// <param name="isSuccess">A value indicating whether the operation has been successful or not.</param>
        public WebExtensionInstallationFinishedEventArgs(String clientId, WebExtension webExtension, PluginInstallationOperation operation, Boolean isSuccess)
        {
            // No null checks are made. ClientId is a snapshot, while
            // WebExtension.OperationClientId can be reassigned later, so the two may differ.
            this._clientId = clientId;
            this._webExtension = webExtension;
            this._operation = operation;
            this._isSuccess = isSuccess;
        }
    }
}
