/*
 * Takes URLs on the "zalbevan:" scheme and runs the commands they name. ExecuteUrl only queues a
 * request; the queue hands each request to ProcessUrl. ProcessUrl checks the URL, splits it into a
 * command group, a command, further path segments and a query, and stores them in a
 * ParsedUrlCommand. It then calls the handler for that group: account, debug, install, plugin or
 * test. Every outcome is reported through the Finished event, and exceptions thrown by a handler
 * or by the ParsedUrlCommand guards become error reports.
 */
namespace EvteFen
{
    using System;
    using System.Threading.Tasks;

    public class UrlProtocolHandler : EvteFenManagerBase
    {
        /// <summary>
        /// ProcessUrl is the queue's handler, so queued requests reach it one by one as the queue
        /// delivers them.
        /// </summary>
        private readonly BackgroundQueue<UrlProtocolHandler.UrlProtocolRequest> _queue;

        /// <summary>
        /// Raised once per processed request, both on success and on failure; a caller can match it
        /// to its request through the client id.
        /// </summary>
        public event EventHandler<UrlProtocolHandlerFinishedEventArgs> Finished;

        public UrlProtocolHandler(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen) => this._queue = new BackgroundQueue<UrlProtocolHandler.UrlProtocolRequest>(this.ProcessUrl, "URL Protocol Handler");

        /// <summary>
        /// Start and Stop pass straight through to the request queue.
        /// </summary>
        public void Start() => this._queue.Start();

        public void Stop() => this._queue.Stop();

        /// <summary>
        /// Returns true as soon as the request is queued, so the result never reflects whether the
        /// URL is valid or whether the command succeeded; that only arrives through Finished.
        /// </summary>
        public Boolean ExecuteUrl(String url, String clientId, Boolean isExternalSource = false)
        {
            this._queue.Enqueue(new UrlProtocolHandler.UrlProtocolRequest(url, clientId, isExternalSource));
            return true;
        }

        private void ProcessUrl(UrlProtocolHandler.UrlProtocolRequest urlData)
        {
            // The URL is read once here and passed by readonly reference (in) to every
            // InformFinished call below.
            String url = urlData?.Url;
            
            try
            {
                Zalbevan.Tracer.Trace($"Processing URL: {url}, ClientID: {urlData.ClientId}");
                
                // Only absolute, well-formed URIs get past this point, so the scheme check below
                // always has a complete URL to look at.
                if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    this.InformFinished(ZalbevanErrorCodes.InvalidArgument, "URL is not valid.", in url, urlData);
                    return;
                }

                // The scheme prefix is matched without regard to case, so "Zalbevan:" is accepted
                // as well.
                if (!url.StartsWithNoCase("zalbevan:"))
                {
                    this.InformFinished(ZalbevanErrorCodes.InvalidArgument, "Unsupported protocol.", in url, urlData);
                    return;
                }

                //  Strip the command protocol handler
                var urlCommand = url.Substring("zalbevan:".Length);

                //  There may or may not be a query
                var query = "";
                // Everything after the first '?' is the query and is kept out of the path, so a
                // '/' inside the query never becomes a path segment.
                var querySeparatorIndex = urlCommand.IndexOf('?');
                if (querySeparatorIndex >= 0)
                {
                    query = urlCommand.Substring(querySeparatorIndex + 1);
                    urlCommand = urlCommand.Substring(0, querySeparatorIndex);
                }

                //  Remove leading separators, just to be lenient
                urlCommand = urlCommand.TrimStart('/');

                //  At minimum, we should have the command group and the command
                var commandPath = urlCommand.SplitCsv('/');
                if (commandPath.Length < 2)
                {
                    this.InformFinished(ZalbevanErrorCodes.InvalidArgument, "URL is not valid, Expected handler path format /group/type/info/value.", in url, urlData);
                    return;
                }

                // The group and the command are lower-cased here, so the handlers compare them in
                // lower case; Path holds the segments after the first two, in their original case.
                var urlStructure = new UrlProtocolHandler.ParsedUrlCommand
                {
                    ClientId = urlData.ClientId,
                    IsExternalSource = urlData.IsExternalSource,
                    OriginalUrl = url,
                    Path = commandPath.SubArray(2), 
                    Query = query,
                    CommandGroup = commandPath[0].ToLowerInvariant(),
                    Command = commandPath[1].ToLowerInvariant()
                };
                
                Zalbevan.Tracer.Trace($"URL parsed - URL: {url}, CommandGroup: {urlStructure.CommandGroup}, Command: {urlStructure.Command}");

                switch (urlStructure.CommandGroup)
                {
                    case "account":
                        this.ExecuteAccount(urlStructure);
                        break;

                    case "debug":
                        this.ExecuteDeveloper(urlStructure);
                        break;

                    case "install":
                        this.ExecuteInstall(urlStructure);
                        break;

                    case "plugin":
                        this.ExecutePlugin(urlStructure);
                        break;

                    case "test":
                        this.ExecuteTest(urlStructure);
                        break;

                    // This path returns rather than breaking, so an unknown group gets only the
                    // error report and never the success event below.
                    default:
                        this.InformFinished(ZalbevanErrorCodes.NotImplemented, "Unsupported command group", in url, urlData);
                        return;
                }

                Zalbevan.Tracer.Trace($"Successfully finished processing URL: {url}");
                
                // Finished is copied to a local first, so a handler removed between the null check
                // and the call cannot cause a null reference.
                var finished = this.Finished;
                if (finished != null)
                {
                    // On success the event carries urlCommand, the stripped path without the
                    // query. Error reports carry the full original URL instead.
                    Zalbevan.Helpers.BeginInvoke(finished, this, new UrlProtocolHandlerFinishedEventArgs(urlData.ClientId, urlCommand, ZalbevanErrorCodes.None, ""));
                }
            }
            catch (ZalbevanException lex)
            {
                // ZalbevanExceptions from the handlers and guards keep their own error code. Any
                // other exception is reported as Unknown with its message.
                this.InformFinished((ZalbevanErrorCodes)lex.ErrorCode, lex.Message, in url, urlData);
            }
            catch (Exception ex)
            {
                this.InformFinished(ZalbevanErrorCodes.Unknown, ex.Message, in url, urlData);
            }
        }

