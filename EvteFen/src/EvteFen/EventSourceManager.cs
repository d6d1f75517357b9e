/*
 * Keeps a registry of event sources and reports every change to it through an
 * EventSourcesMessageHandler. The sources are a fixed Actions Ring source and per-plugin sources
 * read from YAML files in each plugin package's events folder, with runtime and automatic events
 * added to the default one. Start builds sources for the plugins already loaded, then subscribes
 * to plugin-manager and radial-menu notifications. Stop undoes the subscriptions and removes every
 * source. Plugin sources are named "<plugin>.EventSource.<name>", which is how unloading finds
 * them by prefix. Activity is traced, and it is also appended to a log file when logging is
 * enabled.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using EvteFen.Devices.Zalbevan7Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class EventSourceManager : EvteFenManagerBase
    {
        private const String AdjustmentValueLimitReachedEventName = "AdjustmentValueLimitReached";
        /// <summary>
        /// Receives every arrived, departed and raised notification this manager produces; it is
        /// created once in the constructor.
        /// </summary>
        private EventSourcesMessageHandler _messageHandler;
        /// <summary>
        /// Set once by InitLog; when false, Log only traces and never touches the file or the lock.
        /// </summary>
        private Boolean _isLogEnabled;
        /// <summary>
        /// Log file path under the tracer's log directory; InitLog sets it to null when file
        /// logging is off.
        /// </summary>
        private String _logDirectoryPath;
        /// <summary>
        /// Created only when file logging is enabled, so appends from concurrent event handlers are
        /// serialized.
        /// </summary>
        private Object _logLock;

        private const String PluginModeChangedEventName = "PluginModeChanged";

        private const String PluginModeChangedEventDisplayName = "Plugin mode changed";

        private const String PluginModeChangedEventDescription = "The plugin has changed its mode.";

        private const String PluginAdjustmentValueChangedEventName = "PluginAdjustmentValueChanged";

        private const String PluginAdjustmentValueChangedEventDisplayName = "Adjustment value changed";

        private const String PluginAdjustmentValueChangedEventDescription = "A value of one of the plugin's adjustments has changed.";

        public const String PluginPackageEventsDirectoryName = "events";


        public const String PluginPackageExtraDirectoryName = "extra";

        public const String PluginPackageHapticsMappingFileName = "eventMapping.yaml";

        public const String DefaultPluginEventSourceFileName = "DefaultEventSource.yaml";

        public const String DefaultPluginEventSourceName = "Default";

        public const String RadialMenuEventSourceName = "ActionsRing___Default";

        public const String RadialMenuMouseEnterEventName = "MouseEnter";

        public const String RadialMenuMouseLeaveEventName = "MouseLeave";

        public const String RadialMenuSliderMinValueReachedEventName = "SliderMinValueReached";

        public const String RadialMenuSliderMaxValueReachedEventName = "SliderMaxValueReached";

        /// <summary>
        /// Shared signature of the probes that AddAutomaticPluginEvent runs; each returns true with
        /// the item to prepend to the plugin's default source.
        /// </summary>
        private delegate Boolean TryGetEventSourceItemHandler(Plugin plugin, EventSource defaultEventSource, out EventSourceItem eventSourceItem);

        /// <summary>
        /// Raises an event only when the new value sits on a bound. Min is checked first, so with
        /// min 0, max 0 and value 0 only "Minimum value reached" is logged, and a value of 5 with
        /// bounds 0..10 raises nothing.
        /// </summary>
        private void OnPluginAdjustmentValueChanged(object sender, PluginAdjustmentValueChangedEventArgs args)
        {
            // A null AdjustmentValue or a null Value both skip the handler, because the property
            // pattern fails on either.
            if (args.AdjustmentValue?.Value is { } adjustmentValue)
            {
                if (args.AdjustmentValue.MinValue is { } adjustmentMinValue && adjustmentValue == adjustmentMinValue)
                {
                    this.LogAndRaisePluginAdjustmentValueLimitReachedEvent(args, "Minimum value reached");
                }
                else if (args.AdjustmentValue.MaxValue is { } adjustmentMaxValue && adjustmentValue == adjustmentMaxValue)
                {
                    this.LogAndRaisePluginAdjustmentValueLimitReachedEvent(args, "Maximum value reached");
                }
            }
        }

        /// <summary>
        /// Offers the adjustment-value item when any dynamic adjustment is bounded, either on the
        /// adjustment itself or on one of its parameters. It stops at the first match, so one
        /// plugin gets at most one such item however many bounded adjustments it has.
        /// </summary>
        private Boolean TryGetPluginAdjustmentValueChangedEvent(Plugin plugin, EventSource defaultEventSource, out EventSourceItem eventSourceItem)
        {
            foreach (var dynamicAdjustment in plugin.DynamicAdjustments.GetActions())
            {
                if (dynamicAdjustment.AdjustmentMinValue.HasValue || dynamicAdjustment.AdjustmentMaxValue.HasValue)
                {
                    eventSourceItem = EventSourceManager.CreateAdjustmentEventSourceItem();
                    return true;
                }

                // Adjustments without parameters, or whose parameters can't be read, are skipped
                // rather than ending the search.
                if (!dynamicAdjustment.HasParameter || dynamicAdjustment.TryGetParameters(out var parameterInterfaces) == false)
                {
                    continue;
                }

                foreach (var parameterInterface in parameterInterfaces)
                {
                    // Only parameters of the concrete PluginAdjustmentParameter type are
                    // inspected; other parameter kinds never qualify.
                    if (parameterInterface is PluginAdjustmentParameter parameter
                        && (parameter.AdjustmentMinValue.HasValue || parameter.AdjustmentMaxValue.HasValue))
                    {
                        eventSourceItem = EventSourceManager.CreateAdjustmentEventSourceItem();
                        return true;
                    }
                }
            }

            eventSourceItem = null;
            return false;
        }

        public EventSourcesMessageHandler MessageHandler
        {
            get => this._messageHandler;
            private set => this._messageHandler = value;
        }

        /// <summary>
        /// Exposed as IEnumerable, so callers that remove sources while iterating must take a
        /// snapshot first, as Stop and OnPluginUnloaded do.
        /// </summary>
        public IEnumerable<EventSource> EventSources => this._eventSources;

        private readonly List<EventSource> _eventSources = new List<EventSource>();

        /// <summary>
        /// The message handler is built before InitLog runs, and InitLog must run before any Log
        /// call, because Log reads the fields that InitLog sets.
        /// </summary>
        public EventSourceManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            this.MessageHandler = new EventSourcesMessageHandler(this.EvteFen, this);

            this.InitLog();
        }

        /// <summary>
        /// Sources are registered before the handlers are attached, so a plugin event can't be
        /// raised for a source that hasn't been announced yet. The method always returns true.
        /// </summary>
        public Boolean Start()
        {
            this.Log(null, null, "Initializing started");

            foreach (var plugin in this.EvteFen.PluginManager.Plugins)
            {
                this.AddPluginEventSources(plugin);
            }

            this.AddRadialMenuEventSource();

            // Each of these subscriptions has a matching unsubscription in Stop; adding a handler
            // here without removing it there leaves it attached after Stop.
            this.EvteFen.PluginManager.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
            this.EvteFen.PluginManager.PluginModeChanged += this.OnPluginModeChanged;

            this.EvteFen.PluginManager.PluginLoaded += this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginUnloaded += this.OnPluginUnloaded;

            return true;
        }

        /// <summary>
        /// Handlers are detached first, so no plugin or load notification can add or raise events
        /// while the sources are being torn down.
        /// </summary>
        public Boolean Stop()
        {
            this.EvteFen.PluginManager.PluginLoaded -= this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginAdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
            this.EvteFen.PluginManager.PluginModeChanged -= this.OnPluginModeChanged;
            this.EvteFen.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;

            // ToList takes a snapshot because RemoveEventSource mutates the list. The snapshot
            // includes the Actions Ring source, so the call below mostly serves to detach the
            // radial-menu handlers.
            foreach (var eventSource in this.EventSources.ToList())
            {
                this.RemoveEventSource(eventSource.Type, eventSource.Name);
            }

            this.RemoveRadialMenuEventSource();

            this.Log(null, null, "Finalizing finished");

            return true;
        }

        /// <summary>
        /// Identity is the pair (Type, Name) as judged by IsSameAs; other fields play no part.
        /// </summary>
        public Boolean EventSourceExists(EventSource eventSource)
        {
            return this.EventSources.Any(es => es.IsSameAs(eventSource.Type, eventSource.Name));
        }

        /// <summary>
        /// On a duplicate, the source already registered wins. The new instance is dropped and no
        /// arrived message is sent.
        /// </summary>
        public void AddEventSource(EventSource eventSource)
        {
            if (this.EventSourceExists(eventSource))
            {
                this.Log(eventSource.Name, null, "Adding kept the existing event source");

                return;
            }

            this._eventSources.Add(eventSource);

            this.Log(eventSource.Name, null, "Added");

            this.MessageHandler.SendEventSourceArrivedEvent(eventSource);
        }

        public void RemoveEventSource(EventSourceType eventSourceType, String eventSourceName)
        {
            // RemoveAll drops every entry that matches. A departed message goes out only when at
            // least one entry was removed, so removing a missing source is logged and otherwise
            // ignored.
            if (this._eventSources.RemoveAll(es => es.IsSameAs(eventSourceType, eventSourceName)) <= 0)
            {
                this.Log(eventSourceName, null, "Doesn't  exist");

                return;
            }

            this.Log(eventSourceName, null, "Removed");

            this.MessageHandler.SendEventSourceDepartedEvent(eventSourceType, eventSourceName);
        }

        /// <summary>
        /// Forwards without checking that the source is registered.
        /// </summary>
        public void SendEvent(EventSourceType eventSourceType, String eventSourceName, String eventName)
        {
            this.MessageHandler.SendEventRaisedEvent(eventSourceType, eventSourceName, eventName);
        }

        /// <summary>
        /// Each manager instance starts from an empty log, because the file is deleted first and
        /// re-created only when logging is on.
        /// </summary>
        private void InitLog()
        {
            this._logDirectoryPath = Path.Combine(Tracer.GetLogFileDirectory(), "Temp", "EventsLog");

            IoHelpers.DeleteFile(this._logDirectoryPath);

            // File logging is on when the tracer writes a log file, or when the
            // "developer.isCustomEventsLog" setting is true; that setting defaults to false.
            if (Tracer.IsLogFileEnabled()
                || ZalbevanSettings.Instance.Get("developer.isCustomEventsLog", false, "Events Log"))
            {
                IoHelpers.CreateEmptyFile(this._logDirectoryPath);

                this._isLogEnabled = true;
                this._logLock = new Object();
            }
            else
            {
                this._isLogEnabled = false;

                this._logDirectoryPath = null;
            }
        }

        /// <summary>
        /// Expands the short source name to the full one before logging. For example, plugin "Foo"
        /// with source "Default" is logged as "Foo.EventSource.Default".
        /// </summary>
        private void LogPluginEvent(String pluginName, String eventSourceDefaultName, String eventName, String text)
        {
            this.Log(EventSourceManager.CreateEventSourceName(pluginName, eventSourceDefaultName), eventName, text);
        }

        /// <summary>
        /// Null parts interpolate as empty strings, so Log(null, null, "Added") produces ": :
        /// Added". Every entry is traced, and the timestamped file append happens only when
        /// enabled.
        /// </summary>
        private void Log(String eventSourceName, String eventName, String text)
        {
            var dataText = $"{eventSourceName}: {eventName}: {text}";

            Tracer.Trace("Events: " + dataText);

            if (this._isLogEnabled)
            {
                lock (this._logLock)
                {
                    IoHelpers.AppendTextFile(this._logDirectoryPath, Tracer.GetDateTime() + ": " + dataText + "\n");
                }
            }
        }

        /// <summary>
        /// The new mode or sub-mode name is written to the log only; the raised event carries just
        /// the fixed name PluginModeChanged on the plugin's default source.
        /// </summary>
        private void OnPluginModeChanged(object sender, PluginModeChangedEventArgs args)
        {
            var pluginName = args.Plugin.Name;

            this.LogPluginEvent(pluginName, EventSourceManager.DefaultPluginEventSourceName, PluginModeChangedEventName, args.ModeOrSubMode.Name);
            this.RaisePluginEvent(pluginName, EventSourceManager.DefaultPluginEventSourceName, PluginModeChangedEventName);
        }

        private Boolean TryGetPluginModeChangedEvent(Plugin plugin, EventSource defaultEventSource, out EventSourceItem eventSource)
        {
            // Plugins with a single mode get no mode-changed item, since the event could never
            // fire for them.
            if (plugin.HasOnlyOneMode())
            {
                eventSource = null;

                return false;
            }

            eventSource = new EventSourceItem
                          {
                              Name = EventSourceManager.PluginModeChangedEventName,
                              DisplayName = EventSourceManager.PluginModeChangedEventDisplayName,
                              Description = EventSourceManager.PluginModeChangedEventDescription
                          };

            return true;
        }

        /// <summary>
        /// Looks the plugin up by name again. If it is not found, nothing happens; exceptions are
        /// traced instead of being passed back to whoever raised PluginLoaded.
        /// </summary>
        private void OnPluginLoaded(object sender, PluginLoadedEventArgs args)
        {
            try
            {
                if (this.EvteFen.PluginManager.TryGetPlugin(args.PluginName, out var plugin))
                {
                    this.AddPluginEventSources(plugin);
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"EventSourceManager.OnPluginLoaded '{args.PluginName}'");
            }
        }

        private void OnPluginUnloaded(object sender, PluginUnloadedEventArgs args)
        {
            // Passing an empty source name yields the prefix "<plugin>.EventSource.". Because the
            // prefix includes the separator, unloading "Foo" matches "foo.EventSource.X"
            // (case-insensitively) but not "FooBar.EventSource.X".
            var keyPrefix = EventSourceManager.CreateEventSourceName(args.PluginName, "");

            // Names are copied to a list first because RemoveEventSource mutates the collection
            // being scanned.
            foreach (var eventSourceName in this.EventSources.Select(ed => ed.Name).ToList())
            {
                if (eventSourceName.StartsWithNoCase(keyPrefix))
                {
                    this.RemoveEventSource(EventSourceType.PluginEvent, eventSourceName);
                }
            }
        }

        /// <summary>
        /// Builds the plugin's default source first, then one source per other YAML file in the
        /// events folder. The counters feed the summary log in the finally block, which runs even
        /// on the early returns inside try.
        /// </summary>
        private void AddPluginEventSources(Plugin plugin)
        {
            var eventSourceCount = 0;
            var eventSourceEventsCount = 0;

            // This return sits outside the try, so no summary is logged and no callback is
            // registered for a plugin without a package.
            if (plugin?.PluginPackage == null)
            {
                Tracer.Error($"EventSourceManager.AddPluginEventSources: plugin package not set for '{plugin?.Name}'");

                return;
            }

            Tracer.Trace($"EventSourceManager.AddPluginEventSources started for '{plugin.Name}'");

            try
            {
                if (String.IsNullOrEmpty(plugin.PluginPackage.PluginPackageDirectoryPath))
                {
                    return;
                }

                var eventsDirectoryPath = Path.Combine(plugin.PluginPackage.PluginPackageDirectoryPath, PluginPackageEventsDirectoryName);

                var eventsDirectory = new DirectoryInfo(eventsDirectoryPath);
                if (!eventsDirectory.Exists)
                {
                    return;
                }

                var defaultPluginEventSourceFilePath = Path.Combine(eventsDirectoryPath, EventSourceManager.DefaultPluginEventSourceFileName);

                // The default source always exists when this succeeds: if the default file is
                // missing, an empty source is created, so runtime and automatic events still have
                // somewhere to go. Dynamic events are added before automatic ones.
                if (this.AddPluginEventSourceEvents(plugin, eventsDirectoryPath, defaultPluginEventSourceFilePath, true, out var defaultEventSource))
                {
                    eventSourceEventsCount += this.AddDynamicPluginEvents(plugin, ref defaultEventSource);

                    var automaticEventsCount = this.AddAutomaticPluginEvents(plugin, ref defaultEventSource);
                    if (automaticEventsCount > 0)
                    {
                        // Set additional info about added capabilities.
                        defaultEventSource.Capabilities |= EventSourceCapabilities.DynamicEvents;

                        eventSourceEventsCount += automaticEventsCount;
                    }

                    this.AddPluginEventSource(plugin, defaultEventSource, ref eventSourceCount, ref eventSourceEventsCount);
                }

                // Only the first known YAML extension is enumerated. The default file is skipped
                // here because it was handled above, and files that fail to load are skipped
                // without stopping the loop.
                foreach (var eventSourceFilePath in eventsDirectory.EnumerateFiles($"*{EvteFenPluginManager.YamlFileExtensions[0]}"))
                {
                    if (!(eventSourceFilePath.Name.EqualsNoCase(EventSourceManager.DefaultPluginEventSourceFileName)
                        || this.AddPluginEventSourceEvents(plugin, eventsDirectoryPath, eventSourceFilePath.FullName, false, out var customEventSource) == false))
                    {
                        this.AddPluginEventSource(plugin, customEventSource, ref eventSourceCount, ref eventSourceEventsCount);
                    }
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"EventSourceManager.AddPluginEventSources error for '{plugin.Name}'");
            }
            finally
            {
                // Runs after success, after an early return inside try, and after a caught
                // exception, so the counts reflect whatever was added before the stop.
                plugin.Log.Info($"EventSourceManager.AddPluginEventSources done, event sources: {eventSourceCount}, event source actions: {eventSourceEventsCount}");

                if (eventSourceCount > 0)
                {
                    // The cast picks the one-argument RaisePluginEvent overload. It is handed to
                    // the plugin only when at least one source was registered, so plugins without
                    // sources get no way to raise events.
                    plugin.PluginEvents.SetPropertyValue(PluginEvents.EventSourceManagerPropertyName, (Action<PluginEventSourceEvent>)this.RaisePluginEvent);
                }
            }
        }

        /// <summary>
        /// Loads one source file and normalizes it. Returns false when a non-default file is
        /// missing, when deserialization fails, or when anything throws; in every false case the
        /// out value is null.
        /// </summary>
        private Boolean AddPluginEventSourceEvents(Plugin plugin, String eventsDirectoryPath, String eventSourceFilePath, Boolean isDefault, out EventSource pluginEventSource)
        {
            pluginEventSource = null;

            try
            {
                if (File.Exists(eventSourceFilePath))
                {
                    // A file that fails to deserialize makes even the default source fail, unlike
                    // a missing default file, which yields an empty source.
                    if (!YamlHelpers.TryDeserializeFromFile<EventSource>(eventSourceFilePath, out pluginEventSource))
                    {
                        return false;
                    }
                }
                else if (isDefault)
                {
                    pluginEventSource = new EventSource();
                }
                else
                {
                    return false;
                }

                var eventSourceDefaultName = isDefault ? DefaultPluginEventSourceName : Path.GetFileNameWithoutExtension(eventSourceFilePath);

                pluginEventSource.Name = EventSourceManager.CreateEventSourceName(plugin.Name, eventSourceDefaultName);
                pluginEventSource.Type = EventSourceType.PluginEvent;
                // YAML values win for DisplayName and Description. Only null fills in the
                // defaults: plugin info for the default source, and the file name and an empty
                // description for the others. An empty string in YAML is kept.
                if (pluginEventSource.DisplayName == null)
                {
                    pluginEventSource.DisplayName = isDefault ? plugin.Info.DisplayName : eventSourceDefaultName;
                }
                if (pluginEventSource.Description == null)
                {
                    pluginEventSource.Description = isDefault ? plugin.Info.Description : "";
                }
                pluginEventSource.IsDefault = isDefault;

                // IconFile is resolved relative to the events folder. A missing or unreadable icon
                // is ignored silently, which leaves Icon null for the fallback below.
                if (!String.IsNullOrEmpty(pluginEventSource.IconFile))
                {
                    var iconFilePath = Path.Combine(eventsDirectoryPath, pluginEventSource.IconFile);

                    if (File.Exists(iconFilePath))
                    {
                        if (BitmapImage.TryCreateFromFile(iconFilePath, out var icon))
                        {
                            pluginEventSource.Icon = icon.ToBase64String();
                            pluginEventSource.IconType = GetVectorIconType(icon);
                        }
                    }
                }

                // Falls back to the plugin's own icon when the source ended up without one.
                if (pluginEventSource.Icon == null && plugin.Info.Icon != null)
                {
                    pluginEventSource.Icon = plugin.Info.Icon.ToBase64String();
                    pluginEventSource.IconType = GetVectorIconType(plugin.Info.Icon);
                }

                // A "Resources" folder next to the source files becomes the data path, and the
                // presence of "Cloud.dll" inside it adds the Cloud capability.
                var pluginDataDirectoryPath = Path.Combine(eventsDirectoryPath, "Resources");
                if (Directory.Exists(pluginDataDirectoryPath))
                {
                    pluginEventSource.PluginDataDirectoryPath = Path.GetFullPath(pluginDataDirectoryPath);
                    if (File.Exists(Path.Combine(pluginDataDirectoryPath, "Cloud.dll")))
                    {
                        pluginEventSource.Capabilities |= EventSourceCapabilities.Cloud;
                    }
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"EventSourceManager.AddPluginEventSources error for '{plugin.Name}' for '{eventSourceFilePath}'");

                pluginEventSource = null;

                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads a source file from a package directory without registering it. Name, type and
        /// display defaults are not applied here, and the data path is set to null explicitly when
        /// the Resources folder is absent.
        /// </summary>
        internal Boolean TryReadPluginEventSourceFile(String path, out EventSource pluginEventSource, String eventSourceFileName = null)
        {
            pluginEventSource = null;

            try
            {
                if (IoHelpers.DirectoryExists(path))
                {
                    // EvteFen here is the type alias from the using directive, so the subfolder
                    // name comes from that type and not from PluginPackageEventsDirectoryName.
                    var eventsDirectoryPath = Path.Combine(path, EvteFen.EvteFenPluginsPackageDirectoryName);
                    var eventSourceFilePath = Path.Combine(eventsDirectoryPath, eventSourceFileName ?? EventSourceManager.DefaultPluginEventSourceFileName);
                    if (File.Exists(eventSourceFilePath))
                    {
                        if (YamlHelpers.TryDeserializeFromFile<EventSource>(eventSourceFilePath, out pluginEventSource))
                        {
                            if (!String.IsNullOrEmpty(pluginEventSource.IconFile))
                            {
                                var iconFilePath = Path.Combine(eventsDirectoryPath, pluginEventSource.IconFile);
                                if (File.Exists(iconFilePath))
                                {
                                    if (BitmapImage.TryCreateFromFile(iconFilePath, out var icon))
                                    {
                                        pluginEventSource.Icon = icon.ToBase64String();
                                        pluginEventSource.IconType = GetIconType(icon);
                                    }
                                }
                            }

                            var pluginDataDirectoryPath = Path.Combine(eventsDirectoryPath, "Resources");
                            pluginEventSource.PluginDataDirectoryPath = Directory.Exists(pluginDataDirectoryPath) ? Path.GetFullPath(pluginDataDirectoryPath) : null;

                            return true;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure is traced and reported as false; the out value stays null unless
                // deserialization had already filled it.
                Tracer.Error(exception, $"Error while loading event mapping file '{eventSourceFileName}' from '{path}'");
            }

            return false;
        }

        /// <summary>
        /// Maps vector images to "SVG" and everything else to "PNG"; TryReadPluginEventSourceFile
        /// uses this one.
        /// </summary>
        private String GetIconType(BitmapImage icon){
            if (!icon.IsVectorImage){
                return "PNG";
            }
            return "SVG";
        }

        /// <summary>
        /// Entry point handed to plugins. A null EventSourceName means the default source, so
        /// plugin "Foo" raising event "X" with no source name raises it on
        /// "Foo.EventSource.Default".
        /// </summary>
        private void RaisePluginEvent(PluginEventSourceEvent args)
        {
            this.LogPluginEvent(args.PluginName, args.EventSourceName ?? DefaultPluginEventSourceName, args.EventName, "");
            this.RaisePluginEvent(args.PluginName, args.EventSourceName ?? DefaultPluginEventSourceName, args.EventName);
        }

        /// <summary>
        /// The short source name is expanded here, so callers pass "Default" or a file name, never
        /// the full name.
        /// </summary>
        private void RaisePluginEvent(String pluginName, String eventSourceName, String eventName)
        {
            eventSourceName = EventSourceManager.CreateEventSourceName(pluginName, eventSourceName);

            this.MessageHandler.SendEventRaisedEvent(EventSourceType.PluginEvent, eventSourceName, eventName);
        }

        /// <summary>
        /// The mode item is inserted first and the adjustment item second. Since both go to index
        /// 0, the adjustment item ends up first in the list.
        /// </summary>
        private Int32 AddAutomaticPluginEvents(Plugin plugin, ref EventSource defaultEventSource)
        {
            var eventsCount = this.AddAutomaticPluginEvent(plugin, ref defaultEventSource, this.TryGetPluginModeChangedEvent);
            eventsCount += this.AddAutomaticPluginEvent(plugin, ref defaultEventSource, this.TryGetPluginAdjustmentValueChangedEvent);

            return eventsCount;
        }

        /// <summary>
        /// Inserts at the front of the list, so automatic items come before dynamic and YAML
        /// events. Because defaultEventSource is passed by ref, a source created here replaces the
        /// caller's null.
        /// </summary>
        private Int32 AddAutomaticPluginEvent(Plugin plugin, ref EventSource defaultEventSource, TryGetEventSourceItemHandler getPluginEventHandlerMethod)
        {
            if (getPluginEventHandlerMethod(plugin, defaultEventSource, out var eventSourceItem))
            {
                if (defaultEventSource == null)
                {
                    defaultEventSource = new EventSource();
                }
                defaultEventSource.Events.Insert(0, eventSourceItem);

                this.LogPluginEvent(plugin.Name, EventSourceManager.DefaultPluginEventSourceName, eventSourceItem.Name, "automatic event was added");

                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Takes the event list the plugin published on its PluginEvents property and prepends each
        /// item at index 0, which reverses it: [A, B] becomes [B, A, ...existing]. The property is
        /// then cleared, so a second call adds nothing.
        /// </summary>
        private Int32 AddDynamicPluginEvents(Plugin plugin, ref EventSource defaultEventSource)
        {
            var eventCount = 0;

            if (plugin.PluginEvents.TryGetPropertyValue<List<PluginEventSourceItem>>(PluginEvents.EventsPropertyName, out var pluginEventSourceItems))
            {
                // A null or empty list adds nothing and leaves the property untouched.
                if (pluginEventSourceItems?.Count > 0)
                {
                    foreach (var pluginEventSourceItem in pluginEventSourceItems)
                    {
                        defaultEventSource.Events.Insert(0, new EventSourceItem
                                                            {
                                                                Name = pluginEventSourceItem.Name,
                                                                DisplayName = pluginEventSourceItem.DisplayName,
                                                                Description = pluginEventSourceItem.Description                                                                
                                                            });
                    }

                    plugin.PluginEvents.SetPropertyValue(PluginEvents.EventsPropertyName, null);

                    eventCount = pluginEventSourceItems.Count;
                }
            }

            return eventCount;
        }

        /// <summary>
        /// A null short name becomes the literal "null", so ("Foo", null) gives
        /// "Foo.EventSource.null" instead of throwing.
        /// </summary>
        private static String CreateEventSourceName(String pluginName, String eventSourceDefaultName)
        {
            return pluginName + ".EventSource." + (eventSourceDefaultName ?? "null");
        }

        private void AddRadialMenuEventSource()
        {
            // Fixed source whose four items are listed in the order leave, min, max, enter. Its
            // name is a constant, so RemoveRadialMenuEventSource can find it without keeping a
            // reference.
            var eventSource = new EventSource
                              {
                                  Name = EventSourceManager.RadialMenuEventSourceName,
                                  DisplayName = "Actions Ring – Default",
                                  Type = EventSourceType.ActionsRing,
                                  Events = new List<EventSourceItem>(4)
                                           {
                                               new EventSourceItem
                                               {
                                                   Name = EventSourceManager.RadialMenuMouseLeaveEventName,
                                                   DisplayName = "Mouse leave",
                                                   Description = "Mouse leaves the Actions Ring"
                                               },
                                               new EventSourceItem
                                               {
                                                   Name = EventSourceManager.RadialMenuSliderMinValueReachedEventName,
                                                   DisplayName = "Slider minimum value reached",
                                                   Description = "Slider minimum value is reached"
                                               },
                                               new EventSourceItem
                                               {
                                                   Name = EventSourceManager.RadialMenuSliderMaxValueReachedEventName,
                                                   DisplayName = "Slider maximum value reached",
                                                   Description = "Slider maximum value is reached"
                                               },
                                               new EventSourceItem
                                               {
                                                   Name = EventSourceManager.RadialMenuMouseEnterEventName,
                                                   DisplayName = "Mouse enter",
                                                   Description = "Mouse enters the Actions Ring"
                                               }
                                           }
                              };

            // Registers the source before attaching the device handlers, so the source is
            // announced before any of its events can be raised.
            this.AddEventSource(eventSource);

            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.MouseEnter += this.OnRadialMenuMouseEnter;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.MouseLeave += this.OnRadialMenuMouseLeave;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.AdjustmentSliderMinValueReached += this.OnRadialMenuAdjustmentSliderMinValueReached;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.AdjustmentSliderMaxValueReached += this.OnRadialMenuAdjustmentSliderMaxValueReached;

            Tracer.Trace($"Add radial menu event source '{eventSource.Name}' (events: {eventSource.Events.Count})");
        }

        /// <summary>
        /// Detaches the same four handlers that AddRadialMenuEventSource attached, then removes the
        /// source by type and constant name.
        /// </summary>
        private void RemoveRadialMenuEventSource()
        {
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.MouseEnter -= this.OnRadialMenuMouseEnter;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.MouseLeave -= this.OnRadialMenuMouseLeave;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.AdjustmentSliderMinValueReached -= this.OnRadialMenuAdjustmentSliderMinValueReached;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.AdjustmentSliderMaxValueReached -= this.OnRadialMenuAdjustmentSliderMaxValueReached;
            this.RemoveEventSource(EventSourceType.ActionsRing, EventSourceManager.RadialMenuEventSourceName);
        }

        /// <summary>
        /// Each of the four radial-menu handlers ignores its arguments and only forwards its fixed
        /// event name.
        /// </summary>
        private void OnRadialMenuMouseEnter(Object sender, RadialMenuMouseEnterEventArgs args)
        {
            this.RaiseRadialMenuEvent(EventSourceManager.RadialMenuMouseEnterEventName);
        }

        private void OnRadialMenuMouseLeave(Object sender, RadialMenuMouseLeaveEventArgs args)
        {
            this.RaiseRadialMenuEvent(EventSourceManager.RadialMenuMouseLeaveEventName);
        }

        private void OnRadialMenuAdjustmentSliderMinValueReached(Object sender, RadialMenuAdjustmentSliderMinValueReachedEventArgs args)
        {
            this.RaiseRadialMenuEvent(EventSourceManager.RadialMenuSliderMinValueReachedEventName);
        }

        private void OnRadialMenuAdjustmentSliderMaxValueReached(Object sender, RadialMenuAdjustmentSliderMaxValueReachedEventArgs args)
        {
            this.RaiseRadialMenuEvent(EventSourceManager.RadialMenuSliderMaxValueReachedEventName);
        }

        /// <summary>
        /// Raised on the fixed Actions Ring source name and type, without checking that the source
        /// is still registered.
        /// </summary>
        private void RaiseRadialMenuEvent(String eventName)
        {
            this.MessageHandler.SendEventRaisedEvent(EventSourceType.ActionsRing, EventSourceManager.RadialMenuEventSourceName, eventName);
        }

        /// <summary>
        /// The min/max text goes only to the log; subscribers receive the same event name for both
        /// limits.
        /// </summary>
        private void LogAndRaisePluginAdjustmentValueLimitReachedEvent(PluginAdjustmentValueChangedEventArgs args, String text)
        {
            // Raised as the automatic item that the default source lists for bounded adjustments.
            const String eventName = EventSourceManager.PluginAdjustmentValueChangedEventName;

            // The plugin name comes from the action name, not from a plugin object. The event is
            // raised on the plugin's default source, so plugin "Foo" raises on
            // "Foo.EventSource.Default".
            var pluginName = new ActionString(args.ActionName).PluginName;

            this.LogPluginEvent(pluginName, EventSourceManager.DefaultPluginEventSourceName, eventName, text);
            this.RaisePluginEvent(pluginName, EventSourceManager.DefaultPluginEventSourceName, eventName);
        }

        /// <summary>
        /// Internal and static, so code outside this class can build the same item; it is also used
        /// by TryGetPluginAdjustmentValueChangedEvent.
        /// </summary>
        internal static EventSourceItem CreateAdjustmentEventSourceItem()
        {
            return new EventSourceItem
                   {
                       Name = EventSourceManager.PluginAdjustmentValueChangedEventName,
                       DisplayName = EventSourceManager.PluginAdjustmentValueChangedEventDisplayName,
                       Description = EventSourceManager.PluginAdjustmentValueChangedEventDescription
                   };
        }

        /// <summary>
        /// Only sources with at least one event are registered and counted; for example, a default
        /// source with no YAML, dynamic or automatic events is dropped here.
        /// </summary>
        private void AddPluginEventSource(Plugin plugin, EventSource eventSource, ref Int32 eventSourceCount, ref Int32 eventSourceEventsCount)
        {
            if (eventSource.Events.Count > 0)
            {
                eventSourceCount++;
                eventSourceEventsCount += eventSource.Events.Count;

                this.AddEventSource(eventSource);

                plugin.Log.Info($"EventSourceManager.AddPluginEventSources added, Default: {eventSource.IsDefault}, Name: '{eventSource.Name}', DisplayName: '{eventSource.DisplayName}', EventsCount: {eventSource.Events.Count}, Capabilities: '{String.Join(", ", eventSource.Capabilities)}'");
            }
        }

        /// <summary>
        /// Same mapping as GetIconType: vector images give "SVG", others "PNG".
        /// AddPluginEventSourceEvents uses this static version.
        /// </summary>
        internal static String GetVectorIconType(BitmapImage icon){
            if (!icon.IsVectorImage){
                return "PNG";
            }
            return "SVG";
        }
    }
}
