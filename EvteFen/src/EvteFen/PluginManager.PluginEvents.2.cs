namespace EvteFen;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.Versioning;
using Newtonsoft.Json;

/// <summary>
/// Evtefen plugin manager
/// </summary>
public partial class PluginManager
{
    // Plugin management
    private readonly DictionaryNoCase<Plugin> plugins = new DictionaryNoCase<Plugin>();
    private readonly RemotePluginHostManager remoteHostManager = new RemotePluginHostManager();

    // Developer plugins
    private readonly StringDictionaryNoCase developerPluginLinks = new StringDictionaryNoCase();

    // Disabled plugins
    private readonly List<DisabledPlugin> disabledPlugins = new List<DisabledPlugin>();

    // Plugin events 
    public event EventHandler<PluginLoadedEventArgs> PluginLoaded
    {
        // Subscriptions go through the compare-and-swap helpers, so adding and removing handlers
        // from several threads never loses a handler.
        add => CombineEventHandler(ref this.pluginLoadedHandler, value);
        remove => RemoveEventHandler(ref this.pluginLoadedHandler, value);
    }

    public event EventHandler<PluginUnloadedEventArgs> PluginUnloaded
    {
        add => CombineEventHandler(ref this.pluginUnloadedHandler, value);
        remove => RemoveEventHandler(ref this.pluginUnloadedHandler, value);
    }

    public event EventHandler<PluginModeChangedEventArgs> PluginModeChanged
    {
        add => CombineEventHandler(ref this.pluginModeChangedHandler, value);
        remove => RemoveEventHandler(ref this.pluginModeChangedHandler, value);
    }

    // Event subscriber for plug-in events that should be accessed when the plug-in is not active
    readonly HiddenEventSubscriber hiddenEventSubscriber = new HiddenEventSubscriber();

    /// <summary>
    /// These maps are keyed by plugin name, ignoring case, and are concurrent so color lookups can
    /// run from any thread.
    /// </summary>
    private readonly ConcurrentDictionaryNoCase<UInt32> foregroundColorCache = new ConcurrentDictionaryNoCase<UInt32>();
    private readonly ConcurrentDictionaryNoCase<UInt32> pluginTextColors = new ConcurrentDictionaryNoCase<UInt32>();
    private readonly ConcurrentDictionaryNoCase<UInt32> backgroundColorCache = new ConcurrentDictionaryNoCase<UInt32>();
    private readonly ConcurrentDictionaryNoCase<UInt32> foregroundColors = new ConcurrentDictionaryNoCase<UInt32>();
    private readonly ConcurrentDictionaryNoCase<UInt32> textColors = new ConcurrentDictionaryNoCase<UInt32>();
    private readonly ConcurrentDictionaryNoCase<UInt32> backgroundColors = new ConcurrentDictionaryNoCase<UInt32>();

    // Plugin contexts
    private readonly DictionaryNoCase<PluginContext> pluginContexts = new DictionaryNoCase<PluginContext>();

    // Action editor sessions
    private readonly DictionaryNoCase<ActionEditorSession> actionEditorSessions = new DictionaryNoCase<ActionEditorSession>();

    // Plugin wrappers
    private readonly DictionaryNoCase<PluginWrapper> pluginWrappers = new DictionaryNoCase<PluginWrapper>();

    /// <summary>
    /// Gets the running and installed plugins.
    /// </summary>
    public IEnumerable<Plugin> Plugins => this.plugins.Values;

    /// <summary>
    /// Gets the number of running plugins.
    /// </summary>
    public Int32 PluginCount => this.plugins.Count;

    /// <summary>
    /// Gets the <see cref="EvteFen.PluginInstaller"/> instance.
    /// </summary>
    public PluginInstaller PluginInstaller => this.pluginInstaller;

    /// <summary>
    /// Gets the <see cref="EvteFen.RemotePluginMessageHandler"/> instance.
    /// </summary>
    public RemotePluginMessageHandler RemotePluginMessageHandler => this.remoteMessageHandler;

