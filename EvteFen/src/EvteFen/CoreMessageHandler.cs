/*
 * Serves the core channel: a protocol handshake, service and logging status, overlay, telemetry,
 * login and marketplace settings, service stop and deep links. Each handler takes a
 * ZalbevanMessageRequest and returns the reply object. PerformHandshake also starts a background
 * task that later sends a Login event to the client. OnStart and OnStop attach and detach four
 * events from the configuration window, user account and overlay, and forward them to clients
 * through SendEvent. Setter handlers apply the change and then reply through the same
 * Create…Response helper their getters use, so a set and a get return the same shape.
 */
namespace EvteFen
{
    using System;

    using EvteFen = global::Zalbevan.EvteFen;

    public class CoreMessageHandler: EvteFenMessageHandler
    {
        /// <summary>
        /// This is the single version the handler speaks, and a handshake succeeds only when the
        /// client's minimum-to-maximum range contains it.
        /// </summary>
        public const int ProtocolVersion = 1;

        public CoreMessageHandler(EvteFen evteFen) : base(evteFen)
        {
            this.ChannelName = MessageChannelNames.Core;
        }

        protected override Boolean OnStart()
        {
            // These subscriptions mirror the removals in OnStop, and both sets must name the same
            // handlers so that stopping fully detaches this instance.
            this.EvteFen.ConfigurationWindow.OpenRequested += this.OnConfigurationWindowOpenRequested;
            this.EvteFen.UserAccount.LoginRequested += this.OnUserAccountLoginRequested;
            this.EvteFen.UserAccount.LogoutRequested += this.OnUserAccountLogoutRequested;
            this.EvteFen.Overlay72.SettingsChanged += this.OnOverlaySettingsChanged;
            return true;
        }

        protected override Boolean OnStop()
        {
            this.EvteFen.ConfigurationWindow.OpenRequested -= this.OnConfigurationWindowOpenRequested;
            this.EvteFen.UserAccount.LoginRequested -= this.OnUserAccountLoginRequested;
            this.EvteFen.UserAccount.LogoutRequested -= this.OnUserAccountLogoutRequested;
            this.EvteFen.Overlay72.SettingsChanged -= this.OnOverlaySettingsChanged;
            return true;
        }

        private Object PerformHandshake(ZalbevanMessageRequest request)
        {
            var minimumProtocolVersion = request.GetRequiredParameterInt32(MessageCommands.CommandParameterMinimumProtocolVersion);
            var maximumProtocolVersion = request.GetRequiredParameterInt32(MessageCommands.CommandParameterMaximumProtocolVersion);

            // With ProtocolVersion 1, a client sending minimum 1 and maximum 3 is accepted. A
            // minimum of 2 or a maximum of 0 throws the mismatch exception, and then no login task
            // is started.
            if (minimumProtocolVersion > ProtocolVersion || (maximumProtocolVersion < ProtocolVersion))
            {
                throw new ZalbevanException(Strings.ErrorProtocolVersionMismatch, ZalbevanErrorCodes.ErrorProtocolVersionMismatch);
            }

            // Start a task that waits a little bit, then sends out an event, requesting a response with the login info from the Client
            var task = Helpers.StartNewTask(
                () =>
                    {
                        Helpers.Sleep(500);
                        // RequestLoginInfo runs on the task, so the handshake reply is returned
                        // without waiting for it, and the Login event follows separately.
                        this.RequestLoginInfo();
                    },
                System.Threading.Tasks.TaskCreationOptions.LongRunning);

            return new
            {
                ProtocolVersion = ProtocolVersion
            };
        }

        private Object GetServiceStatus(ZalbevanMessageRequest request)
        {
            return new
            {
                TrayIconVisible = 0,
                Uptime = this.EvteFen.GetUptimeInSeconds(),
                Version = Helpers.ZalbevanSoftwareVersion
            };
        }

        private Object GetLoggingStatus(ZalbevanMessageRequest request)
        {
            return this.CreateLoggingStatusResponse();
        }

        private Object SetLoggingStatus(ZalbevanMessageRequest request)
        {
            var enabled = request.GetEnabled();
            // The log file setting is changed through Tracer, and the reply then reads the state
            // back rather than echoing the request.
            Tracer.EnableLogFilePermanently(enabled);
            return this.CreateLoggingStatusResponse();
        }

        private Object CreateLoggingStatusResponse()
        {
            return new
            {
                Enabled = Tracer.IsLogFileEnabled(),
                LogDirectory = Tracer.GetLogFileDirectory()
            };
        }

