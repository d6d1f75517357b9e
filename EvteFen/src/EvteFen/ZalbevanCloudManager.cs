/*
 * Wraps a cloud client that handles login and logout for the host object, and also queries the
 * cloud for software updates. Start attaches handlers to the client's login events before starting
 * it, and Stop reverses this. A login status change updates the cached CloudUserInfo, raises
 * UserLoginStatusChanged and sends telemetry, while a failed login posts a high-severity message.
 * Login serializes concurrent requests with a lock and hands them to the client asynchronously, so
 * callers learn the outcome only through events.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Newtonsoft.Json;

    public class ZalbevanCloudManager : EvteFenManagerBase
    {
        private readonly Zalbevan.Cloud.ZalbevanCloudClient _zalbevanCloudClient;
        /// <summary>
        /// Guards Login so that only one request is prepared at a time.
        /// </summary>
        private readonly object _loginLock = new Object();
        public CloudUserInfo UserInfo { get; private set; }
        /// <summary>
        /// True if the host's user account reports a login, or if a cloud user with a non-empty Id
        /// is cached.
        /// </summary>
        public Boolean IsUserLoggedIn => this.EvteFen.UserAccount.IsLoggedIn || !String.IsNullOrEmpty(this.UserInfo?.Id);
        public HttpDownloader BackendDownloader { get; }
        public String PluginConfigurationBaseUrl { get; }

        public event EventHandler<CloudUserLoginStatusEventArgs> UserLoginStatusChanged;

        public ZalbevanCloudManager(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
        {
            this._zalbevanCloudClient = new Zalbevan.Cloud.ZalbevanCloudClient();
            this.BackendDownloader = new HttpDownloader();
            // Picks one of two resource strings, depending on whether the service runs in
            // production.
            this.PluginConfigurationBaseUrl = ServiceHelpers.IsProduction ? StringResources.GetString(14065) : StringResources.GetString(14105);
        }

        public void Start()
        {
            // Handlers are attached before the client starts, so events raised during startup are
            // not missed.
            this._zalbevanCloudClient.LoginStatusChanged += this.OnZalbevanCloudClientLoginStatusChanged;
            this._zalbevanCloudClient.LoginFailed += this.OnZalbevanCloudClientLoginFailed;
            this._zalbevanCloudClient.Start();
        }

        public void Stop()
        {
            this._zalbevanCloudClient.Stop();
            this._zalbevanCloudClient.LoginFailed -= this.OnZalbevanCloudClientLoginFailed;
            this._zalbevanCloudClient.LoginStatusChanged -= this.OnZalbevanCloudClientLoginStatusChanged;
        }

        private void OnZalbevanCloudClientLoginStatusChanged(Object sender, Zalbevan.Cloud.ZalbevanLoginStatusChangedEventArgs e)
        {
            // Acts only when the account Id changes, so a repeated notification for the same
            // account, or null followed by null, does nothing.
            if (!Object.Equals(this.UserInfo?.Id, e.UserData?.AccountId))
            {
                this.UserInfo = e.UserData == null ? null : new CloudUserInfo(e.UserData);

                // Raised after UserInfo is assigned, so subscribers that read UserInfo see the new
                // user, or null after logout.
                this.UserLoginStatusChanged?.Invoke(this, new CloudUserLoginStatusEventArgs(this.UserInfo));

                if (e.UserData != null)
                {
                    ServiceTelemetrySender.SignIn();
                }
                else
                {
                    ServiceTelemetrySender.SignOut();
                }
            }
        }

        private void OnZalbevanCloudClientLoginFailed(Object sender, Zalbevan.Cloud.ZalbevanLoginFailedEventArgs e)
        {
            this.EvteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.High, "Could not log in to Zalbevan Cloud service", "You will not be able to create, save or share configurations until the connection has been re-established. Please ensure you are running the latest version of the Zalbevan software and try again.", null);
        }

        public ZalbevanErrorCodes Login()
        {
            var result = ZalbevanErrorCodes.Cancelled;
            var lockAcquired = false;

            // Waits up to one second for the lock. If another Login holds it longer, this call
            // gives up and returns Cancelled.
            Monitor.TryEnter(this._loginLock, TimeSpan.FromSeconds(1), ref lockAcquired);
            if (!lockAcquired)
            {
                Tracer.Warning("Login already in progress, ignoring request");
                return ZalbevanErrorCodes.Cancelled;
            }

            try
            {
                // Arguments passed to the client: the language, the software version and a fixed
                // mode, with the connected device types added below as an integer.
                var cmd = new List<String>
                {
                    "lng=" + this.EvteFen.LocalizationManager.ZalbevanLanguage,
                    "sfw=" + Helpers.ZalbevanSoftwareVersion.ToString(),
                    "mod=remote"
                };

                var deviceTypes = (int)this.EvteFen.GetConnectedDeviceTypes();
                cmd.Add("dev=" + deviceTypes.ToString());

                // OK is set before LoginAsync, so it means the request was handed off, not that
                // login succeeded. An exception from LoginAsync changes the result to
                // InvalidResponse.
                result = ZalbevanErrorCodes.OK;

                this._zalbevanCloudClient.LoginAsync(this.EvteFen.LocalizationManager.ZalbevanLanguage, cmd.ToArray());
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unable to start login process");

                result = ZalbevanErrorCodes.InvalidResponse;
            }
            finally
            {
                // The lock covers only starting the request, not its completion.
                Monitor.Exit(this._loginLock);
            }

            return result;
        }

        public ZalbevanErrorCodes Logout()
        {
            // Always reports OK, because the outcome arrives through the login status events.
            this._zalbevanCloudClient.LogoutAsync();
            return ZalbevanErrorCodes.OK;
        }

        public SoftwareUpdateInfo GetSoftwareUpdateInfo(String packageType)
        {
            try
            {
                Tracer.Trace("GetSoftwareUpdateInfo for " + packageType);

                // For example, packageType "plugin" requests the cloud base URL followed by
                // "/api/sw-update/plugin".
                var url = ServiceHelpers.GetCloudBaseUrl() + "/api/sw-update/" + packageType;
                if (HttpDownloader.Instance.TryGetString(url, 70, out var json))
                {
                    var info = JsonHelpers.DeserializeAnyObject<CloudUpdateInfo>(json);
                    Tracer.Trace("Retrieved software update info for " + packageType + ": " + json);

                    // Returns null when the JSON deserializes to null or has an empty Version. A
                    // failed download or a thrown exception also ends in null below.
                    return info != null && !String.IsNullOrEmpty(info.Version) ? new SoftwareUpdateInfo(
                        packageType,
                        info.Version,
                        info.DownloadUrl,
                        info.FileSize,
                        info.Hash,
                        info.ReleaseInfo) : null;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Could not retrieve software update info for " + packageType + ".");
            }

            return null;
        }
    }
}
