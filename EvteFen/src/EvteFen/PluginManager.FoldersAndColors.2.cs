/*
 * Loads a single plugin into the manager and answers lookups on loaded plugins: adjustment values,
 * current state names, dynamic actions, folders, pages and colours. InitializePlugin wraps the
 * plugin and runs two guarded load steps, the wrapper's Load and then the plugin's TryLoad.
 * Between them it layers metadata, icon files and default-action-icon colours onto plugin.Info and
 * normalises the supported devices. Colour handling uses two sets of per-name dictionaries: user
 * overrides (foregroundColors, textColors, backgroundColors), saved through SavePluginColors, and
 * plugin-supplied values cached by StartPluginColors. GetPluginColors merges both sets.
 * StartPluginColors subscribes to the load and unload events, and StopPluginColors removes those
 * subscriptions.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;

    using Newtonsoft.Json;

    public partial class PluginManager
    {
        #region Protected and Private Methods

        /// <summary>
        /// Returns false only when CanLoad refuses or the plugin's own TryLoad fails. If the
        /// wrapper's Load fails, the wrapper is not registered and its events are not hooked, but
        /// initialisation still continues.
        /// </summary>
        private bool InitializePlugin(String pluginDirectoryPath, PluginLibraryPackageMetadata metadata, PluginContext context)
        {
            var plugin = context.Plugin;
            plugin.IsUnloadable = context.IsUnloadable;

            if (!plugin.CanLoad())
            {
                context.Log.Warning("InitializePlugin() - Plugin can't be loaded");
                return false;
            }

            // Metadata is loaded through reflection before the localization engine is created,
            // because the engine reads the package's LocalizationDirectoryInfo.
            plugin.PluginPackage.InvokeMethod("LoadMetadata", pluginDirectoryPath);
            // Only native plugins hand over their assembly to the engine; every other plugin
            // passes null.
            var pluginLocalizationEngine = this.evteFen.LocalizationManager.CreatePluginLocalizationEngine(plugin.Name, plugin.PluginPackage.LocalizationDirectoryInfo, metadata.IsNativePlugin ? plugin.Assembly : null);
            new ReflectionClass<Plugin>(plugin).SetProperty(nameof(Plugin.LocalizationEngine), pluginLocalizationEngine);
            this.AttachPluginEvents(plugin);
            var pluginWrapper = new PluginWrapper(plugin);

            var isSystemPlugin = plugin is SystemPlugin;
            // While a debugger is attached, InfiniteTimeSpan.TotalMilliseconds is -1, so the cast
            // yields -1 and neither load step times out at a breakpoint. Otherwise LoadTimeoutMs
            // applies.
            var debugFreezeTimeoutMs = Helpers.IsDebuggerAttached() ? (int)System.Threading.Timeout.InfiniteTimeSpan.TotalMilliseconds : LoadTimeoutMs;
            // The wrapper is stored under the plugin name by indexer assignment, so a later plugin
            // with the same name replaces the earlier entry.
            if (TryExecuteLoad(pluginWrapper.Load, isSystemPlugin, debugFreezeTimeoutMs))
            {
                pluginWrapper.ActionNamesChanged += this.OnActionNamesChanged;
                pluginWrapper.ActionImageChanged += this.OnPluginActionImageChanged;
                pluginWrapper.AdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
                this.pluginWrappers[pluginWrapper.Plugin.Name] = pluginWrapper;
            }

            // A non-null metadata value wins, and a null one keeps the value the plugin set
            // itself. The three colours below are copied with no such fallback.
            plugin.Info.Author = metadata.Author ?? plugin.Info.Author;
            plugin.Info.Copyright = metadata.Copyright ?? plugin.Info.Copyright;
            plugin.Info.Description = metadata.Description ?? plugin.Info.Description;
            plugin.Info.DisplayName = metadata.DisplayName ?? plugin.Info.DisplayName;
            plugin.Info.Homepage = metadata.HomePageUrl ?? plugin.Info.Homepage;
            plugin.Info.Version = metadata.Version ?? plugin.Info.Version;
            plugin.Info.TextColor = metadata.TextColor;
            plugin.Info.BackgroundColor = metadata.BackgroundColor;
            plugin.Info.ForegroundColor = metadata.ForegroundColor;
            plugin.SetPropertyValue("KeyboardShortcuts", metadata.GetKeyboardShortcutSettings());
            var metadataInfo = new LibraryPackageInfo(metadata, isPackaged: false);

            // A missing file yields null, and File.Exists also returns false for a null path. In
            // both cases the ?? keeps the icon the plugin already had.
            BitmapImage GetBitmap(String path) => File.Exists(path) ? BitmapImage.FromFile(path) : null;
            plugin.Info.Icon16x16 = GetBitmap(metadataInfo.Icon16x16) ?? plugin.Info.Icon16x16;
            plugin.Info.Icon32x32 = GetBitmap(metadataInfo.Icon32x32) ?? plugin.Info.Icon32x32;
            plugin.Info.Icon48x48 = GetBitmap(metadataInfo.Icon48x48) ?? plugin.Info.Icon48x48;
            plugin.Info.Icon256x256 = GetBitmap(metadataInfo.Icon256x256) ?? plugin.Info.Icon256x256;

            // These assignments run after the metadata colours, so a default action icon overrides
            // them. The background is always overridden when the icon exists; foreground and text
            // are overridden only when the icon has an image item or a text item.
            var defaultActionIcon = pluginWrapper.GetDefaultActionIcon();
            if (defaultActionIcon != null)
            {
                plugin.Info.BackgroundColor = defaultActionIcon.BackgroundColor.ARGB;
                if (defaultActionIcon.TryGetImageItem(out var imageItem))
                {
                    plugin.Info.ForegroundColor = imageItem.ImageColor.ARGB;
                }

                if (defaultActionIcon.TryGetTextItem(out var textItem))
                {
                    plugin.Info.TextColor = textItem.TextColor.ARGB;
                }
            }

            // Only system plugins receive the manager and the native API, and they receive them
            // before TryLoad runs.
            if (plugin is SystemPlugin)
            {
                plugin.TryInvokeMethod("OnInitialized", this.evteFen, this.nativeApi);
            }

            plugin.SupportedDevices = metadata.GetSupportedDevices();
            this.FixSupportedDevicesList(plugin);

            // Times TryLoad alone, for the error and trace messages.
            var stopWatch = new TimeElapsed();
            // On failure the wrapper registered above stays in pluginWrappers, because this path
            // does not remove it.
            if (TryExecuteLoad(plugin.TryLoad, isSystemPlugin, debugFreezeTimeoutMs) == false)
            {
                context.Log.Error($"TryLoad() failed after {stopWatch.TotalMilliseconds} ms");
                return false;
            }
            Tracer.Trace($"TryLoad() finished after {stopWatch.TotalMilliseconds} ms");

            // Localizable strings are extracted only after TryLoad has succeeded.
            this.ExtractLocalizableStrings(plugin, pluginDirectoryPath);
            return true;
        }

        /// <summary>
        /// System plugins go through the overload without a timeout, and all other plugins are
        /// bounded by timeoutMs.
        /// </summary>
        private static Boolean TryExecuteLoad(Func<Boolean> loadFunc, Boolean isSystemPlugin, Int32 timeoutMs)
        {
            return isSystemPlugin ? Helpers.TryExecuteBooleanFunc(loadFunc) : Helpers.TryExecuteBooleanFunc(loadFunc, timeoutMs);
        }

        /// <summary>
        /// Normalises the device flags. None becomes every bit set. Any single bit from the
        /// ZalbevanCtDevices group expands to the whole group. Any ConsoleDevices bit expands to
        /// all ConsoleDevices plus ConsoleXLDevices. For example, a plugin declaring one console
        /// bit ends up supporting all console and console XL devices. The property is written only
        /// when the value changed.
        /// </summary>
        private void FixSupportedDevicesList(Plugin plugin)
        {
            var supportedDevices = plugin.SupportedDevices;
            switch (supportedDevices)
            {
                case DeviceType.None:
                    supportedDevices = (DeviceType)uint.MaxValue;
                    break;
                default:
                    if ((supportedDevices & DeviceType.ZalbevanCtDevices) != 0)
                    {
                        supportedDevices |= DeviceType.ZalbevanCtDevices;
                    }
                    if ((supportedDevices & DeviceType.ConsoleDevices) != 0)
                    {
                        supportedDevices |= DeviceType.ConsoleDevices;
                        supportedDevices |= DeviceType.ConsoleXLDevices;
                    }
                    break;
            }
            if (supportedDevices != plugin.SupportedDevices)
            {
                plugin.SupportedDevices = supportedDevices;
            }
        }

        /// <summary>
        /// Loads any secondary plugins that the new host makes available and logs the growth in
        /// PluginCount. For example, 12 plugins before and 15 after logs 3.
        /// </summary>
        private void OnRemotePluginHostInstalled(Object sender, RemotePluginHostInstalledEventArgs args)
        {
            Tracer.Trace($"RemotePluginHost {args.PluginRuntimeType} installed");

            var pluginsCount = this.PluginCount;
            this.LoadSecondaryPlugins();
            var pluginsCountDiff = this.PluginCount - pluginsCount;
            Tracer.Trace($"RemotePluginHost - {pluginsCountDiff} plugins have been loaded for {args.PluginRuntimeType}");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A null or unparsable name returns false with a null value. For an adjustment used as a
        /// command, the parameter holds the adjustment's own action string, so it is parsed again.
        /// </summary>
        public Boolean TryGetPluginAdjustmentValue(String actionName, out PluginAdjustmentValue adjustmentValue)
        {
            adjustmentValue = null;
            if (actionName is null)
            {
                return false;
            }

            var actionString = new ActionString(actionName);
            if (!actionString.IsValid)
            {
                return false;
            }

            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                actionString = new ActionString(actionString.ActionParameter);
            }
            // The plugin's adjustment proxy is tried first, and the wrapper is asked only when
            // that lookup fails.
            if (this.TryGetPlugin(actionString.PluginName, out var plugin)
                && plugin.TryGetAdjustmentValueProxy(actionString.ActionName, actionString.ActionParameter, out adjustmentValue))
            {
                return true;
            }
            if (this.TryGetPluginWrapper(actionString.PluginName, out var pluginWrapper)
                && pluginWrapper.TryGetAdjustmentValue(actionString, out adjustmentValue))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resolution order: an explicit state in the action string is used first. For
        /// generic-plugin actions, and only when a profile is given, the device-mode or
        /// profile-action rules come next. Last comes the plugin's multistate dynamic command.
        /// </summary>
        public Boolean TryGetPluginActionCurrentStateName(ActionString actionString, ApplicationProfile applicationProfile, out String currentStateName)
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
                // Device-mode state reflects whether the profile's device type follows the active
                // application.
                if (actionString.ActionName.EqualsNoCase(ServiceStrings.PluginActionUseDeviceMode))
                {
                    currentStateName = this.evteFen.StateManager.GetFollowActiveApplicationMode(applicationProfile.DeviceType)
                                            ? ServiceStrings.DisplayNameSelected
                                            : ServiceStrings.DisplayNameNotSelected;
                    return true;
                }

                // A profile action is resolved through its template action, whose multistate
                // editor command is asked with the profile action's stored parameters. If any link
                // is missing, the code falls through to the dynamic-command lookup below.
                if (actionString.ActionName.EqualsNoCase(ServiceStrings.PluginActionUseProfileAction))
                {
                    if (applicationProfile.TryGetProfileAction(actionString.ActionParameter, out var profileAction))
                    {
                        var templateActionString = new ActionString(profileAction.TemplateActionName);
                        if (this.TryGetPlugin(templateActionString, out var templatePlugin)
                             && templatePlugin.ActionEditorCommands.TryGetAction(templateActionString.ActionName, out var actionEditorCommand)
                             && actionEditorCommand is MultistateActionEditorCommand multistateActionEditorCommand
                             && multistateActionEditorCommand.TryGetCurrentStateName(profileAction.ActionParameters, out currentStateName))
                        {
                            return true;
                        }
                    }
                }
            }

            if (this.TryGetPlugin(actionString, out var plugin)
                && plugin.DynamicCommands.TryGetAction(actionString.ActionName, out var dynamicCommand)
                && dynamicCommand is PluginMultistateDynamicCommand multistateDynamicCommand
                && multistateDynamicCommand.TryGetCurrentStateName(actionString.ActionParameter, out currentStateName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adjustments (isCommand false) always get an empty array. An unknown plugin also gets an
        /// empty array, never null.
        /// </summary>
        public PluginDynamicAction[] GetDynamicActions(String pluginName, Boolean isCommand)
        {
            var plugin = this.GetPlugin(pluginName);
            if (plugin is null)
            {
                return Array.Empty<PluginDynamicAction>();
            }
            return isCommand
                ? plugin.DynamicCommands.GetActions().ToArray()
                : Array.Empty<PluginDynamicAction>();
        }

        /// <summary>
        /// An unknown plugin gives an empty array rather than null.
        /// </summary>
        public PluginCommandFolder[] GetCommandFolders(String pluginName)
        {
            var plugin = this.GetPlugin(pluginName);
            if (plugin != null)
            {
                return plugin.CommandFolders.GetPages().ToArray();
            }

            return new PluginCommandFolder[0];
        }

        /// <summary>
        /// Returns null when either the plugin or the folder is unknown.
        /// </summary>
        public PluginCommandFolder GetCommandFolder(String pluginName, String folderName)
        {
            var plugin = this.GetPlugin(pluginName);
            if (plugin != null && plugin.CommandFolders.TryGetPage(folderName, out var folder))
            {
                return folder;
            }
            return null;
        }

        /// <summary>
        /// Returns null when no wrapper is registered under the name, for example because the
        /// wrapper's Load failed.
        /// </summary>
        public PluginWrapperDynamicFolders GetDynamicFolders(String pluginName)
        {
            if (!this.TryGetPluginWrapper(pluginName, out var pluginWrapper))
            {
                return null;
            }
            return pluginWrapper.DynamicFolders;
        }

        public PluginWrapperDynamicFolder GetDynamicFolder(String pluginName, String folderName)
        {
            if (!this.TryGetDynamicFolder(pluginName, folderName, out var dynamicFolder))
            {
                return null;
            }
            return dynamicFolder;
        }

        /// <summary>
        /// Returns true only when a wrapper exists and it yields a non-null folder.
        /// </summary>
        public Boolean TryGetDynamicFolder(String pluginName, String folderName, out PluginWrapperDynamicFolder dynamicFolder)
        {
            dynamicFolder = null;
            if (this.TryGetPluginWrapper(pluginName, out var pluginWrapper) 
                && pluginWrapper.DynamicFolders.TryGetFolder(folderName, out dynamicFolder))
            {
                return dynamicFolder != null;
            }
            return false;
        }

        /// <summary>
        /// A missing plugin, a missing page and a null page are all logged as a warning and
        /// reported as false with page set to null.
        /// </summary>
        public Boolean TryGetDynamicButtonPage(String pluginName, String pageName, out PluginDynamicButtonPage page)
        {
            var plugin = this.GetPlugin(pluginName);
            if (plugin is null
                || !plugin.DynamicButtonPages.TryGetPage(pageName, out page)
                || page is null)
            {
                Tracer.Warning($"Plugin doesn't contain a dynamic button page named '{pageName}'.");
                page = null;
                return false;
            }
            return page != null;
        }

        /// <summary>
        /// Follows the same rules as the button page lookup, but for encoder pages.
        /// </summary>
        public Boolean TryGetDynamicEncoderPage(String pluginName, String pageName, out PluginDynamicEncoderPage page)
        {
            var plugin = this.GetPlugin(pluginName);
            if (plugin is null
                || !plugin.DynamicEncoderPages.TryGetPage(pageName, out page)
                || page is null)
            {
                Tracer.Warning($"Plugin doesn't contain a dynamic encoder page named '{pageName}'.");
                page = null;
                return false;
            }
            return page != null;
        }

        private void StartPluginColors()
        {
            // Saved user overrides are loaded first, so the checks below see what is already on
            // disk.
            this.LoadPluginColors();

            // On first run with no colours file, the Zalbevan plugin gets white foreground and text
            // and the default background as user overrides, and these are saved. An existing file
            // that already has those values but no text colour (written before text colours
            // existed) gets white text added.
            if (Helpers.IsZalbevanApplicationInstalled())
            {
                if (!IoHelpers.FileExists(this.colorsFilePath))
                {
                    this.foregroundColors[ServiceStrings.ZalbevanPluginName] = UInt32.MaxValue;
                    this.textColors[ServiceStrings.ZalbevanPluginName] = UInt32.MaxValue;
                    this.backgroundColors[ServiceStrings.ZalbevanPluginName] = (UInt32)ServiceStrings.BackgroundColorDefaultValue;
                    this.SavePluginColors();
                }
                else if (this.foregroundColors.TryGetValue(ServiceStrings.ZalbevanPluginName, out var foregroundColor)
                    && foregroundColor == UInt32.MaxValue
                    && this.backgroundColors.TryGetValue(ServiceStrings.ZalbevanPluginName, out var backgroundColor)
                    && backgroundColor == (UInt32)ServiceStrings.BackgroundColorDefaultValue
                    && !this.textColors.ContainsKey(ServiceStrings.ZalbevanPluginName))
                {
                    this.textColors[ServiceStrings.ZalbevanPluginName] = UInt32.MaxValue;
                    this.SavePluginColors();
                }
            }

            // Plugin-supplied colours are passed through GetValidColor, with UInt32.MaxValue
            // (0xFFFFFFFF) as the fallback for foreground and text and the default background
            // value as the fallback for background.
            foreach (var plugin in this.Plugins)
            {
                var pluginName = plugin.Name;
                var foregroundColor = BitmapColor.GetValidColor(plugin.Info.ForegroundColor, UInt32.MaxValue);
                var textColor = BitmapColor.GetValidColor(plugin.Info.TextColor, UInt32.MaxValue);
                var backgroundColor = BitmapColor.GetValidColor(plugin.Info.BackgroundColor, ServiceStrings.BackgroundColorDefaultValue);
                this.foregroundColorCache[pluginName] = foregroundColor;
                this.pluginTextColors[pluginName] = textColor;
                this.backgroundColorCache[pluginName] = backgroundColor;
            }

            // Subscribed after the cache is filled, so plugins loaded or unloaded afterwards are
            // handled by these handlers.
            this.PluginLoaded += this.OnPluginColorsPluginLoaded;
            this.PluginUnloaded += this.OnPluginColorsPluginUnloaded;
        }

        /// <summary>
        /// Only detaches the event handlers; the caches and user overrides are left in place.
        /// </summary>
        private void StopPluginColors()
        {
            this.PluginLoaded -= this.OnPluginColorsPluginLoaded;
            this.PluginUnloaded -= this.OnPluginColorsPluginUnloaded;
        }

        /// <summary>
        /// A null or empty name is rejected by CheckNullOrEmptyArgument, and an unknown plugin
        /// gives null. Plugin-side colours fall back to UInt32.MaxValue, or to the default
        /// background value for background, when not cached. User colours are 0 when no override is
        /// stored.
        /// </summary>
        public PluginColors GetPluginColors(String pluginName)
        {
            pluginName.CheckNullOrEmptyArgument(nameof(pluginName));
            if (!this.PluginExists(pluginName))
            {
                Tracer.Error($"TryGetPluginColors == FALSE : {pluginName}");
                return null;
            }
            return new PluginColors
            {
                PluginName = pluginName,
                PluginForegroundColor = this.foregroundColorCache.TryGetValue(pluginName, out var pluginForegroundColor) ? pluginForegroundColor : UInt32.MaxValue,
                PluginTextColor = this.pluginTextColors.TryGetValue(pluginName, out var pluginTextColor) ? pluginTextColor : UInt32.MaxValue,
                PluginBackgroundColor = this.backgroundColorCache.TryGetValue(pluginName, out var pluginBackgroundColor) ? pluginBackgroundColor : (UInt32)ServiceStrings.BackgroundColorDefaultValue,
                UserForegroundColor = this.foregroundColors.TryGetValue(pluginName, out var userForegroundColor) ? userForegroundColor : 0,
                UserTextColor = this.textColors.TryGetValue(pluginName, out var userTextColor) ? userTextColor : 0,
                UserBackgroundColor = this.backgroundColors.TryGetValue(pluginName, out var userBackgroundColor) ? userBackgroundColor : 0,
            };
        }

        /// <summary>
        /// Stores all three overrides and saves them without checking that the plugin exists, and
        /// always returns true. Passing 0 stores an entry of 0 rather than removing the override.
        /// </summary>
        public Boolean SetPluginColors(String pluginName, UInt32 userForegroundColor, UInt32 userTextColor, UInt32 userBackgroundColor)
        {
            pluginName.CheckNullOrEmptyArgument(nameof(pluginName));
            this.foregroundColors[pluginName] = userForegroundColor;
            this.textColors[pluginName] = userTextColor;
            this.backgroundColors[pluginName] = userBackgroundColor;
            this.SavePluginColors();
            return true;
        }

        /// <summary>
        /// The non-short-circuit | makes all three removals run even when an earlier one succeeds.
        /// The file is saved only if at least one entry was removed, and the method returns true
        /// either way.
        /// </summary>
        public Boolean ResetPluginColors(String pluginName)
        {
            pluginName.CheckNullOrEmptyArgument(nameof(pluginName));
            if (this.foregroundColors.Remove(pluginName)
                | this.textColors.Remove(pluginName)
                | this.backgroundColors.Remove(pluginName))
            {
                this.SavePluginColors();
            }
            return true;
        }

        /// <summary>
        /// An adjustment used as a command is unwrapped to its inner action string before the
        /// plugin name is taken, as in TryGetPluginAdjustmentValue.
        /// </summary>
        public Boolean TryGetPluginForegroundColor(ActionString actionString, out UInt32 color)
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
            return this.TryGetPluginForegroundColor(actionString.PluginName, out color);
        }

        #endregion
    }
}
