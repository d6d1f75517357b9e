namespace EvteFen
{
    using System;

    /// <summary>The service's texts for the user that its converters and managers name.</summary>
    public static partial class Strings
    {
        /// <summary>The text of a key in the service's language; the key itself when there is none.</summary>
        public static String GetString(String key) => global::Zalbevan.Strings.GetString(key);

        public const String KeyboardShortcutActionDisplayNamePrefix = "Shortcut: ";

        public const String KeyboardShortcutActionDisplayNameSuffix = "";

        public const String KeyboardModifierActionDisplayNamePrefix = "Modifier: ";

        public const String KeyboardKeyActionDisplayName = "Keyboard key";

        public const String KeysGroupName = "Keys";

        public const String KeyboardDesktopGroupName = "Keyboard";

        public const String KeyboardModifierDesktopGroupName = "Keyboard modifiers";

        public const String ProfileConverter_ConvertedProfile_UpdateMessage = "A profile was updated to the current profile format.";

        public const String ProfileConverter_ConvertedProfiles_UpdateMessage = "Profiles were updated to the current profile format.";

        /// <summary>Names of the service's own entries.</summary>
        public static class LC
        {
            public static class SupportManager
            {
                public static class DefaultApplication
                {
                    /// <summary>The application of the default plugin on macOS.</summary>
                    public static readonly String PluginNameMac = ServiceStrings.MakeApplicationName(ServiceStrings.DefaultPluginNameMac);

                    /// <summary>The application of the default plugin on Windows.</summary>
                    public static readonly String PluginNameWin = ServiceStrings.MakeApplicationName(ServiceStrings.DefaultPluginNameWin);
                }
            }
        }
    }
}
