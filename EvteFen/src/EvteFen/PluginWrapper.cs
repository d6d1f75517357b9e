/*
 * Wraps one plugin so the host reaches its dynamic folders only through this object. Commands and
 * adjustments are not run directly: the public Try methods check that a folder owns the action
 * name, then put it on a per-plugin queue. Each queue is built with a callback that drains it into
 * the folders. Events raised by the folders are re-raised with this wrapper as sender. Load
 * subscribes to those events after the folders load, and Unload stops both queues before
 * unsubscribing and unloading the folders.
 */
namespace EvteFen;

using System;

public class PluginWrapper
{
    private readonly Plugin _plugin;
    private readonly PluginSettings _pluginSettings;
    private readonly PluginWrapperDynamicFolders _dynamicFolders;

    /// <summary>
    /// Built with the plugin's name, a drain callback and the plugin's maximum queue size; the
    /// adjustment queue also takes a minimum lag.
    /// </summary>
    private readonly PluginCommandQueue _commandQueue;
    private readonly PluginAdjustmentQueue _adjustmentQueue;

    public Plugin Plugin => this._plugin;

    public PluginSettings PluginSettings => this._pluginSettings;

    public PluginWrapperDynamicFolders DynamicFolders => this._dynamicFolders;

    public event EventHandler<PluginDynamicFolderActionNamesChangedEventArgs> ActionNamesChanged;

    public event EventHandler<ActionImageChangedEventArgs> ActionImageChanged;

    public event EventHandler<AdjustmentValueChangedEventArgs> AdjustmentValueChanged;

    public PluginWrapper(Plugin plugin)
    {
        this._plugin = plugin;
        this._commandQueue = new PluginCommandQueue(this.Plugin.Name, this.ProcessCommandQueue, this.Plugin.MaxCommandQueueSize);
        this._adjustmentQueue = new PluginAdjustmentQueue(this.Plugin.Name, this.ProcessAdjustmentQueue, this.Plugin.MaxAdjustmentQueueSize, this.Plugin.MinAdjustmentQueueLag);
        this._pluginSettings = new PluginSettings(this.Plugin.Name);
        this._dynamicFolders = new PluginWrapperDynamicFolders(this.Plugin);
    }

    public Boolean Load()
    {
        // Settings load first, then the folders.
        this.PluginSettings.Load();

        this.DynamicFolders.Load();
        // Subscribing only after the folders have loaded means any change they raise while loading
        // is not forwarded.
        this.DynamicFolders.ActionNamesChanged += this.OnActionNamesChanged;
        this.DynamicFolders.ActionImageChanged += this.OnActionImageChanged;
        this.DynamicFolders.AdjustmentValueChanged += this.OnAdjustmentValueChanged;

        return true;
    }

    public Boolean Unload()
    {
        // Both queues stop before the folders unload, so no queued command or adjustment is run
        // against folders being torn down.
        this._commandQueue.Stop();
        this._adjustmentQueue.Stop();

        // Handlers are removed before the folders unload, so nothing raised during teardown
        // reaches subscribers.
        this.DynamicFolders.AdjustmentValueChanged -= this.OnAdjustmentValueChanged;
        this.DynamicFolders.ActionNamesChanged -= this.OnActionNamesChanged;
        this.DynamicFolders.ActionImageChanged -= this.OnActionImageChanged;
        this.DynamicFolders.Unload();

        return true;
    }

    private void OnActionNamesChanged(Object sender, PluginDynamicFolderActionNamesChangedEventArgs e)
    {
        // The handler is copied to a local first so that an unsubscribe from another thread
        // between the null check and the call cannot leave a null to invoke.
        var handler = this.ActionNamesChanged;
        if (handler != null)
        {
            // The original sender is replaced with this wrapper.
            Helpers.BeginInvoke(handler, this, e);
        }
    }

    private void OnActionImageChanged(Object sender, ActionImageChangedEventArgs e)
    {
        var handler = this.ActionImageChanged;
        if (handler != null)
        {
            Helpers.BeginInvoke(handler, this, e);
        }
    }

    private void OnAdjustmentValueChanged(Object sender, AdjustmentValueChangedEventArgs e)
    {
        var handler = this.AdjustmentValueChanged;
        if (handler != null)
        {
            Helpers.BeginInvoke(handler, this, e);
        }
    }

    public Boolean TryGetAdjustmentValue(ActionString actionString, out PluginAdjustmentValue adjustmentValue)
    {
        return this.DynamicFolders.TryGetAdjustmentValue(actionString, out adjustmentValue);
    }

    public Boolean TryRunCommand(ActionString actionString, ActionEditorActionParameters actionParameters)
    {
        // Returns false only when no folder claims the command name, so callers can try another
        // handler.
        if (!this.DynamicFolders.TryGetFolderByCommandName(actionString.ActionName, out _))
        {
            return false;
        }

        // True here means queued, not run; the queue later calls ProcessCommandQueue.
        this._commandQueue.Enqueue(actionString, actionParameters);

        return true;
    }

    private void ProcessCommandQueue()
    {
        // Drains every pending entry in one call, and the result of each run is discarded. Only
        // the action string comes back out, so the parameters given to Enqueue are not passed on
        // to the folder.
        while (this._commandQueue.TryDequeue(out var actionString))
        {
            this.DynamicFolders.TryRunCommand(actionString);
        }
    }

    public Boolean TryApplyAdjustment(ActionString actionString, ActionEditorActionParameters actionParameters, Int32 diff)
    {
        if (!this.DynamicFolders.TryGetFolderByAdjustmentName(actionString.ActionName, out _))
        {
            return false;
        }

        // Each entry carries a diff, which the drain passes to the folders with its action string.
        this._adjustmentQueue.EnqueueOrUpdate(actionString, actionParameters, diff);

        return true;
    }

    private void ProcessAdjustmentQueue()
    {
        while (this._adjustmentQueue.TryDequeue(out var actionString, out var diff))
        {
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
