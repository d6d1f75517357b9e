/*
 * Renders the image for an action string. The action is parsed and its plugin and plugin action
 * are resolved, then the first source that applies is used: a caller-supplied icon template, the
 * built-in text-action SVG, the plugin's icon template for the action, the plugin's action image,
 * or a text image of the display name. Failed lookups produce a cached "unknown" placeholder, and
 * a no-action string or an exception produces a cached empty image. One ImageRequest and one
 * AdjustmentState are built per call and passed by ref through the private builders, so flags
 * added along the way (BrokenPlugin, AdjustWheel) reach the final render. The color helpers come
 * in two layers: the Plugin* ones only parse the action and ask the manager, and the Action* ones
 * also require BitmapColor.IsValid.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Zalbevan;
using EvteFen;

internal static class ActionImages
{
    /// <summary>
    /// Encoded bytes of the unknown placeholder, keyed by the size's Hash and the output format, so
    /// any two sizes with equal Hash share one entry. Each hit builds a BitmapImage from these
    /// bytes again.
    /// </summary>
    private static readonly ConcurrentDictionary<(Int64, BitmapImageFormat), Byte[]> _unknownImagesCache = new();
    private static readonly ConcurrentDictionary<(Int64, BitmapImageFormat), Byte[]> _emptyImagesCache = new();

    #region ActionImage

    /// <summary>
    /// Unpacks the request's fields into the main overload, building the image size from its Width
    /// and Height.
    /// </summary>
    public static BitmapImage? CreateActionImage(PluginManager pluginManager,
                                                 ActionIconRequest actionModel,
                                                 BitmapRotation rotation,
                                                 ActionImageBuilderFlags flags,
                                                 BitmapImageFormat format)
        => CreateActionImage(pluginManager, actionModel.ActionName, actionModel.ActionParameters,
                             actionModel.ActionIconTemplate, actionModel.ActionIconCustomizations,
                             new BitmapImageSize(actionModel.Width, actionModel.Height),
                             rotation, flags, format);

    /// <summary>
    /// Tries each image source in a fixed order and returns at the first one that succeeds. A null
    /// result comes only from GetUnknownBitmap when IdleViewIcon is set.
    /// </summary>
    public static BitmapImage? CreateActionImage(this PluginManager pluginManager,
                                                 String action,
                                                 Dictionary<String, String>? parameters,
                                                 ActionIcon? iconTemplate,
                                                 IconCustomizations? iconCustomizations,
                                                 BitmapImageSize imageSize,
                                                 BitmapRotation rotation,
                                                 ActionImageBuilderFlags flags,
                                                 BitmapImageFormat format)
    {
        // A struct passed by ref to every private builder, so flags OR-ed into it here or in
        // CreateActionIconImage are seen by the later CreateImage call in the same request.
        var context = new ImageRequest
        {
            Flags = flags,
            ImageSize = imageSize,
            ActionName = action,
            Rotation = rotation,
            Format = format,
            Manager = pluginManager,
            Customizations = iconCustomizations,
        };

        // Any exception in the lookups or rendering is logged and answered with the empty image
        // rather than the unknown placeholder.
        try
        {
            // An unparsable string gets the unknown placeholder, while a valid string that means
            // "no action" gets a blank image, so empty slots show nothing.
            if (!ActionString.TryGetValidAction(action, out var parsedAction))
            {
                Tracer.Warning($@"ActionString was not valid!, Format: {imageSize}, Action: '{action}'");
                return ActionImages.GetUnknownBitmap(imageSize, context.Flags, format);
            }

            if (parsedAction.IsNoAction())
            {
                return ActionImages.GetEmptyBitmap(imageSize, format);
            }

            // Plugin and action lookups are separate, so a known plugin with an unregistered
            // action still falls back to the unknown placeholder.
            if (!pluginManager.TryGetPlugin(parsedAction, out var plugin))
            {
                Tracer.Warning($@"CreateActionImage() No Plugin found for action: '{action}'");
                return ActionImages.GetUnknownBitmap(imageSize, context.Flags, format);
            }

            if (!ActionExtensions.TryGetAction(pluginManager, parsedAction, out var pluginAction))
            {
                Tracer.Warning($@"CreateActionImage() No Action found: '{action}'");
                return ActionImages.GetUnknownBitmap(imageSize, context.Flags, format);
            }

            // Plugin status is checked only for non-system plugins. A broken plugin is flagged
            // BrokenPlugin. Missing dependencies set ActionNotSupported, which later makes a
            // template's background transparent.
            if (!ActionExtensions.IsSystemPlugin(parsedAction))
            {
                if (plugin.PluginStatus.Status == PluginStatus.Broken)
                {
                    context.Flags |= ActionImageBuilderFlags.BrokenPlugin;
                }
                else if (plugin.PluginStatus.Status == PluginStatus.MissingDependencies)
                {
                    context.Flags |= ActionImageBuilderFlags.ActionNotSupported;
                }
            }

            var adjustmentState = new AdjustmentState();
            adjustmentState.Adjustment = null;

            // An adjustment value is fetched only for non-command actions when the Lock flag is
            // absent. On a failed lookup it is reset to null, so later code can test for null
            // alone.
            if (!context.Flags.HasFlag(ActionImageBuilderFlags.Lock)
                && !pluginAction.IsCommand
                && !pluginManager.TryGetPluginAdjustmentValue(action, out adjustmentState.Adjustment))
            {
                adjustmentState.Adjustment = null;
            }

            // use icon template

            if (iconTemplate != null)
            {
                // A caller-supplied template takes precedence over every plugin-provided image
                // source.
                return ActionImages.CreateActionIconImage(iconTemplate, ref context, ref adjustmentState);
            }

            // default image

            var state = default(String?);
            if (pluginAction.IsCommand && PluginActionExtensions.IsMultiStateAction(pluginAction))
            {
                if (parsedAction.HasState)
                {
                    state = parsedAction.ActionState;
                }
                else if (!pluginManager.TryGetPluginActionCurrentStateName(parsedAction, null, out state))
                {
                    state = null;
                }
            }

            // The text action matches by either its symbol or its name and draws an embedded SVG,
            // which CreateImage rasterizes in the foreground color.
            if (parsedAction.ActionName == TextAction.ActionSymbol || parsedAction.ActionName == TextAction.ActionName)
            {
                return ActionImages.CreateImage(EmbeddedResources.ReadImage(SvgTextNames.Primary), ref context, ref adjustmentState);
            }

            if (pluginManager.TryGetPluginActionIconTemplate(parsedAction, out iconTemplate))
            {
                return ActionImages.CreateActionIconImage(iconTemplate, ref context, ref adjustmentState);
            }

            // use image

            var displayName = pluginManager.GetPluginActionDisplayName(action, imageSize.ToPluginImageSize());
            // The plugin's default template may stay null. CreateActionImage then creates an
            // Image-type template itself.
            pluginManager.TryGetPluginDefaultActionIconTemplate(parsedAction.PluginName, out var pluginIconTemplate);

            // With a plugin image it composes image and text. Without one, a non-empty display
            // name still gives a text image. Only when both are missing does the unknown
            // placeholder appear.
            if (pluginManager.TryGetPluginActionImage(action, imageSize.ToPluginImageSize(), out var pluginActionImage))
            {
                return ActionImages.CreateActionImage(pluginActionImage, displayName, pluginIconTemplate, ref context, ref adjustmentState);
            }

            if (!String.IsNullOrEmpty(displayName))
            {
                return ActionImages.CreateTextImage(displayName, ref context, ref adjustmentState);
            }

            Tracer.Warning($@"CreateActionImage() No Action Image Found: Format: {imageSize}, Action: '{action}'");
            return ActionImages.GetUnknownBitmap(imageSize, context.Flags, format);
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, $@"CreateActionImage() Exception: '{action}'");
            return ActionImages.GetEmptyBitmap(imageSize, format);
        }
    }

    /// <summary>
    /// Returns null for the idle view so nothing is drawn there. Otherwise the unknown image is
    /// cached per size hash and format. Concurrent first calls may build it twice, and the last write wins.
    /// </summary>
    public static BitmapImage? GetUnknownBitmap(BitmapImageSize imageSize, ActionImageBuilderFlags flags, BitmapImageFormat format)
    {
        if (flags.HasFlag(ActionImageBuilderFlags.IdleViewIcon))
        {
            return null;
        }

        if (ActionImages._unknownImagesCache.TryGetValue((imageSize.Hash, format), out var unknownImageData))
        {
            return BitmapImage.FromArray(unknownImageData);
        }

        unknownImageData = Zalbevan.ActionImageBuilder.GetUnknownImage(imageSize.ToPluginImageSize(), false, false, format);
        ActionImages._unknownImagesCache[(imageSize.Hash, format)] = unknownImageData;
        return BitmapImage.FromArray(unknownImageData);
    }

    /// <summary>
    /// Same caching scheme as GetUnknownBitmap but with no idle-view check, so it never returns
    /// null. It serves the no-action case and exceptions.
    /// </summary>
    public static BitmapImage GetEmptyBitmap(BitmapImageSize imageSize, BitmapImageFormat format)
    {
        if (ActionImages._emptyImagesCache.TryGetValue((imageSize.Hash, format), out var emptyImageData))
        {
            return BitmapImage.FromArray(emptyImageData);
        }

        emptyImageData = Zalbevan.ActionImageBuilder.GetEmptyImage(imageSize.ToPluginImageSize(), false, format);
        ActionImages._emptyImagesCache[(imageSize.Hash, format)] = emptyImageData;
        return BitmapImage.FromArray(emptyImageData);
    }

    #endregion

    /// <summary>
    /// Wraps the Try variant and substitutes defaultColor whenever it returns false.
    /// </summary>
    public static UInt32 GetActionBackgroundColor(this PluginManager pluginManager, String action, UInt32 defaultColor)
        => pluginManager.TryGetActionBackgroundColor(action, out var color) ? color : defaultColor;

    /// <summary>
    /// Succeeds only if the plugin has a color for the action and BitmapColor.IsValid accepts it.
    /// If the plugin returns a color that IsValid rejects, the method returns false even though
    /// color holds that value, so GetActionBackgroundColor returns defaultColor.
    /// </summary>
    public static Boolean TryGetActionBackgroundColor(this PluginManager pluginManager, String action, out UInt32 color)
    {
        color = 0;
        if (!TryGetPluginBackgroundColor(pluginManager, action, out color))
        {
            return false;
        }
        return BitmapColor.IsValid(color);
    }

    public static UInt32 GetActionForegroundColor(this PluginManager pluginManager, String action, UInt32 defaultColor)
        => pluginManager.TryGetActionForegroundColor(action, out var color) ? color : defaultColor;

    /// <summary>
    /// Same two checks as TryGetActionBackgroundColor, applied to the foreground color.
    /// </summary>
    public static Boolean TryGetActionForegroundColor(this PluginManager pluginManager, String action, out UInt32 color)
    {
        color = 0;
        if (!TryGetPluginForegroundColor(pluginManager, action, out color))
        {
            return false;
        }
        return BitmapColor.IsValid(color);
    }

    public static UInt32 GetActionTextColor(this PluginManager pluginManager, String action, UInt32 defaultColor)
        => pluginManager.TryGetActionTextColor(action, out var color) ? color : defaultColor;

    /// <summary>
    /// Same two checks as TryGetActionBackgroundColor, applied to the text color.
    /// </summary>
    public static Boolean TryGetActionTextColor(this PluginManager pluginManager, String action, out UInt32 color)
    {
        color = 0;
        if (!TryGetPluginTextColor(pluginManager, action, out color))
        {
            return false;
        }
        return BitmapColor.IsValid(color);
    }

    public static UInt32 GetPluginBackgroundColor(this PluginManager pluginManager, String action, UInt32 defaultColor)
        => TryGetPluginBackgroundColor(pluginManager, action, out var color) ? color : defaultColor;

    /// <summary>
    /// Wraps the raw UInt32 from the plugin in a BitmapColor without checking it for validity.
    /// </summary>
    public static BitmapColor GetPluginBackgroundBitmapColor(this PluginManager pluginManager, String action, BitmapColor defaultColor)
        => TryGetPluginBackgroundColor(pluginManager, action, out var color) ? new BitmapColor(color) : defaultColor;

    /// <summary>
    /// The action string must parse to a non-empty action before the manager is asked. On either
    /// failure, color is 0 and the result is false. Unlike the Action* variants, validity is not
    /// checked.
    /// </summary>
    public static Boolean TryGetPluginBackgroundColor(this PluginManager pluginManager, String action, out UInt32 color)
    {
        if (ActionString.TryGetNonEmptyAction(action, out var pluginAction)
            && pluginManager.TryGetPluginBackgroundColor(pluginAction, out color))
        {
            return true;
        }
        color = 0;
        return false;
    }

    public static UInt32 GetPluginForegroundColor(this PluginManager pluginManager, String action, UInt32 defaultColor)
        => TryGetPluginForegroundColor(pluginManager, action, out var color) ? color : defaultColor;

    public static BitmapColor GetPluginForegroundBitmapColor(this PluginManager pluginManager, String action, BitmapColor defaultColor)
        => TryGetPluginForegroundColor(pluginManager, action, out var color) ? new BitmapColor(color) : defaultColor;

    /// <summary>
    /// Foreground counterpart of TryGetPluginBackgroundColor: same parse and lookup, same 0 and
    /// false on failure.
    /// </summary>
    public static Boolean TryGetPluginForegroundColor(this PluginManager pluginManager, String action, out UInt32 color)
    {
        if (ActionString.TryGetNonEmptyAction(action, out var pluginAction)
            && pluginManager.TryGetPluginForegroundColor(pluginAction, out color))
        {
            return true;
        }
        color = 0;
        return false;
    }

    public static UInt32 GetPluginTextColor(this PluginManager pluginManager, String action, UInt32 defaultColor)
        => TryGetPluginTextColor(pluginManager, action, out var color) ? color : defaultColor;

    public static BitmapColor GetPluginTextBitmapColor(this PluginManager pluginManager, String action, BitmapColor defaultColor)
        => TryGetPluginTextColor(pluginManager, action, out var color) ? new BitmapColor(color) : defaultColor;

    /// <summary>
    /// Text-color counterpart of TryGetPluginBackgroundColor, with the same failure result.
    /// </summary>
    public static Boolean TryGetPluginTextColor(this PluginManager pluginManager, String action, out UInt32 color)
    {
        if (ActionString.TryGetNonEmptyAction(action, out var pluginAction)
            && pluginManager.TryGetPluginTextColor(pluginAction, out color))
        {
            return true;
        }
        color = 0;
        return false;
    }

    // CreateActionImage

    private static BitmapImage CreateImage(BitmapImage bitmapImage, ref ImageRequest context, ref AdjustmentState adjustmentState)
        => ActionImages.CreateImage(bitmapImage, BitmapColor.Invalid, ref context, ref adjustmentState);

    /// <summary>
    /// The final render step for every image path except CreateTextImage. Passing
    /// BitmapColor.Invalid as actionImagesBgColor means "derive the background from the flags." The
    /// one-argument overload does this, while CreateActionIconImage passes the template's own
    /// background.
    /// </summary>
    private static BitmapImage CreateImage(BitmapImage bitmapImage,
                                           BitmapColor actionImagesBgColor,
                                           ref ImageRequest context,
                                           ref AdjustmentState adjustmentState)
    {
        // For a custom view, a multi-frame image is returned as a plain copy of its bytes,
        // skipping rasterization, colors, rotation and the adjustment value.
        if (context.Flags.HasFlag(ActionImageBuilderFlags.CustomViewIcon) && bitmapImage.FrameCount > 0)
        {
            // Animated bitmap icons are not supported for now
            return BitmapImage.FromArray(bitmapImage.ToArray());
        }
        // A vector image is rasterized at the target size in the foreground color before
        // composition.
        if (bitmapImage.IsVectorImage)
        {
            bitmapImage = bitmapImage.VectorToBitmap(context.ImageSize.ToPluginImageSize(), GetForegroundColor(ref context));
        }

        if (!actionImagesBgColor.IsValid())
        {
            actionImagesBgColor = GetBackgroundColor(ref context);
        }

        // Composes the bitmap with the action name, the adjustment's value string (null when there
        // is no adjustment), rotation, colors, flags and format.
        return Zalbevan.ActionImageBuilder.GetBitmapImage(bitmapImage, context.ActionName, adjustmentState.Adjustment?.GetValueString(),
            context.ImageSize.ToPluginImageSize(), context.Rotation, GetForegroundColor(ref context), actionImagesBgColor,
            context.Flags, context.Format)
            .ToImage();
    }

    /// <summary>
    /// Adjusts the template from the flags, applies the request's customizations, renders it, and
    /// hands the result to CreateImage with the template's background color.
    /// </summary>
    private static BitmapImage CreateActionIconImage(ActionIcon iconTemplate,
                                                     ref ImageRequest context,
                                                     ref AdjustmentState adjustmentState)
    {
        // Any adjustment value turns on AdjustWheel except in the idle view. Because context is by
        // ref, the flag also reaches the later CreateImage call.
        if (!context.Flags.HasFlag(ActionImageBuilderFlags.IdleViewIcon) && adjustmentState.Adjustment is not null)
        {
            context.Flags |= ActionImageBuilderFlags.AdjustWheel;
        }
        if (context.Flags.HasFlag(ActionImageBuilderFlags.ActionNotSupported))
        {
            iconTemplate.BackgroundColor = BitmapColor.Transparent;
        }
        // DrawPluginDefaultIcon forces both text and image to black.
        if (context.Flags.HasFlag(ActionImageBuilderFlags.DrawPluginDefaultIcon))
        {
            var color = BitmapColor.Black;
            iconTemplate.SetTextColor(color);
            iconTemplate.SetImageColor(color);
        }

        // Customizations are applied after the flag-driven color changes above.
        ActionExtensions.ApplyCustomizations(iconTemplate, context.Customizations);

        var bitmapImage = ActionIconBuilder.CreateImage(context.ImageSize.ToPluginImageSize(), iconTemplate, context.Flags);
        return ActionImages.CreateImage(bitmapImage, iconTemplate.BackgroundColor, ref context, ref adjustmentState);
    }

    /// <summary>
    /// Composes a plugin action image with the display name. It is reached only from the main
    /// overload, before CreateActionIconImage can add AdjustWheel, so that flag is tested here only
    /// if the caller passed it in.
    /// </summary>
    private static BitmapImage CreateActionImage(BitmapImage pluginActionImage,
                                                 String? displayName,
                                                 ActionIcon? pluginIconTemplate,
                                                 ref ImageRequest context,
                                                 ref AdjustmentState adjustmentState)
    {
        // With content disabled, icon-only output, a wheel adjustment, or no display name, the raw
        // image is rendered directly. ForceIconTemplate overrides this by replacing any plugin
        // default with a fresh ImageAndText template.
        if (context.Flags.HasFlag(ActionImageBuilderFlags.DisableContent)
            || context.Flags.HasFlag(ActionImageBuilderFlags.IconOnly)
            || context.Flags.HasFlag(ActionImageBuilderFlags.AdjustWheel)
            || String.IsNullOrEmpty(displayName))
        {
            if (!context.Flags.HasFlag(ActionImageBuilderFlags.ForceIconTemplate))
            {
                return ActionImages.CreateImage(pluginActionImage, ref context, ref adjustmentState);
            }
            pluginIconTemplate = ActionIcon.Create(ActionIconType.ImageAndText);
        }

        // Without a plugin default template, an Image-type template is used.
        pluginIconTemplate ??= ActionIcon.Create(ActionIconType.Image);
        pluginIconTemplate.SetImage(pluginActionImage);
        pluginIconTemplate.SetText(displayName);

        // Colors go onto the template only when the Action* lookup validates them. Otherwise the
        // template keeps its own colors.
        if (TryGetActionForegroundColor(context.Manager, context.ActionName, out var actionForegroundColor))
        {
            pluginIconTemplate.SetImageColor(new BitmapColor(actionForegroundColor));
        }

        if (TryGetActionTextColor(context.Manager, context.ActionName, out var actionTextColor))
        {
            pluginIconTemplate.SetTextColor(new BitmapColor(actionTextColor));
        }
        if (TryGetActionBackgroundColor(context.Manager, context.ActionName, out var actionBackgroundColor))
        {
            pluginIconTemplate.BackgroundColor = new BitmapColor(actionBackgroundColor);
        }
        return ActionImages.CreateActionIconImage(pluginIconTemplate, ref context, ref adjustmentState);
    }

    /// <summary>
    /// Renders the display name as text, using the plugin's text color (white by default) as the
    /// foreground and the flag-derived background.
    /// </summary>
    private static BitmapImage CreateTextImage(String displayName,
                                               ref ImageRequest context,
                                               ref AdjustmentState adjustmentState)
        => Zalbevan.ActionImageBuilder.GetTextImage(
            displayName, context.ActionName, adjustmentState.Adjustment?.GetValueString(),
            context.ImageSize.ToPluginImageSize(), context.Rotation, GetForegroundTextBgColor(ref context),
            GetBackgroundColor(ref context), context.Flags, context.Format)
        .ToImage();

    /// <summary>
    /// Black in the idle view. Otherwise the plugin's foreground color or white, taken without a
    /// validity check.
    /// </summary>
    private static BitmapColor GetForegroundColor(ref ImageRequest context)
        => context.Flags.HasFlag(ActionImageBuilderFlags.IdleViewIcon)
            ? BitmapColor.Black
            : GetPluginForegroundBitmapColor(context.Manager, context.ActionName, BitmapColor.White);

    private static BitmapColor GetForegroundTextBgColor(ref ImageRequest context)
        => context.Flags.HasFlag(ActionImageBuilderFlags.IdleViewIcon)
            ? BitmapColor.Black
            : GetPluginTextBitmapColor(context.Manager, context.ActionName, BitmapColor.White);

    /// <summary>
    /// Background precedence: idle view gives transparent. DrawActionBackgroundColor with a plugin
    /// color gives that color. DrawBackgroundColor gives black. Anything else gives transparent.
    /// </summary>
    private static BitmapColor GetBackgroundColor(ref ImageRequest context)
    {
        if (context.Flags.HasFlag(ActionImageBuilderFlags.IdleViewIcon))
        {
            return BitmapColor.Transparent;
        }
        if (context.Flags.HasFlag(ActionImageBuilderFlags.DrawActionBackgroundColor)
            && TryGetPluginBackgroundColor(context.Manager, context.ActionName, out var color))
        {
            return new BitmapColor(color);
        }
        if (context.Flags.HasFlag(ActionImageBuilderFlags.DrawBackgroundColor))
        {
            return BitmapColor.Black;
        }
        return BitmapColor.Transparent;
    }

    /// <summary>
    /// Per-call render settings. Flags is the only field changed after construction.
    /// </summary>
    private struct ImageRequest
    {
        public ActionImageBuilderFlags Flags;
        public BitmapImageSize ImageSize;
        public String ActionName;
        public BitmapRotation Rotation;
        public BitmapImageFormat Format;
        public PluginManager Manager;
        public IconCustomizations? Customizations;
    }

    /// <summary>
    /// Holds the adjustment value in a field so TryGetPluginAdjustmentValue can fill it through out
    /// and the builders can share it by ref.
    /// </summary>
    private struct AdjustmentState
    {
        public PluginAdjustmentValue? Adjustment;
    }
}
