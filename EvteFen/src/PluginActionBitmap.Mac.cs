/*
 * Builds the bitmap shown for a plugin action button at a given size, rotation, format and set of
 * builder flags. CreateActionImage resolves the action string, its plugin and its action, and may
 * add flags from the plugin's status. It then picks one path: a caller-supplied icon template, a
 * template supplied by the plugin, a plugin image merged with its display name, plain text, or a
 * fixed embedded icon for message actions. Each path ends in RenderBitmap, which runs the final
 * builder step. The image context is passed by reference through the render helpers, so a flag
 * added by one helper stays set for later steps. Placeholder "unknown" and "empty" images are
 * cached per size as encoded bytes, and colour lookups go through the plugin manager.
 */
using EvteFen;

internal static class ActionImageRenderer
{
    /// <summary>
    /// Keyed by the size hash and holding encoded bytes, so each call decodes a new BitmapImage.
    /// The lookup and the store are separate steps, so two threads that miss at the same time may
    /// both build the bytes, and the later write replaces the earlier one.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, byte[]> UnknownImageCache = new();
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, byte[]> EmptyImageCache = new();
    /// <summary>
    /// Passes an invalid colour on purpose, so that the other overload falls back to the background
    /// chosen from the context flags.
    /// </summary>
    private static Zalbevan.BitmapImage RenderBitmap(Zalbevan.BitmapImage image, ref ActionImageContext context, ref AdjustmentContext adjustment) => RenderBitmap(image, Zalbevan.BitmapColor.Invalid, ref context, ref adjustment);
    private static Zalbevan.BitmapImage RenderBitmap(Zalbevan.BitmapImage image, Zalbevan.BitmapColor backgroundColor, ref ActionImageContext context, ref AdjustmentContext adjustment)
    {
        Zalbevan.BitmapImage result;
        // With NoUpdateOrProcessing set and at least one frame, the image is only copied through
        // its byte array, with no resizing, rotation or recolouring. An image with zero frames
        // still takes the processing path even when the flag is set.
        if (context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.NoUpdateOrProcessing) && (image.FrameCount > 0))
        {
            result = Zalbevan.BitmapImage.FromArray(((Zalbevan.BitmapImageBase)image).ToArray());
        }
        else
        {
            // Vector images are first rasterised at the target size in the foreground colour, so
            // the builder below always gets a bitmap.
            if (((Zalbevan.BitmapImageBase)image).IsVectorImage)
            {
                var vectorToBitmap = Zalbevan.BitmapImageExtensions.VectorToBitmap((Zalbevan.BitmapImageBase)image, EvteFen.BitmapImageSizeExtension.ToPluginImageSize(context.Size), GetForegroundColor(ref context));
                image = vectorToBitmap;
            }
            // A caller such as RenderIcon supplies the icon's own background. The context-based
            // background is used only when that colour is invalid.
            if (!backgroundColor.IsValid())
                backgroundColor = GetBackgroundColor(ref context);
            // The adjustment value string is null when there is no adjustment, and the builder
            // gets the action name, size, rotation and colours in one call.
            var bitmapImage = Zalbevan.ActionImageBuilder.GetBitmapImage(image, context.ActionName, adjustment.Adjustment?.GetValueString(), EvteFen.BitmapImageSizeExtension.ToPluginImageSize(context.Size), context.Rotation, GetForegroundColor(ref context), backgroundColor, context.Flags, context.Format);
            result = bitmapImage.ToImage();
        }
        return result;
    }
    /// <summary>
    /// Merges a plugin-supplied image and its display name into an icon. If the flags ask for
    /// UseIcon, NoIcon or UseFallback, or the name is empty, the raw image is rendered directly,
    /// unless WithText is also set.
    /// </summary>
    private static Zalbevan.BitmapImage RenderPluginImage(Zalbevan.BitmapImage image, string displayName, EvteFen.ActionIcon icon, ref ActionImageContext context, ref AdjustmentContext adjustment)
    {
        if (context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.UseIcon)
            || context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.NoIcon)
            || context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.UseFallback)
            || string.IsNullOrEmpty(displayName))
        {
            if (!context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.WithText))
            {
                return RenderBitmap(image, ref context, ref adjustment);
            }
            // With WithText, any template passed in is replaced by a new Text icon, so the
            // plugin's default template is ignored on this path.
            icon = EvteFen.ActionIcon.Create(EvteFen.ActionIconType.Text);
        }
        // Reached when the plugin gave no default template; a Custom icon then carries the image
        // and the name.
        if (icon is null)
        {
            icon = EvteFen.ActionIcon.Create(EvteFen.ActionIconType.Custom);
        }
        icon.SetImage(image);
        icon.SetText(displayName);
        // Each per-action colour is applied only when the plugin supplies it and it passes the
        // validity check. Otherwise the icon keeps the colour it already has.
        if (TryGetActionForegroundColor(context.Manager, context.ActionName, out var actionForegroundColor))
            icon.SetImageColor(new Zalbevan.BitmapColor(actionForegroundColor));
        if (TryGetActionTextColor(context.Manager, context.ActionName, out var actionTextColor))
            icon.SetTextColor(new Zalbevan.BitmapColor(actionTextColor));
        if (TryGetActionBackgroundColor(context.Manager, context.ActionName, out var actionBackgroundColor))
            icon.BackgroundColor = new Zalbevan.BitmapColor(actionBackgroundColor);
        return RenderIcon(icon, ref context, ref adjustment);
    }
    private static Zalbevan.BitmapImage RenderIcon(EvteFen.ActionIcon icon, ref ActionImageContext context, ref AdjustmentContext adjustment)
    {
        // A present adjustment value, unless suppressed, adds UseFallback. Because the context is
        // passed by ref, this flag stays set for CreateImage and RenderBitmap below and for the
        // caller's context.
        if (!context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.NoAdjustmentValue) && (adjustment.Adjustment is not null))
        {
            context.Flags |= Zalbevan.ActionImageBuilderFlags.UseFallback;
        }
        // Transparent overrides whatever background the template or the plugin set.
        if (context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.Transparent))
        {
            icon.BackgroundColor = Zalbevan.BitmapColor.Transparent;
        }
        // InvertColoring forces black text and image colours before the customizations are applied
        // on the next step.
        if (context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.InvertColoring))
        {
            var bitmapColor = Zalbevan.BitmapColor.Black;
            icon.SetTextColor(bitmapColor);
            icon.SetImageColor(bitmapColor);
        }
        ActionExtensions.ApplyCustomizations(icon, context.Customizations);
        // The icon is composed at the target size with the current flags, which may now include
        // UseFallback. The result then goes through RenderBitmap for rotation, format and final
        // processing.
        var bitmapImage = EvteFen.ActionIconBuilder.CreateImage(EvteFen.BitmapImageSizeExtension.ToPluginImageSize(context.Size), icon, context.Flags);
        // Passing the icon's background keeps it from being replaced by the context background,
        // unless the icon's colour is invalid.
        return RenderBitmap(bitmapImage, icon.BackgroundColor, ref context, ref adjustment);
    }
    private static Zalbevan.BitmapImage RenderText(string text, ref ActionImageContext context, ref AdjustmentContext adjustment)
    {
        // The text path uses the text colour rather than the foreground colour, with the same
        // background rules as the bitmap path.
        var bitmapImage = Zalbevan.ActionImageBuilder.GetTextImage(text, context.ActionName, adjustment.Adjustment?.GetValueString(), EvteFen.BitmapImageSizeExtension.ToPluginImageSize(context.Size), context.Rotation, GetTextColor(ref context), GetBackgroundColor(ref context), context.Flags, context.Format);
        return bitmapImage.ToImage();
    }
    /// <summary>
    /// InvertColoring always gives black. Otherwise the plugin's foreground colour is used, or
    /// white when the plugin has none; its validity is not checked here.
    /// </summary>
    private static Zalbevan.BitmapColor GetForegroundColor(ref ActionImageContext context)
    {
        if (!context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.InvertColoring))
            return GetPluginForegroundBitmapColor(context.Manager, context.ActionName, Zalbevan.BitmapColor.White);
        return Zalbevan.BitmapColor.Black;
    }
    private static Zalbevan.BitmapColor GetTextColor(ref ActionImageContext context)
    {
        if (!context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.InvertColoring))
            return GetPluginTextBitmapColor(context.Manager, context.ActionName, Zalbevan.BitmapColor.White);
        return Zalbevan.BitmapColor.Black;
    }
    /// <summary>
    /// Precedence runs Transparent, then InheritedColoring with a plugin colour, then
    /// InvertColoring, and transparent otherwise. For example, Transparent together with
    /// InvertColoring yields transparent. InheritedColoring with no plugin colour and no
    /// InvertColoring also ends transparent.
    /// </summary>
    private static Zalbevan.BitmapColor GetBackgroundColor(ref ActionImageContext context)
    {
        Zalbevan.BitmapColor backgroundColor;
        if (context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.Transparent))
        {
            backgroundColor = Zalbevan.BitmapColor.Transparent;
        }
        else if (context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.InheritedColoring)
                 && TryGetPluginBackgroundColor(context.Manager, context.ActionName, out var pluginColor))
        {
            backgroundColor = new Zalbevan.BitmapColor(pluginColor);
        }
        else if (context.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.InvertColoring))
        {
            backgroundColor = Zalbevan.BitmapColor.Black;
        }
        else
        {
            backgroundColor = Zalbevan.BitmapColor.Transparent;
        }
        return backgroundColor;
    }

    /// <summary>
    /// Auto layout lets the runtime order the fields. The struct is passed by ref through the
    /// render helpers, so all of them read and change one shared instance.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct ActionImageContext
    {
        public Zalbevan.ActionImageBuilderFlags Flags;

        public EvteFen.BitmapImageSize Size;

        public string ActionName;

        public Zalbevan.BitmapRotation Rotation;

        public Zalbevan.BitmapImageFormat Format;

        public EvteFen.PluginManager Manager;

        public ActionIconCustomization Customizations;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct AdjustmentContext
    {
        /// <summary>
        /// Null when adjustments are suppressed, when the action is a command, or when the manager
        /// has no value for it.
        /// </summary>
        public Zalbevan.PluginAdjustmentValue Adjustment;
    }
    public static Zalbevan.BitmapImage CreateActionImage(
        EvteFen.PluginManager manager,
        ActionIconDescriptor descriptor,
        Zalbevan.BitmapRotation rotation,
        Zalbevan.ActionImageBuilderFlags flags,
        Zalbevan.BitmapImageFormat format)
    {
        // Unpacks the descriptor, building the size from its Width and Height, and forwards
        // everything to the main overload.
        return CreateActionImage(manager, descriptor.ActionName, descriptor.ActionParameters, descriptor.ActionIconTemplate, descriptor.ActionIconCustomizations,
            new EvteFen.BitmapImageSize(descriptor.Width, descriptor.Height), rotation, flags, format);
    }
    public static Zalbevan.BitmapImage CreateActionImage(
        EvteFen.PluginManager manager,
        string action,
        System.Collections.Generic.Dictionary<string, string> actionParameters,
        EvteFen.ActionIcon iconTemplate,
        ActionIconCustomization customizations,
        EvteFen.BitmapImageSize size,
        Zalbevan.BitmapRotation rotation,
        Zalbevan.ActionImageBuilderFlags flags,
        Zalbevan.BitmapImageFormat format)
    {
        Zalbevan.BitmapImage unknownBitmap;
        // One context is built here and threaded by ref through every render helper, so status
        // flags added below reach all later steps.
        ActionImageContext actionImageParameters = default;
        actionImageParameters.Flags = flags;
        actionImageParameters.Size = size;
        actionImageParameters.ActionName = action;
        actionImageParameters.Rotation = rotation;
        actionImageParameters.Format = format;
        actionImageParameters.Manager = manager;
        actionImageParameters.Customizations = customizations;
        try
        {
            AdjustmentContext derivedParemeters = default;
            // An action string that cannot be parsed is logged and yields the unknown placeholder.
            // That placeholder is null when NoUpdateOrProcessing was passed in.
            if (!Zalbevan.ActionString.TryGetValidAction(actionImageParameters.ActionName, out var actionString))
            {
                Zalbevan.Tracer.Warning(
                    $"CreateActionImage - Invalid action '{actionImageParameters.ActionName}'(size: {actionImageParameters.Size})");
                unknownBitmap = GetUnknownBitmap(actionImageParameters.Size, actionImageParameters.Flags, actionImageParameters.Format);
            }
            else if (actionString.IsNoAction())
            {
                // The no-action case gets the blank image rather than the unknown one, and no
                // warning is logged.
                unknownBitmap = GetEmptyBitmap(actionImageParameters.Size, actionImageParameters.Format);
            }
            else if (!actionImageParameters.Manager.TryGetPlugin(actionString, out var plugin))
            {
                Zalbevan.Tracer.Warning($"CreateActionImage - Couldn't get plugin for '{actionImageParameters.ActionName}'");
                unknownBitmap = GetUnknownBitmap(actionImageParameters.Size, actionImageParameters.Flags, actionImageParameters.Format);
            }
            else if (!ActionExtensions.TryGetAction(actionImageParameters.Manager, actionString, out var pluginAction))
            {
                Zalbevan.Tracer.Warning($"CreateActionImage - Couldn't get action for '{actionImageParameters.ActionName}'");
                unknownBitmap = GetUnknownBitmap(actionImageParameters.Size, actionImageParameters.Flags, actionImageParameters.Format);
            }
            else
            {
                // Status only affects non-system plugins. NotConnected adds NoUpdateOrProcessing,
                // which makes RenderBitmap copy images untouched and makes GetUnknownBitmap return
                // null. NotInstalled adds UnavailableAction.
                if (!ActionExtensions.IsSystemPlugin(actionString))
                {
                    var status = plugin.PluginStatus.Status;
                    if (status == Zalbevan.PluginStatus.NotConnected)
                    {
                        actionImageParameters.Flags |= Zalbevan.ActionImageBuilderFlags.NoUpdateOrProcessing;
                    }
                    else if (status == Zalbevan.PluginStatus.NotInstalled)
                    {
                        actionImageParameters.Flags |= Zalbevan.ActionImageBuilderFlags.UnavailableAction;
                    }
                }
                // The adjustment is looked up only for non-command actions when NoAdjustmentValue
                // is absent. A failed lookup resets it to null explicitly, so RenderIcon never
                // sees a stale value.
                if (!actionImageParameters.Flags.HasFlag(Zalbevan.ActionImageBuilderFlags.NoAdjustmentValue) && !pluginAction.IsCommand
                    && !actionImageParameters.Manager.TryGetPluginAdjustmentValue(actionImageParameters.ActionName, out derivedParemeters.Adjustment))
                {
                    derivedParemeters.Adjustment = null;
                }
                // A caller-supplied template takes priority over every plugin-provided image or
                // template.
                if (iconTemplate is not null)
                {
                    unknownBitmap = RenderIcon(iconTemplate, ref actionImageParameters, ref derivedParemeters);
                }
                else
                {
                    string text = null;
                    if (pluginAction.IsCommand && pluginAction.IsMultiStateAction())
                    {
                        if (actionString.HasState)
                        {
                            text = actionString.ActionState;
                        }
                        else if (!actionImageParameters.Manager.TryGetPluginActionCurrentStateName(actionString, null, out text))
                        {
                            text = null;
                        }
                    }
                    string actionName;
                    // The "message" and "message_multiline" actions skip the plugin lookups and
                    // use a fixed image read from embedded resources.
                    if ((actionName = actionString.ActionName) is not ("message" or "message_multiline"))
                    {
                        // A plugin-defined template for this action comes next in priority, ahead
                        // of plugin images and display text.
                        if (actionImageParameters.Manager.TryGetPluginActionIconTemplate(actionString, out iconTemplate))
                        {
                            unknownBitmap = RenderIcon(iconTemplate, ref actionImageParameters, ref derivedParemeters);
                        }
                        else
                        {
                            // The display name is requested for the target size, so the manager
                            // can return a different name per size.
                            var displayName = actionImageParameters.Manager.GetPluginActionDisplayName(actionImageParameters.ActionName, actionImageParameters.Size.ToPluginImageSize());
                            EvteFen.ActionIcon defaultActionIconTemplate;
                            Zalbevan.BitmapImage pluginActionImage;
                            // The return value is ignored. If the template is left null,
                            // RenderPluginImage falls back to a new Custom icon.
                            actionImageParameters.Manager.TryGetPluginDefaultActionIconTemplate(actionString.PluginName, out defaultActionIconTemplate);
                            // The fallback order is a plugin image merged with its name, then the
                            // display name rendered as text, then the unknown placeholder when
                            // there is neither.
                            if (actionImageParameters.Manager.TryGetPluginActionImage(actionImageParameters.ActionName, actionImageParameters.Size.ToPluginImageSize(), out pluginActionImage))
                            {
                                unknownBitmap = RenderPluginImage(pluginActionImage, displayName, defaultActionIconTemplate,
                                    ref actionImageParameters, ref derivedParemeters);
                            }
                            else if (!string.IsNullOrEmpty(displayName))
                            {
                                unknownBitmap = RenderText(displayName, ref actionImageParameters, ref derivedParemeters);
                            }
                            else
                            {
                                Zalbevan.Tracer.Warning(
                                    $"CreateActionImage - Setting unknown button image for '{actionImageParameters.ActionName}' (size: {actionImageParameters.Size})");
                                unknownBitmap = GetUnknownBitmap(actionImageParameters.Size, actionImageParameters.Flags, actionImageParameters.Format);
                            }
                        }
                    }
                    else
                    {
                        unknownBitmap =
                            RenderBitmap(Zalbevan.EmbeddedResources.ReadImage("pluginapi.ImagesCache.text_icon_68.png"), ref actionImageParameters, ref derivedParemeters);
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // Any failure while rendering is logged and replaced by the blank image, not the
            // unknown placeholder, so this path never returns null.
            Zalbevan.Tracer.Error(ex, $"CreateActionImage - Error creating action image ({actionImageParameters.ActionName})");
            unknownBitmap = GetEmptyBitmap(actionImageParameters.Size, actionImageParameters.Format);
        }
        return unknownBitmap;
    }
    /// <summary>
    /// Returns null when NoUpdateOrProcessing is set, so callers must handle a missing image.
    /// Otherwise it builds the unknown image once per size hash and decodes a fresh copy on each
    /// call.
    /// </summary>
    public static Zalbevan.BitmapImage GetUnknownBitmap(
        EvteFen.BitmapImageSize size,
        Zalbevan.ActionImageBuilderFlags flags,
        Zalbevan.BitmapImageFormat format)
    {
        Zalbevan.BitmapImage result;
        if (flags.HasFlag(Zalbevan.ActionImageBuilderFlags.NoUpdateOrProcessing))
        {
            result = null;
        }
        else
        {
            if (!UnknownImageCache.TryGetValue(size.Hash, out var bytes))
            {
                bytes = Zalbevan.ActionImageBuilder.GetUnknownImage(size.ToPluginImageSize(), false, false, format);
                UnknownImageCache[size.Hash] = bytes;
            }
            result = Zalbevan.BitmapImage.FromArray(bytes);
        }
        return result;
    }
    /// <summary>
    /// Unlike the unknown placeholder, this image is built for any flags and always returns a newly
    /// decoded image from the cached bytes for the size.
    /// </summary>
    public static Zalbevan.BitmapImage GetEmptyBitmap(EvteFen.BitmapImageSize size, Zalbevan.BitmapImageFormat format)
    {
        if (!EmptyImageCache.TryGetValue(size.Hash, out var bytes))
        {
            bytes = Zalbevan.ActionImageBuilder.GetEmptyImage(size.ToPluginImageSize(), false, format);
            EmptyImageCache[size.Hash] = bytes;
        }
        return Zalbevan.BitmapImage.FromArray(bytes);
    }
    /// <summary>
    /// The Get variants return the given default whenever the matching Try method reports false.
    /// </summary>
    public static uint GetActionBackgroundColor(EvteFen.PluginManager manager, string action, uint defaultColor)
    {
        return !TryGetActionBackgroundColor(manager, action, out var color) ? defaultColor : color;
    }
    public static bool TryGetActionBackgroundColor(EvteFen.PluginManager manager, string action, out uint color)
    {
        // The Action variants add a validity check on top of the Plugin lookup. When the plugin
        // returns a colour that fails the check, the method returns false, but the out value still
        // holds the colour that failed.
        color = 0U;
        // Short-circuit order matters here: the colour is validated only after the lookup
        // succeeds.
        return TryGetPluginBackgroundColor(manager, action, out color) && Zalbevan.BitmapColor.IsValid(color);
    }
    public static uint GetActionForegroundColor(EvteFen.PluginManager manager, string action, uint defaultColor)
    {
        return !TryGetActionForegroundColor(manager, action, out var color) ? defaultColor : color;
    }
    public static bool TryGetActionForegroundColor(EvteFen.PluginManager manager, string action, out uint color)
    {
        color = 0U;
        return TryGetPluginForegroundColor(manager, action, out color) && Zalbevan.BitmapColor.IsValid(color);
    }
    public static uint GetActionTextColor(EvteFen.PluginManager manager, string action, uint defaultColor)
    {
        return !TryGetActionTextColor(manager, action, out var color) ? defaultColor : color;
    }
    public static bool TryGetActionTextColor(EvteFen.PluginManager manager, string action, out uint color)
    {
        color = 0U;
        return TryGetPluginTextColor(manager, action, out color) && Zalbevan.BitmapColor.IsValid(color);
    }
    public static uint GetPluginBackgroundColor(EvteFen.PluginManager manager, string action, uint defaultColor)
    {
        return !TryGetPluginBackgroundColor(manager, action, out var color) ? defaultColor : color;
    }
    /// <summary>
    /// The lookup returns a raw uint, which is wrapped as a BitmapColor only when found. The
    /// default is returned unchanged otherwise.
    /// </summary>
    public static Zalbevan.BitmapColor GetPluginBackgroundBitmapColor(EvteFen.PluginManager manager, string action, Zalbevan.BitmapColor defaultColor)
    {
        return !TryGetPluginBackgroundColor(manager, action, out var color) ? defaultColor : new Zalbevan.BitmapColor(color);
    }
    /// <summary>
    /// Needs a non-empty, parseable action string before asking the manager. For example, a null or
    /// empty action returns false with color set to 0, and no validity check is made here.
    /// </summary>
    public static bool TryGetPluginBackgroundColor(EvteFen.PluginManager manager, string action, out uint color)
    {
        bool result;
        if (Zalbevan.ActionString.TryGetNonEmptyAction(action, out var actionString) && manager.TryGetPluginBackgroundColor(actionString, out color))
        {
            result = true;
        }
        else
        {
            color = 0U;
            result = false;
        }
        return result;
    }
    public static uint GetPluginForegroundColor(EvteFen.PluginManager manager, string action, uint defaultColor)
    {
        return !TryGetPluginForegroundColor(manager, action, out var color) ? defaultColor : color;
    }
    /// <summary>
    /// Used by GetForegroundColor, so an invalid plugin colour passes through here unchecked,
    /// unlike TryGetActionForegroundColor.
    /// </summary>
    public static Zalbevan.BitmapColor GetPluginForegroundBitmapColor(EvteFen.PluginManager manager, string action, Zalbevan.BitmapColor defaultColor)
    {
        return !TryGetPluginForegroundColor(manager, action, out var color) ? defaultColor : new Zalbevan.BitmapColor(color);
    }
    public static bool TryGetPluginForegroundColor(EvteFen.PluginManager manager, string action, out uint color)
    {
        bool result;
        // On any failure the out value is reset to 0, so callers never see a partly set colour
        // from the manager.
        if (Zalbevan.ActionString.TryGetNonEmptyAction(action, out var actionString) && manager.TryGetPluginForegroundColor(actionString, out color))
        {
            result = true;
        }
        else
        {
            color = 0U;
            result = false;
        }
        return result;
    }
    public static uint GetPluginTextColor(EvteFen.PluginManager manager, string action, uint defaultColor)
    {
        return !TryGetPluginTextColor(manager, action, out var color) ? defaultColor : color;
    }
    /// <summary>
    /// Used by GetTextColor for the text path, with the caller's default returned when the plugin
    /// gives no text colour.
    /// </summary>
    public static Zalbevan.BitmapColor GetPluginTextBitmapColor(EvteFen.PluginManager manager, string action, Zalbevan.BitmapColor defaultColor)
    {
        return !TryGetPluginTextColor(manager, action, out var color) ? defaultColor : new Zalbevan.BitmapColor(color);
    }
    public static bool TryGetPluginTextColor(EvteFen.PluginManager manager, string action, out uint color)
    {
        bool result;
        // Same parse-then-ask order as the background and foreground lookups, returning 0 and
        // false when either step fails.
        if (Zalbevan.ActionString.TryGetNonEmptyAction(action, out var actionString) && manager.TryGetPluginTextColor(actionString, out color))
        {
            result = true;
        }
        else
        {
            color = 0U;
            result = false;
        }
        return result;
    }
}