        /// <summary>
        /// These three helpers only build exceptions; the callers throw them so that ProcessUrl's
        /// catch can turn them into Finished reports.
        /// </summary>
        private ZalbevanException InvalidCommand() => new ZalbevanException("UrlProtocolHandler", ZalbevanErrorCodes.NotImplemented, null);

        private ZalbevanException InvalidPath(String path) => new ZalbevanException(path, ZalbevanErrorCodes.InvalidPath, null);

        private ZalbevanException FunctionFailed(String path) => new ZalbevanException(path, ZalbevanErrorCodes.FunctionFailed, null);

        private void ExecuteAccount(UrlProtocolHandler.ParsedUrlCommand pathStructure)
        {
            // The two accepted command names come from the string resources; any other command is
            // reported as not implemented.
            if (pathStructure.Command == StringResources.GetString(65870))
            {
                this.EvteFen.CloudManager.Login();
            }
            else if (pathStructure.Command == StringResources.GetString(65856))
            {
                this.EvteFen.CloudManager.Logout();
            }
            else
            {
                throw this.InvalidCommand();
            }
        }

        private void ExecuteDeveloper(UrlProtocolHandler.ParsedUrlCommand pathStructure)
        {
            if (pathStructure.Command == "hw")
            {
                // "hw" is the only developer command; it runs a fixed action through the action
                // executor.
                this.EvteFen.ActionExecutor.ExecuteAction(new ActionString(CommonStrings.GenericPluginName, "Plugin service commands", "Hello world!"), 0, -1);
            }
            else
            {
                throw this.InvalidCommand();
            }
        }

