/*
 * Handles the websocket server's request dispatch, its outgoing events and its shutdown. An
 * incoming text message goes through ProcessMessage, which logs it, finds a method marked
 * WebSocketServerMethod whose attribute name matches the request, and passes it to ExecuteMethod.
 * ExecuteMethod runs that method on a separate task and sends its result or error through
 * SendResponse. Events from the manager objects become id-0 responses through the SendEvent
 * overloads and are broadcast to every open session. While the isRunning flag, driven by the
 * tracer's websocket logging switch, is set, requests and responses are also written to individual
 * files in logDirectory.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EvteFen
{
    public partial class ZalbevanWebSocketServer
    {
        /// <summary>
        /// Shuts the server down and undoes its wiring. The null check on webSocketServer makes a
        /// second call do nothing. Any exception skips the remaining steps and is only logged, so
        /// it never reaches the caller.
        /// </summary>
        internal void Stop()
        {
            // The handlers are detached before the server stops, so no manager event can reach
            // SendResponse while the sessions are being torn down.
            try
            {
                if (this.webSocketServer != null)
                {
                    Tracer.Trace(nameof(this.Stop) + "(): STOP PORT=" + this.Port);

                    // Unsubscribe from events
                    this.evteFen.LibraryPackageManager.InstallationStarted -= this.OnLibraryPackageInstallationStarted;
                    this.evteFen.LibraryPackageManager.InstallationFinished -= this.OnLibraryPackageInstallationFinished;
                    this.evteFen.LibraryPackageManager.LibraryPackageUpdatesAvailable -= this.OnLibraryPackageUpdatesAvailable;
                    this.evteFen.LibraryPackageManager.LibraryPackageListChanged -= this.OnLibraryPackageListChanged;
                    this.evteFen.LibraryPackageManager.LibraryPackageContentChanged -= this.OnLibraryPackageContentChanged;
                    this.evteFen.PluginManager.PluginActionsChanged -= this.OnPluginActionsChanged;
                    this.evteFen.PluginManager.PluginStatusChanged -= this.OnPluginStatusChanged;
                    this.evteFen.PluginManager.PluginPreferenceChanged -= this.OnPluginPreferenceChanged;
                    this.evteFen.ProfileManager.ApplicationListChanged -= this.OnApplicationListChanged;
                    this.evteFen.ProfileManager.ApplicationChanged -= this.OnApplicationChanged;
                    this.evteFen.ProfileManager.ApplicationProfileChanged -= this.OnApplicationProfileChanged;
                    this.evteFen.ProfileManager.ApplicationDefaultProfileChanged -= this.OnApplicationDefaultProfileChanged;
                    this.evteFen.CloudManager.UserLoginStatusChanged -= this.OnCloudUserLoginStatusChanged;
                    this.evteFen.MessageCenter.ItemAdded -= this.OnMessageCenterItemAdded;
                    this.evteFen.LibraryPackageManager.InstallLibraryPackageFromMarketplaceRequest -= this.OnInstallLibraryPackageFromMarketplaceRequest;
                    this.evteFen.LibraryPackageManager.InstallProfileFromFileRequest -= this.OnInstallProfileFromFileRequest;
                    this.evteFen.LibraryPackageManager.InstallLibraryPackageFromFileRequest -= this.OnInstallLibraryPackageFromFileRequest;
                    this.evteFen.LibraryPackageManager.BlobDownloader.DownloadStarted -= this.OnDownloadStarted;
                    this.evteFen.LibraryPackageManager.BlobDownloader.DownloadFinished -= this.OnDownloadFinished;
                    this.evteFen.LibraryPackageManager.BlobDownloader.ProgressChanged -= this.OnDownloadProgress;
                    this.evteFen.LocalizationManager.LanguageChanged -= this.OnCurrentLanguageChanged;
                    this.evteFen.SoftwareUpdateManager.ZalbevanUpdateAvailable -= this.OnZalbevanUpdateAvailable;
                    this.evteFen.SoftwareUpdateManager.FirmwareUpdateAvailable -= this.OnFirmwareUpdateAvailable;
                    this.evteFen.SoftwareUpdateManager.FirmwareUpdateProgress -= this.OnFirmwareUpdateProgress;
                    this.evteFen.SoftwareUpdateManager.FirmwareUpdateCompleted -= this.OnFirmwareUpdateCompleted;
                    this.evteFen.StateManager.DeviceStateAdded -= this.OnDeviceStateAdded;
                    this.evteFen.StateManager.DeviceStateRemoved -= this.OnDeviceStateRemoved;
                    this.evteFen.StateManager.DeviceStateChanged -= this.OnDeviceStateChanged;
                    this.evteFen.StateManager.DeviceSyncRequest -= this.OnDeviceSyncRequest;
                    this.evteFen.StateManager.FollowActiveApplicationModeChanged -= this.OnFollowActiveApplicationModeChanged;
                    this.evteFen.UrlProtocolHandler.Finished -= this.OnUrlProtocolHandlerFinished;
                    this.evteFen.ConfigurationWindow.SendEvent -= this.OnConfigurationWindowSendEvent;
                    this.evteFen.ConfigurationWindow.Stopped -= this.OnConfigurationWindowStopped;
                    Tracer.LoggingEnabledChanged -= this.OnLoggingEnabledChanged;
                    this.evteFen.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;
                    this.evteFen.PluginManager.PluginInstaller.InstallationStarted -= this.OnPluginInstallationStarted;
                    this.evteFen.PluginManager.PluginInstaller.InstallationFinished -= this.OnPluginInstallationFinished;
                    this.evteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged -= this.OnPluginApplicationsToCloseListChanged;
                    this.evteFen.PluginManager.PluginInstaller.ParsePluginPackageFileRequest -= this.OnParsePluginPackageFileRequest;
                    this.evteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplaceRequest -= this.OnInstallPluginFromMarketplaceRequest;
                    this.evteFen.PluginManager.PluginLoaded -= this.OnPluginLoaded;
                    this.evteFen.PluginManager.PluginAdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
                    this.evteFen.PluginManager.PluginActionStateChanged -= this.OnPluginActionStateChanged;
                    this.evteFen.PluginManager.ActionEditorControlValueChanged -= this.OnActionEditorControlValueChanged;
                    this.evteFen.PluginManager.ActionEditorControlPropertyValueChanged -= this.OnActionEditorControlPropertyValueChanged;
                    this.evteFen.PluginManager.ActionEditorListboxItemsChanged -= this.OnActionEditorListboxItemsChanged;
                    this.evteFen.PluginManager.ActionEditorControlsInvalidated -= this.OnActionEditorControlsInvalidated;
                    this.evteFen.MacAccessibility.PermissionRequired -= this.OnMacAccessibilityPermissionRequired;

                    // Clearing the field makes later Stop calls no-ops. It also makes SendResponse
                    // read a null service count and return early, so events raised after shutdown
                    // are logged to file at most and never sent.
                    this.webSocketServer.Stop();
                    this.webSocketServer = null;

                    // Deletes the file at the path that GetPortFileName builds, then deletes the
                    // copy-paste temp file. The connection context passed to the telemetry sender
                    // is reset to port 0 with no value and false.
                    IoHelpers.DeleteFile(GetPortFileName());
                    CopyPasteTempFile.Delete();
                    ServiceTelemetrySender.UpdateConnectionContext(0, null, false);

                    Tracer.Trace(nameof(this.Stop) + "(): STOPPED");
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(nameof(this.Stop) + "(): EXCEPTION", ex);
            }
        }

        /// <summary>
        /// Builds the port file path inside the application's temp directory. Stop deletes the file
        /// at this same path.
        /// </summary>
        public static String GetPortFileName()
        {
            return Path.Combine(Helpers.GetZalbevanTempDirectory(), "port.txt");
        }

        /// <summary>
        /// Returns null when the request was dispatched: its real response is sent later from the
        /// worker task. Otherwise it returns a serialized error for the caller to send straight
        /// back. The three locals are declared outside the try so the catch blocks can still build
        /// an error from whatever request was parsed. If deserialization throws, request stays
        /// null.
        /// </summary>
        private String ProcessMessage(String message)
        {
            MethodInfo method = null;
            String errorResponse = null;
            WebSocketRequest request = null;

            try
            {
                // Update idle timer
                this.evteFen.IdleTimer.Reset();

                // Deserialize as object just to get the referenced method
                request = JsonHelpers.DeserializeObject<WebSocketRequest>(message);
                // Every request received here gets these fixed client type and client id values.
                // The id-filtered SendEvent overload compares against the same id string to decide
                // whether an event belongs to websocket clients.
                request.ClientType = "CLIENT_NOT_PROVIDED";

                request.ClientId = "CLIENT_ID_NOT_PROVIDED";

                // A responseTime of -1 marks the message as a request when the log file name is
                // built.
                this.WriteMessageToFile(request.Id, request.Name, message, -1L);

                // Looks up the handler by reflection over public and non-public instance methods
                // that carry WebSocketServerMethodAttribute. The attribute's Name is compared with
                // request.Name using EqualsNoCase. If several methods match, FirstOrDefault picks
                // the first one that reflection returns.
                method = this.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                                       .Where(methodInfo => methodInfo.IsDefined(typeof(WebSocketServerMethodAttribute), false))
                                       .FirstOrDefault(methodInfo => request.Name.EqualsNoCase(methodInfo.GetCustomAttribute<WebSocketServerMethodAttribute>().Name));
                if (method == null)
                {
                    // Unknown names get an UnknownMethod error response immediately, and nothing
                    // is started on a task.
                    errorResponse = this.GetErrorResponseString(request, new ZalbevanException("Unknown method '" + request.Name + "'", ZalbevanErrorCodes.UnknownMethod, null));
                }
                else
                {
                    // Execute method in a new thread
                    this.ExecuteMethod(request, method);
                }
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps handler exceptions in TargetInvocationException. Unwrapping it
                // reports the handler's own message and error code instead of the wrapper's.
                errorResponse = this.GetErrorResponseString(request, ex.InnerException ?? ex);
            }
            catch (Exception ex)
            {
                errorResponse = this.GetErrorResponseString(request, ex);
            }

            return errorResponse;
        }

        /// <summary>
        /// Starts the handler with LongRunning and AttachedToParent and returns at once, so
        /// ProcessMessage finishes before the handler does. A slow handler therefore does not hold
        /// up the receive path.
        /// </summary>
        private void ExecuteMethod(WebSocketRequest request, MethodInfo method)
        {
            Helpers.StartNewTask(() => {
                try
                {
                    Object[] parameterValues;
                    try
                    {
                        // Invoke method
                        parameterValues = this.GetMethodParameterValues(request, method);
                        Object result = method.Invoke(this, parameterValues);

                        // Video snapshots are an exception - don't serialize response
                        if (method.ReturnType == typeof(Byte[]))
                        {
                            return;
                        }

                        // Serialize response
                        if (request.Id > 0)
                        {
                            this.SendResponse(new WebSocketResponse(request, result));
                        }
                    }
                    catch (TargetInvocationException ex)
                    {
                        this.SendResponse(this.GetErrorResponse(request, ex.InnerException ?? ex));
                    }
                    catch (Exception ex)
                    {
                        this.SendResponse(this.GetErrorResponse(request, ex));
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "WebSocket request failed! Request: " + method.Name);
                }
            }, TaskCreationOptions.LongRunning | TaskCreationOptions.AttachedToParent);
        }

        #region Event Processing

        /// <summary>
        /// Relays an event raised by the configuration window to all websocket clients, using the
        /// window's own event name and data.
        /// </summary>
        private void OnConfigurationWindowSendEvent(Object sender, ConfigurationWindowSendEventEventArgs paramsObject)
        {
            this.SendEvent(paramsObject.Name, paramsObject.Data);
        }

        /// <summary>
        /// Id 0 is how events are told apart from replies to requests, which carry the request's
        /// Id. The events are sent through SendResponse to every open session.
        /// </summary>
        private void SendEvent(String eventName, Object paramsObject)
        {
            Tracer.Trace($"{nameof(this.SendEvent)}(): PORT=" + this.Port + ", EVENT=" + eventName);
            WebSocketResponse response = new WebSocketResponse(0, eventName, paramsObject);
            this.SendResponse(response);
        }

        /// <summary>
        ///     Send a response to all registered clients.
        /// </summary>
        private Boolean SendEvent(String id, String eventName, Object paramsObject)
        {
            // Events for no client, or for the client id that ProcessMessage gives every websocket request, go to the
            // websocket clients; events for another server's client (a message-server client id) do not.
            if (!String.IsNullOrEmpty(id) && !id.EqualsNoCase("CLIENT_ID_NOT_PROVIDED"))
            {
                // A false return tells the caller that the event was not sent here.
                return false;
            }

            Tracer.Trace($"{nameof(this.SendEvent)}(): PORT={this.Port}, EVENT={eventName}");
            WebSocketResponse response = new WebSocketResponse(0, eventName, paramsObject);
            this.SendResponse(response);
            return true;
        }

        /// <summary>
        /// Serializes the response once and sends the same string to every session of every service
        /// host. Replies to a request therefore reach all connected clients, not just the one that
        /// asked. Failures are traced and swallowed.
        /// </summary>
        private void SendResponse(WebSocketResponse response)
        {
            String responseString = null;
            Int32? activeConnections = null;

            try
            {
                // Only responses with a measured time above zero are traced. Events built with Id
                // 0 usually skip this trace.
                if (response.ResponseTime > 0)
                {
                    Tracer.Trace("WebSocket response; " +
                                 this.Port + "; " +
                                 response.Id + "; " +
                                 response.Name + "; " +
                                 response.ResponseTime + " ms");
                }

                responseString = JsonConvert.SerializeObject(response, SerializerSettingsHolder.This); // Convert to Json

                // The message is logged to file before the connection check, so it is logged even
                // when no client is connected.
                this.WriteMessageToFile(response.Id, response.Name, responseString, response.ResponseTime);

                // A null server or service collection gives a null count, which GetValueOrDefault
                // turns into 0, so sending is skipped.
                activeConnections = this.webSocketServer?.WebSocketServices?.Count;

                if (activeConnections.GetValueOrDefault() == 0)
                {
                    return;
                }

                foreach (var webSocketServiceHost in this.webSocketServer.WebSocketServices.Hosts)
                {
                    foreach (var webSocketSession in webSocketServiceHost.Sessions.Sessions)
                    {
                        webSocketSession.Context.WebSocket.Send(responseString);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(this.SendResponse)}() failed!");
            }
        }

        #endregion

        #region Errors

        /// <summary>
        /// Wraps GetErrorResponse for the synchronous path in ProcessMessage. If serialization
        /// fails it returns null, which ProcessMessage passes on as if there were no error.
        /// </summary>
        private String GetErrorResponseString(WebSocketRequest request, Exception ex)
        {
            try
            {
                return JsonHelpers.SerializeObject(this.GetErrorResponse(request, ex));
            }
            catch (Exception ex1)
            {
                Tracer.Warning(ex1, $"{nameof(this.GetErrorResponseString)}() failed!");
                return null;
            }
        }

        /// <summary>
        /// Builds a failed response from the exception's message and a numeric error code. It uses
        /// request?. in the trace, so it can log even when the request could not be parsed. On
        /// failure it returns null.
        /// </summary>
        private WebSocketResponse GetErrorResponse(WebSocketRequest request, Exception ex)
        {
            try
            {
                Tracer.Warning($"{nameof(this.GetErrorResponse)}() failed! (RequestId: {request?.Id}, Request: {request?.Name})", ex);

                // Get error code
                var errorCode = -1;
                // The error code stays -1 unless the exception is an ZalbevanException or a
                // RequestException.
                var zalbevanException = ex as ZalbevanException;
                if (zalbevanException != null)
                {
                    // ZalbevanException carries an enum code, which is cast to its integer value.
                    // RequestException already exposes an Int32.
                    errorCode = (Int32)zalbevanException.ErrorCode;
                }
                else
                {
                    var requestException = ex as RequestException;
                    if (requestException != null)
                    {
                        errorCode = requestException.ErrorCode;
                    }
                }

                return new WebSocketResponse(request, ex.Message, errorCode);
            }
            catch (Exception ex1)
            {
                Tracer.Warning(ex1, $"{nameof(this.GetErrorResponse)}() failed!");
                return null;
            }
        }

        #endregion
        #region Logs

        /// <summary>
        /// Keeps isRunning in step with the tracer's websocket logging switch. Only the change from
        /// off to on clears logDirectory, so each logging session starts with an empty folder.
        /// Turning logging off keeps the files already written.
        /// </summary>
        private void OnLoggingEnabledChanged(Object sender, LoggingEnabledChangedEventArgs e)
        {
            var oldState = this.isRunning;

            this.isRunning = Tracer.IsWebSocketLoggingEnabled();

            if (this.isRunning && !oldState)
            {
                IoHelpers.DeleteDirectory(this.logDirectory);
            }
        }

        /// <summary>
        /// Writes one message per file, named date-time, id, sanitized name and Request or
        /// Response, for example "&lt;time&gt;_5_getProfile_Request.txt". A negative responseTime
        /// selects Request. Because the name has no other unique part, two messages with the same
        /// time, id and name would map to the same path. Write errors are traced and never stop the
        /// message from being handled.
        /// </summary>
        private void WriteMessageToFile(Int32 id, String name, String message, Int64 responseTime)
        {
            if (!this.isRunning)
            {
                return;
            }

            try
            {
                String logsPath = this.logDirectory;

                String fileName = Tracer.GetDateTime() + "_" +
                                  id + "_" +
                                  ToFileNamePart(name) + "_" +
                                  (responseTime < 0 ? "Request" : "Response") +
                                  ".txt";

                IoHelpers.WriteTextFile(Path.Combine(logsPath, fileName), message);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "WriteMessageToFile() failed; Id: " + id + ", Name: " + name + ", ResponseTime: " + responseTime);
            }
        }

        /// <summary>
        /// Replaces every character the platform forbids in file names, plus both slash kinds, with
        /// an underscore, so "a/b:c" becomes "a_b_c" on Windows. Null or empty input is returned
        /// unchanged, and concatenation turns null into an empty string.
        /// </summary>
        private static String ToFileNamePart(String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            // '/' and '\\' are checked on top of the platform list because that list varies by
            // operating system.
            var invalidChars = Path.GetInvalidFileNameChars();
            return new String(value.Select(c => invalidChars.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
        }

        #endregion

        #region Workspace Actions

        /// <summary>
        ///     Changes mode and workspace of a given workspace.
        /// </summary>
        [WebSocketServerMethod]
        private Object ChangeWorkspace(WebSocketRequest request)
        {
            // The device type, application and profile names all come from the resolved profile,
            // not from raw request fields. Any exception here reaches ExecuteMethod and goes back
            // to the client as an error response.
            ApplicationProfile applicationProfile = this.GetApplicationProfile(request);

            DeviceType deviceType = applicationProfile.DeviceType;
            String applicationName = applicationProfile.ApplicationName;
            String profileName = applicationProfile.Name;

            this.evteFen.ConfigurationWindow.SetState(deviceType, applicationName, profileName);

            // Check for mirror mode
            if (this.evteFen.StateManager.Synchronizer.SupportsMirrorMode(deviceType))
            {
                // These parameters are read only on the mirror-mode path. Requests for other
                // device types do not need to include them.
                String modeName = request.GetModeName();
                String workspaceName = request.GetWorkspaceName();
                String pageName = request.GetRequiredParameterString("page-name");
                String controlId = request.GetRequiredParameterString("control-id");
                String encodedProperties = request.GetRequiredParameterString("encoded-properties");

                this.evteFen.StateManager.Synchronizer.Synchronize(deviceType, applicationName, profileName, modeName, workspaceName, pageName, controlId, encodedProperties);
            }

            // The true result is what ExecuteMethod serializes as the success payload when the
            // request Id is positive.
            return true;
        }

        /// <summary>
        ///     Resets the current mode and workspace.
        /// </summary>
        [WebSocketServerMethod]
        private Object ResetWorkspace(WebSocketRequest request)
        {
            this.evteFen.ConfigurationWindow.ResetState(ConfigurationWindowType.KeysOnly);

            return true;
        }

        #endregion
        #region State

        /// <summary>
        /// Converts the concrete device state into its serializable model. The types are tried in
        /// the order 10, 20, then 7, and the DeviceState7 case uses DeviceState70Model. Any other
        /// state type returns without sending an event, so clients only ever get stateChanged for
        /// these three types.
        /// </summary>
        private void OnDeviceStateChanged(Object sender, DeviceStateChangedEventArgs e)
        {
            Devices.Zalbevan1Devices.DeviceState10 deviceState10 = e.DeviceState as Devices.Zalbevan1Devices.DeviceState10;
            Object parameterObject = null;
            if (deviceState10 != null)
            {
                parameterObject = new DeviceState10Model(deviceState10);
            }
            else
            {
                Devices.Zalbevan2Devices.DeviceState20 deviceState20 = e.DeviceState as Devices.Zalbevan2Devices.DeviceState20;
                if (deviceState20 != null)
                {
                    parameterObject = new DeviceState20Model(deviceState20);
                }
                else
                {
                    Devices.Zalbevan7Devices.DeviceState7 deviceState7 = e.DeviceState as Devices.Zalbevan7Devices.DeviceState7;
                    if (deviceState7 != null)
                    {
                        parameterObject = new DeviceState70Model(deviceState7);
                    }
                    else
                    {
                        return;
                    }
                }
            }

            this.SendEvent("stateChanged", parameterObject);
        }

        /// <summary>
        /// The event args object itself is the payload, so all of its serializable properties go to
        /// the clients as they are.
        /// </summary>
        private void OnDeviceSyncRequest(Object sender, DeviceStateSyncRequestEventArgs e)
        {
            this.SendEvent("syncStateChanged", e);
        }

        /// <summary>
        /// Only the device id is sent. Clients learn the rest of the state from later stateChanged
        /// events.
        /// </summary>
        private void OnDeviceStateAdded(Object sender, DeviceStateChangedEventArgs e)
        {
            this.SendEvent("deviceAdded", e.DeviceState.DeviceInfo.DeviceId);
        }

        private void OnDeviceStateRemoved(Object sender, DeviceStateRemovedEventArgs e)
        {
            // The wizard's reference to the device is dropped before clients are told that it is
            // gone.
            this.RemoveWizardDevice(e.DeviceId);
            this.SendEvent("deviceRemoved", e.DeviceId);
        }

        private void OnFollowActiveApplicationModeChanged(Object sender, FollowActiveApplicationModeChangedEventArgs e)
        {
            // As with the sync request, the whole event args object is serialized as the payload.
            this.SendEvent("followActiveApplicationModeChanged", e);
        }

        #endregion
    }
}
