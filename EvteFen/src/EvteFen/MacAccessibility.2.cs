/*
 * Checks on macOS whether the process holds accessibility permission, using AXIsProcessTrusted
 * from the ApplicationServices framework. It watches the configuration window's activation and,
 * each time the permission is missing, traces and raises PermissionRequired.
 */
using System;
using System.Runtime.InteropServices;

namespace EvteFen
{
    public sealed class MacAccessibility : IDisposable
    {
        private readonly ConfigurationWindow _configurationWindow;

        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
        private static extern bool AXIsProcessTrusted();

        internal MacAccessibility(ConfigurationWindow configurationWindow)
        {
            this._configurationWindow = configurationWindow;
            // The window keeps a reference to this handler until Dispose removes it, so each
            // instance must be disposed.
            this._configurationWindow.Activated += this.OnConfigurationWindowActivated;
        }

        public event EventHandler<EventArgs> PermissionRequired;

        public bool IsPermissionGranted() => AXIsProcessTrusted();

        public void Dispose()
        {
            this._configurationWindow.Activated -= this.OnConfigurationWindowActivated;
        }

        private void OnConfigurationWindowActivated(object sender, ConfigurationWindowEventArgs e)
        {
            if (!this.IsPermissionGranted())
            {
                Tracer.Trace($"{nameof(this.OnConfigurationWindowActivated)}: ConfigurationWindowType={e.ConfigurationWindowType}, Accessibility permission not granted; raising PermissionRequired event");

                // With no subscribers the null-conditional skips the call.
                this.PermissionRequired?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
