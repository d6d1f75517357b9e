/*
 * Builds, starts, stops and disposes the service core, which owns all of its manager components
 * and hands itself to most of them. The constructor creates every component in a fixed order.
 * Start brings them up in dependency order, registers the message channels and servers, and sets
 * IsStarted only at the very end; Stop takes them down roughly in reverse, and Dispose calls Stop
 * before releasing the remaining native resources. System lock, power and session events feed a
 * background queue, which sends sleep and wake calls to the device managers and the state manager.
 * The class also reconciles service auto-startup with the stored setting and writes a
 * service-state data file that the configuration window receives as its command-line argument.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;

    using LogiEventTracing;

    using Zalbevan.Api.Features;
    using Zalbevan.NativeApi;
    using Zalbevan.Scarif;
    using EvteFen;
    using EvteFen.Accessibility;
    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan7Devices;
    using EvteFen.LogiTrace;

    /// <summary>
    /// Evtefen implementation.
    /// </summary>
    public sealed partial class EvteFen : IDisposable
    {
        /// <summary>
        /// Key passed to Tracer both to locate the logging enable file and to check whether the
        /// service arguments force logging on.
        /// </summary>
        private const String EnableLogging = "EnableLogging";

        /// <summary>
        /// Fixed, culture-invariant format for the day stored under LastTimeUpdateAvailable, so one
        /// stored string parses back to the same date on any locale.
        /// </summary>
        private const String CustomDateFormat = "yyyy-MM-dd";

        private readonly INativeMethods NativeMethods;

        private readonly INativeGui NativeGui;

        private readonly INativeService NativeService;

        private readonly INativeSystemEvents NativeSystemEvents;

        private readonly PluginUsageManager PluginUsageManager;

        /// <summary>
        /// Holds the path of the logging enable file only when Start created it, so Stop or the
        /// failed-start path deletes that file and never one that already existed.
        /// </summary>
        private string ConfigurationWindowDataFilePath;

        /// <summary>
        /// Serializes sleep and wake work onto one background worker, fed by GoSleep and WakeUp and
        /// drained by ProcessSleepRequest.
        /// </summary>
        private readonly BackgroundQueueEx<SleepRequest> SleepBackgroundQueue;

        /// <summary>
        /// Idle is only the initial value of lastProcessedState; EnqueueSleepState rejects it as a
        /// request.
        /// </summary>
        private enum SleepRequest { Idle, Sleep, Wake }

        private bool IsStartedField;

        /// <summary>
        /// Gets if the service has been successfully started.
        /// </summary>
        public Boolean IsStarted { get => this.IsStartedField; private set => this.IsStartedField = value; }

        /// <summary>
        /// Gets native API implementation.
        /// </summary>
        public INativeApi NativeApi { get; }

        /// <summary>
        /// Gets the control bus server component.
        /// </summary>
        public ZalbevanMessageServer ControlBusServer { get; }

        /// <summary>
        /// Gets the message server component.
        /// </summary>
        public ZalbevanMessageServer MessageServer { get; }

        /// <summary>
        /// Gets the messag center component.
        /// </summary>
        public ZalbevanMessageCenter MessageCenter { get; }

        /// <summary>
        /// Gets plugin library manager component.
        /// </summary>
        public LibraryPackageManager LibraryPackageManager { get; }

        /// <summary>
        /// Gets URL protocol handler component.
        /// </summary>
        public UrlProtocolHandler UrlProtocolHandler { get; }

        /// <summary>
        /// Gets naitve plugin manager component.
        /// </summary>
        public PluginManager PluginManager { get; }

        /// <summary>
        /// Gets helper for device mediation.
        /// </summary>
        public ZalbevanDeviceManager DeviceManager { get; }

        /// <summary>
        /// Gets helper for Service 1 mediation.
        /// </summary>
        public EvteFen1 EvteFen1 { get; }

        /// <summary>
        /// Gets the helper for Service 2 mediation.
        /// </summary>
        public EvteFen2 EvteFen2 { get; }

        /// <summary>
        /// Gets the helper class for Zalbevan7 Device mediation.
        /// </summary>
        public Zalbevan7DeviceManager Zalbevan7DeviceManager { get; }

        /// <summary>
        /// Gets cloud manager.
        /// </summary>
        public ZalbevanCloudManager CloudManager { get; }

        /// <summary>
        /// Gets user account manager.
        /// </summary>
        public UserAccountManager UserAccount { get; }

        /// <summary>
        /// Gets animated image manager.
        /// </summary>
        public AnimatedImageManager AnimatedImageManager { get; }

        /// <summary>
        /// Gets the application profile converter manager.
        /// </summary>
        public ApplicationProfileConverterManager ProfileConverter { get; }

        /// <summary>
        /// Gets service profile generating profiles for applications.
        /// </summary>
        public SupportedApplicationManager ProfileManager { get; }

        /// <summary>
        /// Gets application , device and custom profile state manager
        /// </summary>
        public DeviceStateManager StateManager { get; }

        /// <summary>
        /// Gets Zalbevan overlay manager.
        /// </summary>
        public ZalbevanOverlay Overlay { get; }

        /// <summary>
        /// Gets Zalbevan overlay manager for Zalbevan72 devices.
        /// </summary>
        public ZalbevanOverlay72 Overlay72 { get; }

        /// <summary>
        /// Gets software update manager.
        /// </summary>
        public SoftwareUpdateManager SoftwareUpdateManager { get; }

        /// <summary>
        /// Gets current configuration window.
        /// </summary>
        public ConfigurationWindow ConfigurationWindow { get; }

        /// <summary>
        /// Gets the contextual wheel manager.
        /// </summary>
        internal ContextualWheel ContextualWheel { get; }

        /// <summary>
        /// Gets the action executor.
        /// </summary>
        public ActionExecutor ActionExecutor { get; }

        /// <summary>
        /// Gets if the system is locked.
        /// </summary>
        public Boolean IsSystemLocked { get; private set; }

        /// <summary>
        /// Gets the event source manager.
        /// </summary>
        public EventSourceManager EventSourceManager { get; }

        /// <summary>
        /// Gets the event switch manager.
        /// </summary>
        public EasySwitchManager EasySwitchManager { get; }

        /// <summary>
        /// Gets the MultiIconRenderer.
        /// </summary>
        internal MultiIconRendererServiceManager MultiIconRenderer { get; }

        /// <summary>
        /// Gets the web extension manager.
        /// </summary>
        public WebExtensionManager WebExtensionManager { get; }

        /// <summary>
        /// Gets the LogiEventTracer.
        /// </summary>
        public LogiEventTracer LogiEventTracer { get; }

        /// <summary>
        /// Gets the localization manager.
        /// </summary>
        public LocalizationManager LocalizationManager { get; }

        /// <summary>
        /// Gets the <see cref="EvteFenIdleTimer"/>.
        /// </summary>
        public EvteFenIdleTimer IdleTimer { get; }

        /// <summary>
        /// Gets the mac accesibility.
        /// </summary>
        public MacAccessibility MacAccessibility { get; }

        /// <summary>
        /// Initialized with the other fields before the constructor body runs, so uptime counts
        /// from construction, not from Start.
        /// </summary>
        private readonly DateTime evteFenStartTime = DateTime.Now;

        /// <summary>
        /// Started in the constructor and stopped in Stop, so it runs even while the core is not
        /// started.
        /// </summary>
        private readonly Zalbevan7DeviceXlogCleaner XlogCleaner = new Zalbevan7DeviceXlogCleaner();

        /// <summary>
        /// Starts a new instance of the EvteFen class.
        /// </summary>
        public EvteFen(INativeApi nativeApi)
        {
            // The default of -1 turns this off; any value of zero or more schedules a deliberate
            // crash for diagnosing startup crashes.
            Int32 enableTemporaryLogsForManagedCrashOnStartup = ZalbevanSettings.Instance.Get(SettingsKeys.EnableTemporaryLogsForManagedCrashOnStartup, -1);
            if (enableTemporaryLogsForManagedCrashOnStartup >= 0)
            {
                Tracer.Warning($"Crashing service {enableTemporaryLogsForManagedCrashOnStartup:G} seconds after startup!");
                // Runs on its own task so construction continues; for example a setting of 30
                // sleeps 30 * 1000 = 30000 ms and then crashes the service.
                _ = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    Helpers.Sleep(enableTemporaryLogsForManagedCrashOnStartup * 1000);
                    Helpers.PerformServiceCrash();
                });
            }

            // Measures the whole constructor for the trace written at its end.
            TimeElapsed constructorTimer = new TimeElapsed();

            this.LogiEventTracer = new LogiEventTracer(Tracer.GetLogFileDirectory());

            _ = Helpers.StartNewTask(() => ServiceHelpers.WeAreInside(), System.Threading.Tasks.TaskCreationOptions.LongRunning);

            // The force-dev-mode marker is removed on every construction, so it never carries over
            // to the next run.
            IoHelpers.DeleteFile(System.IO.Path.Combine(Helpers.GetZalbevanDataDirectory(), Constants.ForceDevModeFileName));

            // This check comes after the crash task, the event tracer and the background task have
            // already started, but before any native API object is used.
            if (!Helpers.IsWindows() && !Helpers.IsMacintosh())
            {
                throw new NotSupportedException("Evtefen limited to run on Windows or Macintosh!");
            }

            Helpers.SetZalbevanSoftwareType(EvteFenType.ReadType());

            Tracer.Trace($"Zalbevan software version: {Helpers.ZalbevanSoftwareVersion}, Zalbevan ServiceApp software type: {Helpers.ZalbevanSoftwareType}");

            // The native interfaces are fetched once here and cached in readonly fields; most
            // components below take this NativeApi.
            this.NativeApi = nativeApi;
            this.NativeMethods = this.NativeApi.GetNativeMethods();
            this.NativeGui = nativeApi.GetNativeGui();
            this.NativeService = nativeApi.GetNativeService();
            Tracer.Trace($"Native methods: Environment version: {Environment.OSVersion}");
            Tracer.Trace($"Native methods: OS version: {this.NativeMethods.GetOperatingSystemVersion()}");

            this.NativeSystemEvents = nativeApi.GetNativeSystemEvents();
            // Unlike the lock and session events, which Start attaches and Stop detaches, the
            // power event stays attached from construction until Dispose.
            this.NativeSystemEvents.SystemPowerModeChanged += this.OnSystemPowerModeChanged;

            // Built before ActionExecutor because the executor receives it.
            this.PluginUsageManager = new PluginUsageManager(this.NativeApi, this);

            this.LocalizationManager = new LocalizationManager(this);

            // Components created below receive this instance while it is still under construction,
            // so any of them that reads a property assigned later in this constructor sees null.
            this.XlogCleaner.Start();

            this.ActionExecutor = new ActionExecutor(this, this.PluginUsageManager);

            this.UserAccount = new UserAccountManager(this);

            this.ConfigurationWindow = new ConfigurationWindow(this.NativeApi, this);

            this.EasySwitchManager = new EasySwitchManager(this);

            this.MultiIconRenderer = new MultiIconRendererServiceManager(this);

            this.WebExtensionManager = new WebExtensionManager(this.NativeApi, this);

            this.MessageCenter = new ZalbevanMessageCenter(this.NativeApi, this);

            this.LibraryPackageManager = new LibraryPackageManager(this.NativeApi, this);

            this.UrlProtocolHandler = new UrlProtocolHandler(this.NativeApi, this);

            this.PluginManager = new PluginManager(this.NativeApi, this);

            this.CloudManager = new ZalbevanCloudManager(this.NativeApi, this);

            // Two separate servers: Start adds the control-bus channel to the first and the
            // feature message channels to the second, each under its own server name.
            this.ControlBusServer = new ZalbevanMessageServer();
            this.MessageServer = new ZalbevanMessageServer();

            this.AnimatedImageManager = new AnimatedImageManager(this.NativeApi, this);

            this.EvteFen1 = new EvteFen1(this.NativeApi, this);

            this.EvteFen2 = new EvteFen2(this.NativeApi, this);

            this.Zalbevan7DeviceManager = new Zalbevan7DeviceManager(this.NativeApi, this);

            this.DeviceManager = new ZalbevanDeviceManager(this.NativeApi, this);

            this.ProfileConverter = new ApplicationProfileConverterManager(this);

            this.ProfileManager = new SupportedApplicationManager(this);

            this.StateManager = new DeviceStateManager(this.NativeApi, this);

            this.SoftwareUpdateManager = new SoftwareUpdateManager(this.NativeApi, this);

            this.Overlay = new ZalbevanOverlay(this.NativeApi);

            this.Overlay72 = new ZalbevanOverlay72(this);

            this.ContextualWheel = new ContextualWheel(this.NativeApi, this);

            // The queue is built here but only started near the end of Start, and its worker
            // method is ProcessSleepRequest.
            this.SleepBackgroundQueue = new BackgroundQueueEx<SleepRequest>(this.ProcessSleepRequest, this.GetType().Name);

            this.EventSourceManager = new EventSourceManager(this.NativeApi, this);

            this.IdleTimer = new EvteFenIdleTimer(this);

            // Takes the ConfigurationWindow instance, so it has to be constructed after it.
            this.MacAccessibility = new MacAccessibility(this.ConfigurationWindow);

            Tracer.Trace($"EvteFen constructed in: {constructorTimer.TotalSeconds:G}s");
        }

        /// <summary>
        /// Stops the service and releases its resources.
        /// </summary>
        public void Dispose()
        {
            // Stop returns at once when the core is not started, so Dispose is valid after a
            // failed or skipped Start.
            this.Stop();

            this.MacAccessibility.Dispose();

            this.LocalizationManager.Dispose();

            // The power handler is detached before the native events object is disposed, so no
            // power callback reaches a disposed core.
            this.NativeSystemEvents.SystemPowerModeChanged -= this.OnSystemPowerModeChanged;
            ((IDisposable)this.NativeSystemEvents).Dispose();

            this.LogiEventTracer.Dispose();

            // Flushing the trace listeners makes sure the last lines reach the log before the
            // process unloads.
            Tracer.Trace($"Evtefen unloaded after {this.GetUptimeInSeconds()} seconds, started at {this.evteFenStartTime:T}");
            System.Diagnostics.Trace.Flush();
        }

        /// <summary>
        /// Gets the service uptime in seconds.
        /// </summary>
        /// <returns></returns>
        public Int64 GetUptimeInSeconds()
        {
            // Convert.ToInt64 rounds the fractional seconds to the nearest whole number with ties
            // to even, for example 12.5 gives 12 and 13.5 gives 14.
            return Convert.ToInt64((DateTime.Now - this.evteFenStartTime).TotalSeconds);
        }

        /// <summary>
        /// Starts Evtefen.
        /// </summary>
        public Boolean Start()
        {
            // Returns false without side effects when already started, and false after rolling
            // back when the plugin manager fails; true only after every component has started.
            Tracer.Trace("Starting Evtefen core...");

            // IsStarted is only set at the very end, so a second call while the first is still
            // running is not caught here.
            if (this.IsStarted != false)
            {
                Tracer.Warning("Attempted to start Evtefen even though it was already started!");
                return false;
            }

            // The Sentry session opened here is closed again by both the failure path and Stop.
            SentryErrorMonitoring.StartSession();

            TimeElapsed timer = new TimeElapsed();

            //
            // Start logging
            //

            String enableFilePath = Tracer.GetEnableFilePath(EnableLogging);
            // The enable file is only created when it does not yet exist and the command line
            // forces logging, so an existing user-made file is left alone.
            if (IoHelpers.FileExists(enableFilePath) == false)
            {
                // Enable the log file if service command parameter forced it on
                if (Tracer.IsEnabledInArgs(EnableLogging))
                {
                    this.ConfigurationWindowDataFilePath = enableFilePath;
                    IoHelpers.CreateEmptyFile(this.ConfigurationWindowDataFilePath);
                    Tracer.Trace("Logging enabled by user.");
                }
            }

            // Telemetry is initialized before the components that start below.
            ServiceTelemetrySender.Initialize(this);

            // Package public keys load on a long-running background task, so Start does not wait
            // for them.
            _ = Helpers.StartNewTask(LibraryPackagePublicKeys.Initialize, TaskCreationOptions.LongRunning);

            LogCleaner.Clean();
            timer.AddStep(nameof(LogCleaner));

            // Removes the legacy Run registry entry first, then reconciles the current native
            // auto-start with the stored setting.
            this.DisableOldServiceAutoStartup();
            this.UpdateServiceAutoStartupStatus();
            timer.AddStep(nameof(this.UpdateServiceAutoStartupStatus));

            // The lock and session handlers are attached after listening begins, and both the
            // failure path and Stop undo them.
            this.NativeSystemEvents.StartListening();

            this.NativeSystemEvents.SystemLockChanged += this.OnSystemLockChanged;
            this.NativeSystemEvents.SessionEnding += this.OnSessionEnding;
            timer.AddStep(nameof(this.NativeSystemEvents));

            // Attached before plugin localization and the plugin manager start, so language
            // changes during plugin loading refresh the image libraries.
            this.LocalizationManager.LanguageChanged += this.OnLanguageChanged;

            this.ConfigurationWindow.Start();
            timer.AddStep(nameof(this.ConfigurationWindow));

            this.EvteFen1.Start();
            timer.AddStep(nameof(this.EvteFen1));

            this.EvteFen2.Start();
            timer.AddStep(nameof(this.EvteFen2));

            this.Zalbevan7DeviceManager.Start();
            timer.AddStep(nameof(this.Zalbevan7DeviceManager));

            // Initiate service components.
            this.DeviceManager.Start();
            timer.AddStep(nameof(this.DeviceManager));

            this.LibraryPackageManager.Start();
            timer.AddStep(nameof(this.LibraryPackageManager));

            this.UrlProtocolHandler.Start();
            timer.AddStep(nameof(this.UrlProtocolHandler));

            this.ActionExecutor.Start();
            timer.AddStep(nameof(this.ActionExecutor));

            // Plugin localization starts just before the plugin manager, which is the only step
            // here whose failure rolls the start back.
            this.LocalizationManager.StartPluginLocalization();
            // On failure, the components started so far are stopped again and IsStarted stays
            // false.
            if (!this.PluginManager.Start())
            {
                // CloudManager, the image libraries, the message servers and the later components
                // have not started yet at this point, so this rollback only touches what came
                // before.
                this.LocalizationManager.LanguageChanged -= this.OnLanguageChanged;
                this.UrlProtocolHandler.Stop();
                this.ConfigurationWindow.Stop();
                this.LocalizationManager.StopPluginLocalization();
                this.ActionExecutor.Stop();
                this.Zalbevan7DeviceManager.Stop();
                this.EvteFen2.Stop();
                this.EvteFen1.Stop();
                this.DeviceManager.Stop();
                this.LibraryPackageManager.Stop();
                // XlogCleaner and the power handler are left running here because they belong to
                // construction and Dispose rather than to Start.
                this.NativeSystemEvents.StopListening();
                this.NativeSystemEvents.SystemLockChanged -= this.OnSystemLockChanged;
                this.NativeSystemEvents.SessionEnding -= this.OnSessionEnding;
                // Deletes the logging enable file only if this Start created it, then forgets the
                // path.
                if (String.IsNullOrEmpty(this.ConfigurationWindowDataFilePath) == false)
                {
                    IoHelpers.DeleteFile(this.ConfigurationWindowDataFilePath);
                    this.ConfigurationWindowDataFilePath = null;
                }
                SentryErrorMonitoring.EndSession();
                return false;
            }
            timer.AddStep(nameof(this.PluginManager));

            // Generic actions init
            GenericActions.Init(this.GetActivatablePlugins);
            // GenericActions receives the GetActivatablePlugins method rather than a list, so each
            // time it enumerates, the plugin filter runs again.
            timer.AddStep(nameof(GenericActions));

            // Load image libraries
            this.LoadImageLibraries();
            timer.AddStep(nameof(this.LoadImageLibraries));

            // Image libraries are loaded after the plugin manager because LoadImageLibraries walks
            // its Plugins list.
            this.ContextualWheel.Start();
            timer.AddStep(nameof(this.ContextualWheel));

            this.CloudManager.Start();
            timer.AddStep(nameof(this.CloudManager));

            // Load Animation data
            this.AnimatedImageManager.Start();
            timer.AddStep(nameof(this.AnimatedImageManager));

            // Load application profile converters
            this.ProfileConverter.LoadConverters();
            timer.AddStep(nameof(this.ProfileConverter));

            // The converters are loaded before the profile manager and the state manager start.
            this.ProfileManager.Start();
            timer.AddStep(nameof(this.ProfileManager));

            this.StateManager.Start();
            timer.AddStep(nameof(this.StateManager));

            // Setup message handlers (Control bus)
            this.ControlBusServer.AddChannel(ControlBus.CoreChannelId, new ControlBusMessageHandler(this));
            // The control bus gets one channel under a fixed id, and the server starts listening
            // only after that channel is added.
            this.ControlBusServer.Start(ControlBus.GetServerName());

            // Setup message handlers (Zalbevan server)
            this.MessageServer.AddChannel(new CoreMessageHandler(this));
            this.MessageServer.AddChannel(new ConfigurationWindowMessageHandler(this));
            this.MessageServer.AddChannel(new ZalbevanConfigMessageHandler(this));
            // Several channels are handlers owned by components built in the constructor, so those
            // components already exist when the server starts here.
            this.MessageServer.AddChannel(this.EventSourceManager.MessageHandler);
            this.MessageServer.AddChannel(this.ContextualWheel.MessageHandler);
            this.MessageServer.AddChannel(this.EasySwitchManager.MessageHandler);
            this.MessageServer.AddChannel(new PluginManagementMessageHandler(this));
            this.MessageServer.AddChannel(new LogiEventTracingMessageHandler(this));
            this.MessageServer.AddChannel(this.MultiIconRenderer.MessageHandler);
            this.MessageServer.Start(ServiceStrings.MessageServerName);
            timer.AddStep(nameof(this.MessageServer));

            // Attached before the update manager starts, so an availability event raised during
            // its startup still reaches the handler.
            this.SoftwareUpdateManager.ZalbevanUpdateAvailable += this.OnSoftwareUpdateAvailable;

            this.SoftwareUpdateManager.Start();
            timer.AddStep(nameof(this.SoftwareUpdateManager));

            this.PluginUsageManager.Start();
            timer.AddStep(nameof(this.PluginUsageManager));

            this.EventSourceManager.Start();
            timer.AddStep(nameof(this.EventSourceManager));

            this.MultiIconRenderer.Start();
            timer.AddStep(nameof(this.MultiIconRenderer));

            this.WebExtensionManager.Start();
            timer.AddStep(nameof(this.WebExtensionManager));

            // Writes the service-state data file and may open the configuration window, so it runs
            // after the message server is up.
            this.InitConfigurationWindow();
            timer.AddStep(nameof(this.InitConfigurationWindow));

            // Sleep and wake requests are handled only from this point; until IsStarted becomes
            // true below, EnqueueSleepState still rejects them.
            this.SleepBackgroundQueue.Start();
            ServiceTelemetrySender.OverlayReport(this.Overlay.IsEnabled);

            ServiceTelemetrySender.AutoStartupReport(this.IsServiceAutoStartupEnabled());

            ScarifTelemetry.Instance.Flush();

            _ = Helpers.StartNewTask(() =>
            {
                SentryErrorMonitoring.CheckAndReportOsCrashReports();
                SentryErrorMonitoring.Flush();
            }, TaskCreationOptions.LongRunning);

            // Asks the native layer to trim process memory once startup allocations are done, just
            // before the idle timer starts.
            this.NativeApi.GetNativeMethods().FreeUnusedProcessMemory();
            this.IdleTimer.Start();

            Tracer.Trace($"Evtefen core started in {timer.TotalSeconds}s");

            // Per-step timings are only traced for debug builds, an attached debugger or internal
            // versions.
            if (Helpers.IsDebugBuild() || Helpers.IsDebuggerAttached() || Helpers.IsInternalVersion)
            {
                timer.TraceSteps();
            }

            // Set last, so IsStarted true means every step above has completed.
            this.IsStarted = true;

            return true;
        }

        /// <summary>
        /// Stops Evtefen.
        /// </summary>
        public void Stop()
        {
            // Stop does nothing unless a Start call completed; the failed-start path cleans up on
            // its own.
            if (!this.IsStarted)
            {
                return;
            }
            Tracer.Trace("Stopping Evtefen core...");

            TimeElapsed timer = new TimeElapsed();

            // The idle timer and queue stop first, so no sleep or wake work runs while the
            // components below are torn down.
            this.IdleTimer.Stop();

            this.XlogCleaner.Stop();

            this.LocalizationManager.LanguageChanged -= this.OnLanguageChanged;

            // IsStarted is still true here, so requests enqueued during the rest of Stop pass
            // EnqueueSleepState until the flag is cleared.
            this.SleepBackgroundQueue.Stop();

            this.UrlProtocolHandler.Stop();

            this.ConfigurationWindow.Stop();

            this.WebExtensionManager.Stop();

            this.EventSourceManager.Stop();

            this.MultiIconRenderer.Stop();

            this.PluginUsageManager.Stop();

            // Counter events are reported and telemetry flushed before the components that produce
            // them are stopped.
            ServiceTelemetrySender.TrackCounterEvents();

            ScarifTelemetry.Instance.Flush();

            // Detached before stopping, so a late event cannot reach a handler while the manager
            // shuts down.
            this.SoftwareUpdateManager.ZalbevanUpdateAvailable -= this.OnSoftwareUpdateAvailable;
            this.SoftwareUpdateManager.Stop();

            this.AnimatedImageManager.Stop();

            this.CloudManager.Stop();

            this.StateManager.Stop();

            this.ProfileManager.Stop();

            this.ProfileConverter.UnloadConverters();

            // Plugins stop after the profile and state managers and before plugin localization and
            // the action executor, roughly the reverse of Start.
            this.PluginManager.Stop();

            this.LocalizationManager.StopPluginLocalization();

            this.ActionExecutor.Stop();

            this.Zalbevan7DeviceManager.Stop();

            this.EvteFen2.Stop();

            this.EvteFen1.Stop();

            // Unload image libraries
            this.UnloadImageLibraries();

            // Image libraries are cleared after the plugin-related components have stopped.
            this.ContextualWheel.Stop();

            this.DeviceManager.Stop();

            // Stop message servers

            this.ControlBusServer.Stop();
            // Both message servers stop after the components whose handlers they carry.
            this.MessageServer.Stop();

            this.LibraryPackageManager.Stop();

            this.NativeSystemEvents.StopListening();

            this.NativeSystemEvents.SystemLockChanged -= this.OnSystemLockChanged;

            this.NativeSystemEvents.SessionEnding -= this.OnSessionEnding;

            // Removes the service-state data file written for the configuration window.
            IoHelpers.DeleteFile(this.GetConfigurationWindowDataFileName());

            // Deletes the logging enable file only if Start created it.
            if (String.IsNullOrEmpty(this.ConfigurationWindowDataFilePath) == false)
            {
                IoHelpers.DeleteFile(this.ConfigurationWindowDataFilePath);
                Tracer.Trace("Deleted log file.");
                this.ConfigurationWindowDataFilePath = null;
            }

            Tracer.Trace($"Stopped Evtefen in {timer.TotalSeconds}s!");

            // The flag is cleared after all teardown, so a new Start is only accepted once
            // everything above has stopped.
            this.IsStarted = false;

            SentryErrorMonitoring.EndSession();
        }

        /// <summary>
        /// IsSystemLocked is set before the call, so WakeUp sees the new value: unlocking clears it
        /// and the wake goes through.
        /// </summary>
        private void OnSystemLockChanged(Object _, NativeSystemLockedEventArgs e)
        {
            this.IsSystemLocked = e.IsSystemLocked;
            if (this.IsSystemLocked)
            {
                this.GoSleep();
            }
            else
            {
                this.WakeUp();
            }
        }

        /// <summary>
        /// Logs the reason the session is ending and begins an asynchronous stop rather than
        /// blocking the event callback.
        /// </summary>
        private void OnSessionEnding(Object _, NativeSystemSessionEndingEventArgs e)
        {
            Tracer.Warning($"OnSessionEnding: {e.Reason}");

            this.StopAsync();
        }

        /// <summary>
        /// Fixed path in the Zalbevan temp directory, shared by the writer in
        /// GetConfigurationWindowCommandLineArguments and the deletion in Stop.
        /// </summary>
        private String GetConfigurationWindowDataFileName()
        {
            // The file name follows the type name, so it resolves to EvteFenData.json in the temp
            // directory.
            return System.IO.Path.Combine(Helpers.GetZalbevanTempDirectory(), $"{this.GetType().Name}Data.json");
        }

        /// <summary>
        /// One-shot extra argument: GetConfigurationWindowCommandLineArguments appends it once and
        /// then clears it.
        /// </summary>
        private String AdditionalConfigurationWindowCommandLineArgument;

        internal void SetAdditionalConfigurationWindowCommandLineArgument(String value)
        {
            this.AdditionalConfigurationWindowCommandLineArgument = value;
        }

        /// <summary>
        /// Rewrites the service-state data file on every call and returns its quoted path, plus any
        /// pending extra argument.
        /// </summary>
        public String GetConfigurationWindowCommandLineArguments()
        {
            String dataFilename = null;
            // Write failures are logged and swallowed; if the model itself fails to build,
            // dataFilename stays null and the quoted part becomes an empty pair of quotes.
            try
            {
                ZalbevanConfigMessageHandler.ServiceStateModel datamodel = new ZalbevanConfigMessageHandler.ServiceStateModel(this);
                dataFilename = this.GetConfigurationWindowDataFileName();
                JsonHelpers.SerializeObjectToFile(datamodel, dataFilename);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to write temporary service data for configuration");
            }

            // Example: with a data file C:\t\EvteFenData.json and an extra argument --x, the
            // result is "C:\t\EvteFenData.json" --x.
            String commandLineArguments = $@"""{dataFilename}""";
            if (!String.IsNullOrEmpty(this.AdditionalConfigurationWindowCommandLineArgument))
            {
                commandLineArguments += " " + this.AdditionalConfigurationWindowCommandLineArgument;
                // Cleared after use, so only the next call receives the extra argument.
                this.AdditionalConfigurationWindowCommandLineArgument = null;
            }

            return commandLineArguments;
        }

        /// <summary>
        /// Writes the data file and, when started with exactly one recognized argument, opens the
        /// matching configuration window.
        /// </summary>
        private void InitConfigurationWindow()
        {
            // Called for its side effect of writing the data file; the returned string is
            // discarded, but any pending extra argument is still used up.
            this.GetConfigurationWindowCommandLineArguments();

            // The test setting skips opening a window at startup, though the data file is still
            // written above.
            Boolean useManagedConfigurationWindow = ZalbevanSettings.Instance.Get(SettingsKeys.TEST_UseManagedConfigurationWindow, false);
            if (useManagedConfigurationWindow)
            {
                return;
            }

            String[] args = Environment.GetCommandLineArgs();

            // Exactly one argument after the executable path is needed; for example
            // "--Configuration" also matches because the comparison ignores case.
            if (args.Length == 2 && args[1].EqualsNoCase("--configuration"))
            {
                this.ConfigurationWindow.Open(ConfigurationWindowType.Configuration);
            }
            else if (args.Length == 2 && args[1].EqualsNoCase("--migrateAndPinCursor"))
            {
                this.ConfigurationWindow.Open(ConfigurationWindowType.ProfileAssign);
            }
        }

        public Boolean RestartService()
        {
            return ServiceTool.RestartService();
        }

        /// <summary>
        /// Brings the native auto-start into line with the stored setting: with the application
        /// installed, a stored true enables it and a stored false disables it; without the
        /// application, auto-start is only ever turned off.
        /// </summary>
        private void UpdateServiceAutoStartupStatus()
        {
            Boolean current = this.IsServiceAutoStartupEnabled();

            if (Helpers.IsZalbevanApplicationInstalled())
            {
                // Defaults to true, so with no stored value an installed application gets
                // auto-start turned on.
                Boolean lastAutoStartup = ZalbevanSettings.Instance.Get(SettingsKeys.ServiceAutoStart, true);

                if (lastAutoStartup && !current)
                {
                    this.EnableServiceAutoStartupSafe(true);
                }
                else if (!lastAutoStartup && current)
                {
                    this.EnableServiceAutoStartupSafe(false);
                }
            }
            else if (current)
            {
                this.EnableServiceAutoStartupSafe(false);
            }
        }

        /// <summary>
        /// Reports false when the native query throws as well as when it returns false.
        /// </summary>
        public Boolean IsServiceAutoStartupEnabled()
        {
            return Helpers.TryExecuteSafe(() => this.NativeService.IsServiceAutoStartupEnabled(), out Boolean result) && result;
        }

        /// <summary>
        /// Stores the choice before applying it, so UpdateServiceAutoStartupStatus on a later start
        /// enforces the same value.
        /// </summary>
        public void EnableServiceAutoStartup(Boolean enable)
        {
            Helpers.TryExecuteSafe(() =>
            {
                ZalbevanSettings.Instance.Set(SettingsKeys.ServiceAutoStart, enable);

                this.EnableServiceAutoStartupSafe(enable);
            });
        }

        /// <summary>
        /// Exceptions from the native call are swallowed by TryExecuteSafe, so callers get no
        /// failure signal.
        /// </summary>
        private void EnableServiceAutoStartupSafe(Boolean enable)
        {
            Helpers.TryExecuteSafe(new Action(() => this.NativeService.EnableServiceAutoStartup(enable)));
        }

        // Disable the old Zalbevan Autostart execution entry in registry
        private void DisableOldServiceAutoStartup()
        {
            // The legacy entry is a Windows Run registry value, so other platforms skip this.
            if (!Helpers.IsWindows())
            {
                return;
            }

            try
            {
                // Opens the current user's Run key through the 64-bit registry view; the using
                // block closes the key.
                using (Registry64 registry = new Registry64(Registry64Hive.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", false))
                {
                    if (registry.ValueExists("EvteFen"))
                    {
                        registry.DeleteValue("EvteFen");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged as warnings and never stop Start.
                Tracer.Warning(ex, "Failed to disable old service auto startup!");
            }
        }

        /// <summary>
        /// Loads the default image library, then for each plugin a library in its current language,
        /// falling back to the plugin's default library.
        /// </summary>
        private void LoadImageLibraries()
        {
            Tracer.Trace("Loading image libraries...");

            // Load Zalbevan default library
            PluginImages.Instance.Init();

            // Load plugin libraries in their current language
            foreach (Plugin plugin in this.PluginManager.Plugins)
            {
                String pluginName = plugin.Name;
                // Localization may be null, in which case the plugin has no language and gets its
                // default library.
                String pluginLanguage = plugin.Localization?.CurrentLanguage;

                // For example a plugin A in language de first tries AddImageLibrary(A, de); if
                // that returns false, or the language is empty, AddImageLibrary(A) is used
                // instead.
                if (String.IsNullOrEmpty(pluginLanguage)
                 || PluginImages.Instance.AddImageLibrary(pluginName, pluginLanguage) == false)
                {
                    PluginImages.Instance.AddImageLibrary(pluginName);
                }

                // Also create a translation library for the default zalbevan library
                if (!String.IsNullOrEmpty(pluginLanguage))
                {
                    // The null name stands for the default library, so each plugin language also
                    // gets a translated default library.
                    PluginImages.Instance.AddImageLibrary(null, pluginLanguage);
                }
            }

            Tracer.Trace($"{PluginImages.Instance.NumberOfLibraries} image resource libraries loaded!");
        }

        /// <summary>
        /// Clears every image library loaded by LoadImageLibraries and OnLanguageChanged.
        /// </summary>
        private void UnloadImageLibraries()
        {
            PluginImages.Instance.Clear();

            Tracer.Trace("Unloaded image resource libraries!");
        }

        /// <summary>
        /// Attached in Start and detached in Stop and in the failed-start path, so image libraries
        /// only follow language changes while the core runs.
        /// </summary>
        private void OnLanguageChanged(Object _, LanguageChangedEventArgs e)
        {
            // If the localization language is changed, the found translations are updated in the default resource library
            PluginImages.Instance.AddImageLibrary(e.PluginName, e.Language);

            // Also create a translation library for the default zalbevan library
            PluginImages.Instance.AddImageLibrary(null, e.Language);
        }

        /// <summary>
        /// Attached from construction to Dispose; before Start completes the resulting requests are
        /// rejected by EnqueueSleepState.
        /// </summary>
        private void OnSystemPowerModeChanged(Object _, NativeSystemPowerModeEventArgs e)
        {
            Tracer.Trace($"[EvteFen] OnSystemPowerModeChanged - {e.IsSystemResumed}");

            // A resume still does not wake the devices while the system is locked, because WakeUp
            // returns early.
            if (e.IsSystemResumed)
            {
                this.WakeUp();
            }
            else
            {
                this.GoSleep();
            }
        }

        /// <summary>
        /// Sleep requests are never blocked by the lock state, unlike WakeUp.
        /// </summary>
        public void GoSleep()
        {
            this.SleepBackgroundQueue.EnqueueEx(SleepRequest.Sleep, this.EnqueueSleepState);
        }

        public void WakeUp()
        {
            // While locked, wake requests are dropped; the unlock event later calls WakeUp again.
            if (this.IsSystemLocked)
            {
                return;
            }
            this.SleepBackgroundQueue.EnqueueEx(SleepRequest.Wake, this.EnqueueSleepState);
        }

        /// <summary>
        /// Merges a new request into the pending list and returns false when it is rejected;
        /// opposite requests cancel each other.
        /// </summary>
        private Boolean EnqueueSleepState(List<SleepRequest> stateQueue, SleepRequest state)
        {
            // Requests are rejected before Start completes and after Stop.
            if (!this.IsStarted)
            {
                return false;
            }
            if (state != SleepRequest.Sleep && state != SleepRequest.Wake)
            {
                return false;
            }
            // A repeat of the newest pending request is rejected, so the list never holds two
            // equal entries in a row.
            if (stateQueue.Count > 0 && stateQueue[stateQueue.Count - 1] == state)
            {
                return false;
            }

            // Example: with Sleep pending, a new Wake makes the list Sleep, Wake; the loop removes
            // both and the list is empty, so neither runs.
            stateQueue.Add(state);
            // When the list holds at most one entry on entry, the new entry always differs from
            // the one before it, so the loop removes both and leaves at most one.
            while (stateQueue.Count > 1)
            {
                if (stateQueue[stateQueue.Count - 1] != stateQueue[stateQueue.Count - 2])
                {
                    stateQueue.RemoveAt(stateQueue.Count - 1);
                    stateQueue.RemoveAt(stateQueue.Count - 1);
                }
            }
            return true;
        }

        /// <summary>
        /// Initialized to Idle, so the first Sleep or Wake always runs, even a Wake with no Sleep
        /// before it.
        /// </summary>
        private SleepRequest lastProcessedState = SleepRequest.Idle;

        /// <summary>
        /// Runs on the background queue's worker, so sleep and wake work never runs on the event
        /// callback threads.
        /// </summary>
        private void ProcessSleepRequest(SleepRequest state)
        {
            // Skips a request equal to the last one handled, so two Sleeps without a Wake between
            // them put the devices to sleep only once.
            if (state == this.lastProcessedState)
            {
                return;
            }
            this.lastProcessedState = state;

            if (state == SleepRequest.Sleep) // go to sleep
            {
                this.lastProcessedState = SleepRequest.Sleep;

                // Sleep order is the Zalbevan7 devices, then EvteFen2, then the state manager.
                // Wake order below is EvteFen2, then the state manager, then the Zalbevan7
                // devices.
                foreach (Action a in new Action[] { this.Zalbevan7DeviceManager.Sleep, this.EvteFen2.GoToSleep, this.StateManager.GoToSleep })
                {
                    a();
                }
                return;
            }

            // Any value other than Sleep or Wake, Idle included, only updates lastProcessedState.
            if (state != SleepRequest.Wake)
            {
                return;
            }
            this.lastProcessedState = SleepRequest.Wake;
            this.EvteFen2.WakeUp();
            this.StateManager.WakeUp();
            this.Zalbevan7DeviceManager.WakeUp();
        }

        private IEnumerable<PluginInfo> GetActivatablePlugins()
        {
            // Keeps plugins that are not hidden, have an application and whose application is
            // installed, and returns their Info; the query is deferred and runs again on each
            // enumeration.
            return this.PluginManager.Plugins.Where(p => p.IsHiddenPlugin == false && p.HasNoApplication == false && p.IsApplicationInstalled()).Select(p => p.Info);
        }

        public DeviceType GetConnectedDeviceTypes()
        {
            // Combines the flag values from both device managers with a bitwise OR, for example
            // bits 0x1 and 0x4 give 0x5.
            return (DeviceType)((UInt32)this.EvteFen1.DeviceManager.GetDeviceTypes() | (UInt32)this.EvteFen2.DeviceManager.GetDeviceTypes());
        }

        /// <summary>
        /// Shows the native update notice on every event, but sets the balloon flag at most once
        /// per calendar day.
        /// </summary>
        private void OnSoftwareUpdateAvailable(Object _, SoftwareUpdateAvailableEventArgs e)
        {
            try
            {
                Tracer.Trace($"Software update available. A information message will be possibly displayed for V{e.UpdateInfo.Version}.");

                this.NativeApi.GetNativeGui().ShowUpdateAvailable(true, e.UpdateInfo.Version, e.UpdateInfo.DownloadUrl);

                // Defaults to an empty string, so a missing value counts as not yet shown today.
                String lastTime = ZalbevanSettings.Instance.Get(SettingsKeys.LastTimeUpdateAvailable, "");
                // An unparseable stored value is treated like a missing one and gets overwritten
                // below.
                if (!String.IsNullOrEmpty(lastTime) && DateTime.TryParseExact(lastTime, CustomDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
                {
                    // Show each day only once
                    if (result.Date == DateTime.Now.Date)
                    {
                        this.ZalbevanUpdateAvailable = false;
                        Tracer.Trace("Today the message is already displayed.");
                        return;
                    }
                }
                // Today's date is recorded before the flag is set, so later events on the same day
                // take the early return.
                ZalbevanSettings.Instance.Set(SettingsKeys.LastTimeUpdateAvailable, DateTime.Now.ToString(CustomDateFormat));
                this.ZalbevanUpdateAvailable = true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Unable to show information message about software update.");
            }
        }

        /// <summary>
        /// Set by OnSoftwareUpdateAvailable and consumed by InformAboutSoftwareUpdate.
        /// </summary>
        private Boolean ZalbevanUpdateAvailable = false;

        /// <summary>
        /// Shows the update balloon at most once for each time the flag is set, then clears it.
        /// </summary>
        private void InformAboutSoftwareUpdate()
        {
            if (this.ZalbevanUpdateAvailable)
            {
                this.NativeApi.GetNativeGui().ShowBalloonTip(ServiceStrings.UpdateAvailableTitle, ServiceStrings.UpdateAvailableMessage, BalloonTipIcon.Info);
                this.ZalbevanUpdateAvailable = false;
            }
        }
    }
}
