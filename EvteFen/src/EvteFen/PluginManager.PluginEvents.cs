/*
 * Builds action icons from a plugin's default template and colours, keeps the name-keyed plugin
 * registry, tracks developer plugins through link files, and exposes manager-level events.
 * AddPlugin fills pluginsByName and pluginContexts together, and the icon and template lookups
 * read from those maps by plugin name. TryCreatePluginActionIconTemplate checks the action,
 * resolves its display name and image, and then hands them to CreateActionIcon. AttachPluginEvents
 * and DetachPluginEvents wire each plugin's own events to handlers. Some of those handlers, such
 * as mode changes and action-list changes, re-raise the event as a manager event with the manager
 * as sender.
 */
namespace EvteFen;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Zalbevan;

public partial class PluginManager
{
    /// <summary>
    /// Returns true only when a context is registered under pluginName and its GetDefaultActionIcon
    /// returns non-null, so a known plugin without a default icon also yields false.
    /// </summary>
    public bool TryGetPluginDefaultActionIconTemplate(String pluginName, out ActionIcon actionIconTemplate)
    {
        if (this.TryGetPluginContext(pluginName, out var pluginContext))
        {
            actionIconTemplate = pluginContext.GetDefaultActionIcon();
        }
        else
        {
            actionIconTemplate = null;
        }
        
        return actionIconTemplate is not null;
    }
    
    /// <summary>
    /// Fails with a null template when the action string is invalid, the plugin is unknown, or the
    /// plugin has no such action. A missing image does not fail the call; the icon is then built
    /// with text only.
    /// </summary>
    public bool TryCreatePluginActionIconTemplate(ActionString actionString, String displayName, PluginImageSize pluginImageSize, out ActionIcon actionIconTemplate)
    {
        actionIconTemplate = null;
        if (!actionString.IsValid)
        {
            return false;
        }

        if (!this.TryGetPlugin(actionString.PluginName, out var plugin) || !this.TryGetPluginAction(actionString, out _))
        {
            return false;
        }

        if (String.IsNullOrEmpty(displayName))
        {
            // Display name fallback order is the caller's name, then the plugin's original display
            // name for this image size, then a name derived from ActionName.
            displayName = this.GetPluginActionOriginalDisplayName(plugin, actionString, pluginImageSize) ?? actionString.ActionName.MakeDisplayName();
        }

        // Localization runs after the fallback, so caller-supplied and derived names both go
        // through the plugin's localization.
        displayName = plugin.Localization.LocalizeDisplayName(displayName);
        // Null is assigned explicitly on failure, so CreateActionIcon treats a failed lookup as
        // "no image" whatever value the out parameter was left with.
        if (!this.TryGetPluginActionImage(actionString, pluginImageSize, out var image))
        {
            image = null;
        }

        actionIconTemplate = this.CreateActionIcon(actionString.PluginName, displayName, image);
        
        return true;
    }

    /// <summary>
    /// The template is null for an unknown plugin and is still passed to ActionIcon.Create,
    /// together with flags saying whether an image and a text are present.
    /// </summary>
    public ActionIcon CreateActionIcon(String pluginName, String text, BitmapImage image)
    {
        this.TryGetPluginDefaultActionIconTemplate(pluginName, out var actionIconTemplate); 
        var actionIcon = ActionIcon.Create(actionIconTemplate, image is not null, !String.IsNullOrEmpty(text));
        // The colour tuple is read by position: Item3 is the background, Item2 the text colour and
        // Item1 the image colour.
        var pluginColors = this.evteFen.PluginManager.GetAllPluginColors(pluginName);
        actionIcon.BackgroundColor = new BitmapColor(pluginColors.Item3);

        // Text
        if (!String.IsNullOrEmpty(text))
        {
            actionIcon.SetText(text);
        }

        // The text colour is applied even when no text was set.
        actionIcon.SetTextColor(new BitmapColor(pluginColors.Item2));

        // Image
        if (image is not null)
        {
            actionIcon.SetImage(image);
        }

        // The image colour is applied even when no image was set.
        actionIcon.SetImageColor(new BitmapColor(pluginColors.Item1));
        return actionIcon;
    }

