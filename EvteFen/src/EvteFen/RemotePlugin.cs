/*
 * Hosts a plugin that runs as a separate child process and represents it to the rest of the
 * program as an ordinary Plugin. CanLoad must run first, because it finds the runtime host file
 * that Start later launches. Start passes the process a fresh connection id and the server URL
 * through environment variables, then blocks until OnGetActionList delivers the plugin's commands
 * and adjustments or five seconds pass. OnInitConnection checks the incoming connection against
 * the state and id set by Start, then asks the message handler for the action list. Stop works the
 * same way: it waits on a second event that OnStopConfirmed sets.
 */
using System.Diagnostics;
using System.Threading;

namespace EvteFen;

public sealed class RemotePlugin : Plugin
{
    #region Private Fields

    /// <summary>
    /// Set once in the constructor as the inverse of the metadata's IsApplicationPlugin flag.
    /// </summary>
    private readonly bool hasNoApplication;
    private readonly bool usesApplicationApiOnly;
    private readonly String pluginPackageDirectoryPath;
    private readonly PluginLibraryPackageMetadata remotePluginMetadata;
    private readonly RemotePluginMessageHandler remotePluginMessageHandler;

    private readonly ChildProcessRunner remotePluginProcess;
    private String connectionId;
    /// <summary>
    /// Created signaled, reset by Start just before launching the process, and set only by
    /// OnGetActionList, which is what lets Start return with a running plugin.
    /// </summary>
    private readonly ManualResetEvent initializationWaitHandle;
    /// <summary>
    /// Created signaled, reset by Stop before it asks the plugin to stop, and set by
    /// OnStopConfirmed.
    /// </summary>
    private readonly ManualResetEvent terminationWaitHandle;
    /// <summary>
    /// Null when the log file could not be created or after Stop, so the output handlers use a
    /// null-conditional call.
    /// </summary>
    private PluginLogFile logFile;
    private RemotePluginState pluginState;

    #endregion

    #region Callbacks (interface methods)

    public bool OnGetActionList(RemotePluginActionListModel actionsModel)
    {
        // Clearing first makes a repeated action list replace the previous actions instead of
        // adding duplicates.
        this.ClearActions();

        foreach (var command in actionsModel.Commands)
        {
            var remoteCommand = new RemotePluginDynamicCommand(command, this.Name, this.remotePluginMessageHandler);
            // Each action is registered twice: once in the dynamic command collection and once in
            // the plugin's own action list, with an event raised.
            this.DynamicCommands.AddAction(remoteCommand);
            this.AddAction(remoteCommand, raiseEvent: true);
        }

        foreach (var adjustment in actionsModel.Adjustments)
        {
            var remoteAdjustment = new RemotePluginDynamicAdjustment(adjustment, this.Name, this.remotePluginMessageHandler);
            this.DynamicAdjustments.AddAction(remoteAdjustment);
            this.AddAction(remoteAdjustment, raiseEvent: true);
        }

        // Releases the five-second wait in Start, so the plugin counts as started only after its
        // actions are registered.
        this.initializationWaitHandle.Set();

        this.PluginActionsChanged(triggerChanged: true, raiseEvent: true);

        return true;
    }

    public bool OnActionTextChanged(String actionName, String actionParameter)
    {
        // Both text and image changes go to the same base notification; the third argument is true
        // when no action parameter was given.
        this.OnActionImageChanged(actionName, actionParameter, actionParameter is null);

        return true;
    }

    public bool OnActionImageChanged(String actionName, String actionParameter)
    {
        this.OnActionImageChanged(actionName, actionParameter, actionParameter is null);

        return true;
    }

    #endregion

    #region Overridden properties

    public override Boolean HasNoApplication => this.hasNoApplication;
    public override Boolean UsesApplicationApiOnly => this.usesApplicationApiOnly;

    public override Boolean IsRemotePlugin => true;
    public Boolean IsRunning => RemotePluginState.Running == this.PluginState;

    /// <summary>
    /// Moves through Starting, then Running or Error, and later Stopping and Stopped; only Start,
    /// Stop and OnPluginNotStarted change it.
    /// </summary>
    public RemotePluginState PluginState { get => this.pluginState; private set => this.pluginState = value; }

    #endregion

    #region constructor

