namespace EvteFen
{
    using System;
    using System.Runtime.InteropServices;

    // SystemSettings.AccessibilityPrivilegesGranted Event handling is not implemented on macOS, so we need to
    // implement a work-around in order to get similar notifications also on macOS.
    // The best way ot trigger the check-up seems to be the ConfigurationWindow activation event, i.e.
    // whenever the user switches over to the app, check whether the state has changed.
    public sealed class MacAccessibility : IDisposable
    {
        private readonly ConfigurationWindow _configWindow;

        #region macOS Accessabiliy system functions

        /// <summary>
        /// The native call loads only on macOS; on other platforms calling it fails when the
        /// library cannot be found.
        /// </summary>
        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
        private static extern Boolean AXIsProcessTrusted();

        #endregion

        /// <summary>
        /// Subscribes at once; Dispose must be called to unsubscribe, or the window keeps this
        /// object alive.
        /// </summary>
        internal MacAccessibility(ConfigurationWindow configWindow)
        {
            _configWindow = configWindow;

            // Get informed when the app is presented by the OS
            _configWindow.Activated += this.OnConfigurationWindowActivated;
        }

        public event EventHandler<EventArgs> PermissionRequired;

        public Boolean IsPermissionGranted()
            => MacAccessibility.AXIsProcessTrusted();

        public void Dispose()
        {
            _configWindow.Activated -= this.OnConfigurationWindowActivated;
        }

        /// <summary>
        /// Fires on every activation while the permission is missing, not only when the state
        /// changes.
        /// </summary>
        private void OnConfigurationWindowActivated(Object sender, ConfigurationWindowEventArgs args)
        {
            if (!this.IsPermissionGranted())
            {
                Tracer.Trace($"MacAccessibility.OnConfigurationWindowActivated: ConfigurationWindowType: {args.ConfigurationWindowType}, PermissionRequired");
                this.PermissionRequired?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
