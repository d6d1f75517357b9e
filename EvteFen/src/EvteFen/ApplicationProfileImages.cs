/*
 * Produces the images, display names and colours shown for profile actions on device buttons.
 * Placeholder images for unknown and empty buttons are built once in the static constructor for
 * three fixed sizes; any other size is built on first request and kept in a concurrent dictionary.
 * Image lookup tries, in order: a state-specific profile image, a multi-command macro state image,
 * the profile's generic image, the plugin's image, and finally a profile action's template action.
 * Colour lookups try the profile's action icon or stored colours first and then the plugin
 * manager, with Try methods feeding Get wrappers that substitute a default. The private builders
 * share an ImageContext and an AdjustmentContext by reference, so a flag added by one step is seen
 * by every later step of the same build.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;

    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen.Devices.Zalbevan7Devices;

    public static partial class ApplicationProfileImages
    {
        /// <summary>
        /// Encoded unknown-action placeholder bytes, one per fixed size: Small is Width90, Medium
        /// is Width60 and Large is Width120. Rotated variants pass true as the second builder
        /// argument and Border variants pass true as the third, so Width60 has four variants and
        /// the other two sizes have two each.
        /// </summary>
        private static readonly Byte[] UnknownButtonImageSmall;
        private static readonly Byte[] UnknownButtonImageMedium;
        private static readonly Byte[] UnknownButtonImageMediumRotated;
        private static readonly Byte[] UnknownButtonImageLarge;
        private static readonly Byte[] UnknownButtonImageSmallBorder;
        private static readonly Byte[] UnknownButtonImageMediumBorder;
        private static readonly Byte[] UnknownButtonImageMediumRotatedBorder;
        private static readonly Byte[] UnknownButtonImageLargeBorder;
        /// <summary>
        /// Empty-button placeholder bytes. Only Width60 has a rotated variant, and none of these
        /// has a border variant, so GetEmptyBitmap ignores border flags.
        /// </summary>
        private static readonly Byte[] EmptyButtonImageSmall;
        private static readonly Byte[] EmptyButtonImageMedium;
        private static readonly Byte[] EmptyButtonImageMediumRotated;
        private static readonly Byte[] EmptyButtonImageLarge;
        /// <summary>
        /// Lazy caches for every size other than Width90, Width60 and Width120, filled by
        /// GetUnknownBitmap and GetEmptyBitmap. Their entries are always built without rotation or
        /// border.
        /// </summary>
        private static readonly ConcurrentDictionary<PluginImageSize, Byte[]> UnknownButtonImages;
        private static readonly ConcurrentDictionary<PluginImageSize, Byte[]> EmptyButtonImages;

        static ApplicationProfileImages()
        {
            // The dictionaries are created before the try block, so they exist even when building
            // the fixed placeholders throws.
            UnknownButtonImages = new ConcurrentDictionary<PluginImageSize, Byte[]>();
            EmptyButtonImages = new ConcurrentDictionary<PluginImageSize, Byte[]>();

            try
            {
                // Each builder result is turned into a byte array with ToArray, so later calls can
                // hand the stored array straight to BitmapImage.FromArray without rebuilding it.
                UnknownButtonImageSmall = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width90, false, false).ToArray();
                UnknownButtonImageMedium = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width60, false, false).ToArray();
                UnknownButtonImageMediumRotated = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width60, true, false).ToArray();
                UnknownButtonImageLarge = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width120, false, false).ToArray();
                UnknownButtonImageSmallBorder = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width90, false, true).ToArray();
                UnknownButtonImageMediumBorder = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width60, false, true).ToArray();
                UnknownButtonImageMediumRotatedBorder = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width60, true, true).ToArray();
                UnknownButtonImageLargeBorder = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width120, false, true).ToArray();
                EmptyButtonImageSmall = ActionImageBuilder.GetEmptyImage(PluginImageSize.Width90, false).ToArray();
                EmptyButtonImageMedium = ActionImageBuilder.GetEmptyImage(PluginImageSize.Width60, false).ToArray();
                EmptyButtonImageMediumRotated = ActionImageBuilder.GetEmptyImage(PluginImageSize.Width60, true).ToArray();
                EmptyButtonImageLarge = ActionImageBuilder.GetEmptyImage(PluginImageSize.Width120, false).ToArray();
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a rendering failure here does not
                // make the static constructor throw.
                Tracer.Error(ex, "Action image materials failed.");
            }
        }

        /// <summary>
        /// Cached path for a device. The cache is consulted only when the flags contain UseCache
        /// and the device state is a DeviceState20 with a non-null ImageCache. The key is the
        /// action name, size, rotation and flags together. On a miss, the image is built from the
        /// device state's profile and profile state and is then stored.
        /// </summary>
        public static BitmapImage CreateActionImage(EvteFen evteFen, DeviceState deviceState, String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags)
        {
            BitmapImageCache imageCache;
            if (flags.HasFlag(ActionImageBuilderFlags.UseCache))
            {
                // Any device state that is not a DeviceState20 yields null here, which turns off
                // both the lookup and the store.
                imageCache = (deviceState as DeviceState20)?.ImageCache;
            }
            else
            {
                imageCache = null;
            }
            if (imageCache != null)
            {
                if (imageCache.TryGetImage(actionName, imageSize, bitmapRotation, flags, out var cachedImage))
                {
                    return cachedImage;
                }
            }
            var actionImage = ApplicationProfileImages.CreateActionImage(evteFen, deviceState.ApplicationProfile, deviceState.ProfileState, actionName, imageSize, bitmapRotation, flags);

            if (imageCache != null)
            {
                // The store runs on a long-running background task, so the caller gets the image
                // without waiting for the cache. A second request for the same key made before the
                // add finishes misses and builds the image again.
                Helpers.StartNewTask(() => imageCache.AddImage(actionName, imageSize, bitmapRotation, flags, actionImage), TaskCreationOptions.LongRunning);
            }

            return actionImage;
        }

        public static BitmapImage CreateActionImage(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags)
        {
            // Passes null as the profile state, so only the profile itself is available to the
            // build.
            return ApplicationProfileImages.CreateActionImage(evteFen, applicationProfile, null, actionName, imageSize, bitmapRotation, flags);
        }

        /// <summary>
        /// Returns null when IgnoreQuestionMark is set. Otherwise the size picks a precomputed
        /// array, and HasBorder picks the border variant. For Width60, bitmapRotation.SwapSides
        /// also chooses between the rotated and unrotated arrays. Any other size uses a lazily
        /// built unrotated, borderless image, so border and rotation do not affect the chosen bytes
        /// for those sizes.
        /// </summary>
        public static BitmapImage GetUnknownBitmap(PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags)
        {
            if (flags.HasFlag(ActionImageBuilderFlags.IgnoreQuestionMark))
            {
                return null;
            }

            Byte[] unknownImageBytes;
            switch (imageSize)
            {
                case PluginImageSize.Width90:
                    if (flags.HasBorder())
                    {
                        unknownImageBytes = UnknownButtonImageSmallBorder;
                    }
                    else
                    {
                        unknownImageBytes = UnknownButtonImageSmall;
                    }
                    break;
                case PluginImageSize.Width60:
                    if (flags.HasBorder())
                    {
                        unknownImageBytes = bitmapRotation.SwapSides(UnknownButtonImageMediumRotatedBorder, UnknownButtonImageMediumBorder);
                    }
                    else
                    {
                        unknownImageBytes = bitmapRotation.SwapSides(UnknownButtonImageMediumRotated, UnknownButtonImageMedium);
                    }
                    break;
                case PluginImageSize.Width120:
                    unknownImageBytes = flags.HasBorder() ? UnknownButtonImageLargeBorder : UnknownButtonImageLarge;
                    break;
                default:
                    Byte[] buttonImage;
                    // If two first requests for the same size run at once, each may build an
                    // image. The indexer keeps whichever is written last, and each caller returns
                    // the array it built.
                    if (!UnknownButtonImages.TryGetValue(imageSize, out buttonImage))
                    {
                        buttonImage = ActionImageBuilder.GetUnknownImage(imageSize, false, false).ToArray();
                        UnknownButtonImages[imageSize] = buttonImage;
                    }

                    unknownImageBytes = buttonImage;
                    break;
            }

            // The dark-theme mask is applied to the selected bytes on every call. The masked
            // result is not stored in any cache.
            if (flags.HasFlag(ActionImageBuilderFlags.DarkTheme))
            {
                unknownImageBytes = ActionImageBuilder.OverlayMask(unknownImageBytes, StringResources.GetString(5283), imageSize, bitmapRotation);
            }

            return BitmapImage.FromArray(unknownImageBytes);
        }

        /// <summary>
        /// Takes no flags, so no border variant exists. Rotation matters only for Width60, and
        /// other sizes are built once without rotation and cached.
        /// </summary>
        public static BitmapImage GetEmptyBitmap(PluginImageSize imageSize, BitmapRotation bitmapRotation)
        {
            switch (imageSize)
            {
                case PluginImageSize.Width90:
                    return BitmapImage.FromArray(EmptyButtonImageSmall);
                case PluginImageSize.Width60:
                    return BitmapImage.FromArray(bitmapRotation.SwapSides(EmptyButtonImageMediumRotated, EmptyButtonImageMedium));
                case PluginImageSize.Width120:
                    return BitmapImage.FromArray(EmptyButtonImageLarge);
                default:
                    Byte[] buttonImage;
                    if (!EmptyButtonImages.TryGetValue(imageSize, out buttonImage))
                    {
                        buttonImage = ActionImageBuilder.GetEmptyImage(imageSize, false).ToArray();
                        EmptyButtonImages[imageSize] = buttonImage;
                    }

                    return BitmapImage.FromArray(buttonImage);
            }
        }

        /// <summary>
        /// A null image is returned as is. Otherwise Resize is called on the returned object itself
        /// before it is handed back.
        /// </summary>
        public static BitmapImage GetActionImageAndResize(EvteFen evteFen, ProfileState profileState, String actionName, PluginImageSize imageSize)
        {
            var buttonImage = ApplicationProfileImages.GetActionImage(evteFen, profileState, actionName, imageSize);
            if (buttonImage == null)
            {
                return buttonImage;
            }

            buttonImage.Resize(imageSize);
            return buttonImage;
        }

        public static BitmapImage GetActionImage(EvteFen evteFen, ProfileState profileState, String actionName, PluginImageSize preferredImageSize)
        {
            // With a null profileState, both the profile and the state passed on are null.
            return GetActionImage(evteFen, profileState?.Profile, profileState, actionName, preferredImageSize);
        }

        /// <summary>
        /// Returns the first image found in this order: the profile image for the plugin action's
        /// current state; for encoder presses and the resource-named action, the image of the
        /// selected multi-command macro state; the profile's generic image; the plugin's image;
        /// and, for profile_action, the image of its template action. Returns null when none
        /// matches.
        /// </summary>
        public static BitmapImage GetActionImage(EvteFen evteFen, ApplicationProfile applicationProfile, ProfileState profileState, String actionName, PluginImageSize preferredImageSize)
        {
            // An empty or unparsable action name is logged as a warning and yields null before any
            // lookup.
            if (!ActionString.TryGetNonEmptyAction(actionName, out var parsedActionString))
            {
                Tracer.Warning("ActionInfo.GetActionImage(): Invalid action "+ actionName+" requested, returning null");
                return null;
            }

            // The "== true" comparison treats a null profile as no match, so a plugin state name
            // alone never returns an image.
            if (evteFen.PluginManager.TryGetPluginActionCurrentStateName(parsedActionString, applicationProfile, out var profileActionState) && applicationProfile?.TryGetActionImage(actionName, profileActionState, out var profileActualActionImage) == true)
            {
                return profileActualActionImage;
            }

            if (parsedActionString.ActionName.EqualsNoCase("encoder_press") || actionName.EqualsNoCase(StringResources.GetString(2738)))
            {
                // The macro is looked up by the action parameter. Only
                // ApplicationProfileMacroMultiCommand macros have states, so every other macro
                // type falls through to the generic image.
                if (applicationProfile?.TryGetMacroAction(parsedActionString.ActionParameter, out var applicationProfileMacro) == true)
                {
                    ApplicationProfileMacroMultiCommand applicationProfileMacroMultiCommand = applicationProfileMacro as ApplicationProfileMacroMultiCommand;
                    if (applicationProfileMacroMultiCommand != null)
                    {
                        // The state is chosen by the name in the action string, then the state
                        // tracked in profileState, then the macro's first state. Example: an
                        // action with no state and no tracked state uses States[0]. A macro with
                        // zero states yields null, and this step is skipped.
                        profileActionState = parsedActionString.ActionState;
                        ApplicationProfileMacroMultiCommandState applicationProfileMacroMultiCommandState = null;
                        if (String.IsNullOrEmpty(profileActionState) || !applicationProfileMacroMultiCommand.TryGetState(profileActionState, out applicationProfileMacroMultiCommandState))
                        {
                            if (profileState == null || !profileState.TryGetMacroMultiCommandState(applicationProfileMacroMultiCommand, out applicationProfileMacroMultiCommandState))
                            {
                                applicationProfileMacroMultiCommandState = applicationProfileMacroMultiCommand.States.Count > 0 ? applicationProfileMacroMultiCommand.States[0] : null;
                            }
                        }

                        if (applicationProfileMacroMultiCommandState != null)
                        {
                            BitmapImage macroMultiCommandActionImage;
                            // The profile is non-null here because TryGetMacroAction returned true
                            // through the null-conditional call. The image is looked up by the
                            // full action name together with the chosen state's name.
                            if (applicationProfile.TryGetActionImage(actionName, applicationProfileMacroMultiCommandState.Name, out macroMultiCommandActionImage))
                            {
                                return macroMultiCommandActionImage;
                            }
                        }
                    }
                }
            }

            var genericProfileActionImage = applicationProfile?.GetActionImage(actionName);
            if (genericProfileActionImage != null)
            {
                return genericProfileActionImage;
            }

            BitmapImage pluginImage;
            // The plugin is asked only when the action names a plugin, so built-in actions never
            // reach the plugin manager.
            if (!string.IsNullOrEmpty(parsedActionString.PluginName) && evteFen.PluginManager.TryGetPluginActionImage(actionName, preferredImageSize, out pluginImage))
            {
                return pluginImage;
            }

            if (parsedActionString.ActionName.EqualsNoCase("profile_action") && applicationProfile?.TryGetProfileAction(parsedActionString.ActionParameter, out var profileAction) == true)
            {
                // The recursion uses the template action name and takes the profile from
                // profileState rather than the applicationProfile argument. With a null
                // profileState, the nested lookup therefore runs without a profile.
                return GetActionImage(evteFen, profileState?.Profile, profileState, profileAction.TemplateActionName, preferredImageSize);
            }

            return null;
        }

        /// <summary>
        /// Distinguishes two outcomes: an unparsable action returns defaultValue, while a null
        /// profile or a no-action returns null. After that it tries the profile's own actions,
        /// commands or adjustments, macros, dynamic folders, special built-in actions and plugin
        /// actions in turn, and finally the base action of a reset action.
        /// </summary>
        public static String GetActionDisplayName(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, PluginImageSize imageSize, String defaultValue = "????")
        {
            var parsedActionString = new ActionString(actionName);
            if (!parsedActionString.IsValid)
            {
                Tracer.Warning("GetActionDisplayName() : Invalid action " + actionName + " requested");
                return defaultValue;
            }

            if (applicationProfile == null || parsedActionString.IsNoAction())
            {
                return null;
            }

            if (applicationProfile.TryGetProfileAction(parsedActionString, out var profileAction))
            {
                return profileAction.DisplayName;
            }

            if (applicationProfile.TryGetProfileCommandOrAdjustment(actionName, out var profileActionRef))
            {
                return profileActionRef.DisplayName;
            }

            if (ServiceStrings.IsMacroAction(parsedActionString) && applicationProfile.TryGetMacroAction(parsedActionString.ActionParameter, out var applicationProfileMacro))
            {
                return applicationProfileMacro.DisplayName;
            }

            if (parsedActionString.ActionName.EqualsNoCase("dynamic_folder_execute") && evteFen.PluginManager.TryGetDynamicFolder(parsedActionString.PluginName, parsedActionString.ActionParameter, out var pluginWrapperDynamicFolder))
            {
                return pluginWrapperDynamicFolder.DisplayName;
            }

            var specialActionDisplayName = GetSpecialActionDisplayName(evteFen, applicationProfile, parsedActionString);
            if (!string.IsNullOrEmpty(specialActionDisplayName))
            {
                return specialActionDisplayName;
            }

            // The empty prefix makes a plain plugin action show its plugin display name unchanged.
            var actionDisplayName = GetPluginActionDisplayName(actionName, String.Empty);
            if (!string.IsNullOrEmpty(actionDisplayName))
            {
                return actionDisplayName;
            }

            // Both the parsed action and PluginAction must treat the name as a reset action.
            // Otherwise the default is returned.
            if (!parsedActionString.IsResetAction())
            {
                return defaultValue;
            }

            if (!PluginAction.IsResetAction(parsedActionString.ActionName))
            {
                return defaultValue;
            }

            // For a reset action, the reset prefix is removed from the action name, and the
            // display name of the base plugin action, with the same plugin and parameter, is
            // looked up. The resource string is then placed in front of that name. If the base
            // action has no name, defaultValue is returned.
            actionDisplayName = GetPluginActionDisplayName(ActionString.ToString(parsedActionString.PluginName, PluginAction.RemoveResetPrefix(parsedActionString.ActionName), parsedActionString.ActionParameter), StringResources.GetString(2387));
            return actionDisplayName ?? defaultValue;

            // Returns null when the parsed action has no plugin name or the plugin returns an
            // empty name, and returns prefix plus name otherwise. It reads parsedActionString and
            // imageSize from the enclosing method.
            String GetPluginActionDisplayName(String actionNameToUse, String prefix)
            {
                if (String.IsNullOrEmpty(parsedActionString.PluginName))
                {
                    return null;
                }

                var pluginActionDisplayName = evteFen.PluginManager.GetPluginActionDisplayName(actionNameToUse, imageSize);
                if (String.IsNullOrEmpty(pluginActionDisplayName))
                {
                    return null;
                }

                return prefix + pluginActionDisplayName;
            }
        }

        /// <summary>
        /// Matches the action name against resource strings with ordinal, case-sensitive equality
        /// and resolves each match through the profile's macros, layout workspaces and pages, lock
        /// state, dynamic button pages, or a nested action. Returns null for a null or unmatched
        /// action name. GetActionDisplayName calls this only after checking applicationProfile for
        /// null.
        /// </summary>
        public static String GetSpecialActionDisplayName(EvteFen evteFen, ApplicationProfile applicationProfile, ActionString actionString)
        {
            // pageName starts empty and is filled by the local functions through their out
            // argument. In each "GetPageLayoutMode()?.GetXPage(pageName)" chain, GetPageLayoutMode
            // runs before the argument is read, so the page lookup sees the parsed page name.
            var pageName = String.Empty;
            var str = actionString.ActionName;
            if (str == null)
            {
                return null;
            }

            if (str == StringResources.GetString(2307) || str == StringResources.GetString(2283))
            {
                return applicationProfile.GetMacroCommand(actionString.ActionParameter)?.DisplayName;
            }

            if (str == StringResources.GetString(2080) || str == StringResources.GetString(824))
            {
                return applicationProfile.GetMacroAdjustment(actionString.ActionParameter)?.DisplayName;
            }

            if (str == StringResources.GetString(2103))
            {
                String workspaceSourceMode;
                String workspaceName;
                // The parameter must split into a source mode and a workspace name. If it does
                // not, no name is returned.
                if (!GenericActions.TrySplitWorkspaceChangeParameter(actionString.ActionParameter, out workspaceSourceMode, out workspaceName))
                {
                    return null;
                }

                // Only ProfileLayout20 layouts carry layout modes, so any other layout type yields
                // null.
                var layoutMode = ((applicationProfile?.Layout as ProfileLayout20)?.GetLayoutMode(workspaceSourceMode));
                if (layoutMode == null)
                {
                    return null;
                }

                return layoutMode.GetWorkspace(workspaceName)?.DisplayName;
            }

            if (str == StringResources.GetString(2054))
            {
                // When the layout-20 path finds no touch page, the ProfileLayout7 lookup is tried
                // as a fallback.
                return GetPageLayoutMode()?.GetTouchPage(pageName)?.DisplayName ?? GetLayout7TouchPageDisplayName();
            }

            if (str == StringResources.GetString(711))
            {
                return GetPageLayoutMode()?.GetEncoderPage(pageName)?.DisplayName;
            }

            if (str == StringResources.GetString(891))
            {
                return GetPageLayoutMode()?.GetWheelPage(pageName)?.DisplayName;
            }

            if (str == StringResources.GetString(697))
            {
                // Returns one of two fixed resource strings, depending on whether the state
                // manager reports the application for this profile's device type as locked.
                if (!evteFen.StateManager.IsApplicationLocked(applicationProfile.DeviceType))
                {
                    return StringResources.GetString(641);
                }

                return StringResources.GetString(644);
            }

            if (str == StringResources.GetString(724))
            {
                var dynamicButtonPageActionValues = PluginDynamicButtonPage.ParseActionParameter(actionString.ActionParameter);
                // The parameter must parse into exactly two values. Index 1 is passed first and
                // index 0 second to the dynamic page lookup.
                if (2 == dynamicButtonPageActionValues.Length && evteFen.PluginManager.TryGetDynamicButtonPage(dynamicButtonPageActionValues[1], dynamicButtonPageActionValues[0], out var pluginDynamicButtonPage))
                {
                    return pluginDynamicButtonPage.DisplayName;
                }

                return null;
            }

            if (str == StringResources.GetString(785))
            {
                // Shows the display name of the action held in the parameter, looked up at
                // Width256, with a resource string as its default.
                return GetActionDisplayName(evteFen, applicationProfile, actionString.ActionParameter, PluginImageSize.Width256, StringResources.GetString(186));
            }

            return null;

            ProfileLayoutMode20 GetPageLayoutMode()
            {
                // A parameter that cannot be split yields null, and pageName keeps its previous
                // value.
                if (!GenericActions.TrySplitPageChangeParameter(actionString.ActionParameter, null, out var sourceMode, out _, out pageName))
                {
                    return null;
                }

                return (applicationProfile?.Layout as ProfileLayout20)?.GetLayoutMode(sourceMode);
            }

            String GetLayout7TouchPageDisplayName()
            {
                // Needs both a parsable page parameter and a ProfileLayout7 layout. The page is
                // searched among touch pages only.
                if (GenericActions.TrySplitPageChangeParameter(actionString.ActionParameter, null, out _, out _, out pageName) && applicationProfile?.Layout is ProfileLayout7 profileLayout)
                {
                    if (profileLayout.TryGetPage(ProfileLayoutWorkspace7PageType.Touch, pageName, out var profileLayoutPage))
                    {
                        return profileLayoutPage.DisplayName;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Tries, in order: the action icon's background colour, the colour stored without a state,
        /// the colour for the multi-command macro's current state, and the colour for the plugin
        /// action's current state. The first that succeeds sets found. profileState is non-null
        /// past the profile check, because the profile was read from it.
        /// </summary>
        public static Boolean TryGetActionProfileBackgroundColor(EvteFen evteFen, ProfileState profileState, String actionName, out UInt32 color)
        {
            var found = false;
            color = 0U;
            if (!ActionString.TryGetNonEmptyAction(actionName, out var actionString))
            {
                return false;
            }

            var applicationProfile = profileState?.Profile;
            if (applicationProfile == null)
            {
                return false;
            }

            if (applicationProfile.TryGetActionIcon(actionName, out var actionIcon))
            {
                color = actionIcon.BackgroundColor.ARGB;
                found = true;
            }
            else if (applicationProfile.TryGetActionColor(actionName, null, out color))
            {
                found = true;
            }
            else if (profileState.TryGetMacroMultiCommandState(actionName, out var multiCommandState) && applicationProfile.TryGetActionColor(actionName, multiCommandState.Name, out color))
            {
                found = true;
            }
            else if (evteFen.PluginManager.TryGetPluginActionCurrentStateName(actionString, applicationProfile, out var stateName) && applicationProfile.TryGetActionColor(actionName, stateName, out color))
            {
                found = true;
            }

            return found;
        }

        public static UInt32 GetActionBackgroundColor(EvteFen evteFen, ProfileState profileState, String actionName, UInt32 defaultColor)
        {
            UInt32 result;
            if (!TryGetActionBackgroundColor(evteFen, profileState, actionName, out result))
            {
                return defaultColor;
            }

            return result;
        }

        /// <summary>
        /// Plugin colours are accepted only when BitmapColor.IsValid passes. A colour found in the
        /// profile is returned without that check.
        /// </summary>
        public static Boolean TryGetActionBackgroundColor(EvteFen evteFen, ProfileState profileState, String actionName, out UInt32 color)
        {
            color = 0U;
            if (!ApplicationProfileImages.TryGetActionProfileBackgroundColor(evteFen, profileState, actionName, out color))
            {
                // Reads the profile from profileState, so a null state still allows the plugin
                // lookup, just without profile action resolution.
                return ApplicationProfileImages.TryGetPluginBackgroundColor(evteFen, profileState?.Profile, actionName, out color) && BitmapColor.IsValid(color);
            }

            return true;
        }

        /// <summary>
        /// Reads only the profile's action icon, not stored colours or macro states as the
        /// background lookup does.
        /// </summary>
        public static Boolean TryGetActionProfileForegroundColor(EvteFen evteFen, ProfileState profileState, String actionName, out UInt32 color)
        {
            color = 0U;
            if (!ActionString.TryGetNonEmptyAction(actionName, out _))
            {
                return false;
            }

            var applicationProfile = profileState?.Profile;
            if (applicationProfile == null)
            {
                return false;
            }

            ActionIconImageItem iconImageItem = null;
            if (applicationProfile.TryGetActionIcon(actionName, out var actionIcon))
            {
                // The loop body returns on its first pass, so only the first image item the icon
                // yields supplies the colour.
                while (actionIcon.TryGetImageItem(ref iconImageItem))
                {
                    color = iconImageItem.ImageColor.ARGB;
                    return true;
                }
            }

            return false;
        }

        public static UInt32 GetActionForegroundColor(EvteFen evteFen, ProfileState profileState, String actionName, UInt32 defaultColor)
        {
            UInt32 result;
            if (!TryGetActionForegroundColor(evteFen, profileState, actionName, out result))
            {
                return defaultColor;
            }

            return result;
        }

        /// <summary>
        /// Profile icon first, then the plugin. As with the background, only the plugin colour is
        /// filtered by BitmapColor.IsValid.
        /// </summary>
        public static Boolean TryGetActionForegroundColor(EvteFen evteFen, ProfileState profileState, String actionName, out UInt32 color)
        {
            color = 0U;
            if (ApplicationProfileImages.TryGetActionProfileForegroundColor(evteFen, profileState, actionName, out color))
            {
                return true;
            }

            return ApplicationProfileImages.TryGetPluginForegroundColor(evteFen, profileState?.Profile, actionName, out color) && BitmapColor.IsValid(color);
        }

        /// <summary>
        /// Mirrors the foreground lookup, but takes the text colour of the first text item the icon
        /// yields.
        /// </summary>
        public static Boolean TryGetActionProfileTextColor(EvteFen evteFen, ProfileState profileState,String actionName, out UInt32 color)
        {
            color = 0U;
            if (!ActionString.TryGetNonEmptyAction(actionName, out _))
            {
                return false;
            }

            var applicationProfile = profileState?.Profile;
            if (applicationProfile == null)
            {
                return false;
            }

            if (applicationProfile.TryGetActionIcon(actionName, out var actionIcon))
            {
                while (actionIcon.TryGetTextItem(out var actionIconTextItem))
                {
                    color = actionIconTextItem.TextColor.ARGB;
                    return true;
                }
            }

            return false;
        }

        public static UInt32 GetActionTextColor(EvteFen evteFen, ProfileState profileState, String actionName,  UInt32 defaultColor)
        {
            UInt32 result;
            if (!TryGetActionTextColor(evteFen, profileState, actionName, out result))
            {
                return defaultColor;
            }

            return result;
        }

        /// <summary>
        /// Profile icon text colour first, then the plugin text colour, which must pass
        /// BitmapColor.IsValid.
        /// </summary>
        public static Boolean TryGetActionTextColor(EvteFen evteFen, ProfileState profileState, String actionName, out UInt32 color)
        {
            color = 0U;
            if (ApplicationProfileImages.TryGetActionProfileTextColor(evteFen, profileState, actionName, out color))
            {
                return true;
            }
            return ApplicationProfileImages.TryGetPluginTextColor(evteFen, profileState?.Profile, actionName, out color) && BitmapColor.IsValid(color);
        }

        /// <summary>
        /// Unlike GetActionBackgroundColor, this consults only the plugin side and does not filter
        /// the result through BitmapColor.IsValid.
        /// </summary>
        public static UInt32 GetPluginBackgroundColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, UInt32 defaultColor)
        {
            UInt32 result;
            if (!ApplicationProfileImages.TryGetPluginBackgroundColor(evteFen, applicationProfile, actionName, out result))
            {
                return defaultColor;
            }

            return result;
        }

        /// <summary>
        /// Same lookup as GetPluginBackgroundColor, wrapped as a BitmapColor for the image
        /// builders.
        /// </summary>
        public static BitmapColor GetPluginBackgroundBitmapColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, BitmapColor defaultColor)
        {
            UInt32 result;
            if (!ApplicationProfileImages.TryGetPluginBackgroundColor(evteFen, applicationProfile, actionName, out result))
            {
                return defaultColor;
            }

            return new BitmapColor(result);
        }

        /// <summary>
        /// If the action is a profile action, the plugin manager is asked about its template action
        /// instead. The template name is parsed directly, so only one level of profile action is
        /// resolved.
        /// </summary>
        public static Boolean TryGetPluginBackgroundColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, out UInt32 color)
        {
            color = 0U;
            if (!ActionString.TryGetNonEmptyAction(actionName, out var parsedActionString))
            {
                return false;
            }

            if (applicationProfile?.TryGetProfileAction(parsedActionString, out var profileAction) == true)
            {
                parsedActionString = new ActionString(profileAction.TemplateActionName);
            }

            return evteFen.PluginManager.TryGetPluginBackgroundColor(parsedActionString, out color);
        }

        public static UInt32 GetPluginForegroundColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, UInt32 defaultColor)
        {
            UInt32 result;
            if (!ApplicationProfileImages.TryGetPluginForegroundColor(evteFen, applicationProfile, actionName, out result))
            {
                return defaultColor;
            }

            return result;
        }

        public static BitmapColor GetPluginForegroundBitmapColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, BitmapColor defaultColor)
        {
            UInt32 result;
            if (!ApplicationProfileImages.TryGetPluginForegroundColor(evteFen, applicationProfile, actionName, out result))
            {
                return defaultColor;
            }

            return new BitmapColor(result);
        }

        /// <summary>
        /// Same resolution as TryGetPluginBackgroundColor, but the plugin manager is asked for the
        /// foreground colour.
        /// </summary>
        public static Boolean TryGetPluginForegroundColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, out UInt32 color)
        {
            color = 0U;
            if (!ActionString.TryGetNonEmptyAction(actionName, out var parsedActionString))
            {
                return false;
            }

            if (applicationProfile?.TryGetProfileAction(parsedActionString, out var profileAction) == true)
            {
                parsedActionString = new ActionString(profileAction.TemplateActionName);
            }

            return evteFen.PluginManager.TryGetPluginForegroundColor(parsedActionString, out color);
        }

        public static UInt32 GetPluginTextColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, UInt32 defaultColor)
        {
            UInt32 result;
            if (!ApplicationProfileImages.TryGetPluginTextColor(evteFen, applicationProfile, actionName, out result))
            {
                return defaultColor;
            }

            return result;
        }

        public static BitmapColor GetPluginTextBitmapColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, BitmapColor defaultColor)
        {
            UInt32 result;
            if (!ApplicationProfileImages.TryGetPluginTextColor(evteFen, applicationProfile, actionName, out result))
            {
                return defaultColor;
            }

            return new BitmapColor(result);
        }

        /// <summary>
        /// Same resolution as TryGetPluginBackgroundColor, but the plugin manager is asked for the
        /// text colour.
        /// </summary>
        public static Boolean TryGetPluginTextColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, out UInt32 color)
        {
            color = 0U;
            if (!ActionString.TryGetNonEmptyAction(actionName, out var parsedActionString))
            {
                return false;
            }

            if (applicationProfile?.TryGetProfileAction(parsedActionString, out var profileAction) == true)
            {
                parsedActionString = new ActionString(profileAction.TemplateActionName);
            }

            return evteFen.PluginManager.TryGetPluginTextColor(parsedActionString, out color);
        }

        private static BitmapImage BuildLibraryImage(String imageName, ref ImageContext context)
        {
            // Renders a library image by name, with null as the builder's second argument, using
            // the context's action name, size, rotation and flags.
            return ActionImageBuilder.GetLibraryImage(imageName, null, context.ActionName, context.ImageSize, context.Rotation, context.Flags).ToImage();
        }

        private static BitmapImage BuildBitmapImage(BitmapImage bitmapImage, ref ImageContext context, ref AdjustmentContext adjustment)
        {
            // Passing BitmapColor.Invalid makes the full overload compute the background from the
            // context flags.
            return ApplicationProfileImages.BuildBitmapImage(bitmapImage, BitmapColor.Invalid, ref context, ref adjustment);
        }

        /// <summary>
        /// Final rendering step. When BinaryStreamRequired is set and the image has frames, its
        /// encoded bytes are returned as a new image, skipping colouring and overlays. Otherwise a
        /// vector image is first rasterised at the target size in the image colour, and the
        /// adjustment value string, if any, is passed to the builder with the colours.
        /// </summary>
        private static BitmapImage BuildBitmapImage(
          BitmapImage bitmapImage,
          BitmapColor backgroundColor,
          ref ImageContext context,
          ref AdjustmentContext adjustment)
        {
            if (context.Flags.HasFlag(ActionImageBuilderFlags.BinaryStreamRequired) && bitmapImage.FrameCount > 0)
            {
                return BitmapImage.FromArray(((BitmapImageBase)bitmapImage).ToArray());
            }

            if (((BitmapImageBase)bitmapImage).IsVectorImage)
                bitmapImage = ((BitmapImageBase)bitmapImage).VectorToBitmap(context.ImageSize, ApplicationProfileImages.GetImageColor(ref context));
            // An invalid background means the caller had none of its own, so the flag-based
            // GetBackgroundColor decides.
            if (!backgroundColor.IsValid())
                backgroundColor = ApplicationProfileImages.GetBackgroundColor(ref context);

            return ActionImageBuilder.GetBitmapImage(bitmapImage, context.ActionName, adjustment.AdjustmentValue?.GetValueString(), context.ImageSize, context.Rotation, ApplicationProfileImages.GetImageColor(ref context), backgroundColor, context.Flags).ToImage();
        }

        /// <summary>
        /// Without text, or with GetActionIcon, DirectBitmapManipulate or GetAsVector set, the
        /// bitmap is rendered directly unless ProfileStyle is set. In that case a fresh
        /// StyleProfileIcon replaces any icon passed in. Otherwise the given icon, or a new Image
        /// icon, gets the bitmap, the text and any colours found.
        /// </summary>
        private static BitmapImage BuildActionIconImage(
          BitmapImage bitmapImage,
          String text,
          ActionIcon icon,
          ref ImageContext context,
          ref AdjustmentContext adjustment)
        {
            if (context.Flags.HasFlag(ActionImageBuilderFlags.GetActionIcon) || context.Flags.HasFlag(ActionImageBuilderFlags.DirectBitmapManipulate) || context.Flags.HasFlag(ActionImageBuilderFlags.GetAsVector) || String.IsNullOrEmpty(text))
            {
                if (!context.Flags.HasFlag(ActionImageBuilderFlags.ProfileStyle))
                {
                    return ApplicationProfileImages.BuildBitmapImage(bitmapImage, ref context, ref adjustment);
                }

                icon = ActionIcon.Create(ActionIconType.StyleProfileIcon);
            }

            if (icon == null)
                icon = ActionIcon.Create(ActionIconType.Image);
            icon.SetImage(bitmapImage);
            icon.SetText(text);
            // These use the full action lookups, profile first and then plugin, so colours stored
            // in the profile override the plugin's. When nothing is found, the icon keeps its own
            // colours.
            if (TryGetActionForegroundColor(context.Service, context.ProfileState, context.ActionName, out var color))
                icon.SetImageColor(new BitmapColor(color));

            if (TryGetActionTextColor(context.Service, context.ProfileState, context.ActionName, out var color2))
            {
                icon.SetTextColor(new BitmapColor(color2));
            }

            if (TryGetActionBackgroundColor(context.Service, context.ProfileState, context.ActionName, out var color3))
                icon.BackgroundColor = new BitmapColor(color3);

            return ApplicationProfileImages.BuildIconImage(icon, ref context, ref adjustment);
        }

        private static BitmapImage BuildIconImage(ActionIcon icon, ref ImageContext context, ref AdjustmentContext adjustment)
        {
            // An adjustment value switches on GetAsVector unless NotTransparentBackground is set.
            // Because context is passed by reference, the caller and every later step see this
            // flag too.
            if (!context.Flags.HasFlag(ActionImageBuilderFlags.NotTransparentBackground) && adjustment.AdjustmentValue != null)
            {
                context.Flags |= ActionImageBuilderFlags.GetAsVector;
            }

            // TransparentBackground and BlackImageColor are applied after the per-action colours
            // set in BuildActionIconImage, so these flags take precedence over them.
            if (context.Flags.HasFlag(ActionImageBuilderFlags.TransparentBackground))
            {
                icon.BackgroundColor = BitmapColor.Transparent;
            }

            if (context.Flags.HasFlag(ActionImageBuilderFlags.BlackImageColor))
            {
                icon.SetTextColor(BitmapColor.Black);
                icon.SetImageColor(BitmapColor.Black);
            }

            context.Service.PluginManager.UpdateActionIconWithOriginalTextIfNeeded(adjustment.ParsedAction.PluginName, icon);

            // At Width60 on this device family, an icon with an image shows only its images at
            // full size. An icon with text but no image shows only its text at full size.
            if (context.Profile.DeviceType.IsZalbevanCtFamily() && context.ImageSize == PluginImageSize.Width60)
            {
                if (icon.HasImage())
                {
                    icon.HideAllTextItems();
                    icon.MakeAllImageItemsFullScreen();
                }
                else if (icon.HasText())
                {
                    icon.HideAllImageItems();
                    icon.MakeAllTextItemsFullScreen();
                }
            }

            // The icon's own background colour is passed on, so BuildBitmapImage recomputes it
            // from the flags only when it is invalid.
            return ApplicationProfileImages.BuildBitmapImage(ActionIconBuilder.CreateImage(context.ImageSize, icon, context.Flags), icon.BackgroundColor, ref context, ref adjustment);
        }

        private static BitmapImage BuildTextImage(String text, ref ImageContext context, ref AdjustmentContext adjustment)
        {
            return ActionImageBuilder.GetTextImage(text, context.ActionName, adjustment.AdjustmentValue?.GetValueString(), context.ImageSize, context.Rotation, ApplicationProfileImages.GetTextColor(ref context), ApplicationProfileImages.GetBackgroundColor(ref context), context.Flags).ToImage();
        }

        /// <summary>
        /// White is the fallback when the plugin gives no foreground colour. BlackImageColor forces
        /// black without any lookup.
        /// </summary>
        private static BitmapColor GetImageColor(ref ImageContext context)
        {
            if (!context.Flags.HasFlag(ActionImageBuilderFlags.BlackImageColor))
            {
                return ApplicationProfileImages.GetPluginForegroundBitmapColor(context.Service, context.Profile, context.ActionName, BitmapColor.White);
            }

            return BitmapColor.Black;
        }

        /// <summary>
        /// Same rule as GetImageColor, but for the plugin's text colour.
        /// </summary>
        private static BitmapColor GetTextColor(ref ImageContext context)
        {
            if (!context.Flags.HasFlag(ActionImageBuilderFlags.BlackImageColor))
            {
                return ApplicationProfileImages.GetPluginTextBitmapColor(context.Service, context.Profile, context.ActionName, BitmapColor.White);
            }

            return BitmapColor.Black;
        }

        /// <summary>
        /// Priority is: TransparentBackground, then the plugin colour (only with
        /// PluginBackgroundColor), then BlackBackground, and transparent otherwise.
        /// </summary>
        private static BitmapColor GetBackgroundColor(ref ImageContext context)
        {
            if (context.Flags.HasFlag(ActionImageBuilderFlags.TransparentBackground))
            {
                return BitmapColor.Transparent;
            }

            if (context.Flags.HasFlag(ActionImageBuilderFlags.PluginBackgroundColor) && ApplicationProfileImages.TryGetPluginBackgroundColor(context.Service, context.Profile, context.ActionName, out var color))
            {
                return new BitmapColor(color);
            }

            if (context.Flags.HasFlag(ActionImageBuilderFlags.BlackBackground))
            {
                return BitmapColor.Black;
            }

            return BitmapColor.Transparent;
        }

        /// <summary>
        /// Rebuilds the parsed action with the given state name and tries the profile's icon for
        /// it, then the profile's bitmap for that state. When both exist, the bitmap result
        /// replaces the icon result. The DirectBitmapManipulate flag added on that path stays in
        /// context.Flags for the caller. Returns true if either lookup produced an image.
        /// </summary>
        private static Boolean TryBuildStateImage(String stateName, out BitmapImage stateImage, ref ImageContext context, ref AdjustmentContext adjustment)
        {
            ActionString actionString;
            ActionIcon actionIcon;
            stateImage = null;
            actionString = new ActionString(adjustment.ParsedAction.PluginName, adjustment.ParsedAction.ActionName, adjustment.ParsedAction.ActionParameter, stateName);
            if (context.Profile.TryGetActionIcon(actionString, out actionIcon))
            {
                stateImage = ApplicationProfileImages.BuildIconImage(actionIcon, ref context, ref adjustment);
            }
            if (context.Profile.TryGetActionImage(context.ActionName, stateName, out var bitmapImage))
            {
                context.Flags |= ActionImageBuilderFlags.DirectBitmapManipulate;
                stateImage = ApplicationProfileImages.BuildBitmapImage(bitmapImage, ref context, ref adjustment);
            }
            return stateImage != null;
        }

        /// <summary>
        /// Per-request build parameters, passed by reference so flag changes persist across builder
        /// steps. Auto layout lets the runtime order the fields.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ImageContext
        {
            public String ActionName;

            public PluginImageSize ImageSize;

            public BitmapRotation Rotation;

            public ActionImageBuilderFlags Flags;

            public EvteFen Service;

            public ProfileState ProfileState;

            public ApplicationProfile Profile;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct AdjustmentContext
        {
            public PluginAdjustmentValue AdjustmentValue;

            public ActionString ParsedAction;
        }
    }
}
