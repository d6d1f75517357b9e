/*
 * Handles the core channel: the version handshake, service status, reading or changing logging,
 * overlay, telemetry, login and marketplace settings, and stopping the service. Each setter
 * applies its change and then builds its reply with the same Create...Response helper as the
 * matching getter, so get and set return the same shape. Between OnStart and OnStop it subscribes
 * to configuration-window, user-account and overlay events and relays each one as a client event.
 * A successful handshake also schedules a login-info request event on a separate task.
 */
namespace EvteFen
{
    using System;
    using System.Threading.Tasks;

    public class CoreMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// The version this service speaks; PerformHandshake checks both the client's version and
        /// the remote service's version against it.
        /// </summary>
        public const int ProtocolVersion = 1;

        public CoreMessageHandler(EvteFen evteFen)
            : base(evteFen, ServiceConsts.CoreMessageChannel)
        {
        }

        protected override bool OnStart()
        {
            this.EvteFen.ConfigurationWindow.OpenRequested += this.OnConfigurationWindowOpenRequested;
            this.EvteFen.UserAccount.LoginRequested += this.OnUserAccountLoginRequested;
            this.EvteFen.UserAccount.LogoutRequested += this.OnUserAccountLogoutRequested;
            this.EvteFen.Overlay72.SettingsChanged += this.OnOverlaySettingsChanged;
            return true;
        }

        protected override bool OnStop()
        {
            this.EvteFen.ConfigurationWindow.OpenRequested -= this.OnConfigurationWindowOpenRequested;
            this.EvteFen.UserAccount.LoginRequested -= this.OnUserAccountLoginRequested;
            this.EvteFen.UserAccount.LogoutRequested -= this.OnUserAccountLogoutRequested;
            this.EvteFen.Overlay72.SettingsChanged -= this.OnOverlaySettingsChanged;
            return true;
        }

        #region Private Methods

        private object PerformHandshake(ZalbevanMessageRequest request)
        {
            var clientProtocolVersion = request.GetRequiredParameterInt32(ServiceConsts.ProtocolVersionPath);
            var remoteServiceProtocolVersion = request.GetRequiredParameterInt32(ServiceConsts.RemoteServiceProtocolVersionPath);
            // Rejects a client newer than this service: with ProtocolVersion 1, a client reporting
            // 2 throws.
            if (ProtocolVersion < clientProtocolVersion)
            {
                throwRemoteServiceUpdateRequired();
            }

            // Rejects a remote service older than this one: a remote version of 0 throws, while 1
            // or higher passes. Both checks raise the same update-required error.
            if (ProtocolVersion > remoteServiceProtocolVersion)
            {
                throwRemoteServiceUpdateRequired();
            }

            // The login-info event goes out from a separate long-running task after a short sleep
            // rather than inside the handshake call, so the handshake reply is not held up by it.
            Helpers.StartNewTask(() =>
            {
                Helpers.Sleep(10);
                this.RequestLoginInfo();
            }, TaskCreationOptions.LongRunning);

            return new
            {
                ProtocolVersion,
            };

            static void throwRemoteServiceUpdateRequired() =>
                throw new ZalbevanException(ZalbevanErrorMessages.ErrMsgRemoteServiceUpdateRequired, ZalbevanErrorCodes.InvalidRequestParameterValue);
        }

        private object GetServiceStatus(ZalbevanMessageRequest request)
            => new
            {
                ProtocolVersion = 1,
                UptimeInSeconds = this.EvteFen.GetUptimeInSeconds(),
                VersionInfo = Helpers.ZalbevanSoftwareVersion,
            };

        private object GetLoggingStatus(ZalbevanMessageRequest request)
            => this.CreateLoggingStatusResponse();

        private object SetLoggingStatus(ZalbevanMessageRequest request)
        {
            // The setting is made permanent through Tracer, and the reply is read back from Tracer
            // rather than taken from the request.
            Tracer.EnableLogFilePermanently(request.GetEnabled());

            return this.CreateLoggingStatusResponse();
        }

        private object CreateLoggingStatusResponse()
            => new
            {
                IsLoggingEnabled = Tracer.IsLogFileEnabled(),
                LogsDirectory = Tracer.GetLogFileDirectory(),
            };

        private object GetOverlaySettings(ZalbevanMessageRequest request)
            => this.CreateOverlaySettingsResponse();

