/*
 * Acts as the macOS plugin's entry point: it sets up shared native system features, finishes
 * loading by filling in action metadata and plugin info, and then dispatches named commands and
 * adjustments. RunCommand maps each command name to a native media or volume call, a brightness
 * call on the shared SystemFeatures instance, a keyboard shortcut, or a one-line AppleScript that
 * activates or opens an application. ApplyAdjustment handles rotary volume and brightness by
 * direction only. Unknown names are traced and ignored.
 */
namespace Zalbevan.DefaultMacPlugin
{
    using System;

    using NativeMac.Native;

    // This class contains the plugin-level logic of the Zalbevan plugin.

    public class DefaultMacPlugin : SystemPlugin
    {
        /// <summary>
        /// Created once in the constructor from NativeGui and used by both RunCommand and
        /// ApplyAdjustment for brightness changes.
        /// </summary>
        private readonly SystemFeatures _systemFeatures;

        public DefaultMacPlugin()
            : base()
        {
            _systemFeatures = new SystemFeatures(this.NativeGui);
        }

        public override void Load()
        {
            base.Load();

            // Set default super group name for actions without one
            foreach (var action in this.GetActions())
            {
                if (action.SuperGroupName.IsNullOrEmpty())
                {
                    action.SuperGroupName = GenericActions.DesktopSuperGroupName;
                }
            }

            // The field is addressed by a string name, so that string has to match the field's
            // name in the client application type.
            ObjectExtensions.SetFieldValue(this.ClientApplication, "_hideActionGroups", false);

            // Each icon size is read from an embedded resource by its full resource name.
            this.Info.Icon256x256 = EmbeddedResources.ReadImage("Zalbevan.DefaultWinPlugin.Resources.plugin-icon.png");
            this.Info.Icon48x48 = EmbeddedResources.ReadImage("Zalbevan.DefaultWinPlugin.Resources.plugin48x48.png");
            this.Info.Icon32x32 = EmbeddedResources.ReadImage("Zalbevan.DefaultWinPlugin.Resources.plugin32x32.png");
            this.Info.Icon16x16 = EmbeddedResources.ReadImage("Zalbevan.DefaultWinPlugin.Resources.plugin16x16.png");

            this.Info.BackgroundColor = 0x000000;
            // Foreground and text colors are set to UInt32.MaxValue, with all 32 bits set.
            this.Info.ForegroundColor = UInt32.MaxValue;
            this.Info.TextColor = UInt32.MaxValue;
        }

        public override void Unload() => base.Unload();

        /// <summary>
        /// Each helper sends a single fixed AppleScript line, and the Boolean returned by TryRun is
        /// discarded.
        /// </summary>
        private void ActivateActivityMonitor() => AppleScript.TryRun("tell application \"Activity Monitor\" to activate");

        private void ActivateSystemPreferences() => AppleScript.TryRun("tell application \"System Preferences\" to activate");

        private void OpenFinderWindow() => AppleScript.TryRun("tell application \"Finder\" to open new window");

        /// <summary>
        /// Each recognised command triggers exactly one system action, and no case reads parameter.
        /// </summary>
        public override void RunCommand(String commandName, String parameter)
        {
            switch (commandName)
            {
                case CommandNames.MediaMute:
                    this.NativeMethods.SystemVolumeToggleMute();
                    break;

                case CommandNames.MediaVolDown:
                    this.NativeMethods.SystemVolumeDown();
                    break;

                case CommandNames.MediaVolUp:
                    this.NativeMethods.SystemVolumeUp();
                    break;

                case CommandNames.MediaPlayPause:
                    this.NativeMethods.MediaPlayPause();
                    break;

                case CommandNames.MediaNextTrack:
                    this.NativeMethods.MediaNextTrack();
                    break;

                case CommandNames.MediaPrevTrack:
                    this.NativeMethods.MediaPrevTrack();
                    break;

                case CommandNames.SystemBrightnessUp:
                    _systemFeatures.BrightnessUp();
                    break;

                case CommandNames.SystemBrightnessDown:
                    _systemFeatures.BrightnessDown();
                    break;

                // Desktop arrangement settings are opened by sending Control+F3 as a keyboard
                // shortcut rather than through AppleScript.
                case CommandNames.OpenDesktopArrangementSettings:
                    this.NativeMethods.SendKeyboardShortcut(VirtualKeyCode.F3, ModifierKey.Control);
                    break;

                case CommandNames.OpenSystemPreferences:
                    ActivateSystemPreferences();
                    break;

                case CommandNames.OpenFinderWindow:
                    OpenFinderWindow();
                    break;

                case CommandNames.OpenActivityMonitor:
                    ActivateActivityMonitor();
                    break;

                // Unrecognised command names are only logged through Tracer and otherwise ignored.
                default:
                    Tracer.Trace($"RunCommand called with: {commandName}. Fall through handler, action is not implemented");
                    break;
            }
        }

        public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {
            switch (adjustmentName)
            {
                // Only the sign of diff is used, so one volume step is applied per call whatever
                // the magnitude: diff 3 gives one SystemVolumeUp, while diff 0 or -2 gives one
                // SystemVolumeDown.
                case AdjustmentNames.MediaVolume:
                    //diff - accumulated steps since last call. One step of rotary encoder = 1
                    if (diff > 0)
                    {
                        this.NativeMethods.SystemVolumeUp();
                    }
                    else
                    {
                        this.NativeMethods.SystemVolumeDown();
                    }
                    break;

                // Brightness follows the same sign rule, through the shared SystemFeatures
                // instance.
                case AdjustmentNames.SystemBrightness:
                    //diff - accumulated steps since last call. One step of rotary encoder = 1
                    if (diff > 0)
                    {
                        _systemFeatures.BrightnessUp();
                    }
                    else
                    {
                        _systemFeatures.BrightnessDown();
                    }
                    break;

                default:
                    Tracer.Trace($"ApplyAdjustment called with: {adjustmentName}. Fall through handler, action is not implemented");
                    break;
            }
        }

        /// <summary>
        /// Both admin install hooks return false without doing any work.
        /// </summary>
        public override Boolean InstallAdmin() => false;

        public override Boolean UninstallAdmin() => false;

        public override PluginActionParameter[] GetActionParameterValues(String actionName) => base.GetActionParameterValues(actionName);
    }
}