        private void ExecuteInstall(UrlProtocolHandler.ParsedUrlCommand pathStructure)
        {
            // The path check comes first, so a missing path segment fails before the configuration
            // window is opened and waited for.
            pathStructure.EnsureMinimumPathLength(1);
            this.EvteFen.ConfigurationWindow.RunAndWaitUntilReady(NumericConstants.azw(201));

            // In this group the command segment names the package type, and the first path segment
            // is the file URL handed to the installer.
            if (!LibraryPackageHelpers.TryGetLibraryPackageType(pathStructure.Command, out var nativePackageType))
            {
                throw this.InvalidPath(StringResources.GetString(96734));
            }

            var fileBlobUrl = pathStructure.Path[0];
            // Plugin packages go to the plugin installer; every other package type goes to the
            // library package manager along with its type.
            var result = nativePackageType switch
            {
                LibraryPackageType.Plugin => this.EvteFen.PluginManager.PluginInstaller.RequestPluginInstallationFromMarketplace(pathStructure.ClientId, fileBlobUrl),
                _ => this.EvteFen.LibraryPackageManager.RequestPluginInstallationFromMarketplace(pathStructure.ClientId, nativePackageType, fileBlobUrl)
            };
            // A failed request is shown to the user as a critical message-center item and is also
            // reported as FunctionFailed through Finished.
            if (!result)
            {
                this.EvteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Critical, LocalizationManager.Instance.GetString("Installation failed"), "", null);
                throw this.FunctionFailed("Installation failed");
            }
        }

        private void ExecutePlugin(UrlProtocolHandler.ParsedUrlCommand pathStructure)
        {
            // The plugin name is the lower-cased command segment, and the first path segment picks
            // the action, lower-cased as well.
            pathStructure.EnsureMinimumPathLength(1);
            var pluginName = pathStructure.Command;
            var command = pathStructure.Path[0].ToLower();

            // "reload" and "unsafe" are handled before the lookup below, so they do not need the
            // plugin to be loaded.
            switch (command)
            {
                case "reload":
                    this.EvteFen.PluginManager.ReloadSecondaryPlugin(pluginName);
                    return;

                case "unsafe":
                    // "unsafe" needs a second path segment and is refused when the request was
                    // flagged as coming from an external source.
                    pathStructure.EnsureMinimumPathLength(2);
                    pathStructure.EnsureInternalSource();
                    this.EvteFen.PluginManager.AllowUnsafePlugin(pluginName, pathStructure.Path[1]);
                    return;
            }

            // Every later action needs a loaded plugin; if none is loaded under this name, the
            // request fails here.
            if (!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
            {
                throw this.FunctionFailed("No plugin with name '" + pluginName + "' is loaded");
            }

            switch (command)
            {
                case "compile":
                    this.CompilePluginStrings(false, plugin);
                    return;

                case "publish":
                    this.CompilePluginStrings(true, plugin);
                    return;
            }

            // The segments after the action are joined back with '/' and followed by "?" and the
            // query. For example, Path [poke, a, b] with query "x=1" gives "a/b?x=1", and an empty
            // query still leaves the trailing "?".
            var query = String.Join('/', pathStructure.Path[(1..^0)]) + "?" + pathStructure.Query;

            switch (command)
            {
                case "poke":
                    plugin.ServiceEvents.InvokeMethod("UrlCallbackReceived", new UrlCallbackReceivedEventArgs(pathStructure.OriginalUrl, query));
                    break;

                case "edit":
                    // The first segment after "edit" picks the dynamic action and the second is
                    // the action id; both are null when missing.
                    var pathElements = pathStructure.Path[(1..^0)];
                    var editUid = pathElements.Length > 0 ? pathElements[0] : null;
                    var actionId = pathElements.Length > 1 ? pathElements[1] : null;
                    // If no dynamic action matches, or it reports false for the edit request, the
                    // plugin gets the general external-editor request with the rebuilt query
                    // instead.
                    if (!plugin.TryGetDynamicAction(editUid, out var pluginDynamicAction) || !pluginDynamicAction.TryInvokeBooleanMethod("OnWantsToEditFromUrlLaunch", actionId))
                    {
                        plugin.ServiceEvents.InvokeMethod("OpenExternalEditorRequestReceived", new OpenExternalEditorRequestReceivedEventArgs(query));
                    }
                    break;

                case "disable":
                    if (!this.EvteFen.PluginManager.UnloadSecondaryPlugin(pluginName))
                    {
                        throw this.FunctionFailed("Unloading '" + pluginName + "' failed");
                    }
                    break;

                case "upgrade":
                    if (!this.EvteFen.PluginManager.PluginInstaller.ReinstallPlugin(null, pluginName))
                    {
                        throw this.FunctionFailed("Upgrading '" + pluginName + "' failed");
                    }
                    break;

                case "uninstall":
                    if (!this.EvteFen.PluginManager.PluginInstaller.UninstallPlugin(null, pluginName))
                    {
                        throw this.FunctionFailed("Uninstalling '" + pluginName + "' failed");
                    }
                    break;

                default:
                    throw this.InvalidCommand();
            }

        }

        private void ExecuteTest(UrlProtocolHandler.ParsedUrlCommand pathStructure)
        {
            // All test commands are refused unless the service runs in inside mode, and this check
            // runs before any command is examined.
            pathStructure.EnsureWeAreInside();

            switch (pathStructure.Command)
            {
                case "deadlock":
                    Environment.FailFast("This is a designed test lockup for unit test code");
                    break;

                case "deadlock2":
                    Helpers.StartNewTask(Zalbevan.Helpers.PerformServiceCrash, TaskCreationOptions.LongRunning);
                    break;

                case "marshal":
                    if (!Helpers.IsMacintosh())
                    {
                        Zalbevan.Tracer.Warning("Marshal crash test is Mac only");
                    }
                    else
                    {
                        this.EvteFen.NativeApi.GetNativeService().PerformMarshalCrashTest();
                    }
                    break;

                // The command name comes from the string resources, so it is matched with a when
                // guard and not with a constant case label.
                case var startCommand when startCommand == StringResources.GetString(95552):
                    Zalbevan.Tracer.Warning(StringResources.GetString(92988));
                    this.StartMessageServer(NumericConstants.azw(147));
                    Zalbevan.Tracer.Warning(StringResources.GetString(92953));
                    break;

                case "restart":
                    Zalbevan.Tracer.Warning("Test: Stopping message server for 10 seconds...");
                    this.StopMessageServer(NumericConstants.azw(147));
                    Zalbevan.Tracer.Warning(StringResources.GetString(92762));
                    break;

                case "crash-after-stall":
                    Zalbevan.Tracer.Warning("Test: Starting crash after 2 minutes...");
                    // The server is restarted only if stopping it succeeded; both calls use the
                    // same timeout value, and so does the sleep between them.
                    if (this.StopMessageServer(NumericConstants.azw(147)))
                    {
                        Helpers.Sleep(NumericConstants.azw(147));
                        this.StartMessageServer(NumericConstants.azw(147));
                    }
                    Zalbevan.Tracer.Warning("Test: crashing...");
                    break;

                default:
                    throw this.InvalidCommand();
            }

        }

        /// <summary>
        /// This is the error path. The message is traced as an error, and Finished gets the full
        /// URL plus the code and message; it shares the null-safe event copy used on the success
        /// path.
        /// </summary>
        private void InformFinished(ZalbevanErrorCodes errorCode, String message, in String url, UrlProtocolHandler.UrlProtocolRequest urlData)
        {
            Zalbevan.Tracer.Error($"InformFinished - URL: {url}, Error: {errorCode}, Message: {message}");
            
            var finished = this.Finished;
            if (finished != null)
            {
                Zalbevan.Helpers.BeginInvoke(finished, this, new UrlProtocolHandlerFinishedEventArgs(urlData.ClientId, url, errorCode, message));
            }
        }

        private Boolean CompilePluginStrings(Boolean publish, Plugin plugin)
        {
            // The file path is the package directory combined with a resource name, plus a
            // resource suffix; publish decides how PluginLocalization writes the strings.
            var filePath = System.IO.Path.Combine(plugin.PluginPackage.PluginPackageDirectoryPath, StringResources.GetString(91003)) + StringResources.GetString(90996);
            return PluginLocalization.WriteStringsToLocalize(plugin, filePath, this.EvteFen.PluginManager, publish);
        }

        private Boolean StartMessageServer(Int32 timeoutMilliseconds)
        {
            Zalbevan.Tracer.Warning(StringResources.GetString(90777) + timeoutMilliseconds.ToString(StringResources.GetString(90945)) + StringResources.GetString(90757));

            // When the server is already started, nothing is done and the call counts as success.
            if (this.EvteFen.MessageServer.IsStarted)
            {
                Zalbevan.Tracer.Warning(StringResources.GetString(90751));
                return true;
            }

            var started = false;
            // Start runs on a long-running task. The flag set inside the lambda is read only after
            // Wait returns true; on a timeout the method returns false, but the task itself is not
            // cancelled.
            if (!Helpers.StartNewTask<Boolean>(() => started = this.EvteFen.MessageServer.Start(ServiceStrings.MessageServerName), TaskCreationOptions.LongRunning).Wait(timeoutMilliseconds))
            {
                Zalbevan.Tracer.Warning(StringResources.GetString(90656));
                return false;
            }

            // Finishing in time is not enough; the server's own Start result must also be true.
            if (!started)
            {
                Zalbevan.Tracer.Warning(StringResources.GetString(90425));
                return false;
            }

            Zalbevan.Tracer.Warning(StringResources.GetString(90394));
            return true;
        }

        private Boolean StopMessageServer(Int32 timeoutMilliseconds)
        {
            Zalbevan.Tracer.Warning(StringResources.GetString(90261) + timeoutMilliseconds.ToString(StringResources.GetString(90258)) + StringResources.GetString(90329));

            // This mirrors StartMessageServer: a server that is already stopped counts as success,
            // and a timed-out Stop task keeps running after false is returned.
            if (!this.EvteFen.MessageServer.IsStarted)
            {
                Zalbevan.Tracer.Warning(StringResources.GetString(90172));
                return true;
            }

            var stopped = false;
            if (!Helpers.StartNewTask<Boolean>(() => stopped = this.EvteFen.MessageServer.Stop(false), TaskCreationOptions.LongRunning).Wait(timeoutMilliseconds))
            {
                Zalbevan.Tracer.Warning(StringResources.GetString(92133));
                return false;
            }

            if (!stopped)
            {
                Zalbevan.Tracer.Warning(StringResources.GetString(92103));
                return false;
            }

            Zalbevan.Tracer.Warning(StringResources.GetString(91614));
            return true;
        }
        
        /// <summary>
        /// Holds what ExecuteUrl received, unchanged, until ProcessUrl takes it from the queue.
        /// </summary>
        private class UrlProtocolRequest
        {
            public UrlProtocolRequest(String url, String clientId, Boolean isExternalSource)
            {
                this.Url = url;
                this.ClientId = clientId;
                this.IsExternalSource = isExternalSource;
            }

            public String Url
            {
                get;
            }

            public String ClientId
            {
                get;
            }

            public Boolean IsExternalSource
            {
                get;
            }
        }
        
        /// <summary>
        /// Built once per URL in ProcessUrl with init-only properties. Its guard methods throw
        /// ZalbevanExceptions, which ProcessUrl reports with their error codes.
        /// </summary>
        private sealed class ParsedUrlCommand
        {
            public String ClientId
            {
                get;
                init;
            }

            public Boolean IsExternalSource
            {
                get;
                init;
            }

            public String OriginalUrl
            {
                get;
                init;
            }

            public String[] Path
            {
                get;
                init;
            }

            public String Query
            {
                get;
                init;
            }

            public String CommandGroup
            {
                get;
                init;
            }

            public String Command
            {
                get;
                init;
            }

            /// <summary>
            /// The count applies to Path, the segments after group and command, so a length of 1
            /// needs at least three URL segments in total.
            /// </summary>
            public void EnsureMinimumPathLength(Int32 len)
            {
                if (this.Path.Length < len)
                {
                    throw new ZalbevanException("Command missing path value", ZalbevanErrorCodes.InvalidPath, null);
                }
            }

            /// <summary>
            /// IsExternalSource is the flag passed to ExecuteUrl; the default value of false lets
            /// the command through.
            /// </summary>
            public void EnsureInternalSource()
            {
                if (this.IsExternalSource)
                {
                    throw new ZalbevanException("Command only supported when initiated by Zalbevan software", ZalbevanErrorCodes.NotSupported, null);
                }
            }

            public void EnsureWeAreInside()
            {
                if (!ServiceHelpers.WeAreInside())
                {
                    throw new ZalbevanException("Command only supported when service is running in inside mode", ZalbevanErrorCodes.NotSupported, null);
                }
            }
        }
    }
}
