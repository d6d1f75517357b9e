namespace Zalbevan
{
    using System;

    /// <summary>
    /// The service's own user interface on the desktop: tray icon, balloon tips, the configuration
    /// window and the user's idle timer.
    /// </summary>
    public interface INativeGui
    {
        void ShowTrayIcon(Boolean show);

        void ShowBalloonTip(String title, String text, BalloonTipIcon icon);

        void ShowUpdateAvailable(Boolean show, String version, String downloadUrl);

        void OpenConfigurationWindow();

        void CloseConfigurationWindow();

        void ResetSystemIdleTimer();

        /// <summary>The modifier keys the user holds down now.</summary>
        ModifierKey GetModifierKeys();
    }

    public enum BalloonTipIcon
    {
        None,
        Info,
        Warning,
        Error
    }
}
