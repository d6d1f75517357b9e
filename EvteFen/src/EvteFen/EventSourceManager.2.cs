/*
 * Keeps a registry of event sources and passes their arrival, departure and raised events to a
 * message handler. Each plugin package can supply sources as YAML files in its events directory,
 * and there is also one fixed Action Ring source. Start registers sources for plugins that are
 * already present, adds the Action Ring source, and then subscribes to plugin manager events, so
 * that later loads, unloads, mode changes and adjustment value changes add, remove or fire
 * sources. Stop undoes these steps. Plugin sources are named "<plugin>___<source>" by
 * CreateEventSourceName, and raising and unloading build or match names in that same form.
 * Registry changes and raised plugin events are traced, and they are also appended to a text file
 * when file logging is enabled.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using global::EvteFen.Devices.Zalbevan7Devices;

    /// <summary>
    /// Relies on the base class for the EvteFen instance, which gives access to the plugin manager,
    /// the settings-driven device manager and the radial menu message handler used below.
    /// </summary>
    public class EventSourceManager : EvteFenManagerBase
    {
        /// <summary>
        /// Source part of the name used when raising adjustment limit events, giving names such as
        /// "Foo___AdjustmentValueLimitReached" for plugin Foo.
        /// </summary>
        private const String AdjustmentValueLimitReached = "AdjustmentValueLimitReached";

        private EventSourcesMessageHandler _messageHandler;

        /// <summary>
        /// True only when InitLog created the log file; Log checks this before touching
        /// _logFilePath or _logLockObject.
        /// </summary>
        private Boolean _isLogFileEnabled;

        private String _logFilePath;

        /// <summary>
        /// Created only when file logging is enabled, so it stays null otherwise.
        /// </summary>
        private Object _logLockObject;

        /// <summary>
        /// Source part of the name used when raising mode change events, for example
        /// "Foo___PluginModeChanged".
        /// </summary>
        private const String PluginModeChanged = "PluginModeChanged";

        /// <summary>
        /// Holds both Dynamic plugin sources and the Standard Action Ring source; entries are
        /// identified by type plus name.
        /// </summary>
        private readonly List<EventSource> _eventSources = new List<EventSource>();

        public const String PluginPackageEventsDirectoryName = "events";

        public const String PluginPackageExtraDirectoryName = "extra";

        public const String PluginPackageHapticsMappingFileName = "eventMapping.yaml";

        public const String DefaultPluginEventSourceFileName = "DefaultEventSource.yaml";

        public const String DefaultPluginEventSourceName = "Default";

        /// <summary>
        /// Follows the same "&lt;owner&gt;___&lt;source&gt;" form that CreateEventSourceName
        /// produces for plugin sources.
        /// </summary>
        public const String RadialMenuEventSourceName = "ActionsRing___Default";

        public const String RadialMenuMouseEnterEventName = "MouseEnter";

        public const String RadialMenuMouseLeaveEventName = "MouseLeave";

        public const String RadialMenuSliderMinValueReachedEventName = "SliderMinValueReached";

        public const String RadialMenuSliderMaxValueReachedEventName = "SliderMaxValueReached";

        public EventSourcesMessageHandler MessageHandler
        {
            get => this._messageHandler;
            private set => this._messageHandler = value;
        }

        /// <summary>
        /// Exposes the live list itself, so callers that enumerate it while sources are added or
        /// removed must take a snapshot first, as Stop and OnPluginUnloaded do.
        /// </summary>
        public IEnumerable<EventSource> EventSources => this._eventSources;

        /// <summary>
        /// InitLog runs during construction, so the log file is reset when the manager is created,
        /// before Start is called.
        /// </summary>
        public EventSourceManager(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
        {
            this.MessageHandler = new EventSourcesMessageHandler(this.EvteFen, this);
            this.InitLog();
        }

        private void OnPluginAdjustmentValueChanged(Object sender, PluginAdjustmentValueChangedEventArgs e)
        {
            // Only boxed Double values pass the type test below. A null adjustment value, or a
            // value of another numeric type such as Int32, makes the handler return without
            // raising anything.
            var eventValue = e.AdjustmentValue?.Value;

            // Check if adjustment has a value
            if ((eventValue == null) || (!(eventValue is Double number)))
            {
                return;
            }

            // Check if slider has hit min value. This event is triggered even if the value is already at the min value
            // on the current item.
            if ((e.AdjustmentValue.MinValue is Double minNumber) && (number == minNumber))
            {
                // The minimum is tested first, so when MinValue equals MaxValue and the value
                // matches both, only the minimum text is logged. Example: value 0.0 with MinValue
                // 0.0 logs SliderMinimumValueReached.
                RaiseAdjustmentValueLimitReachedEvent("SliderMinimumValueReached");
            }

            // Check if slider has hit max value. This event is triggered even if the value is already at the max value
            // on the current item.
            else if ((e.AdjustmentValue.MaxValue is Double maxNumber) && (number == maxNumber))
            {
                RaiseAdjustmentValueLimitReachedEvent("SliderMaximumValueReached");
            }

            // The value string only goes into the log. The raised event always carries source
            // AdjustmentValueLimitReached and event ValueLimitReached, so receivers see the same
            // event for both limits. Example: for an action of plugin Foo, the raised event is
            // source "Foo___AdjustmentValueLimitReached", event "ValueLimitReached".
            void RaiseAdjustmentValueLimitReachedEvent(String value)
            {
                var pluginName = new ActionString(e.ActionName).PluginName;

                this.LogPluginEvent(pluginName, AdjustmentValueLimitReached, "ValueLimitReached", value);
                this.RaisePluginEvent(pluginName, AdjustmentValueLimitReached, "ValueLimitReached");
            }
        }

        /// <summary>
        /// Returns true at the first dynamic adjustment that declares a minimum or maximum, either
        /// on the action itself or on any PluginAdjustmentParameter among its parameters. Its
        /// signature matches AutomaticEventTryGet so that AddAutomaticPluginEvents can pass it as a
        /// delegate.
        /// </summary>
        private Boolean TryGetPluginAdjustmentValueChangedEvent(Plugin plugin, EventSource eventSource, out EventSourceItem adjustmentValueLimitReachedEvent)
        {
            // Check if plugin has any plugin adjustments which have a minimum or maximum value
            foreach (var action in plugin.DynamicAdjustments.GetActions())
            {
                // First check if adjustment itself has a minimum or maximum value
                if ((action.AdjustmentMinValue != null) || (action.AdjustmentMaxValue != null))
                {
                    adjustmentValueLimitReachedEvent = CreateAdjustmentValueItem();
                    return true;
                }

                // Next check if action has adjustment parameters with a minimum or maximum value
                if (!action.HasParameter || !action.TryGetParameters(out var parameters))
                {
                    // Skips actions without parameters, or whose parameters cannot be read, and
                    // moves on to the next action.
                    continue;
                }

                for (var i = 0; i < parameters.Length; i++)
                {
                    var parameter = parameters[i] as PluginAdjustmentParameter;
                    if (parameter == null)
                    {
                        // Skips parameters of any other type, since only PluginAdjustmentParameter
                        // carries limit values.
                        continue;
                    }

                    if ((parameter.AdjustmentMinValue != null) || (parameter.AdjustmentMaxValue != null))
                    {
                        adjustmentValueLimitReachedEvent = CreateAdjustmentValueItem();
                        return true;
                    }
                }
            }

            // When no adjustment has limits, the output is null and the result false, so
            // AddAutomaticPluginEvent adds nothing.
            adjustmentValueLimitReachedEvent = null;
            return false;

            // The item name must match the event name "ValueLimitReached" that
            // RaiseAdjustmentValueLimitReachedEvent sends.
            static EventSourceItem CreateAdjustmentValueItem()
            {
                return new EventSourceItem
                {
                    Name = "ValueLimitReached",
                    DisplayName = "Adjustment Value Limit Reached",
                    Description = "An event is raised when an adjustment value has reached its minimum or maximum value"
                };
            }
        }

        /// <summary>
        /// Starts event source manager operation.
        /// </summary>
        public Boolean Start()
        {
            // Returns true whenever it runs to the end. Exceptions while reading a plugin's event
            // files are caught and traced inside AddPluginEventSources instead of failing the
            // start.
            this.Log(null, null, "Starting...");

            // Add event sources for all installed plugins
            foreach (var plugin in this.EvteFen.PluginManager.Plugins)
            {
                this.AddPluginEventSources(plugin);
            }

            // Add the radial menu event source
            this.AddRadialMenuEventSource();

            // Subscriptions are made after the initial pass over installed plugins. Stop removes
            // these same four method groups, and it must do so for the handlers to actually
            // detach.
            this.EvteFen.PluginManager.PluginLoaded += this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginUnloaded += this.OnPluginUnloaded;
            this.EvteFen.PluginManager.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
            this.EvteFen.PluginManager.PluginModeChanged += this.OnPluginModeChanged;
            return true;
        }

        /// <summary>
        /// Stops event source manager operation.
        /// </summary>
        public Boolean Stop()
        {
            // Detaches from the plugin manager first, so no loads or raised plugin events arrive
            // while the registry is being emptied.
            this.EvteFen.PluginManager.PluginLoaded -= this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;
            this.EvteFen.PluginManager.PluginAdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
            this.EvteFen.PluginManager.PluginModeChanged -= this.OnPluginModeChanged;

            // Remove all existing event sources
            foreach (var eventSource in this.EventSources.ToList())
            {
                // Iterates a ToList snapshot because this call removes items from _eventSources;
                // enumerating the live list while removing would throw InvalidOperationException.
                // Each source is removed with its own type, so Dynamic and Standard sources are
                // both handled.
                this.RemoveEventSource(eventSource.Type, eventSource.Name);
            }

            // Detaches the radial menu handlers. The loop above has already taken the Action Ring
            // source out of the list.
            this.RemoveRadialMenuEventSource();

            this.Log(null, null, "Stopped.");
            return true;
        }

        public Boolean EventSourceExists(EventSource eventSource)
        {
            // Matching is delegated to IsSameAs with only the candidate's type and name, so the
            // candidate's other fields play no part.
            return this.EventSources.Any(x => x.IsSameAs(eventSource.Type, eventSource.Name));
        }

        public void AddEventSource(EventSource eventSource)
        {
            // There should never be multiple event sources with the same name but who knows...
            if (this.EventSourceExists(eventSource))
            {
                // A duplicate is dropped without sending a message, so receivers see at most one
                // arrival for each type and name.
                this.Log(eventSource.Name, null, "New event source ignored because it already exists");
                return;
            }

            // The source is added before the arrival message is sent, so a receiver that reacts to
            // the message already finds the source in EventSources.
            this._eventSources.Add(eventSource);
            this.Log(eventSource.Name, null, "New event source added");
            this.MessageHandler.SendEventSourceArrivedEvent(eventSource);
        }

        public void RemoveEventSource(EventSourceType eventSourceType, String eventSourceName)
        {
            // RemoveAll removes every match, and the departed message is sent once whatever the
            // count. When nothing matches, no message is sent.
            if (this._eventSources.RemoveAll(x => x.IsSameAs(eventSourceType, eventSourceName)) > 0)
            {
                this.Log(eventSourceName, null, "Event source removed");
                this.MessageHandler.SendEventSourceDepartedEvent(eventSourceType, eventSourceName);
            }
            else
            {
                this.Log(eventSourceName, null, "Event source removal failed - not found");
            }
        }

        public void SendEvent(EventSourceType eventSourceType, String eventSourceName, String eventName)
        {
            // Passes the event straight to the message handler without checking that the named
            // source is registered.
            this.MessageHandler.SendEventRaisedEvent(eventSourceType, eventSourceName, eventName);
        }

        #region EventSource logging

        private void InitLog()
        {
            // The log sits in an eventTracing subfolder of the tracer's log directory.
            this._logFilePath = Path.Combine(Tracer.GetLogFileDirectory(), "eventTracing", "EventSourcesLog.txt");

            // The previous file is deleted before the enabled check, so a log from an earlier run
            // never survives, even when file logging is now off.
            IoHelpers.DeleteFile(this._logFilePath);

            // File logging is on when either tracer file logging is enabled or the
            // EventSourceLogEnabled setting in the EventTracing section is true. The setting
            // defaults to false.
            if (!Tracer.IsLogFileEnabled() && !ZalbevanSettings.Instance.Get("EventSourceLogEnabled", false, "EventTracing"))
            {
                this._isLogFileEnabled = false;
                // The path is cleared and the lock object stays null, so Log must return at its
                // enabled check before using either.
                this._logFilePath = null;
                return;
            }

            // The empty file is created up front, so later appends always target a file that
            // InitLog set up.
            IoHelpers.CreateEmptyFile(this._logFilePath);

            this._logLockObject = new Object();
            this._isLogFileEnabled = true;
        }

        private void LogPluginEvent(String pluginName, String eventSourceName, String eventName, String value)
        {
            // Example: plugin Foo, source PluginModeChanged, event ModeChanged and value Edit give
            // the log line "Foo___PluginModeChanged: ModeChanged: Edit".
            this.Log(this.CreateEventSourceName(pluginName, eventSourceName), eventName, value);
        }

        private void Log(String eventSourceName, String eventName = null, String value = null)
        {
            String logLine;

            // Null parts print as empty text. For example, Log(null, null, "Stopped.") gives ": :
            // Stopped.".
            logLine = $"{eventSourceName}: {eventName}: {value}";
            Tracer.Trace("EventSources: " + logLine);

            // This return has to come before the lock because _logLockObject is null when file
            // logging is disabled, and locking on null throws ArgumentNullException.
            if (!this._isLogFileEnabled)
            {
                return;
            }

            // Use a lock to guarantee the integrity of log lines as this can run in parallel on multiple threads
            lock (this._logLockObject)
            {
                // Each file line is prefixed with the tracer's time stamp and ends with CRLF.
                IoHelpers.AppendTextFile(this._logFilePath, $"{Tracer.GetDateTime()}: {logLine}\r\n");
            }
        }

        #endregion EventSource logging

        private void OnPluginModeChanged(Object sender, PluginModeChangedEventArgs e)
        {
            // The mode or submode name is only written to the log. The raised event is source
            // "<plugin>___PluginModeChanged" with event ModeChanged and carries no mode
            // information.
            var pluginName = e.Plugin.Name;

            this.LogPluginEvent(pluginName, EventSourceManager.PluginModeChanged, "ModeChanged", e.ModeOrSubMode.Name);
            this.RaisePluginEvent(pluginName, EventSourceManager.PluginModeChanged, "ModeChanged");
        }

        private Boolean TryGetPluginModeChangedEvent(Plugin plugin, EventSource eventSource, out EventSourceItem modeChangedEvent)
        {
            // A plugin that has only one mode gets no ModeChanged item in its default source.
            if (plugin.HasOnlyOneMode())
            {
                modeChangedEvent = null;
                return false;
            }

            // The item name must match the event name "ModeChanged" that OnPluginModeChanged
            // raises.
            modeChangedEvent = new EventSourceItem
            {
                Name = "ModeChanged",
                DisplayName = "Plugin Mode Changed",
                Description = "An event is raised when the plugin mode has changed"
            };

            return true;
        }

        private void OnPluginLoaded(Object sender, PluginLoadedEventArgs e)
        {
            // Exceptions are traced and not rethrown, so a failure while reading one plugin's
            // event files does not escape this handler into the plugin manager.
            try
            {
                // A plugin name that the manager cannot resolve is ignored.
                if (this.EvteFen.PluginManager.TryGetPlugin(e.PluginName, out var plugin))
                {
                    this.AddPluginEventSources(plugin);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Exception from EventSourceManager.OnPluginLoaded(). Plugin name {e.PluginName}");
            }
        }

        private void OnPluginUnloaded(Object sender, PluginUnloadedEventArgs e)
        {
            // Passing "" rather than null keeps CreateEventSourceName from substituting Default,
            // so the result is the bare prefix, for example "Foo___", which matches every source
            // name of plugin Foo.
            var eventSourceName = this.CreateEventSourceName(e.PluginName, "");

            foreach (var eventSourceItemName in this.EventSources.Select(x => x.Name).ToList())
            {
                if (eventSourceItemName.StartsWithNoCase(eventSourceName))
                {
                    // Only the Dynamic type is removed, so the Standard Action Ring source is left
                    // alone even if its name happens to match. The list is read through a ToList
                    // snapshot because this call changes _eventSources.
                    this.RemoveEventSource(EventSourceType.Dynamic, eventSourceItemName);
                }
            }
        }

        /// <summary>
        /// Finds and adds plugin event sources.
        /// </summary>
        private void AddPluginEventSources(Plugin plugin)
        {
            // A plugin without a package returns before the try block, so the finally block does
            // not log counts and no raise delegate is given to the plugin.
            if (plugin?.PluginPackage == null)
            {
                Tracer.Error($"EventSourceManager.AddPluginEventSources failed - {plugin?.Name} is not a plugin package so cannot have events.");
                return;
            }

            Tracer.Trace($"EventSourceManager.AddPluginEventSources running for plugin {plugin.Name}");

            // These counters are captured by the local function AddEventSourceIfContainsEvents,
            // which updates them as sources are registered.
            var eventSourceCount = 0;
            var eventSourceEventCount = 0;

            try
            {
                // Check if we have an events directory
                if (String.IsNullOrEmpty(plugin.PluginPackage.PluginPackageDirectoryPath))
                {
                    // Early returns inside the try block still run the finally block, so the
                    // plugin log records "0 suitable event sources found with 0 events".
                    return;
                }

                var eventsDirectoryPath = Path.Combine(plugin.PluginPackage.PluginPackageDirectoryPath, PluginPackageEventsDirectoryName);

                var eventsDirectory = new DirectoryInfo(eventsDirectoryPath);
                if (!eventsDirectory.Exists)
                {
                    return;
                }

                // Check if we have a default event configuration
                var defaultPluginEventsFilePath = Path.Combine(eventsDirectoryPath, DefaultPluginEventSourceFileName);

                // With createIfMissing set to true, a default source is built even when
                // DefaultEventSource.yaml is absent. The call returns false only when the file
                // cannot be deserialized or an exception occurs.
                if (this.AddPluginEventSourceEvents(plugin, eventsDirectoryPath, defaultPluginEventsFilePath, true, out var defaultPluginEventsItem))
                {
                    // AddDynamicPluginEvents dereferences the source, and a true result above
                    // guarantees that defaultPluginEventsItem is not null here.
                    eventSourceEventCount += this.AddDynamicPluginEvents(plugin, ref defaultPluginEventsItem);

                    // Check for automatic plugin events
                    var automaticEventCount = this.AddAutomaticPluginEvents(plugin, ref defaultPluginEventsItem);
                    if (automaticEventCount > 0)
                    {
                        // Mark default event source as automatic plugin event source
                        defaultPluginEventsItem.Capabilities |= EventSourceCapabilities.Automatic;

                        eventSourceEventCount += automaticEventCount;
                    }

                    // Add the default events to event manager if there are any
                    AddEventSourceIfContainsEvents(defaultPluginEventsItem);
                }

                // Add other event sources
                foreach(var pluginEventsFile in eventsDirectory.EnumerateFiles("*.yaml"))
                {
                    // The default file is skipped because the block above already handled it. A
                    // file that fails to read is skipped, and the remaining files are still
                    // processed.
                    if (pluginEventsFile.Name.EqualsNoCase(DefaultPluginEventSourceFileName)
                        || !this.AddPluginEventSourceEvents(plugin, eventsDirectoryPath, pluginEventsFile.FullName, false, out var pluginEventsItem))
                    {
                        continue;
                    }

                    AddEventSourceIfContainsEvents(pluginEventsItem);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Exception when loading events for plugin {plugin.Name}");
            }
            finally
            {
                // Runs on success, on early return inside the try block and after a caught
                // exception alike.
                plugin.Log.Info($"{eventSourceCount} suitable event sources found with {eventSourceEventCount} events.");

                // Inform plugin to start raising events if there were suitable event sources detected
                if (eventSourceCount > 0)
                {
                    // The plugin receives a delegate to RaisePluginEvent(PluginEventSourceEvent)
                    // through a property, and only when at least one source with events was
                    // registered. A plugin with no such source never receives it.
                    plugin.PluginEvents.SetPropertyValue(PluginEventSourceManager.RaisePluginEventDelegatePropertyName, (Action<PluginEventSourceEvent>)this.RaisePluginEvent);
                }
            }

            void AddEventSourceIfContainsEvents(EventSource eventSource)
            {
                // Sources with no events are neither counted nor registered. This includes a
                // default source that has no file and gained no dynamic or automatic events.
                if (eventSource.Events.Count > 0)
                {
                    eventSourceCount++;
                    eventSourceEventCount += eventSource.Events.Count;

                    this.AddEventSource(eventSource);

                    plugin.Log.Info($"Event source added: default {eventSource.IsDefault}, name {eventSource.Name}, display name {eventSource.DisplayName}, {eventSource.Events.Count} events, capabilities {eventSource.Capabilities}.");
                }
            }
        }

        /// <summary>
        /// createIfMissing also marks the source as the default one: it selects the name Default,
        /// falls back to the plugin's display name and description, and sets IsDefault.
        /// AddPluginEventSources passes its events directory as pluginPackageDirectoryPath, so
        /// IconFile and the extra directory are resolved inside the events directory.
        /// </summary>
        private Boolean AddPluginEventSourceEvents(Plugin plugin, String pluginPackageDirectoryPath, String eventsFilePath, Boolean createIfMissing, out EventSource pluginEventSource)
        {
            String iconFilePath;

            pluginEventSource = null;

            try
            {
                // Check if the given plugin events file exists
                if (File.Exists(eventsFilePath))
                {
                    // Read plugin events source from the file
                    if (!YamlHelpers.TryDeserializeFromFile(eventsFilePath, out pluginEventSource))
                    {
                        // A file that exists but cannot be deserialized yields false without
                        // reaching the catch block.
                        return false;
                    }
                }
                else
                {
                    // Create a default event source if the file does not exist and if we got the flag
                    if (createIfMissing)
                    {
                        pluginEventSource = new EventSource();
                    }
                    else
                    {
                        return false;
                    }
                }

                // Populate event source with plugin data
                var eventSourceFileName = (createIfMissing == true) ? DefaultPluginEventSourceName : Path.GetFileNameWithoutExtension(eventsFilePath);
                // Type and Name are always overwritten, whatever the file says. Example: plugin
                // Foo with file Sliders.yaml gives "Foo___Sliders", and the default source gives
                // "Foo___Default".
                pluginEventSource.Type = EventSourceType.Dynamic;
                pluginEventSource.Name = this.CreateEventSourceName(plugin.Name, eventSourceFileName);

                // Display name and description from the file are kept, and only null values are
                // filled in. A non-default source falls back to its file name and an empty
                // description.
                if (pluginEventSource.DisplayName == null)
                {
                    pluginEventSource.DisplayName = (createIfMissing == true) ? plugin.Info.DisplayName : eventSourceFileName;
                }

                if (pluginEventSource.Description == null)
                {
                    pluginEventSource.Description = (createIfMissing == true) ? plugin.Info.Description : "";
                }
                pluginEventSource.IsDefault = createIfMissing;

                // Read plugin event source icon
                BitmapImage iconImage = null;

                // First check if event source file has specified an icon file
                if (!String.IsNullOrEmpty(pluginEventSource.IconFile))
                {
                    // The icon file is used only if it exists and decodes. Otherwise Icon stays as
                    // it is and the plugin icon check below can apply.
                    iconFilePath = Path.Combine(pluginPackageDirectoryPath, pluginEventSource.IconFile);
                    if (File.Exists(iconFilePath))
                    {
                        if (BitmapImage.TryCreateFromFile(iconFilePath, out iconImage))
                        {
                            pluginEventSource.Icon = iconImage.ToBase64String();
                            pluginEventSource.IconType = this.GetIconType(iconImage);
                        }
                    }
                }

                // If not then use the plugin icon as the event source icon
                if ((pluginEventSource.Icon == null) && (plugin.Info.Icon != null))
                {
                    pluginEventSource.Icon = plugin.Info.Icon.ToBase64String();
                    pluginEventSource.IconType = this.GetIconType(plugin.Info.Icon);
                }

                // Add plugin event source data file directory path
                var dataFilesPath = Path.Combine(pluginPackageDirectoryPath, PluginPackageExtraDirectoryName);
                if (Directory.Exists(dataFilesPath))
                {
                    pluginEventSource.PluginDataDirectoryPath = Path.GetFullPath(dataFilesPath);

                    if (File.Exists(Path.Combine(dataFilesPath, "eventMapping.yaml")))
                    {
                        pluginEventSource.Capabilities |= EventSourceCapabilities.PluginEventSource;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // After any exception, the output is set to null and false is returned, so a
                // partly filled source never reaches the caller.
                Tracer.Error(ex, $"Exception when adding event source from plugin {plugin.Name}, file {eventsFilePath}");
            }

            pluginEventSource = null;
            return false;
        }

        /// <summary>
        /// Reads a source without naming or registering it. eventSourcePath is a package root, and
        /// the file comes from its events subfolder, with DefaultEventSource.yaml used when no file
        /// name is given. Type, Name and DisplayName are left as the YAML sets them.
        /// </summary>
        internal Boolean TryReadPluginEventSourceFile(String eventSourcePath, out EventSource eventSource, String eventSourceFileName = null)
        {
            eventSource = null;
            try
            {
                if (IoHelpers.DirectoryExists(eventSourcePath))
                {
                    var eventsDirectoryPath = Path.Combine(eventSourcePath, "events");

                    var eventSourceFilePath = Path.Combine(eventsDirectoryPath, eventSourceFileName ?? DefaultPluginEventSourceFileName);
                    if (File.Exists(eventSourceFilePath))
                    {
                        if (YamlHelpers.TryDeserializeFromFile(eventSourceFilePath, out eventSource))
                        {
                            if (!String.IsNullOrEmpty(eventSource.IconFile))
                            {
                                var iconFilePath = Path.Combine(eventsDirectoryPath, eventSource.IconFile);
                                if (File.Exists(iconFilePath))
                                {
                                    if (BitmapImage.TryCreateFromFile(iconFilePath, out var iconImage))
                                    {
                                        eventSource.Icon = iconImage.ToBase64String();
                                        eventSource.IconType = this.GetIconType(iconImage);
                                    }
                                }
                            }

                            // Add a plugin event source data file directory path
                            var dataFilesPath = Path.Combine(eventsDirectoryPath, "extra");
                            // A missing extra directory explicitly sets the path to null,
                            // overriding any value read from the file.
                            eventSource.PluginDataDirectoryPath = Directory.Exists(dataFilesPath) ? Path.GetFullPath(dataFilesPath) : null;

                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Exception when reading plugin event source from file {eventSourceFileName}, plugin path {eventSourcePath}");
            }

            // Reached when the directory or file is missing, when deserialization fails, or after
            // a caught exception.
            return false;
        }

        private String GetIconType(BitmapImage image)
        {
            // Vector images are reported as "svg" and all others as "raster".
            return image.IsVectorImage ? "svg" : "raster";
        }

        private void RaisePluginEvent(PluginEventSourceEvent pluginEvent)
        {
            // The log line uses Default when the plugin gives no source name. The next call passes
            // the null through, and CreateEventSourceName applies the same fallback, so both refer
            // to "<plugin>___Default".
            this.LogPluginEvent(pluginEvent.PluginName, pluginEvent.EventSourceName ?? DefaultPluginEventSourceName, pluginEvent.EventName, "Sending");
            this.RaisePluginEvent(pluginEvent.PluginName, pluginEvent.EventSourceName, pluginEvent.EventName);
        }

        private void RaisePluginEvent(String pluginName, String eventSourceName, String eventName)
        {
            eventSourceName = this.CreateEventSourceName(pluginName, eventSourceName);
            // Every plugin-raised event is sent with the Dynamic type and the full
            // "<plugin>___<source>" name.
            this.MessageHandler.SendEventRaisedEvent(EventSourceType.Dynamic, eventSourceName, eventName);
        }

        /// <summary>
        /// Adds standard plugin event sources if the plugin supports them.
        /// </summary>
        /// <param name="plugin">Plugin for which to add the event source</param>
        /// <param name="defaultEventSource">Default event source that was read from the plugin package. This may be NULL if plugin didn't have these events</param>
        private Int32 AddAutomaticPluginEvents(Plugin plugin, ref EventSource defaultEventSource)
        {
            // The mode item is tried first and the adjustment item second. Both are inserted at
            // index 0, so the adjustment item ends up ahead of the mode item. The sum ranges from
            // 0 to 2.
            return this.AddAutomaticPluginEvent(plugin, ref defaultEventSource, this.TryGetPluginModeChangedEvent)
                 + this.AddAutomaticPluginEvent(plugin, ref defaultEventSource, this.TryGetPluginAdjustmentValueChangedEvent);
        }

        /// <summary>
        /// Adds a single standard plugin event if the plugin supports it.
        /// </summary>
        /// <param name="plugin">Plugin for which to add the event source</param>
        /// <param name="defaultEventSource">Default event source that was read from the plugin package. This may be NULL if plugin didn't have these events</param>
        /// <param name="addEvent">Adding method that is wrapped by a predicate delegate. This is called to check each standard plugin event type.</param>
        private Int32 AddAutomaticPluginEvent(Plugin plugin, ref EventSource defaultEventSource, AutomaticEventTryGet addEvent)
        {
            // The try-get delegate receives defaultEventSource before any replacement. When it was
            // null and an item is produced, a new source is created, and the ref parameter hands
            // that new source back to the caller.
            if (addEvent(plugin, defaultEventSource, out var modeChangedEvent))
            {
                if (defaultEventSource == null)
                {
                    defaultEventSource = new EventSource();
                }

                // Insertion at index 0 puts automatic items ahead of events read from the file.
                defaultEventSource.Events.Insert(0, modeChangedEvent);
                this.LogPluginEvent(plugin.Name, "AutomaticEvent", modeChangedEvent.Name, "Added");
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Requires a non-null defaultEventSource whenever the plugin has dynamic events, because
        /// the list is dereferenced without a check. Each item is inserted at index 0, which
        /// reverses the list order: [A, B] ends up as B then A ahead of the file events.
        /// </summary>
        private Int32 AddDynamicPluginEvents(Plugin plugin, ref EventSource defaultEventSource)
        {
            // Check if plugin has any dynamic events that need to added as well
            if (plugin.PluginEvents.TryGetPropertyValue(PluginEventSourceManager.DynamicPluginEventDelegatePropertyName, out List<PluginEventSourceItem> pluginEvents))
            {
                if ((pluginEvents != null) && (pluginEvents.Count > 0))
                {
                    foreach (var pluginEvent in pluginEvents)
                    {
                        defaultEventSource.Events.Insert(0, new EventSourceItem
                        {
                            Name = pluginEvent.Name,
                            DisplayName = pluginEvent.DisplayName,
                            Description = pluginEvent.Description
                        });
                    }

                    // Clear dynamic event list so we don't add them again if plugin is recompiled
                    plugin.PluginEvents.SetPropertyValue(PluginEventSourceManager.DynamicPluginEventDelegatePropertyName, null);

                    return pluginEvents.Count;
                }
            }

            return 0;
        }

        /// <summary>
        /// Common method used to create the globally unique name of an event source.
        /// </summary>
        /// <param name="pluginName">Plugin name</param>
        /// <param name="eventSourceName">Event source name inside plugin package</param>
        /// <returns>Globally unique event source name</returns>
        private String CreateEventSourceName(String pluginName, String eventSourceName)
        {
            // Only null becomes Default; an empty string is kept as is. Examples: ("Foo", null)
            // gives "Foo___Default", ("Foo", "Sliders") gives "Foo___Sliders", and ("Foo", "")
            // gives "Foo___".
            return pluginName + "___" + (eventSourceName ?? DefaultPluginEventSourceName);
        }

        private void AddRadialMenuEventSource()
        {
            // The Action Ring source is Standard, has a fixed name and does not come from any
            // plugin file.
            var eventSource = new EventSource
            {
                Name = EventSourceManager.RadialMenuEventSourceName,
                DisplayName = "Action Ring",
                Type = EventSourceType.Standard,
                Events = new List<EventSourceItem>
                {
                    new EventSourceItem
                    {
                        Name = EventSourceManager.RadialMenuMouseEnterEventName,
                        DisplayName = "Mouse Entered Area",
                        Description = "An event is raised when mouse cursor has entered the radial menu area."
                    },
                    new EventSourceItem
                    {
                        Name = EventSourceManager.RadialMenuMouseLeaveEventName,
                        DisplayName = "Mouse Left Area",
                        Description = "An event is raised when mouse cursor has left the radial menu area."
                    },
                    new EventSourceItem
                    {
                        Name = EventSourceManager.RadialMenuSliderMinValueReachedEventName,
                        DisplayName = "Slider Minimum Value Reached",
                        Description = "An event is raised when a spinner adjustment has repeatedly been trying to set a value below minimum adjustment value."
                    },
                    new EventSourceItem
                    {
                        Name = EventSourceManager.RadialMenuSliderMaxValueReachedEventName,
                        DisplayName = "Slider Maximum Value Reached",
                        Description = "An event is raised when a spinner adjustment has repeatedly been trying to set a value above maximum adjustment value."
                    }
                }
            };

            // The source is registered before the handlers are attached, so its arrival message
            // precedes any raised radial menu event.
            this.AddEventSource(eventSource);

            // Each radial menu notification is turned into one named event on the Action Ring
            // source through RaiseRadialMenuEvent.
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.MouseEnter += this.OnRadialMenuMouseEnter;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.MouseLeave += this.OnRadialMenuMouseLeave;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.AdjustmentSliderMinValueReached += this.OnRadialMenuAdjustmentSliderMinValueReached;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.AdjustmentSliderMaxValueReached += this.OnRadialMenuAdjustmentSliderMaxValueReached;

            Tracer.Trace($"Radial menu event source {eventSource.Name} added with {eventSource.Events.Count} events");
        }

        private void RemoveRadialMenuEventSource()
        {
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.MouseEnter -= this.OnRadialMenuMouseEnter;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.MouseLeave -= this.OnRadialMenuMouseLeave;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.AdjustmentSliderMinValueReached -= this.OnRadialMenuAdjustmentSliderMinValueReached;
            this.EvteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.AdjustmentSliderMaxValueReached -= this.OnRadialMenuAdjustmentSliderMaxValueReached;

            // The Standard type must be passed for RemoveEventSource to match this source.
            this.RemoveEventSource(EventSourceType.Standard, EventSourceManager.RadialMenuEventSourceName);
        }

        private void OnRadialMenuMouseEnter(Object sender, RadialMenuMouseEnterEventArgs e)
        {
            this.RaiseRadialMenuEvent(EventSourceManager.RadialMenuMouseEnterEventName);
        }

        private void OnRadialMenuMouseLeave(Object sender, RadialMenuMouseLeaveEventArgs e)
        {
            this.RaiseRadialMenuEvent(EventSourceManager.RadialMenuMouseLeaveEventName);
        }

        private void OnRadialMenuAdjustmentSliderMinValueReached(Object sender, RadialMenuAdjustmentSliderMinValueReachedEventArgs e)
        {
            this.RaiseRadialMenuEvent(EventSourceManager.RadialMenuSliderMinValueReachedEventName);
        }

        private void OnRadialMenuAdjustmentSliderMaxValueReached(Object sender, RadialMenuAdjustmentSliderMaxValueReachedEventArgs e)
        {
            this.RaiseRadialMenuEvent(EventSourceManager.RadialMenuSliderMaxValueReachedEventName);
        }

        private void RaiseRadialMenuEvent(String eventName)
        {
            // Radial menu events always use the Standard type and the fixed Action Ring name; the
            // handlers above pass no event argument data through.
            this.MessageHandler.SendEventRaisedEvent(EventSourceType.Standard, EventSourceManager.RadialMenuEventSourceName, eventName);
        }

        /// <summary>
        /// The shared signature of TryGetPluginModeChangedEvent and
        /// TryGetPluginAdjustmentValueChangedEvent, which lets AddAutomaticPluginEvent call either
        /// one.
        /// </summary>
        private delegate Boolean AutomaticEventTryGet(Plugin plugin, EventSource eventSource, out EventSourceItem adjustmentValueLimitReachedEvent);
    }
}
