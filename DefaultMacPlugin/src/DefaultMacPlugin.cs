/*
 * A system plugin that dispatches named commands and adjustments to native keyboard, media, volume
 * and brightness calls, or to fixed AppleScript snippets. The constructor builds a SystemFeatures
 * helper from NativeGui, and that helper serves every brightness request. Load puts any action
 * without a super group into the desktop group, clears the client's supportsKeyboard field, and
 * sets the icons and colours. Unknown command or adjustment names are only traced and have no
 * other effect.
 */
namespace Zalbevan.DefaultMacPlugin
{
    using System;

    using NativeGui = NativeMac.Native.NativeGui;

    public class DefaultMacPlugin : SystemPlugin
    {
        /// <summary>
        /// Created once in the constructor and shared by RunCommand and ApplyAdjustment for
        /// brightness up and down.
        /// </summary>
        private readonly NativeMac.Native.SystemFeatures SystemFeatures;

        /// <summary>
        /// TryRun's result is discarded here and in the two helpers below, so a script that fails
        /// leaves no trace in this class.
        /// </summary>
        private void ActivateActivityMonitor()
            => AppleScript.TryRun("tell application \"Activity Monitor\" to activate");

        private void ActivateSystemPreferences()
            => AppleScript.TryRun("tell application \"System Preferences\" to activate");

        private void OpenFinderWindow()
            => AppleScript.TryRun("tell application \"Finder\" to make new Finder window");

        /// <summary>
        /// Reads this.NativeGui during construction, so that property must already be usable once
        /// the base constructor has run.
        /// </summary>
        public DefaultMacPlugin() : base()
            => this.SystemFeatures = new NativeMac.Native.SystemFeatures(this.NativeGui);

        public override void Load()
        {
            base.Load();

            // Only actions that have no SuperGroupName are changed, so actions that already carry
            // a group keep it.
            var actions = this.GetActions();

            // Set all actions without a SuperGroupName to the desktop group.
            for (var i = 0; i < actions.Length; i++)
            {
                var action = actions[i];
                // A null or empty name both count as missing and receive
                // GenericActions.DesktopSuperGroupName.
                if (action.SuperGroupName.IsNullOrEmpty())
                {
                    action.SuperGroupName = GenericActions.DesktopSuperGroupName;
                }
            }

            this.ClientApplication.SetFieldValue("supportsKeyboard", 0);

            // Set plugin icon
            this.Info.TextColor = 0xffffffff;
            // The four icon sizes are read from embedded resources with manifest-style names,
            // which must match the resource paths built into the assembly.
            this.Info.Icon256x256 = EmbeddedResources.ReadImage("Zalbevan.DefaultMacPlugin.Images.plugin-icon256x256.png");
            this.Info.Icon48x48 = EmbeddedResources.ReadImage("Zalbevan.DefaultMacPlugin.Images.plugin-icon48x48.png");
            this.Info.Icon32x32 = EmbeddedResources.ReadImage("Zalbevan.DefaultMacPlugin.Images.plugin-icon32x32.png");
            this.Info.Icon16x16 = EmbeddedResources.ReadImage("Zalbevan.DefaultMacPlugin.Images.plugin-icon16x16.png");
            this.Info.ForegroundColor = 0xffffffff;
            this.Info.BackgroundColor = 0x4e807a;
        }

        public override void Unload() => base.Unload();

        /// <summary>
        /// Matches commandName exactly and case-sensitively, and parameter is ignored. "mute" and
        /// "togglemute" both toggle muting, while any other unlisted name is traced and does
        /// nothing.
        /// </summary>
        public override void RunCommand(String commandName, String parameter)
        {
            // Run a plugin command

            switch (commandName)
            {
                case "alttab":
                    // Sends Tab while Alt is held, as one keyboard shortcut.
                    this.NativeMethods.SendKeyboardShortcut(VirtualKeyCode.Tab, ModifierKey.Alt);
                    break;
                case "activityMonitor":
                    this.ActivateActivityMonitor();
                    break;
                case "finder":
                    this.OpenFinderWindow();
                    break;
                case "mute":
                case "togglemute":
                    this.NativeMethods.SystemVolumeToggleMute();
                    break;
                case "playpause":
                    this.NativeMethods.MediaPlayPause();
                    break;
                case "next":
                    this.NativeMethods.MediaNextTrack();
                    break;
                case "previous":
                    this.NativeMethods.MediaPrevTrack();
                    break;
                case "volup":
                    this.NativeMethods.SystemVolumeUp();
                    break;
                case "voldown":
                    this.NativeMethods.SystemVolumeDown();
                    break;
                case "brightnessup":
                    this.SystemFeatures.BrightnessUp();
                    break;
                case "brightnessdown":
                    this.SystemFeatures.BrightnessDown();
                    break;
                case "showsysprefs":
                    this.ActivateSystemPreferences();
                    break;
                default:
                    {
                        Tracer.Trace($"{nameof(RunCommand)} - {commandName} not implemented!");
                        break;
                    }
            }
        }

        /// <summary>
        /// Only the sign of diff matters. A positive diff steps up once, and zero or a negative
        /// diff steps down once, so a diff of 5 gives one SystemVolumeUp and a diff of 0 gives one
        /// SystemVolumeDown. parameter is not used.
        /// </summary>
        public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {

            // Apply the specified adjustment
            switch (adjustmentName)
            {
                case "volume":
                    {
                        // A diff of zero falls into the else branch, so it still changes the
                        // volume downward.
                        if (diff > 0)
                        {
                            this.NativeMethods.SystemVolumeUp();
                        }
                        else
                        {
                            this.NativeMethods.SystemVolumeDown();
                        }

                        break;
                    }
                case "brightness":
                    {
                        if (diff > 0)
                        {
                            this.SystemFeatures.BrightnessUp();
                        }
                        else
                        {
                            this.SystemFeatures.BrightnessDown();
                        }

                        break;
                    }
                default:
                    {
                        // Some adjustments are not implemented
                        Tracer.Trace($"{nameof(ApplyAdjustment)} - {adjustmentName} not implemented!");
                        break;
                    }
            }
        }

        /// <summary>
        /// Adds no parameter values of its own and returns whatever the base class provides.
        /// </summary>
        public override PluginActionParameter[] GetActionParameterValues(String actionName) => base.GetActionParameterValues(actionName);

        /// <summary>
        /// Reports false for admin install and uninstall without doing any work.
        /// </summary>
        public override Boolean InstallAdmin() => false;

        public override Boolean UninstallAdmin() => false;
    }
}