    /// <summary>
    /// This is a live filter over the registry, re-evaluated on each enumeration, that yields the
    /// entries stored as DisabledPlugin instances.
    /// </summary>
    private IEnumerable<DisabledPlugin> _disabledPlugins => this.pluginsByName.Values.OfType<DisabledPlugin>();

    private void UpdatePluginsContext()
    {
        // Disabled plugins are also part of pluginsByName.Values, so they reach telemetry in both
        // arguments.
        ServiceTelemetrySender.UpdatePluginsContext(this.pluginsByName.Values, this._disabledPlugins);
    }

    /// <summary>
    /// Returns a copied array, so callers such as OnLanguageChanged iterate a snapshot rather than
    /// the live dictionary values.
    /// </summary>
    public IEnumerable<Plugin> Plugins => this.pluginsByName.Values.ToArray();

    public Int32 PluginCount => this.pluginsByName.Count;

    public PluginInstaller PluginInstaller => this.pluginInstaller;

    /// <summary>
    /// The add and remove accessors use a lock-free compare-and-swap loop. Each one reads the
    /// current delegate and builds a combined or reduced delegate from it. The new delegate is
    /// stored only if the field still holds the value that was read. If another thread changed the
    /// field first, CompareExchange returns that newer value and the loop retries from it, so
    /// concurrent subscriptions are not lost.
    /// </summary>
    public event EventHandler<PluginLoadedEventArgs> PluginLoaded
    {
        add
        {
            var oldHandler = this.pluginLoaded;
            EventHandler<PluginLoadedEventArgs> comparand;
            do
            {
                comparand = oldHandler;
                var newHandler = (EventHandler<PluginLoadedEventArgs>)Delegate.Combine(comparand, value);
                oldHandler = Interlocked.CompareExchange(ref this.pluginLoaded, newHandler, comparand);
            }
            while (oldHandler != comparand);
        }
        remove
        {
            var oldHandler = this.pluginLoaded;
            EventHandler<PluginLoadedEventArgs> comparand;
            do
            {
                comparand = oldHandler;
                var newHandler = (EventHandler<PluginLoadedEventArgs>)Delegate.Remove(comparand, value);
                oldHandler = Interlocked.CompareExchange(ref this.pluginLoaded, newHandler, comparand);
            }
            while (oldHandler != comparand);
        }
    }
    
    /// <summary>
    /// Uses the same compare-and-swap accessor pattern as PluginLoaded, on pluginUnloadedHandler.
    /// </summary>
    public event EventHandler<PluginUnloadedEventArgs> PluginUnloaded
    {
        add
        {
            var oldHandler = this.pluginUnloadedHandler;
            EventHandler<PluginUnloadedEventArgs> comparand;
            do
            {
                comparand = oldHandler;
                var newHandler = (EventHandler<PluginUnloadedEventArgs>)Delegate.Combine(comparand, value);
                oldHandler = Interlocked.CompareExchange(ref this.pluginUnloadedHandler, newHandler, comparand);
            }
            while (oldHandler != comparand);
        }
        remove
        {
            var oldHandler = this.pluginUnloadedHandler;
            EventHandler<PluginUnloadedEventArgs> comparand;
            do
            {
                comparand = oldHandler;
                var newHandler = (EventHandler<PluginUnloadedEventArgs>)Delegate.Remove(comparand, value);
                oldHandler = Interlocked.CompareExchange(ref this.pluginUnloadedHandler, newHandler, comparand);
            }
            while (oldHandler != comparand);
        }
    }

    /// <summary>
    /// Creates the installer and the press-event repeater, whose callback is
    /// OnButtonPressRepeaterEvent.
    /// </summary>
    public PluginManager(INativeApi nativeApi, EvteFen evteFen)
    {
        this.nativeApi = nativeApi;
        this.evteFen = evteFen;
        this.pluginInstaller = new PluginInstaller(this.nativeApi, this.evteFen);
        this.devicePressEventRepeater = new DevicePressEventRepeater(this.OnButtonPressRepeaterEvent);
    }