    public PluginManager(INativeApi nativeApi, EvteFen evteFen)
    {
        this.nativeApi = nativeApi;
        this.evteFen = evteFen;

        // The repeater is given the press callback at construction, so it must exist before any
        // device press can reach this manager.
        this.devicePressEventRepeater = new DevicePressEventRepeater(this.OnButtonPressRepeaterEvent);
        this.remoteMessageHandler = new RemotePluginMessageHandler(this.nativeApi, evteFen);
        this.pluginInstaller = new PluginInstaller(this.nativeApi, evteFen);
    }

    // Thread-safe handler subscription
    private static void CombineEventHandler<TEventArgs>(ref EventHandler<TEventArgs> handler, EventHandler<TEventArgs> value)
    {
        // Lock-free update: build the combined delegate from a snapshot and publish it only if no
        // other thread changed the field meanwhile. Delegates are immutable, so a lost race simply
        // retries with the newer value.
        var current = handler;
        EventHandler<TEventArgs> original;
        do
        {
            original = current;
            var combined = (EventHandler<TEventArgs>)Delegate.Combine(original, value);
            // CompareExchange returns the value it found; if that is not our snapshot, another
            // subscriber won the race and the loop repeats with that value.
            current = Interlocked.CompareExchange(ref handler, combined, original);
        }
        while (!ReferenceEquals(current, original));
    }

    // Thread-safe handler unsubscription
    private static void RemoveEventHandler<TEventArgs>(ref EventHandler<TEventArgs> handler, EventHandler<TEventArgs> value)
    {
        // Same compare-and-swap loop as subscription, so a concurrent add and remove cannot
        // overwrite each other's result.
        var current = handler;
        EventHandler<TEventArgs> original;
        do
        {
            original = current;
            // Delegate.Remove returns the list unchanged when the handler is not subscribed, and
            // null when the last handler is removed.
            var reduced = (EventHandler<TEventArgs>)Delegate.Remove(original, value);
            current = Interlocked.CompareExchange(ref handler, reduced, original);
        }
        while (!ReferenceEquals(current, original));
    }

    /// <summary>
    /// Returns false only when the action string is invalid or the plugin or action cannot be
    /// found; a missing image still gives a text-only template.
    /// </summary>
    public Boolean TryCreatePluginActionIconTemplate(ActionString actionString, String displayName, PluginImageSize pluginImageSize, out ActionIcon actionIconTemplate)
    {
        actionIconTemplate = null;
        if (!actionString.IsValid)
        {
            return false;
        }

        // Get the plugin and the action
        if (!this.TryGetPlugin(actionString.PluginName, out var plugin) 
            || !this.TryGetPluginAction(actionString, out var pluginAction))
        {
            return false;
        }

        // Use the original display name of the action
        if (String.IsNullOrEmpty(displayName))
        {
            // Display name fallback order: the caller's name, then the action's own display name,
            // then a name made from the action name. Whichever wins is then localized.
            displayName = this.GetPluginActionOriginalDisplayName(plugin, actionString, pluginImageSize);
        }
        // Use the action name as the default display name
        if (String.IsNullOrEmpty(displayName))
        {
            displayName = actionString.ActionName.MakeDisplayName();
        }
        // Localize the action name
        displayName = plugin.Localization.LocalizeDisplayName(displayName);

        // Get display image
        if (!this.TryGetPluginActionImage(actionString, pluginImageSize, out var image))
        {
            // Clear the image explicitly so CreateActionIcon picks the text-only icon type.
            image = null;
        }

        // Create an icon template
        actionIconTemplate = this.CreateActionIcon(actionString.PluginName, displayName, image);
        return true;
    }

