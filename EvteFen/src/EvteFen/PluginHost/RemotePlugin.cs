/*
 * Adapts a plugin found in a directory to the Plugin base by sending every request through its own
 * PluginHostMessageHandler. LoadConfiguration asks the handler for plugin info and actions and
 * copies them into base properties. Load attaches the image-changed handler and Unload detaches
 * it. Commands, adjustments and parameter lookups are forwarded together with the plugin name.
 * Display names and images come from the shared RemoteActionInfoCache, which is filled on demand;
 * a per-key guard lets one thread fetch from the plugin while other callers wait briefly.
 */
namespace EvteFen.PluginHost;

using System;
using System.IO;
using System.Linq;
using System.Threading;

public sealed class RemotePlugin : Plugin
{
    /// <summary>
    /// One guard per cache key, present only while some thread is fetching that key; this
    /// dictionary is also the lock that makes the cache check and guard creation a single step.
    /// </summary>
    private readonly DictionaryNoCase<ManualResetEvent> _imageResetEvents = new DictionaryNoCase<ManualResetEvent>();

    private Boolean _hasNoApplication;
    private Boolean _usesApplicationApiOnly;

    public RemotePlugin(String directoryPath)
    {
        // Name starts as the directory's last path segment and is replaced by the plugin-reported
        // name in LoadConfiguration.
        this.Name = Path.GetFileName(directoryPath);
        this.DirectoryPath = directoryPath;

        Tracer.Trace($"Creating remote plugin \"{this.Name}\" at: {this.DirectoryPath}");
        this.MessageHandler = new PluginHostMessageHandler(this);
    }

    public override Boolean HasNoApplication => this._hasNoApplication;

    public override Boolean UsesApplicationApiOnly => this._usesApplicationApiOnly;

    public override Boolean IsRemotePlugin => true;

    public String DirectoryPath { get; }

    public Int32 ProcessId { get; internal set; }

    public PluginHostMessageHandler MessageHandler { get; }

    protected override void LoadConfiguration()
    {
        // Exactly one info entry is required; a null result, an empty array or several entries all
        // throw.
        var pluginInfos = this.MessageHandler.GetPluginInfo();
        if (pluginInfos is null || pluginInfos.Length != 1)
        {
            throw new ZalbevanException($@"Plugin ""{this.Name}"" has not responded with the correct plugin info.");
        }

        var info = pluginInfos[0];
        Tracer.Trace($"Remote plugin \"{this.Name}\" at: {this.DirectoryPath}: found plugin \"{info.Name}\"");
        // Name is replaced before the actions are requested and before any cache key is built, so
        // those use the reported name rather than the folder name.
        this.Name = info.Name;
        this.Info.Name = info.Name;
        this.Info.DisplayName = info.DisplayName;
        this.Info.Description = info.Description;
        this.Info.Icon16x16 = BitmapImage.FromBase64String(info.Icon16x16);
        this.Info.Icon32x32 = BitmapImage.FromBase64String(info.Icon32x32);
        this.Info.Icon48x48 = BitmapImage.FromBase64String(info.Icon48x48);
        this.Info.Icon256x256 = BitmapImage.FromBase64String(info.Icon256x256);
        this.Info.Author = info.Author;
        this.Info.Homepage = info.Homepage;
        this.Info.Copyright = info.Copyright;
        this.Info.Version = info.Version;
        this.Modes = info.Modes.Select(a => a.ToPluginMode(this.Name)).ToArray();
        this.SupportedDevices = info.SupportedDevices;
        this._hasNoApplication = info.HasNoApplication;
        this._usesApplicationApiOnly = info.UsesApplicationApiOnly;

        this.AddActions(this.MessageHandler.GetPluginActions(this.Name).Select(a => a.ToPluginAction()), true);
    }

    public override void Load()
    {
        // Pairs with Unload, which removes this same handler.
        this.MessageHandler.PluginActionImageChanged += this.OnPluginActionImageChanged;
    }

    public override void Unload()
    {
        this.MessageHandler.PluginActionImageChanged -= this.OnPluginActionImageChanged;
    }

    protected override void LoadConfiguration2()
    {
    }

    public override PluginActionParameter[] GetActionParameterValues(String actionName)
    {
        var parameterList = this.MessageHandler.GetPluginActionParameters(this.Name, actionName);
        if (parameterList is null)
        {
            // A missing list comes back as null, not as an empty array.
            return null;
        }

        return parameterList.Select(a => a.ToPluginActionParameter()).ToArray();
    }