    /// <summary>
    /// Rejects a duplicate name with an error trace and false. Otherwise the plugin and its context
    /// are stored under the same key, which keeps the two maps in step. This method does not attach
    /// plugin events.
    /// </summary>
    public Boolean AddPlugin(PluginContext pluginContext)
    {
        var plugin = pluginContext.Plugin;
        
        if (this.PluginExists(plugin.Name))
        {
            Tracer.Error("Plugin already exists (skipped): " + plugin.Name);
            return false;
        }

        this.pluginsByName[plugin.Name] = plugin;
        this.pluginContexts[plugin.Name] = pluginContext;
        return true;
    }

    /// <summary>
    /// Result order follows the registry's enumeration rather than the order of pluginNames, and
    /// names with no registered plugin are skipped.
    /// </summary>
    public IEnumerable<Plugin> EnumeratePlugins(String[] pluginNames)
    {
        return this.pluginsByName.Values.Where(x => pluginNames.ContainsNoCase(x.Name));
    }

    /// <summary>
    /// Uses the same compare-and-swap accessor pattern as PluginLoaded, on
    /// pluginModeChangedHandler.
    /// </summary>
    public event EventHandler<PluginModeChangedEventArgs> PluginModeChanged
    {
        add
        {
            var oldHandler = this.pluginModeChangedHandler;
            EventHandler<PluginModeChangedEventArgs> comparand;
            do
            {
                comparand = oldHandler;
                var newHandler = (EventHandler<PluginModeChangedEventArgs>)Delegate.Combine(comparand, value);
                oldHandler = Interlocked.CompareExchange(ref this.pluginModeChangedHandler, newHandler, comparand);
            }
            while (oldHandler != comparand);
        }
        remove
        {
            var oldHandler = this.pluginModeChangedHandler;
            EventHandler<PluginModeChangedEventArgs> comparand;
            do
            {
                comparand = oldHandler;
                var newHandler = (EventHandler<PluginModeChangedEventArgs>)Delegate.Remove(comparand, value);
                oldHandler = Interlocked.CompareExchange(ref this.pluginModeChangedHandler, newHandler, comparand);
            }
            while (oldHandler != comparand);
        }
    }

    public Plugin[] GetPlugins(DeviceType deviceTypes)
    {
        return this.pluginsByName.Values.Where(p => p.IsSupportedByAnyDevice(deviceTypes)).ToArray();
    }
    
    /// <summary>
    /// IsAdditionalPlugin decides membership; the result is materialized so that
    /// GetAdditionalPluginNames projects a fixed array.
    /// </summary>
    public Plugin[] GetAdditionalPlugins(DeviceType deviceType) =>
        this.pluginsByName.Values.Where(p => this.IsAdditionalPlugin(p, deviceType))
            .ToArray();
    
    public String[] GetAdditionalPluginNames(DeviceType deviceType) =>
        this.GetAdditionalPlugins(deviceType)
            .Select(p => p.Name)
            .ToArray();
    
    public Boolean IsPluginSupportedByDevice(Plugin plugin, DeviceType deviceType)
    {
        // Accepted only when the plugin supports the given device type. Null, None and hidden
        // plugins are rejected.
        return plugin is not null && deviceType != DeviceType.None && plugin.IsSupportedByAnyDevice(deviceType) && !plugin.IsHiddenPlugin;
    }

    /// <summary>
    /// Events that name a specific plugin are ignored. For a language change with no plugin name,
    /// the current status is re-raised for every plugin whose status is not Normal.
    /// </summary>
    private void OnLanguageChanged(Object sender, LanguageChangedEventArgs e)
    {
        if (!String.IsNullOrEmpty(e.PluginName))
        {
            return;
        }

        foreach (var plugin in this.Plugins)
        {
            var pluginStatus = plugin.PluginStatus;
            if (pluginStatus.Status == PluginStatus.Normal)
            {
                continue;
            }

            this.pluginStatusChangedHandler?.Invoke(this, new PluginStatusChangedEventArgs(pluginStatus));
        }
    }