    public RemotePlugin(
        String pluginPackageDirectoryPath,
        PluginLibraryPackageMetadata metadata,
        RemotePluginMessageHandler remotePluginMessageHandler)
    {
        this.remotePluginProcess = new ChildProcessRunner(false);
        this.initializationWaitHandle = new ManualResetEvent(true);
        this.terminationWaitHandle = new ManualResetEvent(true);

        this.pluginPackageDirectoryPath = pluginPackageDirectoryPath;

        // Name keeps only the last path segment of the metadata name (for example "a/b/Foo"
        // becomes "Foo"), while Info.Name below keeps the full metadata name.
        this.Name = Path.GetFileName(metadata.Name);
        this.remotePluginMetadata = metadata;
        this.hasNoApplication = !metadata.IsApplicationPlugin;
        this.usesApplicationApiOnly = metadata.IsUniversalPlugin;
        this.remotePluginMessageHandler = remotePluginMessageHandler;

        this.Info.Name = metadata.Name;
        var message = $"** New plugin found - {this.Name} - {pluginPackageDirectoryPath}";
        this.PluginPackage.InvokeMethod("IsValidPackage", pluginPackageDirectoryPath);
        this.SupportedDevices = metadata.GetSupportedDevices();
        // Marks the plugin as unloadable; Unload maps to Stop.
        this.IsUnloadable = true;

        Tracer.Trace(message);
    }

    protected override void LoadConfiguration() { }
    protected override void LoadConfiguration2() { }

    #endregion

    #region Plugin Start procedure   

    /// <summary>
    /// Only the DotNetV10 runtime yields a path: on Windows it is hostfxr.dll under the runtime's
    /// host/fxr folder, and elsewhere it is the dotnet executable. Any other runtime leaves
    /// filePath null, and File.Exists(null) returns false.
    /// </summary>
    public static Boolean TryGetPluginHostFilePath(PluginRuntimeType pluginRuntimeType, out String filePath)
    {
        filePath = null;

        if (pluginRuntimeType == PluginRuntimeType.DotNetV10)
        {
            var dotnetRootDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), @"Server", @"DotNet", "v10");

