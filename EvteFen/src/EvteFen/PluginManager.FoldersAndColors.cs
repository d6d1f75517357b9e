/*
 * Part of the plugin manager that chooses how a plugin's load routine runs, builds disabled-plugin
 * contexts, and looks up a plugin's adjustment values, action state names, folders and pages. It
 * also keeps two kinds of per-plugin colors. User colors live in foregroundColors, textColors and
 * backgroundColors and are written out by SavePluginColors. Plugin-declared colors are cached in
 * pluginForegroundColors, pluginTextColors and pluginBackgroundColors. StartPluginColors fills the
 * cache and subscribes to load and unload events, which clear a plugin's cache entries;
 * StopPluginColors removes those handlers and should follow StartPluginColors. Color lookups
 * prefer a valid user color, then the cached or declared one.
 */
#nullable disable

namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    public partial class PluginManager
    {
        private static bool ExecuteLoad(Func<bool> loadProc, bool enableExceptionCatch, int timeoutSeconds)
        {
            // With the flag false, the call goes through Helpers.TryExecuteBooleanFunc with
            // timeoutSeconds. Otherwise loadProc runs directly on the calling thread, with no
            // timeout applied here.
            if (!enableExceptionCatch)
            {
                return Helpers.TryExecuteBooleanFunc(loadProc, timeoutSeconds);
            }

            return loadProc();
        }

        /// <summary>
        /// Normalizes the plugin's SupportedDevices flags. None widens to All. If any bit of the
        /// azw(88) mask is present, the whole mask is set. If any bit of azw(202) is present, that
        /// whole mask and azw(203) are added.
        /// </summary>
        private void FixSupportedDevicesList(Plugin plugin)
        {
            var supportedDevices = plugin.SupportedDevices;

            if (supportedDevices == DeviceType.None)
            {
                supportedDevices = DeviceType.All;
            }
            else
            {
                if ((supportedDevices & (DeviceType)NumericConstants.azw(88)) != DeviceType.None)
                {
                    supportedDevices |= (DeviceType)NumericConstants.azw(88);
                }

                if ((supportedDevices & (DeviceType)NumericConstants.azw(202)) != DeviceType.None)
                {
                    supportedDevices |= (DeviceType)NumericConstants.azw(202);
                    supportedDevices |= (DeviceType)NumericConstants.azw(203);
                }
            }

            // The property is written only when normalization changed the value, so an unchanged
            // set is never reassigned.
            if (supportedDevices != plugin.SupportedDevices)
            {
                plugin.SupportedDevices = supportedDevices;
            }
        }

        /// <summary>
        /// Each of these three helpers wraps the file and metadata in a DisabledPlugin with a
        /// reason. All then defer to CreateDisabledPluginContext, whose result and out context are
        /// passed back unchanged.
        /// </summary>
        private bool CreateCrashedOnLoadPluginContext(string filePath, PluginLibraryPackageMetadata metaData, bool loadPluginWithDisabledPluginContext, out PluginContext pluginContext)
        {
            var disabledPlugin = new DisabledPlugin(DisabledPluginReason.CrashedOnLoad, filePath, metaData, null);
            return CreateDisabledPluginContext(disabledPlugin, metaData, loadPluginWithDisabledPluginContext, out pluginContext);
        }

        private bool CreateVersionMismatchPluginContext(string filePath, PluginLibraryPackageMetadata metaData, bool loadPluginWithDisabledPluginContext, out PluginContext pluginContext)
        {
            var disabledPlugin = new DisabledPlugin(DisabledPluginReason.VersionMismatch, filePath, metaData, null);
            return CreateDisabledPluginContext(disabledPlugin, metaData, loadPluginWithDisabledPluginContext, out pluginContext);
        }

        private bool CreateNotSignedPluginContext(string filePath, PluginLibraryPackageMetadata metaData, bool loadPluginWithDisabledPluginContext, string errorString, out PluginContext pluginContext)
        {
            // An unsigned package gets a different reason when the marketplace lists a package
            // with the same name. This lets callers tell the two cases apart; errorString is kept
            // only for this case.
            var reason = evteFen.LibraryPackageManager.IsPackageAvailableInMarketplace(metaData.Name)
                ? DisabledPluginReason.NotSignedAvailableInMarketplace
                : DisabledPluginReason.NotSigned;
            var disabledPlugin = new DisabledPlugin(reason, filePath, metaData, errorString);
            return CreateDisabledPluginContext(disabledPlugin, metaData, loadPluginWithDisabledPluginContext, out pluginContext);
        }

        /// <summary>
        /// Resolves an action name to its current adjustment value. A null or invalid name yields
        /// false with a null value. The plugin's own proxy is tried first and the plugin wrapper
        /// second, so a plugin answer wins when both exist.
        /// </summary>
        public bool TryGetPluginAdjustmentValue(string actionName, out PluginAdjustmentValue adjustmentValue)
        {
            adjustmentValue = null;

            if (actionName == null)
            {
                return false;
            }

            var actionString = new ActionString(actionName);

            if (!actionString.IsValid)
            {
                return false;
            }

            // For an adjustment used as a command, the action parameter itself holds the inner
            // action string. The lookup then runs on that inner action instead of the outer one.
            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                actionString = new ActionString(actionString.ActionParameter);
            }

            if (TryGetPlugin(actionString.PluginName, out var plugin) && plugin.TryGetAdjustmentValueProxy(actionString.ActionName, actionString.ActionParameter, ref adjustmentValue))
            {
                return true;
            }

            if (TryGetPluginWrapper(actionString.PluginName, out var pluginWrapper) && pluginWrapper.TryGetAdjustmentValue(actionString, out adjustmentValue))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds a state name by trying, in order: an explicit state carried in the action string,
        /// two generic-plugin actions that need an application profile, and finally a multistate
        /// dynamic command of the owning plugin. A null applicationProfile skips only the middle
        /// step.
        /// </summary>
        public bool TryGetPluginActionCurrentStateName(ActionString actionString, ApplicationProfile applicationProfile, out string currentStateName)
        {
            currentStateName = null;

            if (!actionString.IsValid)
            {
                return false;
            }

            if (actionString.HasState)
            {
                currentStateName = actionString.ActionState;
                return true;
            }

            if (applicationProfile != null && ServiceStrings.IsGenericPlugin(actionString))
            {
                // This generic action's state comes from whether the profile's device type follows
                // the active application. It is answered with one of two fixed resource strings.
                if (actionString.ActionName.EqualsNoCase(StringResources.GetString(54168)))
                {
                    currentStateName = evteFen.StateManager.GetFollowActiveApplicationMode(applicationProfile.DeviceType)
                        ? StringResources.GetString(54143)
                        : StringResources.GetString(54139);
                    return true;
                }

                // A profile action is resolved through its template action. Its state is read only
                // if the template plugin's editor command is multistate; any failed link in this
                // chain falls through to the dynamic-command lookup below.
                if (actionString.ActionName.EqualsNoCase(StringResources.GetString(54140))
                    && applicationProfile.TryGetProfileAction(actionString.ActionParameter, out var profileAction))
                {
                    var templateActionString = new ActionString(profileAction.TemplateActionName);
                    ActionEditorCommand actionEditorCommand = null;

                    if (TryGetPlugin(templateActionString, out var templatePlugin)
                        && templatePlugin.ActionEditorCommands.TryGetAction(templateActionString.ActionName, ref actionEditorCommand)
                        && actionEditorCommand is MultistateActionEditorCommand multistateCommand
                        && multistateCommand.TryGetCurrentStateName(profileAction.ActionParameters, ref currentStateName))
                    {
                        return true;
                    }
                }
            }

            if (TryGetPlugin(actionString, out var plugin)
                && plugin.DynamicCommands.TryGetAction(actionString.ActionName, out var dynamicCommand)
                && dynamicCommand is PluginMultistateDynamicCommand multistateDynamicCommand
                && multistateDynamicCommand.TryGetCurrentStateName(actionString.ActionParameter, ref currentStateName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only dynamic commands are returned. When isCommand is false, or the plugin is unknown,
        /// the result is an empty array, never null.
        /// </summary>
        public PluginDynamicAction[] GetDynamicActions(string pluginName, bool isCommand)
        {
            var plugin = GetPlugin(pluginName);

            if (plugin == null)
            {
                return Array.Empty<PluginDynamicAction>();
            }

            if (isCommand)
            {
                return plugin.DynamicCommands.GetActions().ToArray();
            }

            return Array.Empty<PluginDynamicAction>();
        }

        /// <summary>
        /// Returns a fresh array of the plugin's folder pages, or an empty array for an unknown
        /// plugin.
        /// </summary>
        public PluginCommandFolder[] GetCommandFolders(string pluginName)
        {
            var plugin = GetPlugin(pluginName);

            if (plugin != null)
            {
                return plugin.CommandFolders.GetPages().ToArray();
            }

            return new PluginCommandFolder[0];
        }

        /// <summary>
        /// Returns null both when the plugin is unknown and when it has no folder with that name.
        /// </summary>
        public PluginCommandFolder GetCommandFolder(string pluginName, string folderName)
        {
            PluginCommandFolder commandFolder = null;
            var plugin = GetPlugin(pluginName);

            if (plugin != null && plugin.CommandFolders.TryGetPage(folderName, ref commandFolder))
            {
                return commandFolder;
            }

            return null;
        }

        /// <summary>
        /// Dynamic folders come from the plugin wrapper, not the plugin, so the result is null when
        /// no wrapper exists for the name.
        /// </summary>
        public PluginWrapperDynamicFolders GetDynamicFolders(string pluginName)
        {
            if (!TryGetPluginWrapper(pluginName, out var pluginWrapper))
            {
                return null;
            }

            return pluginWrapper.DynamicFolders;
        }

        public PluginWrapperDynamicFolder GetDynamicFolder(string pluginName, string folderName)
        {
            if (!TryGetDynamicFolder(pluginName, folderName, out var dynamicFolder))
            {
                return null;
            }

            return dynamicFolder;
        }

        /// <summary>
        /// True only when the wrapper exists, the folder lookup succeeds and the folder found is
        /// not null. A successful lookup that yields null still returns false.
        /// </summary>
        public bool TryGetDynamicFolder(string pluginName, string folderName, out PluginWrapperDynamicFolder dynamicFolder)
        {
            dynamicFolder = null;

            if (!TryGetPluginWrapper(pluginName, out var pluginWrapper))
            {
                return false;
            }

            if (!pluginWrapper.DynamicFolders.TryGetFolder(folderName, out dynamicFolder))
            {
                return false;
            }

            return dynamicFolder != null;
        }

        /// <summary>
        /// Any failure, including an unknown plugin, is traced as a warning with the page name. The
        /// page is reset so that a false result always comes with a null page.
        /// </summary>
        public bool TryGetDynamicButtonPage(string pluginName, string pageName, out PluginDynamicButtonPage page)
        {
            page = null;
            var plugin = GetPlugin(pluginName);

            if (plugin != null && plugin.DynamicButtonPages.TryGetPage(pageName, ref page) && page != null)
            {
                return true;
            }

            Tracer.Warning(StringResources.GetString(53589) + pageName + StringResources.GetString(55078));
            page = null;
            return false;
        }

        /// <summary>
        /// Works like TryGetDynamicButtonPage, but reads the plugin's encoder pages and logs its
        /// own warning text.
        /// </summary>
        public bool TryGetDynamicEncoderPage(string pluginName, string pageName, out PluginDynamicEncoderPage page)
        {
            page = null;
            var plugin = GetPlugin(pluginName);

            if (plugin != null && plugin.DynamicEncoderPages.TryGetPage(pageName, ref page) && page != null)
            {
                return true;
            }

            Tracer.Warning(StringResources.GetString(55090) + pageName + StringResources.GetString(54871));
            page = null;
            return false;
        }

        /// <summary>
        /// LoadPluginColors runs first so that the user color maps are populated before the checks
        /// below read them.
        /// </summary>
        private void StartPluginColors()
        {
            LoadPluginColors();

            if (Helpers.IsZalbevanApplicationInstalled())
            {
                var defaultPluginName = StringResources.GetString(54793);

                // With no plugin colors file, the default plugin's user colors are seeded and
                // saved at once.
                if (!IoHelpers.FileExists(pluginColorsFilePath))
                {
                    foregroundColors[defaultPluginName] = uint.MaxValue;
                    textColors[defaultPluginName] = uint.MaxValue;
                    backgroundColors[defaultPluginName] = (uint)NumericConstants.azw(170);
                    SavePluginColors();
                }
                else if (foregroundColors.TryGetValue(defaultPluginName, out var userForegroundColor)
                    && userForegroundColor == uint.MaxValue
                    && backgroundColors.TryGetValue(defaultPluginName, out var userBackgroundColor)
                    && userBackgroundColor == (uint)NumericConstants.azw(170)
                    && !textColors.ContainsKey(defaultPluginName))
                {
                    textColors[defaultPluginName] = uint.MaxValue;
                    SavePluginColors();
                }
            }

            // Declared colors pass through BitmapColor.GetValidColor with the same fallbacks used
            // elsewhere: uint.MaxValue for foreground and text, azw(170) for background. The cache
            // is therefore filled with those defaults rather than invalid values.
            foreach (var plugin in Plugins)
            {
                var pluginName = plugin.Name;
                var foregroundColor = BitmapColor.GetValidColor(plugin.Info.ForegroundColor, uint.MaxValue);
                var backgroundColor = BitmapColor.GetValidColor(plugin.Info.BackgroundColor, (uint)NumericConstants.azw(170));
                var textColor = BitmapColor.GetValidColor(plugin.Info.TextColor, uint.MaxValue);

                pluginForegroundColors[pluginName] = foregroundColor;
                pluginTextColors[pluginName] = textColor;
                pluginBackgroundColors[pluginName] = backgroundColor;
            }

            // Subscribing after the initial fill means any plugin that loads or unloads later has
            // its cache entries dropped. Its colors are then re-read on demand.
            PluginLoaded += OnPluginColorsPluginLoaded;
            PluginUnloaded += OnPluginColorsPluginUnloaded;
        }

        private void StopPluginColors()
        {
            PluginLoaded -= OnPluginColorsPluginLoaded;
            PluginUnloaded -= OnPluginColorsPluginUnloaded;
        }

        /// <summary>
        /// Returns null and logs an error when the plugin does not exist. For a known plugin,
        /// missing declared colors fall back to the defaults, while missing user colors are
        /// reported as 0.
        /// </summary>
        public PluginColors GetPluginColors(string pluginName)
        {
            pluginName.CheckNullOrEmptyArgument(StringResources.GetString(52138));

            if (!PluginExists(pluginName))
            {
                Tracer.Error(StringResources.GetString(52155) + pluginName + StringResources.GetString(51928));
                return null;
            }

            uint color;

            return new PluginColors
            {
                PluginName = pluginName,
                PluginForegroundColor = pluginForegroundColors.TryGetValue(pluginName, out color) ? color : uint.MaxValue,
                PluginTextColor = pluginTextColors.TryGetValue(pluginName, out color) ? color : uint.MaxValue,
                PluginBackgroundColor = pluginBackgroundColors.TryGetValue(pluginName, out color) ? color : (uint)NumericConstants.azw(170),
                UserForegroundColor = foregroundColors.TryGetValue(pluginName, out color) ? color : 0,
                UserTextColor = textColors.TryGetValue(pluginName, out color) ? color : 0,
                UserBackgroundColor = backgroundColors.TryGetValue(pluginName, out color) ? color : 0,
            };
        }

        /// <summary>
        /// Stores all three user colors for any non-empty name without checking that the plugin
        /// exists or that the colors are valid. It saves on every call and always returns true.
        /// </summary>
        public bool SetPluginColors(string pluginName, uint userForegroundColor, uint userTextColor, uint userBackgroundColor)
        {
            pluginName.CheckNullOrEmptyArgument(StringResources.GetString(51827));

            foregroundColors[pluginName] = userForegroundColor;
            textColors[pluginName] = userTextColor;
            backgroundColors[pluginName] = userBackgroundColor;

            SavePluginColors();
            return true;
        }

        public bool ResetPluginColors(string pluginName)
        {
            pluginName.CheckNullOrEmptyArgument(StringResources.GetString(51793));

            // The non-short-circuit | makes all three Remove calls run. For example, if only a
            // text color is stored, the results are false, true and false; the combined true
            // triggers one save. The method returns true even when nothing was removed.
            if (foregroundColors.Remove(pluginName) | textColors.Remove(pluginName) | backgroundColors.Remove(pluginName))
            {
                SavePluginColors();
            }

            return true;
        }

        /// <summary>
        /// The ActionString overloads of the color getters unwrap an adjustment used as a command
        /// to its inner action. They then look up colors by that inner plugin name; an invalid
        /// action string gives false and 0.
        /// </summary>
        public bool TryGetPluginForegroundColor(ActionString actionString, out uint color)
        {
            color = 0;

            if (!ActionStringExtensions.IsValid(actionString))
            {
                return false;
            }

            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                actionString = new ActionString(actionString.ActionParameter);
            }

            return TryGetPluginForegroundColor(actionString.PluginName, out color);
        }

        /// <summary>
        /// A stored user color is used only when BitmapColor.IsValid accepts it. Otherwise the
        /// cached declared color is used. On a cache miss for a known plugin, the raw Info color is
        /// read and cached even if invalid. The return value says whether the final color is valid.
        /// </summary>
        public bool TryGetPluginForegroundColor(string pluginName, out uint color)
        {
            if (foregroundColors.TryGetValueSafe(pluginName, out color) && BitmapColor.IsValid(color))
            {
                return true;
            }

            color = 0;

            if (!pluginForegroundColors.TryGetValueSafe(pluginName, out color) && TryGetPlugin(pluginName, out var plugin))
            {
                color = plugin.Info.ForegroundColor;
                pluginForegroundColors[pluginName] = color;
            }

            return BitmapColor.IsValid(color);
        }

        public bool TryGetPluginTextColor(ActionString actionString, out uint color)
        {
            color = 0;

            if (!ActionStringExtensions.IsValid(actionString))
            {
                return false;
            }

            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                actionString = new ActionString(actionString.ActionParameter);
            }

            return TryGetPluginTextColor(actionString.PluginName, out color);
        }

        /// <summary>
        /// Same lookup order as the foreground getter, using the text color maps and
        /// Info.TextColor.
        /// </summary>
        public bool TryGetPluginTextColor(string pluginName, out uint color)
        {
            if (textColors.TryGetValueSafe(pluginName, out color) && BitmapColor.IsValid(color))
            {
                return true;
            }

            color = 0;

            if (!pluginTextColors.TryGetValueSafe(pluginName, out color) && TryGetPlugin(pluginName, out var plugin))
            {
                color = plugin.Info.TextColor;
                pluginTextColors[pluginName] = color;
            }

            return BitmapColor.IsValid(color);
        }

        public bool TryGetPluginBackgroundColor(ActionString actionString, out uint color)
        {
            color = 0;

            if (!ActionStringExtensions.IsValid(actionString))
            {
                return false;
            }

            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                actionString = new ActionString(actionString.ActionParameter);
            }

            return TryGetPluginBackgroundColor(actionString.PluginName, out color);
        }

        /// <summary>
        /// Same lookup order as the foreground getter, using the background color maps and
        /// Info.BackgroundColor.
        /// </summary>
        public bool TryGetPluginBackgroundColor(string pluginName, out uint color)
        {
            if (backgroundColors.TryGetValueSafe(pluginName, out color) && BitmapColor.IsValid(color))
            {
                return true;
            }

            color = 0;

            if (!pluginBackgroundColors.TryGetValueSafe(pluginName, out color) && TryGetPlugin(pluginName, out var plugin))
            {
                color = plugin.Info.BackgroundColor;
                pluginBackgroundColors[pluginName] = color;
            }

            return BitmapColor.IsValid(color);
        }

        /// <summary>
        /// Each part falls back independently. If the foreground getter returns false because
        /// neither the user nor the declared color is valid, the foreground becomes uint.MaxValue,
        /// while a valid text or background color is still kept.
        /// </summary>
        public (uint foreground, uint text, uint background) GetAllPluginColors(string pluginName)
        {
            return (
                TryGetPluginForegroundColor(pluginName, out var foreground) ? foreground : uint.MaxValue,
                TryGetPluginTextColor(pluginName, out var text) ? text : uint.MaxValue,
                TryGetPluginBackgroundColor(pluginName, out var background) ? background : (uint)NumericConstants.azw(170));
        }

        /// <summary>
        /// Wraps the three resolved values from GetAllPluginColors, so the same fallbacks apply.
        /// </summary>
        public (BitmapColor foreground, BitmapColor text, BitmapColor background) GetAllPluginBitmapColors(string pluginName)
        {
            var colors = GetAllPluginColors(pluginName);
            return (new BitmapColor(colors.foreground), new BitmapColor(colors.text), new BitmapColor(colors.background));
        }

        /// <summary>
        /// A newly loaded plugin may declare different colors, so only its cached entries are
        /// dropped. The next getter call re-reads Info and caches the result again.
        /// </summary>
        private void OnPluginColorsPluginLoaded(object sender, PluginLoadedEventArgs e)
        {
            RemovePluginColors(e.PluginName);
        }

        private void OnPluginColorsPluginUnloaded(object sender, PluginUnloadedEventArgs e)
        {
            RemovePluginColors(e.PluginName);
        }

        /// <summary>
        /// Only the declared-color cache is cleared. User colors stay in their maps and nothing is
        /// saved, so a user's choice outlives unload and reload.
        /// </summary>
        private void RemovePluginColors(string pluginName)
        {
            pluginForegroundColors.Remove(pluginName);
            pluginTextColors.Remove(pluginName);
            pluginBackgroundColors.Remove(pluginName);
        }
    }
}