    public ActionIcon CreateActionIcon(String pluginName, String text, BitmapImage image)
    {
        // The same plugin's colors are applied to background, text and image, so every icon of a
        // plugin shares one palette.
        var (colorImage, colorText, colorBackground) = this.evteFen.PluginManager.GetAllPluginColors(pluginName);

        // Create an action icon
        var actionIcon = ActionIcon.Create(image == null ? ActionIconType.Normal : ActionIconType.WithImage);

        // Set the background color
        actionIcon.BackgroundColor = new BitmapColor(colorBackground);

        // Set the text
        if (!String.IsNullOrEmpty(text))
        {
            actionIcon.SetText(text);
        }
        // The text color is set even without text, so text added later keeps the plugin color.
        actionIcon.SetTextColor(new BitmapColor(colorText));

        // Set the image
        if (image is not null)
        {
            actionIcon.SetImage(image);
        }
        // The image color is set even without an image, for the same reason as the text color.
        actionIcon.SetImageColor(new BitmapColor(colorImage));

        return actionIcon;
    }

    // Adds a plugin
    public Boolean AddPlugin(PluginContext pluginContext)
    {
        var plugin = pluginContext.Plugin;

        // Add the name
        if (this.PluginExists(plugin.Name))
        {
            // Names compare without regard to case, so a name differing only in case counts as a
            // duplicate and is rejected, not overwritten.
            Tracer.Error($"Plugin with name '{plugin.Name}' exists already!");
            return false;
        }

        // Add the plugin
        this.plugins[plugin.Name] = plugin;

        // Add the pluginContext
        this.pluginContexts[plugin.Name] = pluginContext;

        // Done
        return true;
    }

    // Enumerate plugins
    public IEnumerable<Plugin> EnumeratePlugins(String[] pluginNames)
    {
        // Names that are unknown are skipped silently; the result may be shorter than the input
        // and keeps its order.
        foreach (var pluginName in pluginNames)
        {
            if (this.plugins.TryGetValueSafe(pluginName, out var plugin))
            {
                yield return plugin;
            }
        }
    }

    // Returns the plugins that match the given device types
    public Plugin[] GetPlugins(DeviceType deviceTypes)
    {
        // Enumerate plugins
        return this.plugins.Values
            .Where(plugin => (deviceTypes & plugin.DeviceTypes) > 0)
            .SafeToArray() ?? Array.Empty<Plugin>();
    }
    
    /// <summary>
    /// Returns the plugins that can be added to the given device (through editor's Add dropdown)
    /// </summary>
    public Plugin[] GetAdditionalPlugins(DeviceType deviceType)
    {
        // Enumerate plugins
        return this.plugins.Values
            .Where(plugin => this.IsPluginSupportedByDevice(plugin, deviceType)
                                && !plugin.IsHiddenPlugin)
            .SafeToArray() ?? Array.Empty<Plugin>();
    }

    // Returns the additional plugin names
    public String[] GetAdditionalPluginNames(DeviceType deviceType) => this.GetAdditionalPlugins(deviceType).Select(plugin => plugin.Name).ToArray();

    // Returns true, if the plugin is supported by the given device
    public Boolean IsPluginSupportedByDevice(Plugin plugin, DeviceType deviceType)
    {
        // Check is the plugin compatible with the device
        if (plugin is null || (deviceType & plugin.DeviceTypes) == 0)
        {
            // A null plugin or one with no device type in common with the device is rejected
            // before any property is read.
            return false;
        }

        // Hidden plugins are not supported
        if (plugin.IsHiddenPlugin)
        {
            return false;
        }

        return true;
    }

    // On zalbevan language has changed
    private void OnLanguageChanged(Object sender, LanguageChangedEventArgs e)
    {
        // A language change scoped to one plugin is ignored here; only a global change
        // re-announces every plugin's status.
        if (!String.IsNullOrEmpty(e.PluginName))
        {
            return;
        }
        foreach (var plugin in this.Plugins)
        {
            var pluginStatus = plugin.PluginStatus;
            if (pluginStatus.Status == PluginStatus.Indeterminate)
            {
                // Plugins whose status is still indeterminate are not re-announced.
                continue;
            }
            this.pluginStatusChangedHandler?.Invoke(this, new PluginStatusChangedEventArgs(pluginStatus));
        }
    }

