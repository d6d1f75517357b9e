namespace Zalbevan
{
    using System;

    /// <summary>
    /// The service's own desktop interface as the host gives it to the native layer. The host runs
    /// without a status bar or windows of its own, so the tray icon, the balloon tips, the update
    /// notice and the configuration window requests are written to the service log, and no modifier
    /// key is held on the host's behalf.
    /// </summary>
    internal sealed class ServiceGui : INativeGui
    {
        private Boolean _isTrayIconShown;

        public void ShowTrayIcon(Boolean show)
        {
            if (this._isTrayIconShown != show)
            {
                this._isTrayIconShown = show;
                Tracer.Trace($"ServiceGui: tray icon {(show ? "shown" : "hidden")}");
            }
        }

        public void ShowBalloonTip(String title, String text, BalloonTipIcon icon)
        {
            Tracer.Trace($"ServiceGui: [{icon}] {title}: {text}");
        }

        public void ShowUpdateAvailable(Boolean show, String version, String downloadUrl)
        {
            if (show)
            {
                Tracer.Trace($"ServiceGui: software update {version} is available at {downloadUrl}");
            }
        }

        public void OpenConfigurationWindow()
        {
            Tracer.Trace("ServiceGui: open the configuration window");
        }

        public void CloseConfigurationWindow()
        {
            Tracer.Trace("ServiceGui: close the configuration window");
        }

        public void ResetSystemIdleTimer()
        {
        }

        public ModifierKey GetModifierKeys() => ModifierKey.None;
    }
}
