/*
 * Lists the options callers pass when building action images as a 64-bit flags enum, one bit per
 * option. It also holds alias names that equal existing bits, and an extension that tests the
 * border bit. Callers combine options with bitwise or and test them with a bitwise and against
 * zero, as HasBorder and ActionIconBuilder do. An alias is the same value as its target, so code
 * tests the target bit whichever name the caller used.
 */
namespace Zalbevan
{
    using System;

    /// <summary>
    /// How an action image is made: what it includes (text, value, symbols, borders), which
    /// colours it takes, and what is skipped. Several names the callers use are one flag.
    /// </summary>
    [Flags]
    public enum ActionImageBuilderFlags : UInt64
    {
        /// <summary>
        /// None is zero, so HasFlag(None) is true for every value, and it cannot be tested with a
        /// bitwise and.
        /// </summary>
        None = 0,
        IdleViewIcon = 1UL << 0,
        SkipTouchButton = 1UL << 1,
        InvertColoring = 1UL << 2,
        IgnoreAnimatedImageState = 1UL << 3,
        Compact = 1UL << 4,
        UseBackgroundColorFromActionItem = 1UL << 5,
        NoUpdateOrProcessing = 1UL << 6,
        NoIconItemsVisible = 1UL << 7,
        IncludeTouchButtonSides = 1UL << 8,
        UseFallback = 1UL << 9,
        SkipTouchPageTitle = 1UL << 10,
        OverrideShiftState = 1UL << 11,
        NoTextCache = 1UL << 12,
        NoAdjustmentValue = 1UL << 13,
        IncludeSymbol = 1UL << 14,
        IncludeDisplayName = 1UL << 15,
        IncludeControlType = 1UL << 16,
        IncludeAdjustmentDisplay = 1UL << 17,
        IncludeActionColor = 1UL << 18,
        IgnoreBackgroundValue = 1UL << 19,
        ForceTouchLabelColor = 1UL << 20,
        DesaturateGray = 1UL << 21,
        BlackOnWhiteColors = 1UL << 22,
        AdjustWheel = 1UL << 23,
        ActionNotSupported = 1UL << 24,
        Zalbevan72HighContrastColor = 1UL << 25,
        UsePluginBackgroundValue = 1UL << 26,
        UseImageCache = 1UL << 27,
        UseIcon = 1UL << 28,
        UseBorders = 1UL << 29,
        UseBlackDefaultBackground = 1UL << 30,
        UseAdjustmentIcon = 1UL << 31,
        /// <summary>
        /// Bits 32 and up need the UL suffix: an Int32 shift count is masked to five bits, so 1
        /// &lt;&lt; 32 would be 1, not bit 32.
        /// </summary>
        TargetImage = 1UL << 32,
        SkipTouchLabels = 1UL << 33,
        SkipSymbols = 1UL << 34,
        RotateImageToFit = 1UL << 35,
        ResizeActionGraphicCentered = 1UL << 36,
        PreviewPersonality = 1UL << 37,
        NoUnknownImage = 1UL << 38,
        Lock = 1UL << 39,
        IncludeSubPixmaps = 1UL << 40,
        AllowDefaultSymbol = 1UL << 41,
        IconOnly = 1UL << 42,
        IconOnlyUseForeValue = 1UL << 43,
        HideIconsOnVectorImages = 1UL << 44,
        ForceIconTemplate = 1UL << 45,
        Encoder = 1UL << 46,
        EnableDynamicFolders = 1UL << 47,
        DrawPluginDefaultIcon = 1UL << 48,
        DrawActionBackgroundColor = 1UL << 49,
        DisableImageCache = 1UL << 50,
        DisableContent = 1UL << 51,
        CustomViewIcon = 1UL << 52,
        CoerceAsset = 1UL << 53,
        Circled = 1UL << 54,
        Bitmap90 = 1UL << 55,
        Bitmap60 = 1UL << 56,
        BadgeWhenReadOnly = 1UL << 57,
        ApplyColor = 1UL << 58,
        Animated = 1UL << 59,
        AllowLargeImages = 1UL << 60,
        AddPressedOverlay = 1UL << 61,
        ActiveState = 1UL << 62,
        /// <summary>
        /// Every bit from 0 to 63 now has a name, so no free bit remains in UInt64.
        /// </summary>
        UnavailableAction = 1UL << 63,
        /// <summary>
        /// The names from here on add no bits: Transparent equals IgnoreBackgroundValue, so setting
        /// both is the same as setting one, and ToString may print either name.
        /// </summary>
        Default = None,
        Fallback = UseFallback,
        NoIcon = NoIconItemsVisible,
        ImageOnly = IconOnly,
        AddMissingBorders = UseBorders,
        DrawBackgroundColor = DrawActionBackgroundColor,
        Asset = CoerceAsset,
        IncludeDefaultSymbol = AllowDefaultSymbol,
        BrokenPlugin = ActionNotSupported,
        DimmedActions = DesaturateGray,
        InheritedColoring = ApplyColor,
        IncludeCompleteAdjustment = IncludeAdjustmentDisplay,
        Transparent = IgnoreBackgroundValue,
        WithText = IncludeDisplayName,
        RemoveButtonText = SkipTouchLabels,
    }

    public static class ActionImageBuilderFlagsExtensions
    {
        /// <summary>
        /// The image gets a border (the touch button's frame).
        /// </summary>
        public static Boolean HasBorder(this ActionImageBuilderFlags flags) => (flags & ActionImageBuilderFlags.UseBorders) != 0;
    }
}
