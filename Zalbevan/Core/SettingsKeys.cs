namespace Zalbevan
{
    using System;

    /// <summary>Names of settings in ZalbevanSettings.</summary>
    public static class SettingsKeys
    {
        public const String Deck70TouchButtonImageFormat = "Deck70TouchButtonImageFormat";
    }

    /// <summary>Names of settings in ZalbevanSettings (contextual wheel).</summary>
    public static class SettingsKey
    {
        public const String ContextualWheel = "ContextualWheel";
        public const String ContextualWheelMemory = "ContextualWheelMemory";
    }

    /// <summary>Names of sections in ZalbevanSettings.</summary>
    public static class ZalbevanSettingsStrings
    {
        public const String ButtonRotationIndex = "ButtonRotation";
    }

    /// <summary>Names of the feature flags (see Helpers.IsFeatureFlagSet).</summary>
    public static class ZalbevanFeatureFlags
    {
        public const String EnableTrue = "EnableTrue";
    }
}
