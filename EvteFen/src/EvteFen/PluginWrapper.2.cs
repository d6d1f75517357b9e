namespace EvteFen 
{
    using System;
    using System.IO;

    public class PluginWrapper
    {
        private String _defaultActionIcon;

        /// <summary>
        /// Gets the plugin.
        /// </summary>
        public Plugin Plugin { get; }

        /// <summary>
        /// Gets the plugin settings.
        /// </summary>
        public PluginSettings PluginSettings { get; }

        /// <summary>
        /// Gets the dynamic folders.
        /// </summary>
        public PluginWrapperDynamicFolders DynamicFolders { get; }
        
           
        /// <summary>
        /// Occurs when the action names in dynamic folders are changed.
        /// </summary>
        public event EventHandler<PluginDynamicFolderActionNamesChangedEventArgs> ActionNamesChanged;

        /// <summary>
        /// Occurs when the action image in dynamic folders are changed.
        /// </summary>
        public event EventHandler<ActionImageChangedEventArgs> ActionImageChanged;

        /// <summary>
        /// Occurs when the adjustment value is changed.
        /// </summary>
        public event EventHandler<AdjustmentValueChangedEventArgs> AdjustmentValueChanged;

        private readonly PluginCommandQueue _pluginCommandQueue;

        private readonly PluginAdjustmentQueue _pluginAdjustmentQueue;

        /// <summary>
        /// Queues are created before settings and folders so that their processing callbacks exist
        /// as soon as the wrapper does.
        /// </summary>
        public PluginWrapper(Plugin plugin)
        {
            this.Plugin = plugin;

            // Initialize the plugin command queue
            this._pluginCommandQueue = new PluginCommandQueue(this.Plugin.Name, this.ProcessCommandQueue, this.Plugin.MaxCommandQueueSize);

            // Initialize the plugin adjustment queue
            this._pluginAdjustmentQueue = new PluginAdjustmentQueue(this.Plugin.Name, this.ProcessAdjustmentQueue, this.Plugin.MaxAdjustmentQueueSize, this.Plugin.MinAdjustmentQueueLag);

            // Construction only builds the settings object; the file is not read until Load is
            // called.
            this.PluginSettings = new PluginSettings(this.Plugin.Name);

            this.DynamicFolders = new PluginWrapperDynamicFolders(this.Plugin);

        }

        /// <summary>
        /// Load and initialize the plugin.
        /// </summary>
        /// <returns>true on success, otherwise false.</returns>
        public Boolean Load()
        {
            // Settings are loaded before the dynamic folders, so folder loading can already see
            // the stored settings.
            this.PluginSettings.Load();
            this.DynamicFolders.Load();
            // Handlers are attached only after the folders have loaded, so changes raised while
            // loading are not forwarded.
            this.DynamicFolders.ActionNamesChanged += this.OnActionNamesChanged;
            this.DynamicFolders.ActionImageChanged += this.OnActionImageChanged;
            this.DynamicFolders.AdjustmentValueChanged += this.OnAdjustmentValueChanged;

            // Read the plugin's default image file
            if (!String.IsNullOrEmpty(this.Plugin.PluginPackage.PluginMetadataDirectoryPath))
            {
                // The default icon is optional: a missing, unreadable or unparsable icon.txt
                // leaves the icon null without failing Load.
                var iconFileName = Path.Combine(this.Plugin.PluginPackage.PluginMetadataDirectoryPath, "icon.txt");
                if (IoHelpers.FileExists(iconFileName) && IoHelpers.TryReadTextFile(iconFileName, out var contents) && ActionIcon.TryParse(contents, out _))
                {
                    // The raw text is kept and parsed again on each GetDefaultActionIcon call, so
                    // every caller gets its own parsed instance.
                    this._defaultActionIcon = contents;
                }
            }
            
            // Load never reports failure; exceptions from settings or folder loading propagate to
            // the caller instead.
            return true;
        }

        /// <summary>
        /// Unload the plugin.
        /// </summary>
        /// <returns>true on success, otherwise false.</returns>
        public Boolean Unload()
        {
            // Stop the processing of any pending commands or adjustments
            this._pluginCommandQueue.Stop();
            // Both queues are stopped before the handlers are detached and the folders unloaded,
            // so no queued work runs against unloaded folders.
            this._pluginAdjustmentQueue.Stop();

            // Handlers are detached in the reverse order of Load.
            this.DynamicFolders.AdjustmentValueChanged -= this.OnAdjustmentValueChanged;
            this.DynamicFolders.ActionImageChanged -= this.OnActionImageChanged;
            this.DynamicFolders.ActionNamesChanged -= this.OnActionNamesChanged;
            this.DynamicFolders.Unload();
            return true;
        }

        /// <summary>
        /// Get default action icon for given action.
        /// </summary>
        /// <returns>The default action icon, or <c>null</c> if not known.</returns>
        public ActionIcon GetDefaultActionIcon() => String.IsNullOrEmpty(this._defaultActionIcon) || !ActionIcon.TryParse(this._defaultActionIcon, out var result) ? null : result;

        /// <summary>
        /// Called when the action names are changed by the dynamic folders.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnActionNamesChanged(Object sender, PluginDynamicFolderActionNamesChangedEventArgs e)
        {
            // Forward the event to our host
            this.ActionNamesChanged?.BeginInvoke(this, e);
        }

        /// <summary>
        /// Called when the action image is changed by the dynamic folders.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnActionImageChanged(Object sender, ActionImageChangedEventArgs e)
        {
            // Forward the event to our host
            this.ActionImageChanged?.BeginInvoke(this, e);
        }

        /// <summary>
        /// Called when the adjustment value is changed by the dynamic folders.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnAdjustmentValueChanged(Object sender, AdjustmentValueChangedEventArgs e)
        {
            // Forward the event to our host
            this.AdjustmentValueChanged?.BeginInvoke(this, e);
        }

        /// <summary>
        /// Button, encoder, touch and adjustment lookups go straight to the folders on the caller's
        /// thread, unlike commands and adjustments.
        /// </summary>
        public Boolean TryGetAdjustmentValue(ActionString actionString, out PluginAdjustmentValue adjustmentValue)
        {
            return this.DynamicFolders.TryGetAdjustmentValue(actionString, out adjustmentValue);
        }

        /// <summary>
        /// Execute a command.
        /// </summary>
        public Boolean TryRunCommand(ActionString actionString, ActionEditorActionParameters actionParameters)
        {
            // Verify that this is a plugin command
            if (!this.DynamicFolders.TryGetFolderByCommandName(actionString.ActionName, out var dynamicFolder))
            {
                // Commands that belong to none of this plugin's folders are refused here, so the
                // caller can offer them elsewhere.
                return false;
            }

            // Queue the actionString, which will later be removed for processing by the command thread
            this._pluginCommandQueue.Enqueue(actionString, actionParameters);
            // True only means the command was queued; whether the plugin runs it successfully is
            // not reported back.
            return true;
        }

        /// <summary>
        /// Execute a command from the queue.
        /// </summary>
        private void ProcessCommandQueue()
        {
            // The queue's callback drains every pending command in one pass and stops as soon as
            // the queue is empty.
            var actionString = default(ActionString);
            while (true)
            {
                if (!this._pluginCommandQueue.TryDequeue(ref actionString))
                {
                    break;
                }

                // Execute the plugin command
                this.DynamicFolders.TryRunCommand(actionString);
            }
        }
        
        /// <summary>
        /// Apply an adjustment.
        /// </summary>
        public Boolean TryApplyAdjustment(ActionString actionString, ActionEditorActionParameters actionParameters, Int32 diff)
        {
            // Verify that this is a plugin adjustment
            if (!this.DynamicFolders.TryGetFolderByAdjustmentName(actionString.ActionName, out var dynamicFolder))
            {
                // Adjustments with no matching folder are refused and never queued.
                return false;
            }

            // Queue the adjustment, which will later be removed for processing by the adjustment thread
            this._pluginAdjustmentQueue.EnqueueOrUpdate(actionString, actionParameters, diff);
            // EnqueueOrUpdate lets repeated turns of the same adjustment be updated in the queue
            // instead of each adding a new entry.
            return true;
        }

        /// <summary>
        /// Process the next adjustment from the queue.
        /// </summary>
        private void ProcessAdjustmentQueue()
        {
            var actionString = default(ActionString);
            // The diff handed to the folder is whatever the queue returns for the entry, which may
            // be a combined value.
            var diff = default(Int32);
            while (true)
            {
                if (!this._pluginAdjustmentQueue.TryDequeue(ref actionString, ref diff))
                {
                    break;
                }

                // Apply the adjustment
                this.DynamicFolders.TryApplyAdjustment(actionString, diff);
            }
        }

        public Boolean TryProcessButtonEvent(ActionString actionString, DeviceButtonEvent2 buttonEvent)
        {
            return this.DynamicFolders.TryProcessButtonEvent(actionString, buttonEvent);
        }

        public Boolean TryProcessEncoderEvent(ActionString actionString, DeviceEncoderEvent encoderEvent)
        {
            return this.DynamicFolders.TryProcessEncoderEvent(actionString, encoderEvent);
        }

        public Boolean TryProcessTouchEvent(ActionString actionString, DeviceTouchEvent touchEvent)
        {
            return this.DynamicFolders.TryProcessTouchEvent(actionString, touchEvent);
        }
    }
}