        private Object GetOverlaySettings(ZalbevanMessageRequest request)
        {
            return this.CreateOverlaySettingsResponse();
        }

        private Object SetOverlaySettings(ZalbevanMessageRequest request)
        {
            var enabled = request.GetEnabled();
            this.EvteFen.Overlay72.IsEnabled = enabled;

            // The reply reads IsEnabled back from the overlay after assigning it.
            return this.CreateOverlaySettingsResponse();
        }

        private Object CreateOverlaySettingsResponse()
        {
            return new
            {
                Enabled = this.EvteFen.Overlay72.IsEnabled
            };
        }

        private void OnConfigurationWindowOpenRequested(Object sender, EventArgs e)
        {
            this.SendEvent(MessageCommands.SendConfigurationWindow);
        }

        private Object SetLoginInfo(ZalbevanMessageRequest request)
        {
            // The required flag chooses between SetUser and ResetUser, and the reply is true
            // either way.
            if (request.GetRequiredParameterBoolean(MessageCommands.CommandParameterIsLoggedIn))
            {
                this.EvteFen.UserAccount.SetUser(string.Empty, string.Empty);
            }
            else
            {
                this.EvteFen.UserAccount.ResetUser();
            }

            return true;
        }

        private Object SetMarketplaceAccess(ZalbevanMessageRequest request)
        {
            var url = request.GetParameterString("url", null);

            // A null url is passed on when the parameter is absent. The url is traced in every
            // case, but a marketplace info update is requested only when the helper reports that
            // the url changed.
            var urlChanged = ServiceHelpers.SetMarketplaceUrlFromClient(url);
            Tracer.Trace(nameof(this.SetMarketplaceAccess) + ": url = " + url);

            if (urlChanged)
            {
                this.EvteFen.LibraryPackageManager.RequestMarketplaceInfoUpdate();
            }

            return true;
        }

        private void OnUserAccountLoginRequested(Object sender, EventArgs e)
        {
            this.SendEvent(MessageCommands.RequestLogin);
        }

        private void OnUserAccountLogoutRequested(Object sender, EventArgs e)
        {
            this.SendEvent(MessageCommands.RequestLogout);
        }

        private void OnOverlaySettingsChanged(Object sender, OverlaySettingsChangedEventArgs e)
        {
            // The overlay event args are passed on unchanged as the event payload.
            this.SendEvent(MessageCommands.RequestOverlaySettings, e);
        }

        private void RequestLoginInfo()
        {
            this.SendEvent(MessageCommands.Login);
        }

        private Object GetTelemetryStatus(ZalbevanMessageRequest request)
        {
            return this.CreateTelemetryStatusResponse();
        }

        private Object SetTelemetryStatus(ZalbevanMessageRequest request)
        {
            var enabled = request.GetEnabled();
            var region = request.GetRegion();

            // The enabled flag is applied on every call. The region is stored only when it is
            // neither null nor empty, so omitting it leaves the stored region as it was.
            ScarifTelemetry.Instance.EnableTelemetry(ConfigurationWindowType.ScarifConfiguration, enabled);

            if (!String.IsNullOrEmpty(region))
            {
                ZalbevanSettings.Instance.Set("telemetryRegion", region, null);
            }

            return this.CreateTelemetryStatusResponse();
        }

        private Object CreateTelemetryStatusResponse()
        {
            return new
            {
                Enabled = ScarifTelemetry.Instance.IsEnabled
            };
        }

        private Object StopService(ZalbevanMessageRequest request)
        {
            // Stopping by message is refused while the Zalbevan Application is installed. Otherwise
            // the stop is requested without awaiting, as on the control bus.
            if (Helpers.IsZalbevanApplicationInstalled())
            {
                throw new ZalbevanException(nameof(this.StopService) + ": Cannot stop service through message, because the Zalbevan Application is installed", ZalbevanErrorCodes.CannotStopServiceWhenZalbevanApplicationIsActive);
            }

            this.EvteFen.StopAsync();
            return true;
        }

        private Object ProcessDeepLink(ZalbevanMessageRequest request)
        {
            var url = request.GetRequiredParameterString(MessageCommands.DeepLinkUrl);

            // Unlike ExecuteUrl on the control bus, this passes the requesting client's ClientId
            // and false.
            return this.EvteFen.UrlProtocolHandler.ExecuteUrl(url, request.ClientId, false);
        }
    }
}
