/*
 * Takes custom-scheme URLs from clients, queues them, and handles each one later in ProcessUrl
 * through the background queue. ProcessUrl splits the URL into a target and an argument and sends
 * the argument to the account, developer, install, plugin or test handler. Handlers report failure
 * either by returning false or by throwing a ZalbevanException. ProcessUrl turns both into an
 * error code and message. The result, success or error, reaches subscribers of Finished through
 * Helpers.BeginInvoke, along with the requesting client id. Start and Stop pass straight through
 * to the queue.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    public partial class UrlProtocolHandler : EvteFenManagerBase
    {
        /// <summary>
        /// Carries the URL and the id of the client that sent it from ExecuteUrl to ProcessUrl, so
        /// the id can be echoed back in the Finished event.
        /// </summary>
        private class UrlRequest
        {
            #region

            public String Url => this._url;
            public String ClientId => this._clientId;

            #endregion

            private readonly String _url;
            private readonly String _clientId;

            public UrlRequest(String url, String clientId)
            {
                this._url = url;
                this._clientId = clientId;
            }
        }

        private readonly BackgroundQueue<UrlRequest> _queue;
        /// <summary>
        /// Backing delegate for Finished. Code that raises it copies this field into a local first,
        /// so a remove on another thread between the null check and the call cannot leave a null
        /// delegate to invoke.
        /// </summary>
        private EventHandler<UrlProtocolHandlerFinishedEventArgs> _finished;

        #region

        public event EventHandler<UrlProtocolHandlerFinishedEventArgs> Finished
        {
            add
            {
                // Lock-free add. A new combined delegate is built from a snapshot. CompareExchange
                // stores it only if the field still holds that snapshot. If another thread changed
                // the field in between, CompareExchange returns the newer value, and the loop
                // rebuilds from it. No subscriber is lost this way.
                EventHandler<UrlProtocolHandlerFinishedEventArgs> eventHandler = this._finished;
                EventHandler<UrlProtocolHandlerFinishedEventArgs> current;
                do
                {
                    current = eventHandler;
                    eventHandler = Interlocked.CompareExchange(ref this._finished, (EventHandler<UrlProtocolHandlerFinishedEventArgs>)Delegate.Combine(current, value), current);
                }
                while (eventHandler != (Object)current);
            }
            remove
            {
                // Same retry loop as add, built with Delegate.Remove. Removing a handler that was
                // never added leaves the field as it was.
                EventHandler<UrlProtocolHandlerFinishedEventArgs> eventHandler = this._finished;
                EventHandler<UrlProtocolHandlerFinishedEventArgs> current;
                do
                {
                    current = eventHandler;
                    eventHandler = Interlocked.CompareExchange(ref this._finished, (EventHandler<UrlProtocolHandlerFinishedEventArgs>)Delegate.Remove(current, value), current);
                }
                while (eventHandler != (Object)current);
            }
        }

        #endregion

        /// <summary>
        /// ProcessUrl is given to the queue as its handler, so every request passed to ExecuteUrl
        /// is handled there rather than on the caller's thread.
        /// </summary>
        public UrlProtocolHandler(INativeApi nativeApi, Zalbevan.EvteFen evteFen) : base(nativeApi, evteFen) => this._queue = new BackgroundQueue<UrlRequest>(this.ProcessUrl, nameof(UrlProtocolHandler));

        public void Start() => this._queue.Start();
        public void Stop() => this._queue.Stop();

        private Boolean ExecuteAccount(String argument)
        {
            // Accepts "login" or "logout", in any case, optionally followed by a colon and more
            // text. Example: "Logout:x" gives group 1 "Logout", which is lowercased to "logout";
            // group 2 "x" is not used.
            var match = Regex.Match(argument, @"^(login|logout):?([\s\S]*)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                Tracer.Error("Invalid account action format.");
                return false;
            }

            // The pattern has two capture groups, so a successful match reports three groups,
            // because group 0 is the whole match.
            if (match.Groups.Count != 3)
            {
                Tracer.Error("Invalid account action format.");
                return false;
            }

            var action = match.Groups[1].Value.ToLower();

            switch (action)
            {
                case "login":
                    this.EvteFen.CloudManager.Login();
                    return true;
                case "logout":
                    this.EvteFen.CloudManager.Logout();
                    return true;
            }

            return true;
        }

        /// <summary>
        /// Returns true as soon as the request is queued. That does not mean it succeeded; the
        /// outcome arrives only through Finished.
        /// </summary>
        public Boolean ExecuteUrl(String url, String clientId)
        {
            this._queue.Enqueue(new UrlRequest(url, clientId));
            return true;
        }

        private void ProcessUrl(UrlRequest request)
        {
            try
            {
                var url = request.Url;
                Tracer.Trace($"[UrlProtocolHandler] {url} requested by {request.ClientId}.");

                var match = Regex.Match(url, @"^zalbevan://([\s\S]*?)/([\s\S]*)$", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    throw this.InvalidUrlStructure();
                }

                if (match.Groups.Count != 3)
                {
                    throw this.InvalidUrlStructure();
                }

                var target = match.Groups[1].Value;
                var argument = match.Groups[2].Value;
                Tracer.Trace($"[UrlProtocolHandler] {url} with target {target} and argument {argument}.");

                Boolean success = false;
                // The scheme is matched without regard to case, but the target is compared
                // case-sensitively. The developer and test handlers return nothing and fail by
                // throwing, so reaching their break counts as success.
                switch (target)
                {
                    case "account":
                        success = this.ExecuteAccount(argument);
                        break;

                    case "developer":
                        this.ExecuteDeveloper(argument);
                        success = true;
                        break;

                    case "install":
                        success = this.ExecuteInstall(request.ClientId, argument);
                        break;

                    case "plugin":
                        success = this.ExecutePlugin(url, argument);
                        break;

                    case "test":
                        this.ExecuteTest(argument);
                        success = true;
                        break;

                    default:
                        // Returns at once, so an unknown target gives exactly this one
                        // CommandExecutionFailed report and never reaches the success or failure
                        // branch below.
                        this.RaiseErrorProcessingUrl(ZalbevanErrorCodes.CommandExecutionFailed, "Unknown action", request);
                        return;
                }

                if (success)
                {
                    Tracer.Trace($"[UrlProtocolHandler] {url} done.");
                    var finished = this._finished;
                    if (finished != null)
                    {
                        Helpers.BeginInvoke(finished, this, new UrlProtocolHandlerFinishedEventArgs(request.ClientId, url, ZalbevanErrorCodes.Success, ""));
                    }
                }
                else
                {
                    // A handler that returned false without throwing is reported with the generic
                    // ServiceOperationFailed code.
                    this.RaiseErrorProcessingUrl(ZalbevanErrorCodes.ServiceOperationFailed, "Execution error.", request);
                }
            }
            catch(ZalbevanException ex)
            {
                // A ZalbevanException keeps its own code, such as UrlNotValid or
                // UrlArgumentsNotValid. Any other exception is reported as ServiceOperationFailed
                // with its message.
                this.RaiseErrorProcessingUrl(ex.ErrorCode, ex.Message, request);
            }
            catch (Exception ex)
            {
                this.RaiseErrorProcessingUrl(ZalbevanErrorCodes.ServiceOperationFailed, ex.Message, request);
            }
        }

        /// <summary>
        /// These helpers return the exception instead of throwing it, so callers write throw. The
        /// two codes separate a malformed shape from well-formed but unknown values.
        /// </summary>
        private ZalbevanException InvalidUrlStructure() => new(CommonStrings.UrlIsNotValid, ZalbevanErrorCodes.UrlNotValid);
        private ZalbevanException InvalidUrlArguments() => new(CommonStrings.UrlArgumentsNotValid, ZalbevanErrorCodes.UrlArgumentsNotValid);

        private void ExecuteDeveloper(String argument)
        {
            // Splits on '-'. Example: "profile-on" gives ["profile", "on"], while "reset" gives a
            // single part. A first part other than profile or reset ends in UrlArgumentsNotValid.
            var arguments = argument.SplitCsv('-');
            if( arguments.Length < 1)
            {
                throw this.InvalidUrlStructure();
            }

            switch (arguments[0].ToLowerInvariant())
            {
                case "profile":
                    this.SetDeveloperMode(arguments);
                    return;

                case "reset":
                    this.EvteFen.ActionExecutor.ExecuteAction(new ActionString(CommonStrings.GenericPluginName, "Zalbevan.ReloadPluginChanges", "Zalbevan.ReloadPluginChanges"), 0, -1);
                    return;
            }

            throw this.InvalidUrlArguments();
        }

        private void SetDeveloperMode(String[] arguments)
        {
            // Exactly two parts are required. "profile" alone or "profile-on-x" throws
            // UrlNotValid. A second part other than on or off, in any case, throws
            // UrlArgumentsNotValid.
            if (arguments.Length != 2)
            {
                throw this.InvalidUrlStructure();
            }

            switch (arguments[1].ToLowerInvariant())
            {
                case "on":
                    this.EvteFen.PluginManager.SetDeveloperMode(true);
                    return;

                case "off":
                    this.EvteFen.PluginManager.SetDeveloperMode(false);
                    return;
            }

            throw this.InvalidUrlArguments();
        }

        internal static void PersistDeveloperMode(Boolean enabled)
        {
            ZalbevanSettings.Instance.Set("DeveloperMode", enabled, null);
            // The trace reads the value back through ServiceHelpers.IsDeveloperMode after the
            // write, so the log shows the value as that helper reports it, not simply the
            // argument.
            Tracer.Trace($"Developer mode setting was changed, developer mode is now {ServiceHelpers.IsDeveloperMode}");
        }

        private Boolean ExecuteInstall(String clientId, String commands)
        {
            // Runs the configuration window first, waiting for it to become ready before any
            // install is requested.
            this.EvteFen.ConfigurationWindow.RunAndWaitUntilReady(600);

            // Example: "package:plugin?version=abc" gives group 1 "plugin", which is parsed into a
            // package type, and group 2 "abc", which is passed on to the installer. Without
            // "?version=", group 2 is empty and the check below rejects it.
            var match = Regex.Match(commands, @"^package:([\s\S]*?)(?:\?version=([\s\S]*))?$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                Tracer.Error("Invalid plugin-install.");
                // Each rejection posts an error item to the message center and returns false, and
                // ProcessUrl then reports ServiceOperationFailed.
                return this.ErrorInvalidArguments();
            }

            if (match.Groups.Count != 3 && match.Groups.Count != 4)
            {
                Tracer.Error("Invalid plugin-install.");
                return this.ErrorInvalidArguments();
            }

            var version = match.Groups[2].Value;
            if (!LibraryPackageHelpers.TryGetLibraryPackageType(match.Groups[1].Value, out var libraryPackageType))
            {
                Tracer.Error("Invalid plugin-install package type.");
                return this.ErrorInvalidArguments();
            }

            if (String.IsNullOrEmpty(version))
            {
                Tracer.Error("Invalid plugin-install package type.");
                return this.ErrorInvalidArguments();
            }

            // The Plugin package type goes to the plugin installer, whose result is returned as
            // is. Other types go to the library package manager, whose false also posts a message
            // center error.
            if (libraryPackageType == LibraryPackageType.Plugin)
            {
                return this.EvteFen.PluginManager.PluginInstaller.RequestPluginInstallationFromMarketplace(clientId, version);
            }

            return this.EvteFen.LibraryPackageManager.RequestPluginInstallationFromMarketplace(clientId, libraryPackageType, version) ? true : this.ErrorInvalidArguments();
        }

        private Boolean ExecutePlugin(String url, String argument)
        {
            // Expects "<id>/<action>[/<payload>]", where the id may hold letters, digits,
            // underscores, dots and colons. Example: "My.Plugin/url/a-b" gives id "My.Plugin",
            // action "url" and payload "a-b".
            var match = Regex.Match(argument, @"^([:\w\.]+)/(install|reinstall|uninstall|reload|unload|localization-reset|localization|url|editor)(?:/([\s\S]*))?$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                Tracer.Error("Invalid plugin action format.");
                return false;
            }

            if (match.Groups.Count != 4)
            {
                Tracer.Error("Invalid plugin action format.");
                return false;
            }

            var pluginId = match.Groups[1].Value;
            var action = match.Groups[2].Value.ToLower();

            // reload goes to the plugin manager before the lookup below, so it does not depend on
            // TryGetPlugin finding the plugin.
            switch (action) // before trying to get plugin reference
            {
                case "reload":
                    return this.EvteFen.PluginManager.LoadOrReloadSecondaryPlugin(pluginId);
            }

            // Every later action needs the plugin reference. An unknown id returns false, which
            // ProcessUrl reports as ServiceOperationFailed.
            if (!this.EvteFen.PluginManager.TryGetPlugin(pluginId, out var plugin))
            {
                Tracer.Error($"Plugin {pluginId} not found");
                return false;
            }

            switch (action)
            {
                case "localization":
                    return this.TryUpdatePluginFiles(false, plugin);

                case "localization-reset":
                    return this.TryUpdatePluginFiles(true, plugin);
            }

            // The payload is empty when the URL has no third segment.
            var payload = match.Groups[3].Value;

            switch (action)
            {
                case "url":
                    // Hands the plugin both the full URL and the payload through its url callback
                    // event, and counts as success whatever the plugin does with them.
                    plugin.ServiceEvents.InvokeMethod("RaiseUrlCallbackReceived", new Object[] { new UrlCallbackReceivedEventArgs(url, payload) });
                    return true;

                case "editor":
                    // The payload "name-param" names a dynamic action and its parameter. If that
                    // action exists and its TryOpenExternalEditor returns true, the request is
                    // done. Otherwise the whole payload is raised to the plugin's
                    // open-external-editor event. Both paths return true.
                    var parts = payload.SplitCsv('-');
                    var actionName = parts.Length != 0 ? parts[0] : null;
                    var actionParameter = parts.Length > 1 ? parts[1] : null;
                    if (plugin.TryGetDynamicAction(actionName, out var dynamicAction)
                        && dynamicAction.TryInvokeBooleanMethod("TryOpenExternalEditor", new Object[] { actionParameter }))
                    {
                        return true;
                    }

                    plugin.ServiceEvents.InvokeMethod("RaiseOpenExternalEditorRequestReceived", new Object[] { new OpenExternalEditorRequestReceivedEventArgs(payload) });
                    return true;

                case "unload":
                    return this.EvteFen.PluginManager.UnloadPlugin(pluginId);

                case "reinstall":
                    return this.EvteFen.PluginManager.PluginInstaller.ReinstallPlugin(null, pluginId);

                case "uninstall":
                    return this.EvteFen.PluginManager.PluginInstaller.UninstallPlugin(null, pluginId);
            }

            // Actions that match the pattern but have no case above end here with false.
            Tracer.Error($"Plugin action {action} not found");
            return false;
        }

        private Boolean ErrorInvalidArguments(String message = null)
        {
            // Falls back to the generic invalid-arguments text when no message is given. It always
            // returns false, so callers can write return this.ErrorInvalidArguments().
            this.EvteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Error, message ?? CommonStrings.UrlArgumentsNotValid, "", null);
            return false;
        }

        private Boolean TryUpdatePluginFiles(Boolean restoreProfilePlugin, Plugin plugin)
        {
            var pluginStringsDirectory = Path.Combine(plugin.PluginPackage.PluginPackageDirectoryPath, CommonStrings.ZalbevanPackageResourcesDirectoryName);
            // The extension is appended straight to the directory path, not added as a new
            // segment. The strings file therefore sits beside the resources directory and shares
            // its base name. restoreProfilePlugin is true only for localization-reset.
            var filePath = pluginStringsDirectory + CommonStrings.ZalbevanPackageLocalizationStringsFileExtension;
            return PluginLocalization.WriteStringsToLocalize(plugin, filePath, this.EvteFen.PluginManager, restoreProfilePlugin);
        }

        private void ExecuteTest(String test)
        {
            // Three seconds, used both for each server start or stop wait and for the pause in
            // server/reset.
            const Int32 timeout = 3 * 1000;
            switch (test)
            {
                case "report_crash":
                    // FailFast ends the process at once, so this request never produces a Finished
                    // notification.
                    Environment.FailFast("Self-induced crash by using the report_crash URL argument");
                    return;
                case "unhandled_exception":
                    Helpers.StartNewTask(Helpers.PerformServiceCrash, TaskCreationOptions.RunContinuationsAsynchronously);
                    return;
                case "marshal_test":
                    if (!Helpers.IsMacintosh())
                    {
                        Tracer.Warning("The marshal test is only supported on macOS.");
                        return;
                    }
                    this.EvteFen.NativeApi.GetNativeService().PerformMarshalCrashTest();
                    return;
                case "server/resume":
                    Tracer.Warning("Starting the local HTTP server...");
                    this.StartMessageServerInternal(timeout);
                    Tracer.Warning("Starting the local HTTP server finished.");
                    return;
                case "server/stop":
                    Tracer.Warning("Stopping the local HTTP server...");
                    this.StopMessageServerInternal(timeout);
                    Tracer.Warning("Stopping the local HTTP server finished.");
                    return;
                case "server/reset":
                    Tracer.Warning("Restarting the local HTTP server...");
                    // Starts again only if the stop succeeded, which includes the case where the
                    // server was already stopped. It then sleeps the full timeout before starting.
                    if (this.StopMessageServerInternal(timeout))
                    {
                        Helpers.Sleep(timeout);
                        this.StartMessageServerInternal(timeout);
                    }
                    Tracer.Warning("The local HTTP server restarted.");
                    return;
            }

            throw this.InvalidUrlArguments();
        }

        private void RaiseErrorProcessingUrl(ZalbevanErrorCodes errorCode, String error, UrlRequest request)
        {
            // Logs the failure, then notifies with the given code and message. The success path
            // instead sends ZalbevanErrorCodes.Success with an empty message.
            Tracer.Error($"[UrlProtocolHandler] Error processing \"{request.Url}\": {errorCode}. {error}");
            var finished = this._finished;
            if (finished != null)
            {
                Helpers.BeginInvoke(finished, this, new UrlProtocolHandlerFinishedEventArgs(request.ClientId, request.Url, errorCode, error));
            }
        }

        private Boolean StartMessageServerInternal(Int32 timeout)
        {
            Tracer.Warning($"Starting the local HTTP server (timeout {timeout:N0} ms)...");
            // An already started server counts as success, and Start is not called again.
            if (this.EvteFen.MessageServer.IsStarted)
            {
                Tracer.Warning("The local HTTP server is already started.");
                return true;
            }

            var started = false;
            // Start runs on a separate task and is waited on for at most timeout milliseconds.
            // Wait returning false makes this method report failure but does not stop the task.
            // started is read only after the wait has completed.
            if (!Helpers.StartNewTask<Boolean>(() => started = this.EvteFen.MessageServer.Start(ServiceStrings.MessageServerName), TaskCreationOptions.RunContinuationsAsynchronously).Wait(timeout))
            {
                Tracer.Warning("Starting the local HTTP server timed out.");
                return false;
            }

            if (!started)
            {
                Tracer.Warning("The local HTTP server could not be started.");
                return false;
            }

            Tracer.Warning("Started the local HTTP server.");
            return true;
        }

        private Boolean StopMessageServerInternal(Int32 timeout)
        {
            Tracer.Warning($"Stopping the local HTTP server (timeout {timeout:N0} ms)...");
            // A server that is not running counts as already stopped and returns true, which
            // server/reset treats as leave to start it again.
            if (!this.EvteFen.MessageServer.IsStarted)
            {
                Tracer.Warning("The local HTTP server is not running.");
                return true;
            }

            var stopped = false;
            // Mirrors the start path. Stop runs on a task bounded by timeout, and stopped is read
            // only after that task finished in time.
            if (!Helpers.StartNewTask<Boolean>(() => stopped = this.EvteFen.MessageServer.Stop(false), TaskCreationOptions.RunContinuationsAsynchronously).Wait(timeout))
            {
                Tracer.Warning("Stopping the local HTTP server timed out.");
                return false;
            }

            if (!stopped)
            {
                Tracer.Warning("Could not stop the local HTTP server.");
                return false;
            }

            Tracer.Warning("Stopped the local HTTP server.");
            return true;
        }
    }
}
