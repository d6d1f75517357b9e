namespace Zalbevan
{
    using System;

    /// <summary>
    /// Names and numbers shared across the program. Values written in plain sight in the program are used as they
    /// are; the others are plain names.
    /// </summary>
    public static class Constants
    {
        // Request parameters
        public const String Action = "action";
        public const String Color = "color";
        public const String Image = "image";
        public const String ImagePath = "imagePath";

        // Action names
        public const String ActionNameSeparator = "$@";
        public const String PluginNameSeparator = ActionString.PluginNamePartSeparator;
        public const String ActionNameStartParameterToken = "$@";
        public const String ActionDataActionParameterName = "actionData";
        public const String KeyboardKeyActionName = "KeyboardKey";
        public const String KeyboardKeyTemplateName = "KeyboardKey";
        public const String KeyboardKeyParameterName = "keyboardKey";
        public const String KDialTemplateName = "KDial";
        public const String EncoderUpDownTemplateName = "EncoderUpDown";
        public const String EncoderCycle2Name = "EncoderCycle2";
        public const String EncoderStepsName = "EncoderSteps";
        public const String ManifestFileGenericPluginName = "Generic";

        // Adjustment-as-command navigation page: the keys after the first one (which shows the action name)
        public const Int32 DecreaseAdjustmentKeyId = 1;
        public const Int32 IncreaseAdjustmentKeyId = 2;
        public const Int32 ResetAdjustmentKeyId = 3;
        public const Int32 ExitOrOpenKeyId = 4;

        // Files and settings sections
        // A developer plugin's link file in the plugins folder (it names the plugin's folder): the plugin manager loads
        // the "*.lplug" links at its start, and its copy left out of the build the "*.lplug4" ones.
        public const String DEVICE_LINK_FILE_EXTENSION = ".lplug";
        public const String HIDDEN_DEVICE_LINK_FILE_EXTENSION = ".lplug4";
        public const String ForceDevModeFileName = "ForceDevMode";
        public const String ManagerSection = "ScreenSaverManager";

        // Zalbevan2 devices: emulator runtime files, network adapters and Bluetooth names
        public const String ZalbevanEmulatorFolder = "runtime";
        public const String EmulatorDiscoveryFileName = "Zalbevan2DeviceSimulator.*";
        public const String ZalbevanDevicePartialSubnetIpv4 = "192.168.";
        public const String ZalbevanDevicePartialSubnetIpv4Suffix = ".2";
        public const Int32 ZalbevanDevicePort = 6260;

        // Overlay window on macOS
        public const Int32 MaximumWindowLevel = 2147483631;
        public const UInt64 OverlayMacWindowStyle = 1UL << 7;
        public const Double OverlayMacPositionScalerHeight = 0.2;
        public const Double OverlayMacPositionScalerWidth = 0.5;

        // macOS keyboard input source property
        public const String TISPropertyLocalizedName = "TISPropertyLocalizedName";

        /// <summary>What is assumed of a device whose information is not known.</summary>
        public static class DefaultDeviceInfo
        {
            /// <summary>One frame at 60 frames a second, the rate assumed where a device does not give its own.</summary>
            public const Int32 DisplayRefreshIntervalInMilliseconds = 1000 / 60;
        }

        public static class Actions
        {
            public const String ActivateTouchPage = "ActivateTouchPage";
            public const String ActivateEncoderPage = "ActivateEncoderPage";
            public const String RedirectToTouchPageOfModule = "RedirectToTouchPageOfModule";
            public const String TAB_ACTION_PREFIX = "Tab";
        }

        public static class SystemModule
        {
            public const String PluginName = "System";
            public const String FullAdjustmentName = "SystemAdjustment";
        }

        public static class Plugin
        {
            public static class Webassistant
            {
                /// <summary>The longest file name (with extension) that fits the path limit of the platforms.</summary>
                public const Int32 MaxAllowedPath = 255;
            }
        }
    }

    public static class CmdLineSwitchesConstants
    {
        /// <summary>The format of the day that telemetry counts actions by.</summary>
        public const String TELEMETRY_DATE_FORMAT = "yyyy-MM-dd";
    }
}