    public override void RunCommand(String actionName, String parameterName)
    {
        this.MessageHandler.RunCommand(this.Name, actionName, parameterName);
    }

    public override void ApplyAdjustment(String actionName, String parameterName, Int32 tickCount)
    {
        this.MessageHandler.ApplyAdjustment(this.Name, actionName, parameterName, tickCount);
    }

    protected override Boolean TryGetActionDisplayName(String actionName, String actionParameter, PluginImageSize imageSize, out String displayName)
    {
        // Succeeds only when an entry is found and its IconText is non-null.
        displayName = this.TryGetRemoteActionInfo(actionName, actionParameter, imageSize, out var actionInfoItem) ? actionInfoItem.IconText : null;
        return displayName != null;
    }

    protected override Boolean TryGetActionImage(String actionName, String actionParameter, PluginImageSize imageSize, out BitmapImage image)
    {
        // A found entry with a null Icon counts as failure, just like a missing entry.
        image = this.TryGetRemoteActionInfo(actionName, actionParameter, imageSize, out var actionInfoItem) && actionInfoItem.Icon != null ? BitmapImage.FromArray(actionInfoItem.Icon) : null;
        return image != null;
    }

    private void OnPluginActionImageChanged(Object sender, PluginActionImageChangedEventArgs e)
    {
        ActionString actionString = new ActionString(e.ActionName);

        // Drops the cache entry keyed by the received action string, so the next name or image
        // request fetches it again from the plugin.
        RemoteActionInfoCache.Instance.RemoveItem(e.ActionName);

        this.OnActionImageChanged(actionString.ActionName, actionString.ActionParameter, e.AffectsAllParameters);
    }

    /// <summary>
    /// Returns cached info, or fetches it once per key. The first caller for a missing key installs
    /// a guard and queries the plugin. Callers arriving during that fetch find the guard, wait for
    /// it, re-check the cache and return false on a timeout or a miss, without querying the plugin
    /// themselves.
    /// </summary>
    private Boolean TryGetRemoteActionInfo(String actionName, String actionParameter, PluginImageSize imageSize, out RemoteActionInfoItem actionInfoItem)
    {
        actionInfoItem = null;
        var cacheKey = ActionString.ToString(this.Name, actionName, actionParameter);

        // Stays null when this thread creates the guard, which sends it down the fetch path; a
        // non-null value means another thread is already fetching.
        ManualResetEvent resetEvent = null;
        lock (this._imageResetEvents)
        {
            // Check the cache.
            if (RemoteActionInfoCache.Instance.TryGetItem(cacheKey, out actionInfoItem))
            {
                // We already have it, all good.
                return true;
            }

            // Check the guard per requests.
            if (!this._imageResetEvents.TryGetValue(cacheKey, out resetEvent))
            {
                // The guard starts unsignaled, and resetEvent stays null for the thread that
                // creates it.
                this._imageResetEvents[cacheKey] = new ManualResetEvent(false);
            }
        }

        // If there is a guard generated, wait for the signal from the initial caller before checking the cache.
        if (resetEvent != null)
        {
            // The wait lasts at most 54 ms; if the fetch takes longer, waiters return false even
            // when it later succeeds.
            if (resetEvent.WaitOne(54) && RemoteActionInfoCache.Instance.TryGetItem(cacheKey, out actionInfoItem))
            {
                return true;
            }

            return false;
        }

        // The finally block removes the guard and releases waiters whether the fetch succeeds,
        // finds nothing or throws.
        try
        {
            // Get from the plugin.
            if (this.MessageHandler.TryGetActionInfo(this.Name, actionName, actionParameter, out actionInfoItem))
            {
                // Store in cache.
                RemoteActionInfoCache.Instance.AddItem(cacheKey, actionInfoItem);
                return true;
            }
        }
        finally
        {
            // Remove the guard for this key, when the requesting thread finishes.
            // For example if the call fails or there is none.
            lock (this._imageResetEvents)
            {
                if (this._imageResetEvents.TryGetValue(cacheKey, out resetEvent))
                {
                    // Removing the guard before Set means a later caller on a still-missing key
                    // starts a new fetch instead of finding a guard that is already set.
                    this._imageResetEvents.Remove(cacheKey);

                    // Signal other blocking threads to try get the actionInfoItem from the cache.
                    resetEvent.Set();
                }
            }
        }

        // Reached when the plugin returned no info; nothing is cached, so the next call tries
        // again.
        return false;
    }
}
