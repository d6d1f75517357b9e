/*
 * Resolves the images, display names and colors that an application profile and its plugins assign
 * to actions, and supplies fallback "unknown" and "empty" bitmaps. The static constructor renders
 * the fallbacks once for the three fixed sizes; any other size is rendered on first request and
 * kept in a concurrent dictionary. Image and name lookups walk a fixed chain of sources: profile
 * state images, multi-command macro states, stateless profile entries, plugin data, and finally
 * the template action behind a profile action. Color lookups try the profile before the plugin,
 * and accept a plugin color only when `BitmapColor.IsValid` agrees. The private
 * `CreateActionImage` overloads pass two ref structs down a rendering chain and end in
 * `ActionImageBuilder`.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public static partial class ApplicationProfileImages
    {
        /// <summary>
        /// Fallback image bytes for the fixed sizes. They are filled once by the static constructor
        /// and only read afterwards; each request wraps them in a new `BitmapImage` through
        /// `BitmapImage.FromArray`.
        /// </summary>
        private static readonly Byte[] unknownSmall;
        private static readonly Byte[] unknownMedium;
        private static readonly Byte[] unknownMediumRotated;
        private static readonly Byte[] unknownLarge;
        private static readonly Byte[] unknownSmallBorder;
        private static readonly Byte[] unknownMediumBorder;
        private static readonly Byte[] unknownMediumRotatedBorder;
        private static readonly Byte[] unknownLargeBorder;
        private static readonly Byte[] emptySmall;
        private static readonly Byte[] emptyMedium;
        private static readonly Byte[] emptyMediumRotated;
        private static readonly Byte[] emptyLarge;
        /// <summary>
        /// Per-size caches for sizes other than Width60, Width90 and Width116. The lookup and the
        /// store are separate calls, so two threads can both miss and both render; the indexer
        /// store keeps whichever finishes last.
        /// </summary>
        private static readonly ConcurrentDictionary<PluginImageSize, Byte[]> unknownCustomPreprocessedImages = new ConcurrentDictionary<PluginImageSize, Byte[]>();
        private static readonly ConcurrentDictionary<PluginImageSize, Byte[]> emptyCustomPreprocessedImages = new ConcurrentDictionary<PluginImageSize, Byte[]>();

        /// <summary>
        /// All twelve arrays are built inside one try block. If any call throws, the error is
        /// logged, type initialization still completes, and every field after the failing
        /// assignment stays null.
        /// </summary>
        static ApplicationProfileImages()
        {
            try
            {
                // The second argument is true only for the rotated Width90 variants, and the third
                // is true only for the bordered variants, so each fixed size gets every
                // combination that `GetUnknownBitmap` selects from.
                ApplicationProfileImages.unknownSmall = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width60, false, false).ToArray();
                ApplicationProfileImages.unknownMedium = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width90, false, false).ToArray();
                ApplicationProfileImages.unknownMediumRotated = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width90, true, false).ToArray();
                ApplicationProfileImages.unknownLarge = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width116, false, false).ToArray();
                ApplicationProfileImages.unknownSmallBorder = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width60, false, true).ToArray();
                ApplicationProfileImages.unknownMediumBorder = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width90, false, true).ToArray();
                ApplicationProfileImages.unknownMediumRotatedBorder = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width90, true, true).ToArray();
                ApplicationProfileImages.unknownLargeBorder = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width116, false, true).ToArray();
                // Empty images take only the rotation flag and have no bordered variants, which is
                // why `GetEmptyBitmap` does not look at any border flag.
                ApplicationProfileImages.emptySmall = ActionImageBuilder.GetEmptyImage(PluginImageSize.Width60, false).ToArray();
                ApplicationProfileImages.emptyMedium = ActionImageBuilder.GetEmptyImage(PluginImageSize.Width90, false).ToArray();
                ApplicationProfileImages.emptyMediumRotated = ActionImageBuilder.GetEmptyImage(PluginImageSize.Width90, true).ToArray();
                ApplicationProfileImages.emptyLarge = ActionImageBuilder.GetEmptyImage(PluginImageSize.Width116, false).ToArray();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "EvteFen static error");
            }
        }

        /// <summary>
        /// Serves the image from the device's cache when possible and otherwise renders it from the
        /// device's profile and profile state. The cache is used only when the `UseImageCache` flag
        /// is set and the device state is a `DeviceState20`; in every other case each call renders
        /// a new image. The cache key is the combination of action name, size, rotation and flags,
        /// so a request that differs in any one of them misses.
        /// </summary>
        public static BitmapImage CreateActionImage(EvteFen evteFen, DeviceState deviceState, String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags)
        {
            BitmapImageCache bitmapImageCache = (flags.HasFlag(ActionImageBuilderFlags.UseImageCache) && (deviceState is Service.Devices.Zalbevan2Devices.DeviceState20 deviceState20)) ? deviceState20.ImageCache : null;

            if ((bitmapImageCache != null) && bitmapImageCache.TryGetImage(actionName, imageSize, bitmapRotation, flags, out BitmapImage bitmapImage))
            {
                return bitmapImage;
            }

            // Cache miss: render with both the profile and the live profile state, so
            // state-dependent images such as the current plugin state or the current macro state
            // can be chosen.
            BitmapImage actionImage = ApplicationProfileImages.CreateActionImage(evteFen, deviceState.ApplicationProfile, deviceState.ProfileState, actionName, imageSize, bitmapRotation, flags);

            // The store runs on a long-running background task, so the caller gets the image
            // without waiting for it. A second request for the same key that arrives before the
            // store finishes renders again.
            if (bitmapImageCache != null)
            {
                // The lambda captures `actionImage`, so the cache holds the same instance that is
                // returned to the caller.
                Zalbevan.Helpers.StartNewTask(() => bitmapImageCache.AddImage(actionName, imageSize, bitmapRotation, flags, actionImage), System.Threading.Tasks.TaskCreationOptions.LongRunning);
            }

            return actionImage;
        }

        /// <summary>
        /// Renders without any profile state. Lookups that depend on the state, such as the current
        /// multi-command macro state, then use their fallbacks instead.
        /// </summary>
        public static BitmapImage CreateActionImage(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags)
        {
            return ApplicationProfileImages.CreateActionImage(evteFen, applicationProfile, null, actionName, imageSize, bitmapRotation, flags);
        }

        /// <summary>
        /// Returns null only when `NoUnknownImage` is set. For the fixed sizes, `HasBorder` selects
        /// the bordered array; rotation matters only for Width90.
        /// </summary>
        public static BitmapImage GetUnknownBitmap(PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags)
        {
            if (flags.HasFlag(ActionImageBuilderFlags.NoUnknownImage))
            {
                return null;
            }

            switch (imageSize)
            {
                case PluginImageSize.Width60:
                    {
                        Byte[] Data = flags.HasBorder() ? ApplicationProfileImages.unknownSmallBorder : ApplicationProfileImages.unknownSmall;
                        return BitmapImage.FromArray(Data);
                    }

                case PluginImageSize.Width90:
                    {
                        // `SwapSides` receives the rotated array first and the unrotated one
                        // second, and returns the array to use for this rotation. `HasBorder` is
                        // checked separately for each of the two candidates.
                        Byte[] Data = bitmapRotation.SwapSides(flags.HasBorder() ? ApplicationProfileImages.unknownMediumRotatedBorder : ApplicationProfileImages.unknownMediumRotated, flags.HasBorder() ? ApplicationProfileImages.unknownMediumBorder : ApplicationProfileImages.unknownMedium);
                        return BitmapImage.FromArray(Data);
                    }

                case PluginImageSize.Width116:
                    {
                        Byte[] Data = flags.HasBorder() ? ApplicationProfileImages.unknownLargeBorder : ApplicationProfileImages.unknownLarge;
                        return BitmapImage.FromArray(Data);
                    }

                // Custom sizes are always rendered unrotated and without a border, so for them
                // both the border flag and the rotation are ignored. Once rendered, the array is
                // cached for that size.
                default:
                    {
                        if (!ApplicationProfileImages.unknownCustomPreprocessedImages.TryGetValue(imageSize, out Byte[] preprocessedImage))
                        {
                            preprocessedImage = ActionImageBuilder.GetUnknownImage(imageSize, false, false).ToArray();
                            ApplicationProfileImages.unknownCustomPreprocessedImages[imageSize] = preprocessedImage;
                        }

                        return BitmapImage.FromArray(preprocessedImage);
                    }
            }
        }

        /// <summary>
        /// Has no flags, so unlike `GetUnknownBitmap` there is no case that returns null. Only
        /// Width90 has a rotated variant.
        /// </summary>
        public static BitmapImage GetEmptyBitmap(PluginImageSize imageSize, BitmapRotation bitmapRotation)
        {
            switch (imageSize)
            {
                case PluginImageSize.Width60:
                    return BitmapImage.FromArray(ApplicationProfileImages.emptySmall);

                case PluginImageSize.Width90:
                    Byte[] allData = bitmapRotation.SwapSides(ApplicationProfileImages.emptyMediumRotated, ApplicationProfileImages.emptyMedium);
                    return BitmapImage.FromArray(allData);

                case PluginImageSize.Width116:
                    return BitmapImage.FromArray(ApplicationProfileImages.emptyLarge);

                // Same lazy per-size caching as for unknown images, also rendered unrotated.
                default:
                    if (!ApplicationProfileImages.emptyCustomPreprocessedImages.TryGetValue(imageSize, out Byte[] preprocessedImage))
                    {
                        preprocessedImage = ActionImageBuilder.GetEmptyImage(imageSize, false).ToArray();
                        ApplicationProfileImages.emptyCustomPreprocessedImages[imageSize] = preprocessedImage;
                    }

                    return BitmapImage.FromArray(preprocessedImage);
            }
        }

        /// <summary>
        /// A null lookup result is passed straight back. Otherwise `Resize` is called on the
        /// instance that the lookup returned, and that same instance is returned.
        /// </summary>
        public static BitmapImage GetActionImageAndResize(EvteFen evteFen, ProfileState profileState, String actionName, PluginImageSize imageSize)
        {
            BitmapImage actionImage = ApplicationProfileImages.GetActionImage(evteFen, profileState, actionName, imageSize);
            if (actionImage == null)
            {
                return actionImage;
            }

            actionImage.Resize(imageSize);

            return actionImage;
        }

        /// <summary>
        /// Takes the profile from the state. A null state therefore means a null profile, and only
        /// the plugin-image step of the chain can still succeed.
        /// </summary>
        public static BitmapImage GetActionImage(EvteFen evteFen, ProfileState profileState, String actionName, PluginImageSize preferredImageSize)
        {
            return ApplicationProfileImages.GetActionImage(evteFen, profileState?.Profile, profileState, actionName, preferredImageSize);
        }

        /// <summary>
        /// Tries each image source in a fixed order and returns the first hit. The order is: the
        /// profile image for the plugin's current state, the image for the current state of a
        /// multi-command macro, the profile's stateless image, the plugin's own image, and finally
        /// the image of a profile action's template action. The result is null when no source has
        /// an image.
        /// </summary>
        public static BitmapImage GetActionImage(EvteFen evteFen, ApplicationProfile applicationProfile, ProfileState profileState, String actionName, PluginImageSize preferredImageSize)
        {
            // Empty or unparsable action strings are logged as a warning and yield null, without
            // consulting any source.
            if (!ActionString.TryGetNonEmptyAction(actionName, out ActionString actionString))
            {
                Tracer.Warning($"GetActionImage(): Action '{actionName}' does not seem to be an existing action.");
                return null;
            }

            // The plugin manager reports the action's current state name, and the profile may hold
            // an image for exactly that state. The profile is required for this step.
            if (evteFen.PluginManager.TryGetPluginActionCurrentStateName(actionString, applicationProfile, out String stateName))
            {
                if ((applicationProfile != null) && applicationProfile.TryGetActionImage(actionName, stateName, out BitmapImage actionImage))
                {
                    return actionImage;
                }
            }

            // Macro actions get state-specific images only when the macro is a multi-command
            // macro. Any other macro type falls through to the stateless profile image.
            if (actionString.ActionName.EqualsNoCase(ServiceStrings.Macro) || actionString.ActionName.EqualsNoCase(ServiceStrings.MacroCommand) || actionName.EqualsNoCase(ServiceStrings.MacroAction))
            {
                if ((applicationProfile != null) && applicationProfile.TryGetMacroAction(actionString.ActionParameter, out ApplicationProfileMacro macro) && (macro is ApplicationProfileMacroMultiCommand multiCommandAction))
                {
                    ApplicationProfileMacroMultiCommandState multiCommandState = null;
                    stateName = actionString.ActionState;
                    // The state is resolved in this order: the state named in the action string,
                    // then the state that the profile state tracks for this macro, then the
                    // macro's first state. For example, with no state in the string, a null
                    // profile state and states [A, B], the image for A is used. With no states at
                    // all, nothing is found here.
                    if (String.IsNullOrEmpty(stateName) || !multiCommandAction.TryGetState(stateName, out multiCommandState))
                    {
                        if ((profileState == null) || !profileState.TryGetMacroMultiCommandState(multiCommandAction, out multiCommandState))
                        {
                            multiCommandState = (multiCommandAction.States.Count > 0) ? multiCommandAction.States[0] : null;
                        }
                    }

                    if ((multiCommandState != null) && applicationProfile.TryGetActionImage(actionName, multiCommandState.Name, out BitmapImage commandActionImage))
                    {
                        return commandActionImage;
                    }
                }
            }

            // Stateless profile image; `null` is passed as the state name.
            if (applicationProfile != null)
            {
                BitmapImage profileImage = applicationProfile.GetActionImage(actionName, null);
                if (profileImage != null)
                {
                    return profileImage;
                }
            }

            // Only actions that carry a plugin name ask the plugin manager, which returns an image
            // at the preferred size.
            if (!String.IsNullOrEmpty(actionString.PluginName) && evteFen.PluginManager.TryGetPluginActionImage(actionName, preferredImageSize, out BitmapImage pluginImage))
            {
                return pluginImage;
            }

            // A profile action has no image of its own here, so the lookup restarts with its
            // template action name.
            if (actionString.ActionName.EqualsNoCase(ServiceStrings.ProfileAction) && (applicationProfile != null) && applicationProfile.TryGetProfileAction(actionString.ActionParameter, out ApplicationProfileAction profileAction))
            {
                return ApplicationProfileImages.GetActionImage(evteFen, profileState?.Profile, profileState, profileAction.TemplateActionName, preferredImageSize);
            }

            return null;
        }

        /// <summary>
        /// Resolves a human-readable name for an action by trying profile entries, macros, dynamic
        /// folders, special actions and plugin names, in that order. `defaultValue` is returned for
        /// an unparsable action and when nothing matches, but a null profile or a no-action string
        /// returns null instead.
        /// </summary>
        public static String GetActionDisplayName(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, PluginImageSize imageSize, String defaultValue = "????")
        {
            ActionString actionString = new ActionString(actionName);
            if (!actionString.IsValid)
            {
                Tracer.Warning($"GetActionDisplayName(): Action '{actionName}' does not seem to be an existing action.");
                return defaultValue;
            }

            // The call can replace both the parsed action and the `actionName` string, because
            // `actionName` is passed by ref. Every later lookup uses the rewritten values.
            actionString = ServiceStrings.ExtractAdjustmentAsCommand(actionString, ref actionName);
            if ((applicationProfile == null) || actionString.IsNoAction())
            {
                return null;
            }

            if (applicationProfile.TryGetProfileAction(actionString, out ApplicationProfileAction action))
            {
                return action.DisplayName;
            }

            // This lookup is keyed by the possibly rewritten raw string rather than the parsed
            // `ActionString`.
            if (applicationProfile.TryGetProfileCommandOrAdjustment(actionName, out ApplicationAction appAction))
            {
                return appAction.DisplayName;
            }

            if (ServiceStrings.IsMacroAction(actionString) && applicationProfile.TryGetMacroAction(actionString.ActionParameter, out ApplicationProfileMacro macroAction))
            {
                return macroAction.DisplayName;
            }

            if (actionString.ActionName.EqualsNoCase(ServiceStrings.DynamicFolderAction) && evteFen.PluginManager.TryGetDynamicFolder(actionString.PluginName, actionString.ActionParameter, out PluginWrapperDynamicFolder dynamicFolder))
            {
                return dynamicFolder.DisplayName;
            }

            // A non-empty special name wins. A single space, which the adjustment-as-command
            // DoAction case returns, counts as non-empty and is returned as is.
            String displayName = ApplicationProfileImages.GetSpecialActionDisplayName(evteFen, applicationProfile, actionString);
            if (!String.IsNullOrEmpty(displayName))
            {
                return displayName;
            }

            // `trimmedActionName` and `prefix` are declared outside the local function `Process`,
            // so the second call can reuse it with different values.
            String trimmedActionName = actionName;
            String prefix = String.Empty;
            displayName = Process();
            if (!String.IsNullOrEmpty(displayName))
            {
                return displayName;
            }

            // Both tests must pass before the reset form is tried: the parsed action must count as
            // a reset action, and its action name must carry a reset prefix that `PluginAction`
            // recognizes.
            if (!actionString.IsResetAction())
            {
                return defaultValue;
            }

            if (!PluginAction.IsResetAction(actionString.ActionName))
            {
                return defaultValue;
            }

            // The reset prefix is stripped and the plugin is asked for the name of the underlying
            // action, which is then prefixed with "Reset ". For example, if the plugin names the
            // underlying action "Volume", the result is "Reset Volume".
            trimmedActionName = ActionString.ToString(actionString.PluginName, PluginAction.RemoveResetPrefix(actionString.ActionName), actionString.ActionParameter);
            prefix = "Reset ";

            return Process() ?? defaultValue;

            // Asks the plugin manager only when the action has a plugin name. It also writes the
            // shared `displayName` variable, but returns only the prefixed result or null.
            String Process()
            {
                if (!String.IsNullOrEmpty(actionString.PluginName))
                {
                    displayName = evteFen.PluginManager.GetPluginActionDisplayName(trimmedActionName, imageSize);
                    if (displayName != null)
                    {
                        return prefix + displayName;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Names actions whose label comes from their parameters or from the layout, not from a
        /// stored display name. It returns null when the action is not one of the handled kinds or
        /// when a referenced item cannot be found.
        /// </summary>
        public static String GetSpecialActionDisplayName(EvteFen evteFen, ApplicationProfile applicationProfile, ActionString actionString)
        {
            // The local functions below assign this variable through `out`, so it must live in the
            // enclosing scope.
            String newPageName = String.Empty;

            // The keys of an adjustment used as a command (ProfileState70AdjustmentAsCommand) are named by what they do.
            if (ServiceStrings.IsAdjustmentAsCommandFolder(actionString))
            {
                // The first character of the parameter selects the key's role. A null or empty
                // parameter is cast from '\0'.
                String adjustment = evteFen.ActionExecutor.GetAdjustmentAsCommandFolder(actionString.ActionParameter).Adjustment;
                ActionString adjustmentString = new ActionString(adjustment);
                // The ShowActionName and ActionReference branches recurse into
                // `GetActionDisplayName`. ShowActionName passes a null default, so an unnamed
                // adjustment yields null rather than "????".
                return (Devices.Zalbevan7Devices.ActionCode)(actionString.ActionParameter?.FirstOrDefault() ?? '\0') switch
                {
                    Devices.Zalbevan7Devices.ActionCode.ShowActionName => ApplicationProfileImages.GetActionDisplayName(evteFen, applicationProfile, adjustment, PluginImageSize.None, null),
                    Devices.Zalbevan7Devices.ActionCode.SelectPrevAction => "-",
                    Devices.Zalbevan7Devices.ActionCode.SelectNextAction => "+",
                    Devices.Zalbevan7Devices.ActionCode.ResetAction => evteFen.PluginManager.GetPluginAction(adjustmentString) is { } pluginAction
                        ? (evteFen.PluginManager.GetPlugin(adjustmentString.PluginName).GetActionParameter(pluginAction.Name, adjustmentString.ActionParameter)?.GetDisplayName(pluginAction.CreateResetAction()) ?? pluginAction.GetResetDisplayName())
                        : null,
                    Devices.Zalbevan7Devices.ActionCode.DoAction => " ",
                    _ => null,
                };
            }

            // The `switch` on a string compares case-sensitively, unlike the `EqualsNoCase` checks
            // used elsewhere in this file.
            switch (actionString.ActionName)
            {
                // `applicationProfile` is used without a null check in this branch.
                // `GetActionDisplayName` reaches this method only after it has already returned
                // for a null profile.
                case ServiceStrings.Command:
                case ServiceStrings.MacroCommand:
                    ApplicationProfileMacroCommandBase macroCommand = applicationProfile.GetMacroCommand(actionString.ActionParameter);
                    if (macroCommand == null)
                    {
                        return null;
                    }

                    return macroCommand.DisplayName;

                case ServiceStrings.CommandAdjustment:
                case ServiceStrings.MacroAdjustment:
                    ApplicationProfileMacroAdjustment macroAdjustment = applicationProfile.GetMacroAdjustment(actionString.ActionParameter);
                    if (macroAdjustment == null)
                    {
                        return null;
                    }

                    return macroAdjustment.DisplayName;

                case ServiceStrings.WorkspaceAction:
                    // The parameter must split into a mode name and a workspace name. A profile
                    // layout that is not a `ProfileLayout20`, or a missing mode or workspace,
                    // yields null.
                    return GenericActions.TrySplitWorkspaceChangeParameter(actionString.ActionParameter, out String modeName, out String workspaceName)
                        ? ((applicationProfile?.Layout as ProfileLayout20)?.GetLayoutMode(modeName)?.GetWorkspace(workspaceName)?.DisplayName)
                        : null;

                // `GetLayoutMode()` is evaluated before the `GetTouchPage` argument, so
                // `newPageName` is already filled in from the parameter when it is read. If the
                // touch page is missing, the parameter is parsed again as a page of a
                // `ProfileLayout7`.
                case ServiceStrings.DeviceChangePageKey:
                    return GetLayoutMode()?.GetTouchPage(newPageName)?.DisplayName ?? parseNewPageActionParameters();

                case ServiceStrings.DeviceEncoderPageChangeFormat:
                    return GetLayoutMode()?.GetEncoderPage(newPageName)?.DisplayName;

                case ServiceStrings.DeviceWheelPageChangeFormat:
                    return GetLayoutMode()?.GetWheelPage(newPageName)?.DisplayName;

                case ServiceStrings.DeviceLockAction:
                    // The label depends on whether the application is currently locked for the
                    // profile's device type.
                    return evteFen.StateManager.IsApplicationLocked(applicationProfile.DeviceType) ? "Lock to off" : "Lock";

                case ServiceStrings.DynamicButtonPageAction:
                    // Exactly two parameters are required. The second element is passed as the
                    // first argument of `TryGetDynamicButtonPage`.
                    String[] parameters = PluginDynamicButtonPage.ParseActionParameter(actionString.ActionParameter);
                    return (parameters.Length == 2) && evteFen.PluginManager.TryGetDynamicButtonPage(parameters[1], parameters[0], out PluginDynamicButtonPage dynamicPage) ? dynamicPage.DisplayName : null;

                case ServiceStrings.ActionReference:
                    return ApplicationProfileImages.GetActionDisplayName(evteFen, applicationProfile, actionString.ActionParameter, PluginImageSize.None, "(Unknown action)");

                default:
                    return null;
            }

            // Parses the page name into the shared `newPageName` and looks for a Newpage page with
            // that name in a `ProfileLayout7` layout.
            String parseNewPageActionParameters()
            {
                return GenericActions.TrySplitPageChangeParameter(actionString.ActionParameter, null, out String _, out String _, out newPageName)
                            && ((applicationProfile?.Layout as Devices.Zalbevan7Devices.ProfileLayout7)?.TryGetPage(Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Newpage, newPageName, out Devices.Zalbevan7Devices.ProfileLayoutPage7 pageLayout) == true)
                            ? pageLayout.DisplayName
                            : null;
            }

            // Returns null when the parameter does not split, or when the layout is not a
            // `ProfileLayout20`. As a side effect it sets `newPageName`, which the calling `case`
            // lines depend on.
            ProfileLayoutMode20 GetLayoutMode() => GenericActions.TrySplitPageChangeParameter(actionString.ActionParameter, null, out String newModeName, out String _, out newPageName)
                        ? (applicationProfile?.Layout as ProfileLayout20)?.GetLayoutMode(newModeName)
                        : null;
        }

        /// <summary>
        /// Looks up a background color stored in the profile, in this order: the action icon's
        /// background, then the stateless action color, then the color for the current
        /// multi-command macro state, then the color for the plugin's current state. These profile
        /// colors are returned without a validity check. On failure the result is false and the
        /// color is 0.
        /// </summary>
        public static Boolean TryGetActionProfileBackgroundColor(EvteFen evteFen, ProfileState profileState, String actionName, out UInt32 color)
        {
            color = 0;

            if (!ActionString.TryGetNonEmptyAction(actionName, out ActionString actionString))
            {
                return false;
            }

            ApplicationProfile applicationProfile = profileState?.Profile;
            if (applicationProfile == null)
            {
                return false;
            }

            if (applicationProfile.TryGetActionIcon(actionName, out ActionIcon actionIcon))
            {
                color = actionIcon.BackgroundColor.ARGB;
                return true;
            }

            if (applicationProfile.TryGetActionColor(actionName, null, out color))
            {
                return true;
            }

            // `profileState` cannot be null here, because a null state has already produced a null
            // profile and an early return.
            if (profileState.TryGetMacroMultiCommandState(actionName, out ApplicationProfileMacroMultiCommandState macroState))
            {
                if (applicationProfile.TryGetActionColor(actionName, macroState.Name, out color))
                {
                    return true;
                }
            }

            if (evteFen.PluginManager.TryGetPluginActionCurrentStateName(actionString, applicationProfile, out String stateName))
            {
                if (applicationProfile.TryGetActionColor(actionName, stateName, out color))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Wrapper that falls back to `defaultColor` when no source has a color.
        /// </summary>
        public static UInt32 GetActionBackgroundColor(EvteFen evteFen, ProfileState profileState, String actionName, UInt32 defaultColor)
        {
            return !ApplicationProfileImages.TryGetActionBackgroundColor(evteFen, profileState, actionName, out uint foreColor) ? defaultColor : foreColor;
        }

        /// <summary>
        /// The profile color wins over the plugin color. A plugin color counts only when
        /// `BitmapColor.IsValid` accepts it; when it is rejected, the method returns false, but
        /// `color` keeps the rejected value, so callers should read `color` only when the result is
        /// true.
        /// </summary>
        public static Boolean TryGetActionBackgroundColor(EvteFen evteFen, ProfileState profileState, String actionName, out UInt32 color)
        {
            color = 0;

            if (ApplicationProfileImages.TryGetActionProfileBackgroundColor(evteFen, profileState, actionName, out color))
            {
                return true;
            }

            if (ApplicationProfileImages.TryGetPluginBackgroundColor(evteFen, profileState?.Profile, actionName, out color))
            {
                if (BitmapColor.IsValid(color))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The only source for the foreground color is the image item of the action's profile icon.
        /// There is no state-based or plain color fallback, unlike the background lookup.
        /// </summary>
        public static Boolean TryGetActionProfileForegroundColor(EvteFen evteFen, ProfileState profileState, String actionName, out UInt32 color)
        {
            color = 0;

            if (!ActionString.TryGetNonEmptyAction(actionName, out ActionString actionString))
            {
                return false;
            }

            ApplicationProfile applicationProfile = profileState?.Profile;
            if (applicationProfile == null)
            {
                return false;
            }

            if (applicationProfile.TryGetActionIcon(actionName, out ActionIcon actionIcon))
            {
                // `TryGetImageItem` fills this default-initialized item through `ref`.
                ActionIconImageItem item = default;
                if (actionIcon.TryGetImageItem(ref item))
                {
                    color = item.ImageColor.ARGB;
                    return true;
                }
            }

            return false;
        }

        public static UInt32 GetActionForegroundColor(EvteFen evteFen, ProfileState profileState, String actionName, UInt32 defaultColor)
        {
            return !ApplicationProfileImages.TryGetActionForegroundColor(evteFen, profileState, actionName, out uint foreColor) ? defaultColor : foreColor;
        }

        /// <summary>
        /// Same precedence and validity rule as `TryGetActionBackgroundColor`, but for the
        /// foreground color.
        /// </summary>
        public static Boolean TryGetActionForegroundColor(EvteFen evteFen, ProfileState profileState, String actionName, out UInt32 color)
        {
            color = 0;

            if (ApplicationProfileImages.TryGetActionProfileForegroundColor(evteFen, profileState, actionName, out color))
            {
                return true;
            }

            if (ApplicationProfileImages.TryGetPluginForegroundColor(evteFen, profileState?.Profile, actionName, out color))
            {
                if (BitmapColor.IsValid(color))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The only source for the text color is the text item of the action's profile icon.
        /// </summary>
        public static Boolean TryGetActionProfileTextColor(EvteFen evteFen, ProfileState profileState, String actionName, out UInt32 color)
        {
            color = 0;

            if (!ActionString.TryGetNonEmptyAction(actionName, out ActionString actionString))
            {
                return false;
            }

            ApplicationProfile applicationProfile = profileState?.Profile;
            if (applicationProfile == null)
            {
                return false;
            }

            if (applicationProfile.TryGetActionIcon(actionName, out ActionIcon actionIcon))
            {
                if (actionIcon.TryGetTextItem(out ActionIconTextItem item))
                {
                    color = item.TextColor.ARGB;
                    return true;
                }
            }

            return false;
        }

        public static UInt32 GetActionTextColor(EvteFen evteFen, ProfileState profileState, String actionName, UInt32 defaultColor)
        {
            return !ApplicationProfileImages.TryGetActionTextColor(evteFen, profileState, actionName, out uint foreColor) ? defaultColor : foreColor;
        }

        /// <summary>
        /// Same precedence and validity rule as `TryGetActionBackgroundColor`, but for the text
        /// color.
        /// </summary>
        public static Boolean TryGetActionTextColor(EvteFen evteFen, ProfileState profileState, String actionName, out UInt32 color)
        {
            color = 0;

            if (ApplicationProfileImages.TryGetActionProfileTextColor(evteFen, profileState, actionName, out color))
            {
                return true;
            }

            if (ApplicationProfileImages.TryGetPluginTextColor(evteFen, profileState?.Profile, actionName, out color))
            {
                if (BitmapColor.IsValid(color))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The plugin-color getters below return `defaultColor` on failure. The `BitmapColor`
        /// variants wrap the raw `UInt32` without checking whether it is valid.
        /// </summary>
        public static UInt32 GetPluginBackgroundColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, UInt32 defaultColor)
        {
            return !ApplicationProfileImages.TryGetPluginBackgroundColor(evteFen, applicationProfile, actionName, out UInt32 color) ? defaultColor : color;
        }

        public static BitmapColor GetPluginBackgroundBitmapColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, BitmapColor defaultColor)
        {
            return !ApplicationProfileImages.TryGetPluginBackgroundColor(evteFen, applicationProfile, actionName, out UInt32 color) ? defaultColor : new BitmapColor(color);
        }

        /// <summary>
        /// A profile action is replaced by its template action before the plugin manager is asked,
        /// because the plugin knows colors only for the template action. The profile may be null,
        /// in which case the action string is used unchanged.
        /// </summary>
        public static Boolean TryGetPluginBackgroundColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, out UInt32 color)
        {
            color = 0;

            if (!ActionString.TryGetNonEmptyAction(actionName, out ActionString actionString))
            {
                return false;
            }

            if (applicationProfile?.TryGetProfileAction(actionString, out ApplicationProfileAction action) == true)
            {
                actionString = new ActionString(action.TemplateActionName);
            }

            return evteFen.PluginManager.TryGetPluginBackgroundColor(actionString, out color);
        }

        public static UInt32 GetPluginForegroundColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, UInt32 defaultColor)
        {
            return !ApplicationProfileImages.TryGetPluginForegroundColor(evteFen, applicationProfile, actionName, out UInt32 color) ? defaultColor : color;
        }

        public static BitmapColor GetPluginForegroundBitmapColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, BitmapColor defaultColor)
        {
            return !ApplicationProfileImages.TryGetPluginForegroundColor(evteFen, applicationProfile, actionName, out UInt32 color) ? defaultColor : new BitmapColor(color);
        }

        /// <summary>
        /// Same template-action resolution as `TryGetPluginBackgroundColor`, for the foreground
        /// color.
        /// </summary>
        public static Boolean TryGetPluginForegroundColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, out UInt32 color)
        {
            color = 0;

            if (!ActionString.TryGetNonEmptyAction(actionName, out ActionString actionString))
            {
                return false;
            }

            if (applicationProfile?.TryGetProfileAction(actionString, out ApplicationProfileAction action) == true)
            {
                actionString = new ActionString(action.TemplateActionName);
            }

            return evteFen.PluginManager.TryGetPluginForegroundColor(actionString, out color);
        }

        public static UInt32 GetPluginTextColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, UInt32 defaultColor)
        {
            return !ApplicationProfileImages.TryGetPluginTextColor(evteFen, applicationProfile, actionName, out UInt32 color) ? defaultColor : color;
        }

        public static BitmapColor GetPluginTextBitmapColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, BitmapColor defaultColor)
        {
            return !ApplicationProfileImages.TryGetPluginTextColor(evteFen, applicationProfile, actionName, out UInt32 color) ? defaultColor : new BitmapColor(color);
        }

        /// <summary>
        /// Same template-action resolution as `TryGetPluginBackgroundColor`, for the text color.
        /// </summary>
        public static Boolean TryGetPluginTextColor(EvteFen evteFen, ApplicationProfile applicationProfile, String actionName, out UInt32 color)
        {
            color = 0;

            if (!ActionString.TryGetNonEmptyAction(actionName, out ActionString actionString))
            {
                return false;
            }

            if (applicationProfile?.TryGetProfileAction(actionString, out ApplicationProfileAction action) == true)
            {
                actionString = new ActionString(action.TemplateActionName);
            }

            return evteFen.PluginManager.TryGetPluginTextColor(actionString, out color);
        }

        /// <summary>
        /// Loads a library image by path and renders it with the requested action name, size,
        /// rotation and flags.
        /// </summary>
        private static BitmapImage GetBaseImage(String path, ref ImageRequestContext parameters)
        {
            return ActionImageBuilder.GetLibraryImage(path, null, parameters.ActionName, parameters.ImageSize, parameters.Rotation, parameters.Flags).ToImage();
        }

        /// <summary>
        /// `BitmapColor.Invalid` tells the next overload to take its background color from the
        /// request flags.
        /// </summary>
        private static BitmapImage CreateActionImage(BitmapImage image, ref ImageRequestContext parameters, ref ActionValueContext adjustmentParameters)
        {
            return ApplicationProfileImages.CreateActionImage(image, BitmapColor.Invalid, ref parameters, ref adjustmentParameters);
        }

        /// <summary>
        /// Final rendering step for a bitmap: it adds the adjustment value text, the rotation, the
        /// foreground color and the background color.
        /// </summary>
        private static BitmapImage CreateActionImage(BitmapImage image, BitmapColor backgroundColor, ref ImageRequestContext parameters, ref ActionValueContext adjustmentParameters)
        {
            // An animated image that has frames is returned as a copy made through `ToArray` and
            // `FromArray`. It skips rendering, so no value text, colors or rotation are applied to
            // it.
            if (parameters.Flags.HasFlag(ActionImageBuilderFlags.Animated) && (image.FrameCount > 0))
            {
                return BitmapImage.FromArray(image.ToArray());
            }

            // Vector images are rasterized at the requested size, tinted with the foreground
            // color, before they are composed.
            if (image.IsVectorImage)
            {
                image = image.VectorToBitmap(parameters.ImageSize, parameters.GetForegroundColor());
            }

            if (!backgroundColor.IsValid())
            {
                backgroundColor = parameters.GetBackgroundColor();
            }

            return ActionImageBuilder.GetBitmapImage(image, parameters.ActionName, adjustmentParameters.AdjustmentValue?.GetValueString(), parameters.ImageSize, parameters.Rotation, parameters.GetForegroundColor(), backgroundColor, parameters.Flags).ToImage();
        }

        /// <summary>
        /// Builds an icon that carries both the image and the text, unless the flags or an empty
        /// text call for the image alone.
        /// </summary>
        private static BitmapImage CreateActionImage(BitmapImage image, String text, ActionIcon icon, ref ImageRequestContext parameters, ref ActionValueContext adjustmentParameters)
        {
            // With any of these three flags, or with no text, the plain image path is used. When
            // `HideIconsOnVectorImages` is also set, an image-only icon replaces whatever icon was
            // passed in.
            if (parameters.Flags.HasFlag(ActionImageBuilderFlags.ImageOnly) || parameters.Flags.HasFlag(ActionImageBuilderFlags.NoTextCache) || parameters.Flags.HasFlag(ActionImageBuilderFlags.OverrideShiftState) || String.IsNullOrEmpty(text))
            {
                if (!parameters.Flags.HasFlag(ActionImageBuilderFlags.HideIconsOnVectorImages))
                {
                    return ApplicationProfileImages.CreateActionImage(image, ref parameters, ref adjustmentParameters);
                }

                icon = ActionIcon.Create(ActionIconType.ActionImage);
            }

            // Without a usable icon, a text-type icon is created so the text can be drawn.
            if (icon == null)
            {
                icon = ActionIcon.Create(ActionIconType.ActionText);
            }

            // The image and text are set on the icon instance itself, so a caller-supplied icon is
            // modified.
            icon.SetImage(image);
            icon.SetText(text);

            // Colors resolved for the action override those on the icon. An icon color stays as it
            // is only when the corresponding lookup fails.
            if (ApplicationProfileImages.TryGetActionForegroundColor(parameters.Service, parameters.ProfileState, parameters.ActionName, out uint foreColor))
            {
                icon.SetImageColor(new BitmapColor(foreColor));
            }

            if (ApplicationProfileImages.TryGetActionTextColor(parameters.Service, parameters.ProfileState, parameters.ActionName, out uint textColor))
            {
                icon.SetTextColor(new BitmapColor(textColor));
            }

            if (ApplicationProfileImages.TryGetActionBackgroundColor(parameters.Service, parameters.ProfileState, parameters.ActionName, out uint backColor))
            {
                icon.BackgroundColor = new BitmapColor(backColor);
            }

            return ApplicationProfileImages.CreateActionImage(icon, ref parameters, ref adjustmentParameters);
        }

        /// <summary>
        /// Applies flag-driven adjustments to the icon, renders it, and then sends the result
        /// through the bitmap overload.
        /// </summary>
        private static BitmapImage CreateActionImage(ActionIcon icon, ref ImageRequestContext parameters, ref ActionValueContext adjustmentParameters)
        {
            // Because `parameters` is passed by ref, this added flag stays set for the caller and
            // for any later rendering that reuses the same context.
            if (!parameters.Flags.HasFlag(ActionImageBuilderFlags.IconOnlyUseForeValue) && (adjustmentParameters.AdjustmentValue != null))
            {
                parameters.Flags |= ActionImageBuilderFlags.OverrideShiftState;
            }

            if (parameters.Flags.HasFlag(ActionImageBuilderFlags.IgnoreBackgroundValue))
            {
                icon.BackgroundColor = BitmapColor.Transparent;
            }

            if (parameters.Flags.HasFlag(ActionImageBuilderFlags.NoIconItemsVisible))
            {
                icon.SetTextColor(BitmapColor.Black);
                icon.SetImageColor(BitmapColor.Black);
            }

            // Gives the plugin manager a chance to change the icon's text for the plugin named in
            // the value context.
            parameters.Service.PluginManager.UpdateActionIconWithOriginalTextIfNeeded(adjustmentParameters.ActionString.PluginName, icon);

            // On devices where `IsZalbevanCtFamily()` is true and the size is Width90, only one
            // kind of item is shown, filling the whole key. An image takes priority over text.
            if (parameters.ApplicationProfile.DeviceType.IsZalbevanCtFamily() && (parameters.ImageSize == PluginImageSize.Width90))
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

            // The icon's own background is passed along, so the flag-based default replaces it
            // only when it is invalid.
            return ApplicationProfileImages.CreateActionImage(ActionIconBuilder.CreateImage(parameters.ImageSize, icon, parameters.Flags), icon.BackgroundColor, ref parameters, ref adjustmentParameters);
        }

        /// <summary>
        /// Renders text-only keys with the text and background colors taken from the flags and the
        /// plugin.
        /// </summary>
        private static BitmapImage CreateActionImage(String text, ref ImageRequestContext parameters, ref ActionValueContext adjustmentParameters)
        {
            return ActionImageBuilder.GetTextImage(text, parameters.ActionName, adjustmentParameters.AdjustmentValue?.GetValueString(), parameters.ImageSize, parameters.Rotation, parameters.GetTextColor(), parameters.GetBackgroundColor(), parameters.Flags).ToImage();
        }

        /// <summary>
        /// These extensions take the struct by `ref`, so they read the caller's current flags
        /// without copying the struct. When items are hidden, black is used; otherwise the plugin
        /// foreground color is used, with white as the default.
        /// </summary>
        private static BitmapColor GetForegroundColor(this ref ImageRequestContext imageParameters)
        {
            if (imageParameters.Flags.HasFlag(ActionImageBuilderFlags.NoIconItemsVisible))
            {
                return BitmapColor.Black;
            }

            return ApplicationProfileImages.GetPluginForegroundBitmapColor(imageParameters.Service, imageParameters.ApplicationProfile, imageParameters.ActionName, BitmapColor.White);
        }

        /// <summary>
        /// Same rule as `GetForegroundColor`, but using the plugin's text color.
        /// </summary>
        private static BitmapColor GetTextColor(this ref ImageRequestContext imageParameters)
        {
            if (imageParameters.Flags.HasFlag(ActionImageBuilderFlags.NoIconItemsVisible))
            {
                return BitmapColor.Black;
            }

            return ApplicationProfileImages.GetPluginTextBitmapColor(imageParameters.Service, imageParameters.ApplicationProfile, imageParameters.ActionName, BitmapColor.White);
        }

        /// <summary>
        /// Background precedence: `IgnoreBackgroundValue` gives transparent, then the plugin color
        /// if `UsePluginBackgroundValue` is set and the plugin has one, then black if
        /// `UseBlackDefaultBackground` is set, and otherwise transparent. For example, with only
        /// `UseBlackDefaultBackground` set, the result is black even when the plugin has a color.
        /// </summary>
        private static BitmapColor GetBackgroundColor(this ref ImageRequestContext imageParameters)
        {
            if (imageParameters.Flags.HasFlag(ActionImageBuilderFlags.IgnoreBackgroundValue))
            {
                return BitmapColor.Transparent;
            }

            if (imageParameters.Flags.HasFlag(ActionImageBuilderFlags.UsePluginBackgroundValue) && ApplicationProfileImages.TryGetPluginBackgroundColor(imageParameters.Service, imageParameters.ApplicationProfile, imageParameters.ActionName, out UInt32 legacyColor))
            {
                return new BitmapColor(legacyColor);
            }

            if (imageParameters.Flags.HasFlag(ActionImageBuilderFlags.UseBlackDefaultBackground))
            {
                return BitmapColor.Black;
            }

            return BitmapColor.Transparent;
        }

        /// <summary>
        /// Looks for a profile icon and a profile image keyed by the adjustment's current value
        /// text, used as the state component. When both exist, the image result replaces the icon
        /// result. Returns true when either one produced an image.
        /// </summary>
        private static Boolean TryGetIconFromAdjustmentValue(String valueTextString, out BitmapImage image, ref ImageRequestContext parameters, ref ActionValueContext adjustmentParameters)
        {
            image = null;

            // The fourth component of the rebuilt action string carries the value text, so each
            // value can have its own icon.
            ActionString actionString = new ActionString(adjustmentParameters.ActionString.PluginName, adjustmentParameters.ActionString.ActionName, adjustmentParameters.ActionString.ActionParameter, valueTextString);
            if (parameters.ApplicationProfile.TryGetActionIcon(actionString, out ActionIcon actionIcon))
            {
                image = ApplicationProfileImages.CreateActionImage(actionIcon, ref parameters, ref adjustmentParameters);
            }

            if (parameters.ApplicationProfile.TryGetActionImage(parameters.ActionName, valueTextString, out BitmapImage tempImage))
            {
                // Adding `NoTextCache` to the shared flags makes later rendering with this context
                // take the plain image path in the text overload.
                parameters.Flags |= ActionImageBuilderFlags.NoTextCache;
                image = ApplicationProfileImages.CreateActionImage(tempImage, ref parameters, ref adjustmentParameters);
            }

            return image != null;
        }

        /// <summary>
        /// Request data for one render. It is passed by ref through the whole chain, so flag
        /// changes made in one step are seen by every later step.
        /// </summary>
        private struct ImageRequestContext
        {
            public String ActionName;
            public PluginImageSize ImageSize;
            public BitmapRotation Rotation;
            public ActionImageBuilderFlags Flags;
            public EvteFen Service;
            public ProfileState ProfileState;
            public ApplicationProfile ApplicationProfile;
        }

        /// <summary>
        /// The optional adjustment value and its parsed action. A null `AdjustmentValue` means no
        /// value text is drawn, and it also means `OverrideShiftState` is not forced.
        /// </summary>
        private struct ActionValueContext
        {
            public PluginAdjustmentValue AdjustmentValue;
            public ActionString ActionString;
        }
    }
}
