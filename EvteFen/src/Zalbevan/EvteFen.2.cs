/*
 * Sets up and runs the service core: the constructor builds every component manager, passing this
 * instance to most of them, and Start brings them up in dependency order. If PluginManager.Start
 * fails, Start stops the components already started and returns false. Stop takes the components
 * down in roughly reverse order, and Dispose stops the service and then releases what lives for
 * the whole object lifetime. Lock and power events only go onto a background queue; they reach the
 * device managers through EnqueueSleepState and ProcessSleepRequest. The rest keeps OS autostart
 * in line with the saved setting, prepares and opens the configuration window, and tracks the
 * once-a-day update toast.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;
    using Microsoft.Win32;
    using Newtonsoft.Json.Linq;

    public sealed partial class EvteFen : IDisposable
    {
        /// <summary>
        /// Supplied by the caller; the other native interfaces below are all obtained from it in
        /// the constructor.
        /// </summary>
        private readonly INativeApi nativeApi;
        private readonly INativeMethods nativeMethods;
        private readonly INativeGui nativeGui;
        private readonly INativeService nativeService;
        private readonly INativeSystemEvents nativeSystemEvents;
        private readonly PluginUseTracker pluginUseTracker;
        /// <summary>
        /// Lock and power handlers only enqueue here; the device work happens when the queue hands
        /// an item to ProcessSleepRequest. EnqueueSleepState trims the pending list before each
        /// add, and the queue only runs after Start calls sleepStateTask.Start.
        /// </summary>
        private readonly BackgroundQueueEx<SleepRequest> sleepStateTask;
        /// <summary>
        /// Has a single channel named ControlBus; it is started under ControlBus.GetServerName only
        /// after PluginManager.Start has succeeded.
        /// </summary>
        private readonly ZalbevanMessageServer controlBusServer;
        /// <summary>
        /// Carries the core, event source, wheel, easy switch, plugin management, tracing and icon
        /// renderer channels; it is started under MessageServerName after the plugins are up.
        /// </summary>
        private readonly ZalbevanMessageServer messageServer;
        private readonly Service.ZalbevanWebSocketServer webSocketServer;
        /// <summary>
        /// Endpoints are added in Start before the server starts, so any endpoint must be
        /// registered ahead of that Start call.
        /// </summary>
        private readonly Service.DuplexWebSocketServer multiServer;
        private readonly Service.ZalbevanMessageCenter messageCenter;
        private readonly Service.LibraryPackageManager libraryPackageManager;
        private readonly Service.UrlProtocolHandler urlProtocolHandler;
        private readonly Service.PluginManager pluginManager;
        private readonly Service.Devices.ZalbevanDeviceManager deviceManager;
        private readonly Service.EvteFen1 evteFen1;
        private readonly Service.EvteFen2 evteFen2;
        private readonly Service.Devices.Zalbevan7Devices.Zalbevan7DeviceManager zalbevan7DeviceManager;
        private readonly Service.ZalbevanCloudManager cloudManager;
        private readonly Service.UserAccountManager userAccount;
        private readonly Service.AnimatedImageManager animatedImageManager;
        private readonly Service.ApplicationProfileConverterManager profileConverter;
        private readonly Service.SupportedApplicationManager profileManager;
        private readonly Service.DeviceStateManager stateManager;
        private readonly Service.ZalbevanOverlay overlay;
        private readonly Service.ZalbevanOverlay72 overlay72;
        private readonly Service.SoftwareUpdateManager softwareUpdateManager;
        private readonly Service.ConfigurationWindow configurationWindow;
        private readonly Service.ContextualWheel contextualWheel;
        private readonly Service.ActionExecutor actionExecutor;
        private readonly Service.EventSourceManager eventSourceManager;
        private readonly Service.EasySwitchManager easySwitchManager;
        private readonly IconRendererManager multiIconRenderer;
        private readonly Service.WebExtensionManager webExtensionManager;
        private readonly LogiEventTracer logiEventTracer;
        private readonly Service.LocalizationManager localizationManager;
        private readonly Service.EvteFenIdleTimer idleTimer;
        private readonly Service.MacAccessibility macAccessibility;
        /// <summary>
        /// Last request actually carried out by ProcessSleepRequest; it starts at the enum default
        /// None2, so the first real Sleep or WakeUp2 is never skipped.
        /// </summary>
        private SleepRequest lastSleepRequest;

        /// <summary>
        /// Set to true only as the last step of a successful Start and back to false at the end of
        /// Stop; EnqueueSleepState drops requests while it is false.
        /// </summary>
        public bool IsStarted { get; private set; }

        public INativeApi NativeApi => this.nativeApi;

        public ZalbevanMessageServer ControlBusServer => this.controlBusServer;

        public ZalbevanMessageServer MessageServer => this.messageServer;

        public Service.ZalbevanWebSocketServer WebSocketServer => this.webSocketServer;

        public Service.DuplexWebSocketServer MultiServer => this.multiServer;

        public Service.ZalbevanMessageCenter MessageCenter => this.messageCenter;

        public Service.LibraryPackageManager LibraryPackageManager => this.libraryPackageManager;

        public Service.UrlProtocolHandler UrlProtocolHandler => this.urlProtocolHandler;

        public Service.PluginManager PluginManager => this.pluginManager;

        public Service.Devices.ZalbevanDeviceManager DeviceManager => this.deviceManager;

        public Service.EvteFen1 EvteFen1 => this.evteFen1;

        public Service.EvteFen2 EvteFen2 => this.evteFen2;

        public Service.Devices.Zalbevan7Devices.Zalbevan7DeviceManager Zalbevan7DeviceManager => this.zalbevan7DeviceManager;
        public Service.Devices.Zalbevan3Devices.Zalbevan3DeviceManager Zalbevan3DeviceManager { get; } // the Block family's manager (a family of the device manager); its Block page handler is served on /block below

        public Service.ZalbevanCloudManager CloudManager => this.cloudManager;

        public Service.UserAccountManager UserAccount => this.userAccount;

        public Service.AnimatedImageManager AnimatedImageManager => this.animatedImageManager;

        public Service.ApplicationProfileConverterManager ProfileConverter => this.profileConverter;

        public Service.SupportedApplicationManager ProfileManager => this.profileManager;

        public Service.DeviceStateManager StateManager => this.stateManager;

        public Service.ZalbevanOverlay Overlay => this.overlay;
        public Service.ZalbevanOverlay72 Overlay72 => this.overlay72;

        public Service.SoftwareUpdateManager SoftwareUpdateManager => this.softwareUpdateManager;

        public Service.ConfigurationWindow ConfigurationWindow => this.configurationWindow;

        internal Service.ContextualWheel ContextualWheel => this.contextualWheel;

        public Service.ActionExecutor ActionExecutor => this.actionExecutor;

        /// <summary>
        /// Updated only by OnSystemLockChanged; WakeUp reads it to ignore wake requests while the
        /// session is locked.
        /// </summary>
        public bool IsSystemLocked { get; private set; }

        public Service.EventSourceManager EventSourceManager => this.eventSourceManager;

        public Service.EasySwitchManager EasySwitchManager => this.easySwitchManager;

        internal IconRendererManager MultiIconRenderer => this.multiIconRenderer;

        public Service.WebExtensionManager WebExtensionManager => this.webExtensionManager;

        public LogiEventTracer LogiEventTracer => this.logiEventTracer;

        public Service.LocalizationManager LocalizationManager => this.localizationManager;

        public Service.EvteFenIdleTimer IdleTimer => this.idleTimer;

        public Service.MacAccessibility MacAccessibility => this.macAccessibility;

        /// <summary>
        /// A field initializer runs before the constructor body, so uptime also counts the
        /// constructor time.
        /// </summary>
        private readonly DateTime ServiceStarted = DateTime.Now;
        /// <summary>
        /// Started in the constructor rather than in Start, and stopped in Stop.
        /// </summary>
        private readonly Service.Devices.Zalbevan7Devices.Zalbevan7DeviceXlogCleaner zalbevan7cDeviceInternalLogFilesCleanup = new();
        /// <summary>
        /// Holds a path only when this session created the pause-hooks file itself, so Stop and the
        /// Start failure path delete that file and leave a file that already existed in place.
        /// </summary>
        private string temporaryPauseHooksFilePath;

        public EvteFen(INativeApi nativeApi)
        {
            // The default -1 turns the crash simulation off; any value of 0 or more is multiplied
            // by 500 before being passed to Helpers.Sleep, so 4 waits Helpers.Sleep(2000), and
            // then the process crash is triggered on a background task.
            var pidToCrash = ZalbevanSettings.Instance.Get("EvteFenPidToCrash", -1, "RuntimeProperties");
            if (pidToCrash >= 0)
            {
                Tracer.Warning($"Simulating service crash with delay {pidToCrash}");

                Task.Factory.StartNew(() =>
                {
                    Helpers.Sleep(pidToCrash * 500);
                    Helpers.PerformServiceCrash();
                });
            }

            // Measures the whole constructor for the closing trace line.
            TimeElapsed constructorTimer = new TimeElapsed();
            this.logiEventTracer = new LogiEventTracer(Tracer.GetLogFileDirectory());

            // Started as a task whose bool result is not read, so construction does not wait on
            // it.
            Helpers.StartNewTask<bool>(Service.ServiceHelpers.WeAreInside);

            // Delete crash triggering indication file left from previous crashes
            IoHelpers.DeleteFile(Path.Combine(Helpers.GetZalbevanDataDirectory(), "ServiceCrashTriggerFile"));

            // Only Windows and Mac are accepted; any other OS stops construction here with
            // NotSupportedException.
            if (!Helpers.IsWindows() && !Helpers.IsMacintosh())
            {
                throw new NotSupportedException("Unsupported OS");
            }

            Helpers.SetZalbevanSoftwareType(EvteFenType.ReadType());
            Tracer.Trace($"EvteFen: version {Helpers.ZalbevanSoftwareVersion}, ZalbevanSoftwareType {Helpers.ZalbevanSoftwareType}");
            // The field must be set before the next line, which reads it through the NativeApi
            // property.
            this.nativeApi = nativeApi;
            this.nativeMethods = NativeApi.GetNativeMethods();
            this.nativeGui = nativeApi.GetNativeGui();
            this.nativeService = nativeApi.GetNativeService();
            Tracer.Trace($"OS: {Environment.OSVersion}");

            Tracer.Trace($"OS: {this.nativeMethods.GetOperatingSystemVersion()}");

            this.nativeSystemEvents = nativeApi.GetNativeSystemEvents();
            // Subscribed here and removed only in Dispose, so power changes keep arriving across
            // Stop and Start; while the service is stopped, EnqueueSleepState drops them.
            this.nativeSystemEvents.SystemPowerModeChanged += this.OnSystemPowerModeChanged;
            // Components receive this instance while it is still being built, so a component
            // constructor that reads an accessor whose field is assigned further down gets null;
            // keep that in mind when reordering these lines.
            this.pluginUseTracker = new PluginUseTracker(this.NativeApi, this);
            this.localizationManager = new Service.LocalizationManager(this);
            this.zalbevan7cDeviceInternalLogFilesCleanup.Start();
            this.actionExecutor = new Service.ActionExecutor(this, this.pluginUseTracker);
            this.userAccount = new Service.UserAccountManager(this);
            this.configurationWindow = new Service.ConfigurationWindow(this.NativeApi, this);
            this.easySwitchManager = new Service.EasySwitchManager(this);
            this.multiIconRenderer = new IconRendererManager(this);
            this.webExtensionManager = new Service.WebExtensionManager(this.NativeApi, this);
            this.messageCenter = new Service.ZalbevanMessageCenter(this.NativeApi, this);
            this.libraryPackageManager = new Service.LibraryPackageManager(this.NativeApi, this);
            this.urlProtocolHandler = new Service.UrlProtocolHandler(this.NativeApi, this);
            this.pluginManager = new Service.PluginManager(this.NativeApi, this);
            this.cloudManager = new Service.ZalbevanCloudManager(this.NativeApi, this);
            // The two message servers take no arguments here; their channels and names are set in
            // Start.
            this.controlBusServer = new ZalbevanMessageServer();
            this.messageServer = new ZalbevanMessageServer();
            this.animatedImageManager = new Service.AnimatedImageManager(this.NativeApi, this);
            this.evteFen1 = new Service.EvteFen1(this.NativeApi, this);
            this.evteFen2 = new Service.EvteFen2(this.NativeApi, this);
            this.zalbevan7DeviceManager = new Service.Devices.Zalbevan7Devices.Zalbevan7DeviceManager(this.NativeApi, this);
            this.Zalbevan3DeviceManager = new Service.Devices.Zalbevan3Devices.Zalbevan3DeviceManager(this.NativeApi, this);
            this.deviceManager = new Service.Devices.ZalbevanDeviceManager(this.NativeApi, this);
            this.profileConverter = new Service.ApplicationProfileConverterManager(this);
            this.profileManager = new Service.SupportedApplicationManager(this);
            this.stateManager = new Service.DeviceStateManager(this.NativeApi, this);
            this.softwareUpdateManager = new Service.SoftwareUpdateManager(this.NativeApi, this);
            this.overlay = new Service.ZalbevanOverlay(this.NativeApi);
            this.overlay72 = new Service.ZalbevanOverlay72(this);
            this.webSocketServer = new Service.ZalbevanWebSocketServer(this.NativeApi, this);
            this.multiServer = new Service.DuplexWebSocketServer();
            this.contextualWheel = new Service.ContextualWheel(this.NativeApi, this);
            // ProcessSleepRequest is the worker the queue runs; the queue is not started until the
            // end of Start.
            this.sleepStateTask = new BackgroundQueueEx<SleepRequest>(this.ProcessSleepRequest, "SleepStateQueue");
            this.eventSourceManager = new Service.EventSourceManager(this.NativeApi, this);
            this.idleTimer = new Service.EvteFenIdleTimer(this);
            // Must come after the ConfigurationWindow assignment, because it takes that object
            // directly.
            this.macAccessibility = new Service.MacAccessibility(this.ConfigurationWindow);
            Tracer.Trace($"The EvteFen constructor has finished in {constructorTimer.TotalSeconds} seconds");
        }

        public void Dispose()
        {
            // Stop returns at once when the service never started or already stopped, so Dispose
            // is also safe after a failed Start.
            this.Stop();
            this.MacAccessibility.Dispose();
            this.LocalizationManager.Dispose();
            this.nativeSystemEvents.SystemPowerModeChanged -= this.OnSystemPowerModeChanged;
            ((IDisposable)this.nativeSystemEvents).Dispose();
            this.logiEventTracer.Dispose();
            Tracer.Trace($"Evtefen has run for {this.GetUptimeInSeconds()} seconds from {this.ServiceStarted}");

            // Flushes the System.Diagnostics trace listeners so the uptime line is written out
            // before the process ends.
            Trace.Flush();
        }

        public long GetUptimeInSeconds()
        {
            // Convert.ToInt64 on a double rounds to the nearest whole number and picks the even
            // one on a tie, so 2.5 seconds gives 2 and 3.5 gives 4.
            return Convert.ToInt64((DateTime.Now - this.ServiceStarted).TotalSeconds);
        }

        /// <summary>
        /// Returns false without starting if already started or if PluginManager.Start fails. In
        /// the failure case, the components started before it are stopped again and IsStarted
        /// stays false. IsStarted is set only at the very end, so handlers that check it ignore
        /// events until startup completes.
        /// </summary>
        public bool Start()
        {
            Tracer.Trace("EvteFen.Start()");

            if (this.IsStarted)
            {
                Tracer.Warning("EvteFen.Start(): Service already started, ignoring");
                return false;
            }

            TimeElapsed stepTimer = new TimeElapsed();
            // The file is created only when the command-line argument asks for it and no file
            // exists yet; the field remembers it so the same session removes it again.
            var temporaryPauseHooksFilePath = Tracer.GetEnableFilePath(Service.CommandLineArguments.PauseHooksArg);
            if (!IoHelpers.FileExists(temporaryPauseHooksFilePath) && Tracer.IsEnabledInArgs(Service.CommandLineArguments.PauseHooksArg))
            {
                this.temporaryPauseHooksFilePath = temporaryPauseHooksFilePath;
                IoHelpers.CreateEmptyFile(this.temporaryPauseHooksFilePath);
                Tracer.Trace("Temporary enabled pausing of hooks during the next session");
            }

            // Telemetry is initialized before any component starts, so startup failures can
            // already be reported.
            Service.ServiceTelemetrySender.Initialize(this);

            LogCleaner.Clean();
            stepTimer.AddStep("LogCleaner.Clean()");

            // Turn off previous versions of auto startup
            this.DisableOldServiceAutoStartup();

            //  Update the autostart with current setting
            this.UpdateServiceAutoStartupStatus();

            stepTimer.AddStep("Subscribing to system events");
            // Listening starts before the lock and session handlers attach; the failure path and
            // Stop undo both steps.
            this.nativeSystemEvents.StartListening();

            this.nativeSystemEvents.SystemLockChanged += this.OnSystemLockChanged;
            this.nativeSystemEvents.SessionEnding += this.OnSessionEnding;

            stepTimer.AddStep("Subscribing to language change event");
            // Handler for per-plugin language changes; it adds image libraries for the new
            // language.
            this.LocalizationManager.LanguageChanged += this.OnLanguageChanged;

            this.ConfigurationWindow.Start();
            stepTimer.AddStep("ConfigurationWindow.Start()");

            // Each endpoint pairs a handler with a domain name and a handler path; all of them
            // must be added before MultiServer.Start on the next lines.
            this.MultiServer.AddEndpoint(this.PluginManager.RemotePluginMessageHandler, Service.WebSocketMultiServer.RemotePluginDomainName, Service.WebSocketMultiServer.RemotePluginHandlerPath);
            this.MultiServer.AddEndpoint(new Service.SynapseServerMessageHandler(this.nativeApi, this), Service.WebSocketMultiServer.SynapseDomainName, Service.WebSocketMultiServer.SynapseHandlerPath);
            this.MultiServer.AddEndpoint(new Service.DeviceControlMessageHandler(this.nativeApi, this), Service.WebSocketMultiServer.DeviceControlDomainName, Service.WebSocketMultiServer.DeviceControlHandlerPath);
            this.MultiServer.AddEndpoint(this.Zalbevan3DeviceManager.BlockMessageHandler, "Block", Service.Devices.Zalbevan3Devices.BlockMessageHandler.RootPath); // the server starts the handler (Zalbevan3DeviceManager.Start would start it twice)
            this.MultiServer.Start(0, Service.WebSocketMultiServer.PortFileName);

            stepTimer.AddStep("EvteFen1.Start()");
            this.EvteFen1.Start();

            stepTimer.AddStep("EvteFen2.Start()");
            this.EvteFen2.Start();

            stepTimer.AddStep("Zalbevan7DeviceManager.Start()");
            this.Zalbevan7DeviceManager.Start();

            stepTimer.AddStep("DeviceManager.Start()");
            this.DeviceManager.Start();

            stepTimer.AddStep("LibraryPackageManager.Start()");
            this.LibraryPackageManager.Start();

            stepTimer.AddStep("UrlProtocolHandler.Start()");
            this.UrlProtocolHandler.Start();

            stepTimer.AddStep("ActionExecutor.Start()");
            this.ActionExecutor.Start();

            stepTimer.AddStep("LocalizationManager.StartPluginLocalization()");
            this.LocalizationManager.StartPluginLocalization();

            // Everything after this point depends on plugins being loaded; a false result rolls
            // back what was started above.
            bool result = this.PluginManager.Start();

            if (!result)
            {
                // The rollback stops the components started above and detaches the handlers
                // attached above, and IsStarted stays false.
                this.LocalizationManager.LanguageChanged -= this.OnLanguageChanged;
                this.UrlProtocolHandler.Stop();
                this.ConfigurationWindow.Stop();
                this.LocalizationManager.StopPluginLocalization();
                this.ActionExecutor.Stop();
                this.Zalbevan7DeviceManager.Stop();
                this.EvteFen2.Stop();
                this.EvteFen1.Stop();
                this.DeviceManager.Stop();
                this.multiServer.Stop();
                this.LibraryPackageManager.Stop();
                this.nativeSystemEvents.StopListening();
                this.nativeSystemEvents.SystemLockChanged -= this.OnSystemLockChanged;
                this.nativeSystemEvents.SessionEnding -= this.OnSessionEnding;
                // Removes the pause-hooks file only if this session created it, as in Stop.
                if (!string.IsNullOrEmpty(this.temporaryPauseHooksFilePath))
                {
                    IoHelpers.DeleteFile(this.temporaryPauseHooksFilePath);
                    this.temporaryPauseHooksFilePath = null;
                }
                return false;
            }

            stepTimer.AddStep("PluginManager.Start()");

            // Passes the method itself, so GenericActions can build the filtered plugin list
            // whenever it asks for it.
            GenericActions.Init(this.GetActivatablePlugins);
            stepTimer.AddStep("Initializing generic actions");

            // Needs the loaded plugins, because it adds one image library per plugin and language.
            this.LoadImageLibraries();
            stepTimer.AddStep("Loading image libraries");

            this.ContextualWheel.Start();
            stepTimer.AddStep("Starting contextual wheel manager");

            this.CloudManager.Start();
            stepTimer.AddStep("Starting ZalbevanCloudManager");

            this.AnimatedImageManager.Start();
            stepTimer.AddStep("this.AnimatedImageManager.Start()");

            this.ProfileConverter.LoadConverters();
            stepTimer.AddStep("profileConverter.LoadConverters()");

            this.ProfileManager.Start();
            stepTimer.AddStep("ProfileManager.Start()");

            this.StateManager.Start();
            stepTimer.AddStep("StateManager.Start()");

            // The control bus and message servers start only once the managers behind their
            // handlers are running.
            this.controlBusServer.AddChannel("ControlBus", new Service.ControlBusMessageHandler(this));
            this.controlBusServer.Start(Service.ControlBus.GetServerName());

            this.messageServer.AddChannel(new Service.CoreMessageHandler(this));
            this.messageServer.AddChannel(this.EventSourceManager.MessageHandler);
            this.messageServer.AddChannel(this.ContextualWheel.MessageHandler);
            this.messageServer.AddChannel(this.EasySwitchManager.MessageHandler);
            this.messageServer.AddChannel(new Service.PluginManagementMessageHandler(this));
            this.messageServer.AddChannel(new Service.LogiEventTracingMessageHandler(this));
            this.messageServer.AddChannel(this.multiIconRenderer.MessageHandler);

            this.messageServer.Start(Service.ServiceStrings.MessageServerName);
            stepTimer.AddStep("MessageServer.Start()");

            this.WebSocketServer.Start();
            stepTimer.AddStep("WebSocketServer.Start()");

            // Subscribed before the update manager starts, so an update found during its start is
            // not missed.
            this.SoftwareUpdateManager.ZalbevanUpdateAvailable += this.OnSoftwareUpdateAvailable;
            this.SoftwareUpdateManager.Start();

            stepTimer.AddStep("PluginUseTracker.Start()");
            this.pluginUseTracker.Start();

            stepTimer.AddStep("EventSourceManager.Start()");
            this.EventSourceManager.Start();

            stepTimer.AddStep("MultiIconRenderer.Start()");
            this.multiIconRenderer.Start();

            stepTimer.AddStep("WebExtensionManager.Start()");
            this.WebExtensionManager.Start();

            stepTimer.AddStep("Init ConfigurationWindow");
            this.InitConfigurationWindow();

            stepTimer.AddStep("Starting sleep state queue");
            // Sleep and wake requests have a worker only from here on; EnqueueSleepState also
            // drops them until IsStarted is set below.
            this.sleepStateTask.Start();

            Service.ServiceTelemetrySender.OverlayReport(this.Overlay.IsEnabled);
            Service.ServiceTelemetrySender.AutoStartupReport(this.IsServiceAutoStartupEnabled());

            // Flushes queued telemetry, then sends crash reports on a background task so Start
            // does not wait for them.
            ScarifTelemetry.Instance.Flush();
            Helpers.StartNewTask(() =>
            {
                Service.SentryErrorMonitoring.CheckAndReportOsCrashReports();
                Service.SentryErrorMonitoring.Flush();
            });
            // Called after all components are up, so memory that startup no longer uses can be
            // released.
            this.NativeApi.GetNativeMethods().FreeUnusedProcessMemory();
            this.IdleTimer.Start();

            Tracer.Trace($"Evtefen started (in {stepTimer.TotalSeconds} seconds)");

            // Per-step timings are written only for debug builds, attached debuggers or internal
            // versions.
            if (Helpers.IsDebugBuild() || Helpers.IsDebuggerAttached() || Helpers.IsInternalVersion)
            {
                stepTimer.TraceSteps();
            }
            // Set last, after every component is running, so the sleep queue and other IsStarted
            // checks only act on a fully started service.
            this.IsStarted = true;

            return true;
        }

        public void Stop()
        {
            // Makes Stop a no-op when the service is not running, so a second Stop or a Dispose
            // after a failed Start returns here.
            if (!this.IsStarted)
            {
                return;
            }
            Tracer.Trace("EvteFen.Stop()");

            TimeElapsed stepTimer = new TimeElapsed();

            // The idle timer, sleep queue and UI-facing parts stop first, so no new work reaches
            // the device managers stopped further down.
            this.IdleTimer.Stop();
            this.zalbevan7cDeviceInternalLogFilesCleanup.Stop();
            this.LocalizationManager.LanguageChanged -= this.OnLanguageChanged;
            this.sleepStateTask.Stop();
            this.UrlProtocolHandler.Stop();
            this.ConfigurationWindow.Stop();
            this.webExtensionManager.Stop();
            this.EventSourceManager.Stop();
            this.MultiIconRenderer.Stop();
            this.pluginUseTracker.Stop();

            // Counter events and queued telemetry are sent before the web socket server and the
            // managers go down.
            Service.ServiceTelemetrySender.TrackCounterEvents();
            ScarifTelemetry.Instance.Flush();
            new Service.ScarifTelemetrySender().Stop(); // its final sweep sends the telemetry files (nothing else in the tree creates the sender)

            // Null-conditional here, unlike the other members, which are called directly.
            this.WebSocketServer?.Stop();

            this.SoftwareUpdateManager.ZalbevanUpdateAvailable -= this.OnSoftwareUpdateAvailable;
            this.SoftwareUpdateManager.Stop();
            this.AnimatedImageManager.Stop();
            this.CloudManager.Stop();
            this.StateManager.Stop();

            this.ProfileManager.Stop();
            this.ProfileConverter.UnloadConverters();
            // Plugins stop after the profile managers that use them and before the action executor
            // and device managers.
            this.PluginManager.Stop();
            this.LocalizationManager.StopPluginLocalization();

            this.ActionExecutor.Stop();
            this.Zalbevan7DeviceManager.Stop();
            this.Zalbevan3DeviceManager.Stop();

            this.EvteFen2.Stop();
            this.EvteFen1.Stop();

            // Image libraries are cleared after the plugins have stopped; LoadImageLibraries fills
            // them again on the next Start.
            this.UnloadImageLibraries();
            this.ContextualWheel.Stop();

            this.DeviceManager.Stop();
            // The servers stop after the managers whose handlers they host.
            this.multiServer.Stop();
            this.ControlBusServer.Stop();
            this.messageServer.Stop();

            this.LibraryPackageManager.Stop();
            // Lock and session events stop here, while power events stay subscribed until Dispose.
            this.nativeSystemEvents.StopListening();

            this.nativeSystemEvents.SystemLockChanged -= this.OnSystemLockChanged;
            this.nativeSystemEvents.SessionEnding -= this.OnSessionEnding;

            // Removes the state file that GetConfigurationWindowCommandLineArguments wrote.
            IoHelpers.DeleteFile(this.GetConfigurationWindowDataFileName());

            // Deletes the pause-hooks file only if Start created it in this session.
            if (!string.IsNullOrEmpty(this.temporaryPauseHooksFilePath))
            {
                IoHelpers.DeleteFile(this.temporaryPauseHooksFilePath);
                Tracer.Trace("Deleted the temporary pause hooks file");
                this.temporaryPauseHooksFilePath = null;
            }

            Tracer.Trace($"Evtefen has stopped (in {stepTimer.TotalSeconds} seconds)");

            // Cleared last, so a Start call made during Stop still sees the service as running and
            // returns false.
            this.IsStarted = false;
        }

        private void OnSystemLockChanged(object sender, NativeSystemLockedEventArgs e)
        {
            // Stored before the calls below, because WakeUp reads it; an unlock sets it to false
            // first, so the wake request gets through.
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
        /// Stopping is handed to StopAsync.
        /// </summary>
        private void OnSessionEnding(object sender, NativeSystemSessionEndingEventArgs e)
        {
            Tracer.Warning($"Evtefen has detected that the user session is ending due to reason {e.Reason}");
            this.StopAsync();
        }

        /// <summary>
        /// The same path is written by GetConfigurationWindowCommandLineArguments and deleted by
        /// Stop.
        /// </summary>
        private string GetConfigurationWindowDataFileName()
        {
            return Path.Combine(Helpers.GetZalbevanTempDirectory(), "ConfigurationWindowData.json");
        }

        // Additional command line argument that can be operationally used to customize ConfigurationWindow app command line arguments even for build-in configuration window launches mainly for testing fresh build functionality
        private string temporaryAdditionalCliArgument;

        /// <summary>
        /// The stored argument is used by the next call to
        /// GetConfigurationWindowCommandLineArguments only and is then cleared.
        /// </summary>
        internal void SetAdditionalConfigurationWindowCommandLineArgument(string additionalCliArguments)
        {
            this.temporaryAdditionalCliArgument = additionalCliArguments;
        }

        /// <summary>
        /// Should not be used for any other reason than setting up the ConfigurationWindow running.
        /// </summary>
        public string GetConfigurationWindowCommandLineArguments()
        {
            string result = null;
            try
            {
                // Writes the current service state to the file the configuration window reads; if
                // this fails, the error is logged and the arguments are still returned.
                var stateModel = new Service.ZalbevanWebSocketServer.ServiceStateModel(this);
                var stateFile = this.GetConfigurationWindowDataFileName();
                //  Recreate the file
                JsonHelpers.SerializeObjectToFile(stateModel, stateFile);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "EvteFen.GetConfigurationWindowCommandLineArguments(): Failed to get the work data directory info");
            }

            // For example, with the web socket server on port 12345 and an extra argument /X
            // stored, the result is "/Port=12345 /X"; the next call returns only "/Port=12345".
            result = $@"/Port={this.WebSocketServer.Port}";

            // The extra argument is used once and then cleared.
            if (!string.IsNullOrEmpty(this.temporaryAdditionalCliArgument))
            {
                result += " " + this.temporaryAdditionalCliArgument;
                this.temporaryAdditionalCliArgument = null;
            }

            return result;
        }

        private void InitConfigurationWindow()
        {
            // Called only to write the state file; its return value is not needed here.
            this.GetConfigurationWindowCommandLineArguments();
            // The setting name is used as it stands; when it is true, the state file is still
            // written but no window opens.
            if (ZalbevanSettings.Instance.Get("SlientStartup", false))
            {
                return;
            }

            // Element 0 is the program path, so the counts of 4 and 3 mean three and two real
            // arguments.
            var commandLineArgs = Environment.GetCommandLineArgs();

            // With exactly three arguments, the welcome screen opens only when the first is
            // ServicePid and the third is FirstLaunch; the second is not checked.
            if (commandLineArgs.Length == 4 && commandLineArgs[1].EqualsNoCase(Service.CommandLineArguments.ServicePid))
            {
                if (commandLineArgs[3].EqualsNoCase(Service.CommandLineArguments.FirstLaunch))
                {
                    this.ConfigurationWindow.Open(Service.ConfigurationWindowType.Welcome); //Welcome screen
                }
            }
            else if (commandLineArgs.Length == 3 && commandLineArgs[1].EqualsNoCase(Service.CommandLineArguments.Mode))
            {
                // Exactly two arguments with Mode first also open the welcome screen, whatever the
                // second one is.
                this.ConfigurationWindow.Open(Service.ConfigurationWindowType.Welcome); //Welcome screen
            }
        }

        public bool RestartService()
        {
            return Service.ServiceTool.RestartService();
        }

        /// <summary>
        /// Brings the OS autostart state in line with the saved setting without changing that
        /// setting.
        /// </summary>
        private void UpdateServiceAutoStartupStatus()
        {
            var currentSystemAutoStartupValue = this.IsServiceAutoStartupEnabled();

            // When the application is installed, the saved setting wins; it defaults to true, so
            // with no saved value and autostart off, autostart is turned on.
            if (Helpers.IsZalbevanApplicationInstalled())
            {
                var savedAutoStartupSetting = ZalbevanSettings.Instance.Get(Service.CommandLineArguments.ServiceAutoStartupEnabled, true);

                if (savedAutoStartupSetting && !currentSystemAutoStartupValue)
                {
                    this.EnableServiceAutoStartupSafe(true);
                }
                else if (!savedAutoStartupSetting && currentSystemAutoStartupValue)
                {
                    this.EnableServiceAutoStartupSafe(false);
                }
                return;
            }

            // When the application is not installed, autostart is only ever switched off, and
            // nothing is done if it is already off.
            if (!currentSystemAutoStartupValue)
            {
                return;
            }

            this.EnableServiceAutoStartupSafe(false);
        }

        public bool IsServiceAutoStartupEnabled()
        {
            bool result;
            // Gives false unless TryExecuteSafe reports success and the native call returned true.
            return Helpers.TryExecuteSafe(() => this.nativeService.IsServiceAutoStartupEnabled(), out result) && result;
        }

        /// <summary>
        /// Saves the choice and then applies it to the OS, so the next
        /// UpdateServiceAutoStartupStatus keeps it.
        /// </summary>
        public void EnableServiceAutoStartup(bool enable)
        {
            Helpers.TryExecuteSafe(() =>
            {
                ZalbevanSettings.Instance.Set(Service.CommandLineArguments.ServiceAutoStartupEnabled, enable);
                this.EnableServiceAutoStartupSafe(enable);
            });
        }

        /// <summary>
        /// Applies the value to the OS only and leaves the saved setting unchanged;
        /// UpdateServiceAutoStartupStatus relies on that.
        /// </summary>
        private void EnableServiceAutoStartupSafe(bool enable)
        {
            Helpers.TryExecuteSafe(() => { this.nativeService.EnableServiceAutoStartup(enable); });
        }

        /// <summary>
        /// Windows only. It removes a "EvteFen" value from the machine-wide Run key. Failures,
        /// including missing rights, are only logged.
        /// </summary>
        private void DisableOldServiceAutoStartup()
        {
            if (!Helpers.IsWindows())
            {
                return;
            }

            try
            {
                // Opened through the 64-bit registry view, so the same Run key is reached whatever
                // the process bitness.
                using (var runKey = new Registry64(Registry64Hive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false))
                {
                    if (runKey.ValueExists("EvteFen"))
                    {
                        runKey.DeleteValue("EvteFen");
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Unable to update the registry information for Run autostart setting");
            }
        }

        /// <summary>
        /// Plugin libraries are added for the current language where possible; UnloadImageLibraries
        /// clears them all again.
        /// </summary>
        private void LoadImageLibraries()
        {
            Tracer.Trace("Loading image libraries");

            // Add the Zalbevan library
            PluginImages.Instance.Init();

            // Add the plugin libraries

            foreach (Plugin plugin in this.PluginManager.Plugins)
            {
                var shortName = plugin.Name;
                // Null when the plugin has no localization, which sends it to the non-localized
                // library below.
                var lang = plugin.Localization?.CurrentLanguage;
                // Falls back to the plugin's non-localized library when there is no language or
                // the localized add returns false.
                if (string.IsNullOrEmpty(lang) || !PluginImages.Instance.AddImageLibrary(shortName, lang))
                {
                    PluginImages.Instance.AddImageLibrary(shortName);
                }
                if (!string.IsNullOrEmpty(lang))
                {
                    // Also adds a null-named library for the same language; plugins that share a
                    // language call this again with the same arguments.
                    PluginImages.Instance.AddImageLibrary(null, lang);
                }
            }
            Tracer.Trace($"{PluginImages.Instance.NumberOfLibraries} image libraries loaded");
        }

        /// <summary>
        /// Clears every library added by LoadImageLibraries and OnLanguageChanged.
        /// </summary>
        private void UnloadImageLibraries()
        {
            PluginImages.Instance.Clear();
            Tracer.Trace("Image libraries unloaded");
        }

        /// <summary>
        /// Adds the new language's library for the plugin and the null-named one, with no fallback
        /// to a non-localized library.
        /// </summary>
        private void OnLanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            PluginImages.Instance.AddImageLibrary(e.PluginName, e.Language);
            PluginImages.Instance.AddImageLibrary(null, e.Language);
        }

        /// <summary>
        /// Resume wakes the devices and any other power change puts them to sleep; both paths go
        /// through the sleep queue.
        /// </summary>
        private void OnSystemPowerModeChanged(object sender, NativeSystemPowerModeEventArgs e)
        {
            Tracer.Trace($"EvteFen OnSystemPowerModeChanged, IsSystemResumed {e.IsSystemResumed}");
            if (e.IsSystemResumed)
            {
                this.WakeUp();
            }
            else
            {
                this.GoSleep();
            }
        }

        // Sleep state management

        private enum SleepRequest
        {
            /// <summary>
            /// The default value; it is only the starting value of lastSleepRequest, and
            /// EnqueueSleepState never accepts it.
            /// </summary>
            None2,
            Sleep,
            WakeUp2,
        }

        /// <summary>
        /// Queued through EnqueueSleepState, which may merge it with a pending wake request.
        /// </summary>
        public void GoSleep()
        {
            this.sleepStateTask.EnqueueEx(SleepRequest.Sleep, this.EnqueueSleepState);
        }

        public void WakeUp()
        {
            // While the session is locked, wake requests are dropped; the unlock event sets
            // IsSystemLocked to false before it calls WakeUp.
            if (!this.IsSystemLocked)  // To prevent stealing HID that could happen if the plugin decide to reenable lock
            {
                this.sleepStateTask.EnqueueEx(SleepRequest.WakeUp2, this.EnqueueSleepState);
            }
        }

        /// <summary>
        /// Called with the pending list and the new request; it returns false when nothing is
        /// added. Rejecting a repeat of the last entry and cancelling opposite pairs keeps at most
        /// one pending entry.
        /// </summary>
        private bool EnqueueSleepState(List<SleepRequest> stateQueue, SleepRequest newState)
        {
            // Requests that arrive before Start finishes or after Stop are dropped.
            if (!this.IsStarted)
            {
                return false;
            }

            // We accepted only Sleep or Wakeup states

            if (newState != SleepRequest.Sleep && newState != SleepRequest.WakeUp2)
            {
                return false;
            }

            // If the last state is the same as new state, no need to enqueue it

            if (stateQueue.Count > 0 && stateQueue[stateQueue.Count - 1] == newState)
            {
                return false;
            }

            // For example, with Sleep pending and a new WakeUp2, the list becomes [Sleep,
            // WakeUp2], the loop below removes both and leaves it empty, and the method still
            // returns true.
            stateQueue.Add(newState);

            // Now filter duplicity - remove all 'opposite' states until there is no more such states in the queue

            while (stateQueue.Count >= 2)
            {
                // Two different entries at the end cancel each other; two equal ones end the loop.
                if (stateQueue[stateQueue.Count - 1] != stateQueue[stateQueue.Count - 2])
                {
                    stateQueue.RemoveAt(stateQueue.Count - 1);
                    stateQueue.RemoveAt(stateQueue.Count - 1);
                }
                else
                {
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs each request the queue hands over; a request equal to the last one carried out is
        /// skipped, so two Sleep requests in a row with a drained queue run the device calls only
        /// once.
        /// </summary>
        private void ProcessSleepRequest(SleepRequest request)
        {
            if (request == this.lastSleepRequest)
            {
                return;
            }

            // Recorded before the device calls, so a request that throws partway is still counted
            // as done.
            this.lastSleepRequest = request;

            // The two paths use opposite orders. Sleep puts Zalbevan7DeviceManager down first, and
            // WakeUp2 brings it back last, after EvteFen2 and StateManager. Keep the two orders
            // mirrored when adding components.
            if (request == SleepRequest.Sleep)
            {
                this.lastSleepRequest = SleepRequest.Sleep;

                this.Zalbevan7DeviceManager.Sleep();
                this.EvteFen2.GoToSleep();
                this.StateManager.GoToSleep();
            }
            else if (request == SleepRequest.WakeUp2)
            {
                this.lastSleepRequest = SleepRequest.WakeUp2;

                this.EvteFen2.WakeUp();
                this.StateManager.WakeUp();
                this.Zalbevan7DeviceManager.WakeUp();
            }
        }

        private IEnumerable<PluginInfo> GetActivatablePlugins()
        {
            // Keeps non-hidden plugins that either need no application or whose application is
            // installed. The LINQ query is lazy, so the installed check runs each time the result
            // is enumerated.
            return this.PluginManager.Plugins.Where(p => !p.IsHiddenPlugin && (p.HasNoApplication || p.IsApplicationInstalled())).Select(p => p.Info);
        }

        public DeviceType GetConnectedDeviceTypes()
        {
            // Combines the flags from both managers with a bitwise OR, so a device type present in
            // either one is set in the result.
            return this.EvteFen1.DeviceManager.GetDeviceTypes() | this.EvteFen2.DeviceManager.GetDeviceTypes();
        }

        /// <summary>
        /// Set by OnSoftwareUpdateAvailable at most once per calendar day and cleared by
        /// InformAboutSoftwareUpdate after the toast is shown.
        /// </summary>
        private bool ShouldShowUpdateAvailabeToast;

        private void OnSoftwareUpdateAvailable(object sender, Service.SoftwareUpdateAvailableEventArgs e)
        {
            try
            {
                Tracer.Trace("OnSoftwareUpdateAvailable " + e.UpdateInfo.Version);

                // The update indicator is shown on every event; only the toast is limited to once
                // a day.
                this.NativeApi.GetNativeGui().ShowUpdateAvailable(true, e.UpdateInfo.Version, e.UpdateInfo.DownloadUrl);

                // Stored as yyyyMMdd; an empty value means no toast has been recorded yet.
                var lastBalloonTipString = ZalbevanSettings.Instance.Get("LastBalloonTipDate", "");

                if (!string.IsNullOrEmpty(lastBalloonTipString))
                {
                    // A value that does not parse in this exact format counts as no earlier toast,
                    // and the toast is allowed.
                    if (DateTime.TryParseExact(lastBalloonTipString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime lastBalloonTipDate))
                    {
                        // A toast already recorded today suppresses this one and leaves the stored
                        // date as it is.
                        if (lastBalloonTipDate.Date == DateTime.Now.Date)
                        {
                            this.ShouldShowUpdateAvailabeToast = false;
                            Tracer.Trace("SnoozeDay passed");
                            return;
                        }
                    }
                }

                // Today's date is saved before the flag is set, so a second event on the same day
                // takes the branch above.
                ZalbevanSettings.Instance.Set("LastBalloonTipDate", DateTime.Now.ToString("yyyyMMdd"));
                this.ShouldShowUpdateAvailabeToast = true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "OnSoftwareUpdateAvailable");
            }
        }

        private void InformAboutSoftwareUpdate()
        {
            // Shows the balloon only when the flag is set, then clears the flag, so each update
            // event leads to at most one balloon.
            if (this.ShouldShowUpdateAvailabeToast)
            {
                this.NativeApi.GetNativeGui().ShowBalloonTip("Zalbevan",
                                                             Strings.NewUpdateAvailable.Resolved,
                                                             BalloonTipIcon.Info);
                this.ShouldShowUpdateAvailabeToast = false;
            }
        }
    }
}
