/*
 * Exposes a plugin's dynamic folders to the host by keeping each loaded PluginWrapperDynamicFolder
 * in three lookup tables, keyed by folder name, command name and adjustment name. Load discovers
 * folder classes in the plugin assembly, registers each one that initializes and loads, and adds
 * its host actions. Every query or event is routed by the action name to the matching folder
 * wrapper, which does the actual work. Change notifications from the folders come back through
 * three callbacks and are re-raised as this object's events. Load calls Unload first, so it can be
 * called again to rebuild the tables.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class PluginWrapperDynamicFolders : PluginWrapperBase
    {
        private readonly Plugin _plugin;
        /// <summary>
        /// The same wrapper object is stored under three keys, so all three tables must be filled
        /// and cleared together or lookups by one key would find folders the others miss.
        /// </summary>
        private readonly DictionaryNoCase<PluginWrapperDynamicFolder> _foldersByName = new DictionaryNoCase<PluginWrapperDynamicFolder>();
        private readonly DictionaryNoCase<PluginWrapperDynamicFolder> _foldersByCommandName = new DictionaryNoCase<PluginWrapperDynamicFolder>();
        private readonly DictionaryNoCase<PluginWrapperDynamicFolder> _foldersByAdjustmentName = new DictionaryNoCase<PluginWrapperDynamicFolder>();

        public event EventHandler<PluginDynamicFolderActionNamesChangedEventArgs> ActionNamesChanged;

        public event EventHandler<ActionImageChangedEventArgs> ActionImageChanged;

        public event EventHandler<AdjustmentValueChangedEventArgs> AdjustmentValueChanged;

        public PluginWrapperDynamicFolders(Plugin plugin)
        {
            plugin.CheckNullArgument(nameof(plugin));
            this._plugin = plugin;
        }

        public IReadOnlyDictionary<String, PluginWrapperDynamicFolder> GetFolders() => this._foldersByName;

        public Boolean TryGetFolder(String folderName, out PluginWrapperDynamicFolder folder) => this._foldersByName.TryGetValueSafe(folderName, out folder);

        public Boolean TryGetFolderByCommandName(String folderName, out PluginWrapperDynamicFolder folder) => this._foldersByCommandName.TryGetValueSafe(folderName, out folder);

        public Boolean TryGetFolderByAdjustmentName(String folderName, out PluginWrapperDynamicFolder folder) => this._foldersByAdjustmentName.TryGetValueSafe(folderName, out folder);

        /// <summary>
        /// Yields lazily, one button-folder action per registered folder, using the folder name as
        /// the parameter that later lookups resolve through TryGetFolder.
        /// </summary>
        public IEnumerable<ApplicationAction> GetButtonActions()
        {
            foreach (var folder in this._foldersByName)
            {
                yield return new ApplicationAction(this._plugin.Name, ApplicationActionType.DynamicFolder, folder.Key, folder.Value.DisplayName, folder.Value.Description, folder.Value.GroupName, SuperGroups.GetSuperGroupName(this._plugin.Name), true);
            }
        }

        public virtual void Load()
        {
            // Clearing first lets Load run again without stale entries or duplicate keys left over
            // from an earlier load.
            this.Unload();
            foreach (var folder in this._plugin.Assembly.GetClassInstances<PluginDynamicFolder>())
            {
                Tracer.Verbose($"{this.GetType().Name} - Load folder: '{folder.GetType().FullName}'");
                try
                {
                    var item = new PluginWrapperDynamicFolder(folder);
                    // A folder is registered only when both Init and Load return true; a false
                    // result simply skips it without a warning.
                    if (item.Init(this._plugin, this.OnActionNamesChanged, this.OnActionImageChanged, this.OnAdjustmentValueChanged) && item.Load())
                    {
                        // Adding under the three keys happens before the actions are published, so
                        // the host can resolve any action it receives back to this wrapper.
                        this._foldersByName.Add(folder.Name, item);
                        this._foldersByCommandName.Add(folder.CommandName, item);
                        this._foldersByAdjustmentName.Add(folder.AdjustmentName, item);
                        // Each folder publishes two actions under its own display name, one keyed
                        // by CommandName and one by AdjustmentName, which differ in the leading
                        // flag.
                        this._plugin.AddAction(new PluginAction(true, folder.CommandName, folder.DisplayName, "", folder.GroupName, true, false, null, null, DeviceType.All), true);
                        this._plugin.AddAction(new PluginAction(false, folder.AdjustmentName, folder.DisplayName, "", folder.GroupName, true, false, null, null, DeviceType.All), true);
                        this._plugin.Log.Verbose($"{nameof(this.GetType)}().{this.GetType().Name} - Folder '{folder.GetType().FullName}'");
                    }
                }
                catch (Exception ex)
                {
                    this._plugin.Log.Warning(ex, $"Failed to load folder '{folder?.Name}'");
                }
            }
            // The shared "Button folder" entry point is added only when at least one folder was
            // registered; with none, no such action appears.
            if (this._foldersByName.Count > 0)
            {
                this._plugin.AddAction(new PluginAction(true, "Button folder", "Open button folders", "", "Actions", true, false, null, SuperGroups.GetSuperGroupName(this._plugin.Name), DeviceHelpers.GetDevicesWithDisplay()), true);
            }
        }

        public virtual void Unload()
        {
            // Each folder is unloaded before the tables are cleared, since after clearing there is
            // no reference left to reach it.
            foreach (var folder in this._foldersByName)
            {
                folder.Value.Unload();
            }
            this._foldersByName.Clear();
            this._foldersByCommandName.Clear();
            this._foldersByAdjustmentName.Clear();
        }

        public Boolean TryGetButtonDisplayName(String actionParameter, PluginImageSize imageSize, out String displayName)
        {
            // Set first because the short-circuit skips the folder call when the lookup fails,
            // which would otherwise leave the out value unassigned.
            displayName = null;
            return this.TryGetFolder(actionParameter, out var folder) && folder.TryGetButtonDisplayName(imageSize, out displayName);
        }

        public Boolean TryGetButtonLibraryImage(String actionParameter, out LibraryImage libraryImage)
        {
            libraryImage = null;
            return this.TryGetFolder(actionParameter, out var folder) && folder.TryGetButtonLibraryImage(out libraryImage);
        }

        public Boolean TryGetButtonImage(String actionParameter, PluginImageSize imageSize, out BitmapImage image)
        {
            image = null;
            return this.TryGetFolder(actionParameter, out var folder) && folder.TryGetButtonImage(imageSize, out image);
        }

        public Boolean TryGetActionDisplayName(ActionString actionString, PluginImageSize imageSize, out String displayName)
        {
            displayName = null;
            // For "Button folder" the parameter names the folder; otherwise the action name is
            // tried as a command name and then as an adjustment name. Because && binds tighter
            // than ||, the adjustment lookup also runs when a command folder is found but returns
            // false, so a name registered in both tables falls through to the adjustment.
            return actionString.ActionName.EqualsNoCase("Button folder") ? this.TryGetFolder(actionString.ActionParameter, out var folder) && folder.TryGetButtonDisplayName(imageSize, out displayName) : this.TryGetFolderByCommandName(actionString.ActionName, out folder) && folder.TryGetCommandDisplayName(actionString, imageSize, out displayName) || this.TryGetFolderByAdjustmentName(actionString.ActionName, out folder) && folder.TryGetAdjustmentDisplayName(actionString, imageSize, out displayName);
        }

        public Boolean TryGetActionLibraryImage(ActionString actionString, out LibraryImage libraryImage)
        {
            libraryImage = null;
            // Resolved in the same order as the display name: button folder by parameter, then
            // command name, then adjustment name.
            return actionString.ActionName.EqualsNoCase("Button folder") ? this.TryGetFolder(actionString.ActionParameter, out var folder) && folder.TryGetButtonLibraryImage(out libraryImage) : this.TryGetFolderByCommandName(actionString.ActionName, out folder) && folder.TryGetCommandLibraryImage(actionString, out libraryImage) || this.TryGetFolderByAdjustmentName(actionString.ActionName, out folder) && folder.TryGetAdjustmentLibraryImage(actionString, out libraryImage);
        }

        public Boolean TryGetActionImage(ActionString actionString, PluginImageSize imageSize, out BitmapImage image)
        {
            image = null;
            // Same three-way routing as the display name and library image, passing the image size
            // only to the calls that need it.
            return actionString.ActionName.EqualsNoCase("Button folder") ? this.TryGetFolder(actionString.ActionParameter, out var folder) && folder.TryGetButtonImage(imageSize, out image) : this.TryGetFolderByCommandName(actionString.ActionName, out folder) && folder.TryGetCommandImage(actionString, imageSize, out image) || this.TryGetFolderByAdjustmentName(actionString.ActionName, out folder) && folder.TryGetAdjustmentImage(actionString, imageSize, out image);
        }

        public Boolean TryGetAdjustmentValue(ActionString actionString, out PluginAdjustmentValue adjustmentValue)
        {
            adjustmentValue = null;
            // Only the adjustment table is consulted; a command-only action name returns false
            // with a null value.
            return this.TryGetFolderByAdjustmentName(actionString.ActionName, out var folder) && folder.TryGetAdjustmentValue(actionString.ActionParameter, out adjustmentValue);
        }

        /// <summary>
        /// Commands, button presses and touches resolve through the command-name table, while
        /// adjustments and encoder turns use the adjustment-name table.
        /// </summary>
        public Boolean TryRunCommand(ActionString actionString) => this.TryGetFolderByCommandName(actionString.ActionName, out var folder) && folder.TryRunCommand(actionString.ActionParameter);

        public Boolean TryApplyAdjustment(ActionString actionString, Int32 diff)
        {
            return this.TryGetFolderByAdjustmentName(actionString.ActionName, out var folder) && folder.TryApplyAdjustment(actionString.ActionParameter, diff);
        }

        public Boolean TryProcessButtonEvent(ActionString actionString, DeviceButtonEvent2 buttonEvent)
        {
            return this.TryGetFolderByCommandName(actionString.ActionName, out var folder) && folder.TryProcessButtonEvent(actionString.ActionParameter, buttonEvent);
        }

        public Boolean TryProcessEncoderEvent(ActionString actionString, DeviceEncoderEvent encoderEvent)
        {
            return this.TryGetFolderByAdjustmentName(actionString.ActionName, out var folder) && folder.TryProcessEncoderEvent(actionString.ActionParameter, encoderEvent);
        }

        public Boolean TryProcessTouchEvent(ActionString actionString, DeviceTouchEvent touchEvent)
        {
            return this.TryGetFolderByCommandName(actionString.ActionName, out var folder) && folder.TryProcessTouchEvent(actionString.ActionParameter, touchEvent);
        }

        /// <summary>
        /// Raised only when a handler is attached, because of the null-conditional call.
        /// </summary>
        private void OnActionNamesChanged(String pluginName, String dynamicFolderName, DeviceControlType controlType) => this.ActionNamesChanged?.BeginInvoke(this, new PluginDynamicFolderActionNamesChangedEventArgs(pluginName, dynamicFolderName, controlType));

        /// <summary>
        /// The last argument is true when no action parameter is given, that is when actionParameter
        /// is null or empty: the image of every parameter changed.
        /// </summary>
        private void OnActionImageChanged(String pluginName, String actionName, String actionParameter) => this.ActionImageChanged?.BeginInvoke(this, new ActionImageChangedEventArgs(pluginName, actionName, actionParameter, String.IsNullOrEmpty(actionParameter)));

        /// <summary>
        /// As with image changes, a null or empty parameter sets the flag that marks every
        /// parameter of the action as changed; the last argument is passed as null.
        /// </summary>
        private void OnAdjustmentValueChanged(String pluginName, String actionName, String actionParameter) => this.AdjustmentValueChanged?.BeginInvoke(this, new AdjustmentValueChangedEventArgs(pluginName, actionName, actionParameter, String.IsNullOrEmpty(actionParameter), null));
    }
}
