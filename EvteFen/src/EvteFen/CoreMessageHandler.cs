namespace EvteFen
{
    using System;

    using EvteFen = global::Zalbevan.EvteFen;

    /// <summary>
    /// Serves the core channel: protocol handshake, service status, login, overlay, logging and
    /// telemetry settings.
    /// </summary>
    public class CoreMessageHandler: EvteFenMessageHandler
    {
        /// <summary>
        /// This is the only protocol version the service speaks. A handshake succeeds only if the
        /// client's range includes it.
        /// </summary>
        public const int ProtocolVersion = 1;

        public CoreMessageHandler(EvteFen evteFen) : base(evteFen)
        {
            this.ChannelName = MessageChannelNames.Core;
        }

        protected override Boolean OnStart()
        {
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

        private Object PerformHandshake(ZalbevanMessageRequest a)
        {
            var minimumProtocolVersion = a.GetRequiredParameterInt32(MessageCommands.CommandParameterMinimumProtocolVersion);
            var maximumProtocolVersion = a.GetRequiredParameterInt32(MessageCommands.CommandParameterMaximumProtocolVersion);

            // A client range of 2..3 or 0..0 is rejected, and 0..1 or 1..5 is accepted. An
            // inverted range such as 3..0 can never include 1, so it is rejected too.
            if (minimumProtocolVersion > ProtocolVersion || (maximumProtocolVersion < ProtocolVersion))
            {
                throw new ZalbevanException(Strings.ErrorProtocolVersionMismatch, ZalbevanErrorCodes.ErrorProtocolVersionMismatch);
            }

            // Start a task that waits a little bit, then sends out an event, requesting a response with the login info from the Client
            var task = Helpers.StartNewTask(
                () =>
                    {
                        // The delay lets the handshake reply reach the client before the Login
                        // event. Nothing enforces that order beyond the 500 ms.
                        Helpers.Sleep(500);
                        this.RequestLoginInfo();
                    },
                System.Threading.Tasks.TaskCreationOptions.LongRunning);

            return new
            {
                ProtocolVersion = ProtocolVersion
            };
        }

        private Object GetServiceStatus(ZalbevanMessageRequest a)
        {
            return new
            {
                TrayIconVisible = 0,
                Uptime = this.EvteFen.GetUptimeInSeconds(),
                Version = Helpers.ZalbevanSoftwareVersion
            };
        }

        private Object GetLoggingStatus(ZalbevanMessageRequest a)
        {
            return this.CreateLoggingStatusResponse();
        }

        private Object SetLoggingStatus(ZalbevanMessageRequest a)
        {
            var enabled = a.GetEnabled();
            Tracer.EnableLogFilePermanently(enabled);
            // The reply reads the log state back instead of echoing the request, so it shows what
            // actually took effect.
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

        private Object GetOverlaySettings(ZalbevanMessageRequest a)
        {
            return this.CreateOverlaySettingsResponse();
        }

        private Object SetOverlaySettings(ZalbevanMessageRequest a)
        {
            var enabled = a.GetEnabled();
            this.EvteFen.Overlay72.IsEnabled = enabled;

            return this.CreateOverlaySettingsResponse();
        }

        private Object CreateOverlaySettingsResponse()
        {
            return new
            {
                Enabled = this.EvteFen.Overlay72.IsEnabled
            };
        }

        private void OnConfigurationWindowOpenRequested(Object a, EventArgs b)
        {
            this.SendEvent(MessageCommands.SendConfigurationWindow);
        }

        private Object SetLoginInfo(ZalbevanMessageRequest a)
        {
            if (a.GetRequiredParameterBoolean(MessageCommands.CommandParameterIsLoggedIn))
            {
                // Only the flag is read from the request. The user is set with empty strings, not
                // with details from the client.
                this.EvteFen.UserAccount.SetUser(string.Empty, string.Empty);
            }
            else
            {
                this.EvteFen.UserAccount.ResetUser();
            }

            return true;
        }

        private Object SetMarketplaceAccess(ZalbevanMessageRequest a)
        {
            // The url is optional and may be null. Marketplace info is refreshed only when the
            // helper returns true, but the reply is true either way.
            var url = a.GetParameterString("url", null);

            var rc = ServiceHelpers.SetMarketplaceUrlFromClient(url);
            Tracer.Trace(nameof(this.SetMarketplaceAccess) + ": url = " + url);

            if (rc)
            {
                this.EvteFen.LibraryPackageManager.RequestMarketplaceInfoUpdate();
            }

            return true;
        }

        private void OnUserAccountLoginRequested(Object a, EventArgs b)
        {
            this.SendEvent(MessageCommands.RequestLogin);
        }

        private void OnUserAccountLogoutRequested(Object a, EventArgs b)
        {
            this.SendEvent(MessageCommands.RequestLogout);
        }

        private void OnOverlaySettingsChanged(Object a, OverlaySettingsChangedEventArgs b)
        {
            this.SendEvent(MessageCommands.RequestOverlaySettings, b);
        }

        private void RequestLoginInfo()
        {
            this.SendEvent(MessageCommands.Login);
        }

        private Object GetTelemetryStatus(ZalbevanMessageRequest a)
        {
            return this.CreateTelemetryStatusResponse();
        }

        private Object SetTelemetryStatus(ZalbevanMessageRequest a)
        {
            var enabled = a.GetEnabled();
            var region = a.GetRegion();

            // Telemetry is switched before the region is stored. A null or empty region leaves the
            // stored value unchanged.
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

        private Object StopService(ZalbevanMessageRequest a)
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

        private Object ProcessDeepLink(ZalbevanMessageRequest a)
        {
            var url = a.GetRequiredParameterString(MessageCommands.DeepLinkUrl);

            // This passes the caller's client id and false, unlike the control-bus ExecuteUrl.
            return this.EvteFen.UrlProtocolHandler.ExecuteUrl(url, a.ClientId, false);
        }
    }
}