            filePath = Helpers.IsWindows()
                ? Path.Combine(dotnetRootDirectoryPath, "host", "fxr", "10.0.9", "hostfxr.dll")
                : Path.Combine(dotnetRootDirectoryPath, "dotnet");
        }

        return File.Exists(filePath);
    }

    /// <summary>
    /// Contains complete path to the plugin runtime's host application.
    /// </summary>
    private String pluginHostPath;

    public override Boolean CanLoad()
    {

        if (TryGetPluginHostFilePath(this.remotePluginMetadata.GetPluginRuntime(), out var filePath))
        {
            // Cached here because Start launches this path without looking it up again.
            this.pluginHostPath = filePath;

            return true;
        }
        Tracer.Error($"Plugin host file for {this.remotePluginMetadata.PluginRuntime} not found, cannot load plugin {base.Name}.");

        return false;
    }

    public override void Load() => this.Start();
    public override void Unload() => this.Stop();

    private void Start()
    {
        this.PluginState = RemotePluginState.Starting;

        try
        {
            this.logFile = new PluginLogFile(this.Name);
            this.logFile.Info($"*** {this.Name} remote plugin log started.");
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, $"PluginLogFile start error {this.Name} - plugin won't be logged in plugin log file.");
        }

        this.remotePluginProcess.OutputDataReceived += this.OnProcessOutputReceived;
        this.remotePluginProcess.ErrorDataReceived += this.OnProcessErrorReceived;
        this.connectionId = Helpers.NewGuid();
        // A fully qualified entry point is used as is. A relative one, such as "bin/Plugin.dll",
        // is resolved against the package directory.
        var entryPointFilePath = !String.IsNullOrEmpty(this.remotePluginMetadata.EntryPoint) && Path.IsPathFullyQualified(this.remotePluginMetadata.EntryPoint)
            ? this.remotePluginMetadata.EntryPoint
            : Path.Combine(this.pluginPackageDirectoryPath, this.remotePluginMetadata.EntryPoint);

        // The child process reads these to connect back; ZALBEVAN_CONNECTION_ID must match the id
        // that OnInitConnection checks later.
        var environmentVariables = new Dictionary<string, string>
        {
            { "ZALBEVAN_CONNECTION_ID", this.connectionId },
            { "ZALBEVAN_SERVER_URL", this.remotePluginMessageHandler.GetUrl() },
            { "ZALBEVAN_REMOTE_PLUGIN_NAME", this.Name},
            { "ZALBEVAN_REMOTE_PLUGIN_FOLDER_PATH", this.pluginPackageDirectoryPath},
        };

        // The entry point file is only checked for existence with the DotNetV10 runtime; a missing
        // file marks the plugin as Error without starting any process.
        if (this.remotePluginMetadata.GetPluginRuntime() == PluginRuntimeType.DotNetV10 && !File.Exists(entryPointFilePath))
        {
            this.OnPluginNotStarted($"Plugin '{this.Name}' not found as '{entryPointFilePath}'");

            return;
        }

        // The reset must happen before the process starts, or a fast action-list reply could set
        // the event before the wait begins, and the wait would then wrongly block for the full
        // timeout.
        this.initializationWaitHandle.Reset();
        var windowStyle = ServiceHelpers.IsDeveloperMode
            ? ProcessWindowStyle.Minimized
            : ProcessWindowStyle.Hidden;

        var childProcessRunnerFlags = ChildProcessRunnerFlags.KillPluginChildren;

        this.remotePluginProcess.Start(
            this.pluginHostPath,
            arguments: $"{Helpers.Quote}{entryPointFilePath}{Helpers.Quote}",
            windowStyle,
            environmentVariables: environmentVariables,
            flags: childProcessRunnerFlags);
        
        // When no action list arrives within 5000 ms, the plugin is marked as Error, its handlers
        // are removed and the process is stopped; the state stays Error rather than Running.
        if (!this.initializationWaitHandle.WaitOne(5 * 1000))
        {
            this.OnFailConnection();
            this.remotePluginProcess.KeepRunning = false;
            this.remotePluginProcess.OutputDataReceived -= this.OnProcessOutputReceived;
            this.remotePluginProcess.ErrorDataReceived -= this.OnProcessErrorReceived;
            this.remotePluginProcess.Stop();

            return;
        }
        Tracer.Trace($"Plugin process '{this.Name}' started.");

        this.PluginState = RemotePluginState.Running;
    }

    /// <summary>
    /// Accepts a connection only when the name matches case-insensitively, the plugin is still
    /// Starting, and the id matches the one created by Start. A name mismatch returns false without
    /// logging; the other two mismatches are logged as errors.
    /// </summary>
    internal Boolean OnInitConnection(String pluginName, String connectionId)
    {
        if (!this.Name.EqualsNoCase(pluginName))
        {
            return false;
        }
        if (this.PluginState != RemotePluginState.Starting)
        {
            Tracer.Error($"Plugin '{this.Name}' unexpected plugin state '{this.PluginState}' during init connection.");

            return false;
        }
        if (!this.connectionId.EqualsNoCase(connectionId))
        {
            Tracer.Error($"Plugin '{this.Name}' connection id mismatch during init connection. Disconnecting.");

            return false;
        }

        // Keeping the process running is switched on only after a connection has been validated.
        this.remotePluginProcess.KeepRunning = true;
        Helpers.StartNewTask(
            () =>
            {
                // take a rest until remote plugin finish initialization ... 
                Helpers.Sleep(55);
                // Requests the action list on a long-running task after a short pause, so this
                // method returns at once.
                this.remotePluginMessageHandler.GetActionList(this);
                }, 
                TaskCreationOptions.LongRunning);

        return true;
    }

    internal void OnFailConnection() => this.OnPluginNotStarted($"Plugin '{this.Name}' didn't connect in time limit. Disconnecting.");

    private void OnPluginNotStarted(String message)
    {
        // Only records an error while the plugin is not Running, so a late failure call cannot
        // overwrite a successful start.
        if (!this.IsRunning)
        {
            this.PluginState = RemotePluginState.Error;
            Tracer.Error($"{message}");
            base.OnPluginStatusChanged(global::Zalbevan.PluginStatus.Error, "Plugin failed to start.");
        }
    }

    private void Stop()
    {
        this.PluginState = RemotePluginState.Stopping;

        this.remotePluginProcess.KeepRunning = false;
        // The event is reset before the stop request is sent, so neither an earlier signal nor the
        // initial signaled state can satisfy the wait.
        this.terminationWaitHandle.Reset();
        this.remotePluginMessageHandler.SendStopPluginEvent(this.Name);
        // The result is ignored: after 5000 ms the handlers are removed and the process is stopped
        // whether or not the plugin confirmed.
        this.terminationWaitHandle.WaitOne(5 * 1000);
        this.remotePluginProcess.OutputDataReceived -= this.OnProcessOutputReceived;
        this.remotePluginProcess.ErrorDataReceived -= this.OnProcessErrorReceived;
        this.remotePluginProcess.Stop();
        this.logFile = null;

        this.PluginState = RemotePluginState.Stopped;
    }

    private void OnProcessOutputReceived(Object sender, DataReceivedEventArgs e)
    {
        // Empty or null output lines are dropped; standard output is logged as info and standard
        // error as error.
        if (!String.IsNullOrEmpty(e.Data))
        {
            this.logFile?.Info(e.Data);
        }
    }

    private void OnProcessErrorReceived(Object sender, DataReceivedEventArgs e)
    {
        if (!String.IsNullOrEmpty(e.Data))
        {
            this.logFile?.Error(e.Data);
        }
    }

    public void OnStopConfirmed() => this.terminationWaitHandle.Set();

    #endregion

    #region UI Widget Management Callbacks

    public Boolean OnRaisePluginEvent(String eventSourceName, String eventName)
    {
        // Forwards the remote plugin's event unchanged to this plugin's event source.
        this.PluginEvents.RaiseEvent(eventSourceName, eventName);

        return true;
    }

    #endregion
}