    // Is developer plugin
    public Boolean IsDeveloperPlugin(String pluginName) => this.developerPluginLinks.ContainsKeySafe(pluginName);

    // Register developer plugin, used by PluginInstaller
    public void AddDeveloperPlugin(String pluginName, String linkFilePath) => this.developerPluginLinks[pluginName] = linkFilePath;

    // Unregister developer plugin, used by PluginInstaller
    public Boolean RemoveDeveloperPlugin(String pluginName)
    {
        // Returns false when the plugin is not registered as a developer plugin, and then no file
        // is deleted.
        if (!this.developerPluginLinks.TryGetValueSafe(pluginName, out var linkFilePath))
        {
            return false;
        }

        // Remove the file link
        IoHelpers.DeleteFile(linkFilePath);

        // Remove the name of the plugin
        this.developerPluginLinks.Remove(pluginName);
        return true;
    }

    // Load developer plugin by linkFilePath
    private Boolean LoadDeveloperPlugin(String linkFilePath)
    {
        // Load the plugin
        if (!this.TryLoadPlugin(IoHelpers.ReadTextFile(linkFilePath)?.Trim(), true, out var plugin))
        {
            return false;
        }

        // Register as a developer plugin
        this.AddDeveloperPlugin(plugin.Name, linkFilePath);

        // Developer
        return true;
    }

    // Returns the plugin directory path
    private String GetDeveloperPluginDirectoryPath(String pluginName)
    {
        // Developer plugin
        if (this.TryGetDeveloperPluginLinkFilePath(pluginName, out var linkFilePath))
        {
            // Returns the path only when the directory named in the link file exists; a stale link
            // yields null.
            var developerPluginDirectoryPath = IoHelpers.ReadTextFile(linkFilePath)?.Trim();
            if (Directory.Exists(developerPluginDirectoryPath))
            {
                return developerPluginDirectoryPath;
            }
        }

        // Not a developer plugin
        return null;
    }

    private Boolean TryGetDeveloperPluginLinkFilePath(String pluginName, out String linkFilePath)
    {
        // Select developer link file path
        linkFilePath = Path.Combine(InstalledPlugins.DirectoryPath, pluginName + PluginConstants.DeveloperLinkFileExtension);
        if (File.Exists(linkFilePath))
        {
            return true;
        }
        linkFilePath = Path.Combine(InstalledPlugins.DirectoryPath, pluginName + PluginConstants.DeveloperLinkFileExtension2);
        return File.Exists(linkFilePath);
    }

    // Returns the disabled plugins
    public List<DisabledPlugin> GetDisabledPlugins(DeviceType deviceTypes)
    {
        return this.disabledPlugins.Where(disabledPlugin => (deviceTypes & disabledPlugin.DeviceTypes) > 0).ToList();
    }

    // Returns true if the plugin has been disabled
    public Boolean TryGetDisabledPlugin(String pluginName, out DisabledPlugin disabledPlugin)
    {
        // Matching here uses ordinal, case-sensitive equality, unlike the name-keyed dictionaries.
        disabledPlugin = this.disabledPlugins.FirstOrDefault(disabledPlugin => disabledPlugin.Name == pluginName);
        return disabledPlugin != null;
    }

    // Removes a disabled plugin
    public Boolean RemoveDisabledPlugin(String pluginName)
    {
        if (!this.TryGetDisabledPlugin(pluginName, out var disabledPlugin))
        {
            return false;
        }
        this.disabledPlugins.Remove(disabledPlugin);
        // Telemetry context is refreshed after every change to the disabled list so it lists the
        // current running and disabled plugins.
        this.UpdatePluginsContext();
        return true;
    }