    public Boolean IsDeveloperPlugin(String pluginName) => this.developerPluginLinks.ContainsKeySafe(pluginName);
    
    /// <summary>
    /// A second call for the same name overwrites the stored link path.
    /// </summary>
    public void AddDeveloperPlugin(String pluginName, String linkFilePath)
    {
        this.developerPluginLinks[pluginName] = linkFilePath;
    }

    /// <summary>
    /// Removes both the dictionary entry and the link file on disk. When the name is not tracked,
    /// nothing is deleted and false is returned.
    /// </summary>
    public Boolean RemoveDeveloperPlugin(String pluginName)
    {
        if (this.developerPluginLinks.TryGetValueSafe(pluginName, out var pluginLinkFilePath))
        {
            this.developerPluginLinks.Remove(pluginName);
            IoHelpers.DeleteFile(pluginLinkFilePath);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The link file holds a directory path, trimmed of whitespace. An unreadable file gives null,
    /// which Directory.Exists rejects. The plugin is registered under the name of the loaded
    /// plugin, not under the link file's name.
    /// </summary>
    private Boolean LoadDeveloperPlugin(String pluginLinkFilePath)
    {
        var directoryPath = IoHelpers.ReadTextFile(pluginLinkFilePath)?.Trim();
        if (!Directory.Exists(directoryPath))
        {
            return false;
        }

        if (!this.TryLoadPlugin(directoryPath, true, out var newPlugin))
        {
            return false;
        }
        
        this.AddDeveloperPlugin(newPlugin.Name, pluginLinkFilePath);
        
        return true;
    }
    
    /// <summary>
    /// Returns null when neither link file exists or the directory it points to is missing.
    /// </summary>
    private String GetDeveloperPluginDirectoryPath(String pluginName)
    {
        if (this.TryGetDeveloperPluginLinkFilePath(pluginName, out var pluginLinkFilePath))
        {
            var directoryPath = IoHelpers.ReadTextFile(pluginLinkFilePath)?.Trim();
            if (Directory.Exists(directoryPath))
            {
                return directoryPath;
            }
        }

        return null;
    }

    /// <summary>
    /// The visible link extension is tried before the hidden one. For plugin "Foo" it checks Foo
    /// plus DEVICE_LINK_FILE_EXTENSION, then Foo plus HIDDEN_DEVICE_LINK_FILE_EXTENSION, both in
    /// InstalledPlugins.DirectoryPath. On failure the out value still holds the hidden path, not
    /// null.
    /// </summary>
    private Boolean TryGetDeveloperPluginLinkFilePath(String pluginName, out String pluginLinkFilePath)
    {
        pluginLinkFilePath = Path.Combine(InstalledPlugins.DirectoryPath, pluginName + Constants.DEVICE_LINK_FILE_EXTENSION);
        if (File.Exists(pluginLinkFilePath))
        {
            return true;
        }

        pluginLinkFilePath = Path.Combine(InstalledPlugins.DirectoryPath, pluginName + Constants.HIDDEN_DEVICE_LINK_FILE_EXTENSION);
        return File.Exists(pluginLinkFilePath);
    }

    /// <summary>
    /// Every subscription here has a matching unsubscription in DetachPluginEvents. A handler added
    /// here without its removal there stays subscribed after the plugin is detached.
    /// </summary>
    private void AttachPluginEvents(Plugin plugin)
    {
        plugin.ModeChanged += this.OnPluginModeChanged;
        plugin.ActionEditorControlsInvalidated += this.OnActionEditorControlsInvalidated;
        plugin.ExecuteGenericActionRequest += this.OnExecuteGenericAction;
        plugin.AdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
        plugin.ActionImageChanged += this.OnPluginActionImageChanged;
        plugin.ActionStateChanged += this.OnPluginActionStateChanged;
        plugin.PluginStatusChanged += this.OnPluginStatusChanged;
        plugin.PluginSettingRequest += this.OnPluginPluginSettingRequest;
        plugin.ActionEditorListboxItemsChanged += this.OnActionEditorListboxItemsChanged;
        plugin.DynamicPageActionsChanged += this.OnPluginDynamicPageActionsChanged;
        plugin.PluginActionsChangedRequest += this.OnPluginActionsChanged;
        plugin.PluginPreferences.PluginPreferenceChanged += this.OnPluginPreferenceChanged;
        
        // Add new plugin events here and the remove the subscription from DetachPluginEvents
    }
    
    private void DetachPluginEvents(Plugin plugin)
    {
        plugin.ModeChanged -= this.OnPluginModeChanged;
        plugin.ActionEditorControlsInvalidated -= this.OnActionEditorControlsInvalidated;
        plugin.ExecuteGenericActionRequest -= this.OnExecuteGenericAction;
        plugin.AdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
        plugin.ActionImageChanged -= this.OnPluginActionImageChanged;
        plugin.ActionStateChanged -= this.OnPluginActionStateChanged;
        plugin.PluginStatusChanged -= this.OnPluginStatusChanged;
        plugin.PluginSettingRequest -= this.OnPluginPluginSettingRequest;
        plugin.ActionEditorListboxItemsChanged -= this.OnActionEditorListboxItemsChanged;
        plugin.DynamicPageActionsChanged -= this.OnPluginDynamicPageActionsChanged;
        plugin.PluginActionsChangedRequest -= this.OnPluginActionsChanged;
        plugin.PluginPreferences.PluginPreferenceChanged -= this.OnPluginPreferenceChanged;
        // Also clears the hidden subscriptions kept under the plugin's name, which has no
        // counterpart in AttachPluginEvents.
        this.hiddenEventSubscriber.UnsubscribeAll(plugin.Name);
        
        // Add new plugin events here
    }
    
    /// <summary>
    /// Re-raises the plugin's event with the manager as sender and the original arguments.
    /// </summary>
    private void OnPluginModeChanged(Object sender, PluginModeChangedEventArgs args) => this.pluginModeChangedHandler?.Invoke(this, args);
    
    private void OnExecuteGenericAction(Object sender, ExecuteGenericActionRequestEventArgs args)
    {
        // Builds an ActionString from the requesting plugin's name, action name and parameter, and
        // passes the request's Diff to the executor.
        this.evteFen.ActionExecutor.ExecuteAction(new ActionString(args.Plugin.Name, args.ActionName, args.ActionParameter), args.Diff, -1);
    }
  
    /// <summary>
    /// Uses the same compare-and-swap accessor pattern as PluginLoaded, on
    /// pluginActionsChangedHandler.
    /// </summary>
    public event EventHandler<PluginActionsChangedEventArgs> PluginActionsChanged
    {
        add
        {
            var oldHandler = this.pluginActionsChangedHandler;
            EventHandler<PluginActionsChangedEventArgs> comparand;
            do
            {
                comparand = oldHandler;
                var newHandler = (EventHandler<PluginActionsChangedEventArgs>)Delegate.Combine(comparand, value);
                oldHandler = Interlocked.CompareExchange(ref this.pluginActionsChangedHandler, newHandler, comparand);
            }
            while (oldHandler != comparand);
        }
        remove
        {
            var oldHandler = this.pluginActionsChangedHandler;
            EventHandler<PluginActionsChangedEventArgs> comparand;
            do
            {
                comparand = oldHandler;
                var newHandler = (EventHandler<PluginActionsChangedEventArgs>)Delegate.Remove(comparand, value);
                oldHandler = Interlocked.CompareExchange(ref this.pluginActionsChangedHandler, newHandler, comparand);
            }
            while (oldHandler != comparand);
        }
    }
    
    /// <summary>
    /// Re-raises the plugin's actions-changed request with the manager as sender and the original
    /// arguments.
    /// </summary>
    private void OnPluginActionsChanged(Object sender, PluginActionsChangedEventArgs args) => this.pluginActionsChangedHandler?.Invoke(this, args);
}
