/*
 * Builds and serves a plugin's dynamic folders, each wrapped in a PluginWrapperDynamicFolder. Load
 * finds the PluginDynamicFolder classes in the plugin assembly, initialises and loads each one,
 * and indexes every successful folder under three case-insensitive keys: folder name, command name
 * and adjustment name. It also registers each folder's command and adjustment actions with the
 * plugin. The other methods take an action string or action parameter, pick the folder from the
 * matching map, and hand the request to that folder. Changes the folders report through the
 * callbacks given to Init are raised again as this object's events.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    // Wraps Zalbevan.PluginDynamicFolder instances into a collection of PluginWrapperDynamicFolder instances.

    public class PluginWrapperDynamicFolders : PluginWrapperBase
    {
        /// <summary>
        /// The owning plugin supplies the assembly to scan, the name used for super-groups and
        /// actions, the log, and the action registry that Load adds to.
        /// </summary>
        private readonly Plugin _plugin;
        /// <summary>
        /// Primary index, keyed by each folder object's Name; Unload walks only this map, so every
        /// loaded folder must be in it.
        /// </summary>
        private readonly DictionaryNoCase<PluginWrapperDynamicFolder> _foldersByName = new DictionaryNoCase<PluginWrapperDynamicFolder>();
        /// <summary>
        /// Routes command, button and touch requests to a folder by its CommandName.
        /// </summary>
        private readonly DictionaryNoCase<PluginWrapperDynamicFolder> _foldersByCommandName = new DictionaryNoCase<PluginWrapperDynamicFolder>();
        /// <summary>
        /// Routes adjustment, encoder and adjustment-value requests to a folder by its
        /// AdjustmentName.
        /// </summary>
        private readonly DictionaryNoCase<PluginWrapperDynamicFolder> _foldersByAdjustmentName = new DictionaryNoCase<PluginWrapperDynamicFolder>();

        public event EventHandler<PluginDynamicFolderActionNamesChangedEventArgs> ActionNamesChanged;

        public event EventHandler<ActionImageChangedEventArgs> ActionImageChanged;

        public event EventHandler<AdjustmentValueChangedEventArgs> AdjustmentValueChanged;

        public PluginWrapperDynamicFolders(Plugin plugin)
        {
            plugin.CheckNullArgument(nameof(plugin));
            this._plugin = plugin;
        }

        /// <summary>
        /// Returns the live name map rather than a copy, so its contents change on the next Load or
        /// Unload.
        /// </summary>
        public IReadOnlyDictionary<String, PluginWrapperDynamicFolder> GetFolders() => this._foldersByName;

        public Boolean TryGetFolder(String folderName, out PluginWrapperDynamicFolder folder) => this._foldersByName.TryGetValueSafe(folderName, out folder);

        public Boolean TryGetFolderByCommandName(String folderName, out PluginWrapperDynamicFolder folder) => this._foldersByCommandName.TryGetValueSafe(folderName, out folder);

        public Boolean TryGetFolderByAdjustmentName(String folderName, out PluginWrapperDynamicFolder folder) => this._foldersByAdjustmentName.TryGetValueSafe(folderName, out folder);

        /// <summary>
        /// Enumerated lazily: one ApplicationAction per loaded folder, keyed by folder name, under
        /// the plugin's super-group; with no folders loaded it yields nothing.
        /// </summary>
        public IEnumerable<ApplicationAction> GetButtonActions()
        {
            foreach (var folder in this._foldersByName)
            {
                yield return new ApplicationAction(this._plugin.Name, AD_FOLDER_PREFIX, folder.Key, folder.Value.DisplayName, folder.Value.Description, folder.Value.GroupName, SuperGroups.GetSuperGroupName(this._plugin.Name), true);
            }
        }

        public virtual void Load()
        {
            // Clears the previous state first, so calling Load again replaces the folders instead
            // of adding a second copy of each key.
            this.Unload();

            foreach (var folderObject in this._plugin.Assembly.GetClassInstances<PluginDynamicFolder>())
            {
                var type = folderObject.GetType();
                Tracer.Verbose($"Loading dynamic folders of plugin [{this.GetType().Name}] from the folder object [{type.FullName}] ...");

                try
                {
                    var folder = new PluginWrapperDynamicFolder(folderObject);

                    // Init must run before Load because it wires up the change callbacks; a folder
                    // that fails either step is skipped without a log entry and is never indexed
                    // or registered.
                    if (!folder.Init(this._plugin, this.OnActionNamesChanged, this.OnActionImageChanged, this.OnAdjustmentValueChanged))
                    {
                        continue;
                    }

                    if (!folder.Load())
                    {
                        continue;
                    }

                    // The folder is indexed only after both steps succeed. Any exception from here
                    // down is caught below, so one bad folder does not stop the others from
                    // loading.
                    this._foldersByName.Add(folderObject.Name, folder);
                    this._foldersByCommandName.Add(folderObject.CommandName, folder);
                    this._foldersByAdjustmentName.Add(folderObject.AdjustmentName, folder);
                    // Each folder registers two actions: this one is a command (first argument
                    // true) under its CommandName, and the next is an adjustment (false) under its
                    // AdjustmentName, both with the folder's display and group names.
                    this._plugin.AddAction(new PluginAction(true, folderObject.CommandName, folderObject.DisplayName, "", folderObject.GroupName, true, false), true);
                    this._plugin.AddAction(new PluginAction(false, folderObject.AdjustmentName, folderObject.DisplayName, "", folderObject.GroupName, true, false), true);

                    this._plugin.Log.Verbose($"The loading of dynamic folders of plugin [{this.GetType().Name}] from the folder object [{type.FullName}] was completed.");
                }
                catch (Exception e)
                {
                    this._plugin.Log.Warning(e, $"Can't load dynamic folder [{folderObject?.Name}] ...");
                }
            }

            // The shared use-dynamic-folder command is registered only if at least one folder
            // loaded, and it is limited to devices that have a display.
            if (this._foldersByName.Count > 0)
            {
                this._plugin.AddAction(new PluginAction(true, USE_DYNAMIC_FOLDER_COMMAND_NAME, USE_DYNAMIC_FOLDER_DISPLAY_NAME, "", USE_DYNAMIC_FOLDERS_GROUP_NAME, true, false, null, SuperGroups.GetSuperGroupName(this._plugin.Name), DeviceHelpers.GetDevicesWithDisplay()), true);
            }
        }

        public virtual void Unload()
        {
            // Each folder is unloaded before the three maps are cleared; folders are reached
            // through the name map alone.
            foreach (var kv in this._foldersByName)
            {
                kv.Value.Unload();
            }

            this._foldersByName.Clear();
            this._foldersByCommandName.Clear();
            this._foldersByAdjustmentName.Clear();
        }

        /// <summary>
        /// The actionParameter here is a folder name; a name that is not found gives false with a
        /// null displayName.
        /// </summary>
        public Boolean TryGetButtonDisplayName(String actionParameter, PluginImageSize imageSize, out String displayName)
        {
            displayName = null;

            if (this.TryGetFolder(actionParameter, out var folder))
            {
                return folder.TryGetButtonDisplayName(imageSize, out displayName);
            }

            return false;
        }

        public Boolean TryGetButtonLibraryImage(String actionParameter, out LibraryImage libraryImage)
        {
            libraryImage = null;

            if (this.TryGetFolder(actionParameter, out var folder))
            {
                return folder.TryGetButtonLibraryImage(out libraryImage);
            }

            return false;
        }

        public Boolean TryGetButtonImage(String actionParameter, PluginImageSize imageSize, out BitmapImage image)
        {
            image = null;

            if (this.TryGetFolder(actionParameter, out var folder))
            {
                return folder.TryGetButtonImage(imageSize, out image);
            }

            return false;
        }

        /// <summary>
        /// Lookup runs in three steps. If the action is the use-dynamic-folder command, the
        /// parameter names the folder and only that folder is asked. Otherwise the command-name map
        /// is tried, and then the adjustment-name map.
        /// </summary>
        public Boolean TryGetActionDisplayName(ActionString actionString, PluginImageSize imageSize, out String displayName)
        {
            displayName = null;

            if (actionString.ActionName.EqualsNoCase(AD_USE_DYNAMIC_FOLDER_COMMAND))
            {
                if (this.TryGetFolder(actionString.ActionParameter, out var folder))
                {
                    return folder.TryGetButtonDisplayName(imageSize, out displayName);
                }

                return false;
            }

            // If a folder owns this command name but cannot supply a name, the code falls through
            // to the adjustment map rather than returning false; it then matches only if some
            // folder's AdjustmentName equals the same action name.
            if (this.TryGetFolderByCommandName(actionString.ActionName, out var folderByCommandName) && folderByCommandName.TryGetCommandDisplayName(actionString, imageSize, out displayName))
            {
                return true;
            }

            if (this.TryGetFolderByAdjustmentName(actionString.ActionName, out var folderByAdjustmentName))
            {
                // The adjustment result is returned as is, so false here ends the search.
                return folderByAdjustmentName.TryGetAdjustmentDisplayName(actionString, imageSize, out displayName);
            }

            return false;
        }

        public Boolean TryGetActionLibraryImage(ActionString actionString, out LibraryImage libraryImage)
        {
            libraryImage = null;

            // Same three-step order as TryGetActionDisplayName, but the first branch tests the
            // action name against AD_FOLDER_PREFIX, the prefix GetButtonActions uses, before
            // reading the parameter as a folder name.
            if (actionString.ActionName.EqualsNoCase(AD_FOLDER_PREFIX))
            {
                if (this.TryGetFolder(actionString.ActionParameter, out var folder))
                {
                    return folder.TryGetButtonLibraryImage(out libraryImage);
                }

                return false;
            }

            if (this.TryGetFolderByCommandName(actionString.ActionName, out var folderByCommandName) && folderByCommandName.TryGetCommandLibraryImage(actionString, out libraryImage))
            {
                return true;
            }

            if (this.TryGetFolderByAdjustmentName(actionString.ActionName, out var folderByAdjustmentName))
            {
                return folderByAdjustmentName.TryGetAdjustmentLibraryImage(actionString, out libraryImage);
            }

            return false;
        }

        public Boolean TryGetActionImage(ActionString actionString, PluginImageSize imageSize, out BitmapImage image)
        {
            image = null;

            // Image lookup follows the same order as TryGetActionDisplayName, with the same
            // fall-through from command to adjustment.
            if (actionString.ActionName.EqualsNoCase(AD_USE_DYNAMIC_FOLDER_COMMAND))
            {
                if (this.TryGetFolder(actionString.ActionParameter, out var folder))
                {
                    return folder.TryGetButtonImage(imageSize, out image);
                }

                return false;
            }

            if (this.TryGetFolderByCommandName(actionString.ActionName, out var folderByCommandName) && folderByCommandName.TryGetCommandImage(actionString, imageSize, out image))
            {
                return true;
            }

            if (this.TryGetFolderByAdjustmentName(actionString.ActionName, out var folderByAdjustmentName))
            {
                return folderByAdjustmentName.TryGetAdjustmentImage(actionString, imageSize, out image);
            }

            return false;
        }

        /// <summary>
        /// Adjustment values are looked up only by adjustment name; the action parameter is passed
        /// on to the folder unchanged.
        /// </summary>
        public Boolean TryGetAdjustmentValue(ActionString actionString, out PluginAdjustmentValue adjustmentValue)
        {
            adjustmentValue = null;

            if (this.TryGetFolderByAdjustmentName(actionString.ActionName, out var folder))
            {
                return folder.TryGetAdjustmentValue(actionString.ActionParameter, out adjustmentValue);
            }

            return false;
        }

        /// <summary>
        /// Commands, button events and touch events go through the command-name map, while
        /// adjustments and encoder events go through the adjustment-name map. An unknown action
        /// name gives false and nothing is called.
        /// </summary>
        public Boolean TryRunCommand(ActionString actionString)
        {
            if (this.TryGetFolderByCommandName(actionString.ActionName, out var folder))
            {
                return folder.TryRunCommand(actionString.ActionParameter);
            }

            return false;
        }

        /// <summary>
        /// diff is passed on to the folder unchanged; its sign and size are read only by the
        /// folder.
        /// </summary>
        public Boolean TryApplyAdjustment(ActionString actionString, Int32 diff)
        {
            if (this.TryGetFolderByAdjustmentName(actionString.ActionName, out var folder))
            {
                return folder.TryApplyAdjustment(actionString.ActionParameter, diff);
            }

            return false;
        }

        // Event handling

        public Boolean TryProcessButtonEvent(ActionString actionString, DeviceButtonEvent2 buttonEvent)
        {
            if (this.TryGetFolderByCommandName(actionString.ActionName, out var folder))
            {
                return folder.TryProcessButtonEvent(actionString.ActionParameter, buttonEvent);
            }

            return false;
        }

        public Boolean TryProcessEncoderEvent(ActionString actionString, DeviceEncoderEvent encoderEvent)
        {
            if (this.TryGetFolderByAdjustmentName(actionString.ActionName, out var folder))
            {
                return folder.TryProcessEncoderEvent(actionString.ActionParameter, encoderEvent);
            }

            return false;
        }

        public Boolean TryProcessTouchEvent(ActionString actionString, DeviceTouchEvent touchEvent)
        {
            if (this.TryGetFolderByCommandName(actionString.ActionName, out var folder))
            {
                return folder.TryProcessTouchEvent(actionString.ActionParameter, touchEvent);
            }

            return false;
        }

        // Private methods

        private void OnActionNamesChanged(String folderName, String paramName, DeviceControlType controlType)
        {
            // Notify even about empty string containing action names, it means the content is cleared.
            // The event is processed for a plugin wrapper instance and was triggered by an instance of PluginWrapperDyanmicFolder
            // The name of the folder is the content of the [ActionParameter] and this is the way how it gets passed to the plugin wrapper instance
            this.ActionNamesChanged?.BeginInvoke(this, new PluginDynamicFolderActionNamesChangedEventArgs(folderName, paramName, controlType));
        }

        /// <summary>
        /// Passed to each folder's Init. The fourth event argument comes from String.IsNullOrEmpty,
        /// so a null image and an empty image both count as cleared.
        /// </summary>
        private void OnActionImageChanged(String actionName, String actionParam, String actionImage)
        {
            // Notify even about empty string containing image, it means the content is cleared.
            // The event is processed for a plugin wrapper instance and was triggered by an instance of PluginWrapperDyanmicFolder
            // The name of the folder is the content of the [ActionParameter] and this is the way how it gets passed to the plugin wrapper instance
            this.ActionImageChanged?.BeginInvoke(this, new ActionImageChangedEventArgs(actionName, actionParam, actionImage, String.IsNullOrEmpty(actionImage)));
        }

        /// <summary>
        /// Also passed to Init. A null or empty value sets the cleared flag, and the last event
        /// argument is always null here.
        /// </summary>
        private void OnAdjustmentValueChanged(String actionName, String actionParam, String adjustmentValue)
        {
            // Notify even about empty string containing output value, it means the content is cleared.
            // The event is processed for a plugin wrapper instance and was triggered by an instance of PluginWrapperDyanmicFolder
            // The name of the folder is the content of the [ActionParameter] and this is the way how it gets passed to the plugin wrapper instance
            this.AdjustmentValueChanged?.BeginInvoke(this, new AdjustmentValueChangedEventArgs(actionName, actionParam, adjustmentValue, String.IsNullOrEmpty(adjustmentValue), null));
        }
    }
}