    // Enable a plugin (and delete crash reports) and update plugins context
    public Boolean EnablePlugin(String pluginName)
    {
        if (!this.TryGetDisabledPlugin(pluginName, out var disabledPlugin))
        {
            return false;
        }
        // The plugin leaves the disabled list before its crash reports are deleted; if that
        // deletion fails, the method returns false but the plugin stays enabled.
        this.disabledPlugins.Remove(disabledPlugin);
        this.UpdatePluginsContext();
        return PluginCrashChecker.DeleteCrashReports(disabledPlugin.FilePath);
    }

    private void UpdatePluginsContext()
    {
        ServiceTelemetrySender.UpdatePluginsContext(this.plugins.Values, this.disabledPlugins);
    }

    // Plugin event handlers
    private void AttachPluginEvents(Plugin plugin)
    {
        // Register ourselves to the plugin events
        plugin.ModeChanged += this.OnPluginModeChanged;
        // Each handler here must have a matching removal in DetachPluginEvents, or a detached
        // plugin keeps this manager reachable and still raises events into it.
        plugin.PluginStatusChanged += this.OnPluginStatusChanged;
        plugin.ActionEditorListboxItemsChanged += this.OnActionEditorListboxItemsChanged;
        plugin.ActionEditorControlsInvalidated += this.OnActionEditorControlsInvalidated;
        plugin.PluginSettingRequest += this.OnPluginPluginSettingRequest;
        plugin.ActionStateChanged += this.OnPluginActionStateChanged;
        plugin.ActionImageChanged += this.OnPluginActionImageChanged;
        plugin.PluginPreferences.PluginPreferenceChanged += this.OnPluginPreferenceChanged;
        plugin.AdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
        plugin.PluginActionsChangedRequest += this.OnPluginActionsChanged;
        plugin.ExecuteGenericActionRequest += this.OnExecuteGenericAction;
        plugin.DynamicPageActionsChanged += this.OnPluginDynamicPageActionsChanged;

        // Subscribe to events that should be accessed when the plug-in is not active
        this.hiddenEventSubscriber.Subscribe<GetOnlineFileContentEventArgs>(plugin.ServiceEvents, RemotePluginMessageConstants.EventGetOnlineFileContent, this.OnGetOnlineFileContentRequest, plugin.Name);
    }
    private void DetachPluginEvents(Plugin plugin)
    {
        // Unregister ourselves from the plugin events
        plugin.ModeChanged -= this.OnPluginModeChanged;
        plugin.PluginStatusChanged -= this.OnPluginStatusChanged;
        plugin.ActionEditorListboxItemsChanged -= this.OnActionEditorListboxItemsChanged;
        plugin.ActionEditorControlsInvalidated -= this.OnActionEditorControlsInvalidated;
        plugin.PluginSettingRequest -= this.OnPluginPluginSettingRequest;
        plugin.ActionStateChanged -= this.OnPluginActionStateChanged;
        plugin.ActionImageChanged -= this.OnPluginActionImageChanged;
        plugin.PluginPreferences.PluginPreferenceChanged -= this.OnPluginPreferenceChanged;
        plugin.AdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
        plugin.PluginActionsChangedRequest -= this.OnPluginActionsChanged;
        plugin.ExecuteGenericActionRequest -= this.OnExecuteGenericAction;
        plugin.DynamicPageActionsChanged -= this.OnPluginDynamicPageActionsChanged;

        // Unsubscribe from events
        this.hiddenEventSubscriber.UnsubscribeAll(plugin.Name);
    }

    /// <summary>
    /// Re-raised with this manager as sender, not the plugin.
    /// </summary>
    private void OnPluginModeChanged(Object sender, PluginModeChangedEventArgs e) => this.pluginModeChangedHandler?.Invoke(this, e);
    private void OnExecuteGenericAction(Object sender, ExecuteGenericActionRequestEventArgs eventArgs)
    {
        // The request is run as a normal action of the requesting plugin; -1 is passed as the last
        // argument.
        this.evteFen.ActionExecutor.ExecuteAction(new ActionString(eventArgs.Plugin.Name, eventArgs.ActionName, eventArgs.ActionParameter), eventArgs.Diff, -1);
    }
}