        private object SetOverlaySettings(ZalbevanMessageRequest request)
        {
            var enabled = request.GetEnabled();

            // The reply reads IsEnabled back from the overlay after this assignment.
            this.EvteFen.Overlay72.IsEnabled = enabled;

            return this.CreateOverlaySettingsResponse();
        }

        private object CreateOverlaySettingsResponse()
            => new
            {
                IsEnabled = this.EvteFen.Overlay72.IsEnabled,
            };

        private void OnConfigurationWindowOpenRequested(object sender, EventArgs e)
            => this.SendEvent(ServiceConsts.ConfigurationWindowOpenRequestedEvent);

        private object SetLoginInfo(ZalbevanMessageRequest request)
        {
            // The flag is required. When it is true SetUser is called, and when it is false the
            // stored user is reset; the reply is true either way.
            if (request.GetRequiredParameterBoolean(ServiceConsts.HasLoginParameter))
            {
                this.EvteFen.UserAccount.SetUser("", "");
            }
            else
            {
                this.EvteFen.UserAccount.ResetUser();
            }

            return true;
        }

        private object SetMarketplaceAccess(ZalbevanMessageRequest request)
        {
            // The value may be absent and come back as null. It is passed to the helper and traced
            // in either case, and a marketplace info refresh is requested only when the helper
            // reports a change.
            var parameter = request.GetParameterString(ServiceConsts.HasMarketplaceAccess, null);
            var changed = ServiceHelpers.SetMarketplaceUrlFromClient(parameter);
            Tracer.Trace("MARKETPLACE\t: Client WebSocket server started at " + parameter);
            if (changed)
            {
                this.EvteFen.LibraryPackageManager.RequestMarketplaceInfoUpdate();
            }

            return true;
        }

        private void OnUserAccountLoginRequested(object sender, EventArgs e)
            => this.SendEvent(ServiceConsts.UserAccountLoginRequestedEvent);

        private void OnUserAccountLogoutRequested(object sender, EventArgs e)
            => this.SendEvent(ServiceConsts.UserAccountLogoutRequestedEvent);

        /// <summary>
        /// Forwards the overlay's event args as the event payload, unlike the other relays, which
        /// send none.
        /// </summary>
        private void OnOverlaySettingsChanged(object? sender, OverlaySettingsChangedEventArgs e)
            => this.SendEvent(ServiceConsts.OverlaySettingsChangedEvent, e);

        #endregion

        #region Private Methods in legacy WebSocket API

        private void RequestLoginInfo()
        {
            this.SendEvent(ServiceConsts.RequestLoginInfoEvent);
        }

        #endregion

        #region telemetry private methods

        private object GetTelemetryStatus(ZalbevanMessageRequest request)
            => this.CreateTelemetryStatusResponse();

        private object SetTelemetryStatus(ZalbevanMessageRequest request)
        {
            var enabled = request.GetEnabled();
            var region = request.GetRegion();

            // The enabled flag is applied now, while the region is only stored, as described
            // below; the reply reads IsEnabled back afterwards.
            ScarifTelemetry.Instance.EnableTelemetry(ConfigurationWindowType.Telemetry, enabled);

            // A null or empty region leaves the stored setting untouched.
            if (!string.IsNullOrEmpty(region))
            {
                // save the new region value for next service start
                // the region is not applied to ScarifTelemetry because:
                // 1. an immediate changed is not needed by now
                // 2. ScarifTelemetry.SetRegion is not public
                ZalbevanSettings.Instance.Set(CloudTelemetryConstants.TelemetryRegionKey, region);
            }

            return this.CreateTelemetryStatusResponse();
        }

        private object CreateTelemetryStatusResponse()
            => new
            {
                IsEnabled = ScarifTelemetry.Instance.IsEnabled,
            };

        #endregion

        #region StopService private method

        private object StopService(ZalbevanMessageRequest request)
        {
            // check if the Zalbevan App is installed through an MSIX package
            if (Helpers.IsZalbevanApplicationInstalled())
            {
                // MSIX packages must not stop the system service
                throw new ZalbevanException(ZalbevanErrorMessages.ErrMsgServiceCannotBeStopped, ZalbevanErrorCodes.AppExecutableIsConnected);
            }

            // Once the check passes, the stop is started without being awaited and true is
            // returned at once.
            this.EvteFen.StopAsync();
            return true;
        }

        #endregion
    }
}
