/*
 * Connects the application to the Zalbevan cloud: it tracks the signed-in cloud user, starts login
 * and logout, and fetches software update information from the backend. Start hooks the client's
 * login events before starting it. The status handler then keeps UserInfo current, raises
 * UserLoginStatusChanged and sends sign-in or sign-out telemetry. Login calls are serialized
 * through a private lock.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;

using Zalbevan.Cloud;

using ClientHelpers = Zalbevan.Cloud.ServiceHelpers;
using OtherHelpers = global::EvteFen.ServiceHelpers;
using EvteFen = global::Zalbevan.EvteFen;

public partial class ZalbevanCloudManager : EvteFenManagerBase
{
    private readonly ZalbevanCloudClient ZalbevanCloudClient;

    public CloudUserInfo UserInfo { get; private set; }

    /// <summary>
    /// True if either the local user account says it is logged in or a cloud user with a non-empty
    /// Id is known.
    /// </summary>
    public Boolean IsUserLoggedIn => this.EvteFen.UserAccount.IsLoggedIn || !String.IsNullOrEmpty(this.UserInfo?.Id);

    public HttpDownloader BackendDownloader { get; }

    public String BackendStorageAccountName { get; }

    public event EventHandler<CloudUserLoginStatusEventArgs> UserLoginStatusChanged;

    public ZalbevanCloudManager(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
    {
        // The production flag picks which backend storage account name is used.
        this.BackendStorageAccountName = OtherHelpers.IsProduction ? "zalbevanprodstorage" : "zalbevantestnewstorage";
        this.BackendDownloader = new HttpDownloader();
        this.ZalbevanCloudClient = new ZalbevanCloudClient();
    }

    public void Start()
    {
        // Handlers are attached before the client starts, so events raised during startup are
        // caught. Stop reverses this order.
        this.ZalbevanCloudClient.LoginStatusChanged += this.OnZalbevanCloudClientLoginStatusChanged;
        this.ZalbevanCloudClient.LoginFailed += this.OnZalbevanCloudClientLoginFailed;

        this.ZalbevanCloudClient.Start();
    }

    public void Stop()
    {
        this.ZalbevanCloudClient.Stop();
        this.ZalbevanCloudClient.LoginStatusChanged -= this.OnZalbevanCloudClientLoginStatusChanged;
        this.ZalbevanCloudClient.LoginFailed -= this.OnZalbevanCloudClientLoginFailed;
    }

    private void OnZalbevanCloudClientLoginStatusChanged(Object _, ZalbevanLoginStatusChangedEventArgs e)
    {
        // Skips repeated notifications. For example, if the current Id is "a" and the event
        // carries AccountId "a", nothing is raised. Two null users are treated the same way.
        if ((this.UserInfo != null && String.Equals(this.UserInfo.Id, e.UserData?.AccountId, StringComparison.Ordinal)) || (this.UserInfo == null && e.UserData == null))
        {
            return;
        }

        // A null user clears UserInfo, which signals a sign-out to subscribers and telemetry.
        this.UserInfo = (e.UserData == null) ? null : new CloudUserInfo(e.UserData);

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

    private void OnZalbevanCloudClientLoginFailed(Object _, ZalbevanLoginFailedEventArgs __)
    {
        this.EvteFen.MessageCenter.AddItem(
            ZalbevanMessageCenterItemSeverity.Error,
            "Zalbevan cloud error",
            "Unable to connect to Zalbevan cloud");
    }

    private readonly Object locker = new Object();

    public ZalbevanErrorCodes Login()
    {
        var result = default(ZalbevanErrorCodes);
        var lockTaken = false;

        try
        {
            // Waits at most 100 ms for the lock. A second Login arriving while one holds it is
            // dropped instead of queued.
            System.Threading.Monitor.TryEnter(this.locker, 100, ref lockTaken);

            if (!lockTaken)
            {
                Tracer.Warning("Call is ignored due to ongoing login");
                // A dropped call still reports Success.
                return ZalbevanErrorCodes.Success;
            }

            this.LoginStatusRequested?.Invoke(this, EventArgs.Empty);

            // The version array sent with the login holds the software version followed by the
            // connected device types as an integer string.
            var serviceVersion = new List<String> { Helpers.ZalbevanSoftwareVersion.ToString() };

            var connectedDeviceTypes = (Int32)this.EvteFen.GetConnectedDeviceTypes();
            serviceVersion.Add(connectedDeviceTypes.ToString());

            var versions = serviceVersion.ToArray();

            // LoginAsync is not awaited. The lock covers only starting the request, and the result
            // arrives later through the client's events.
            this.ZalbevanCloudClient.LoginAsync(this.EvteFen.LocalizationManager.ZalbevanLanguage, versions);
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "Zalbevan cloud login error");
            result = ZalbevanErrorCodes.GenericError;
        }
        finally
        {
            if (lockTaken)
            {
                System.Threading.Monitor.Exit(this.locker);
            }
        }

        // If nothing threw, this is the enum's default value.
        return result;
    }

    public ZalbevanErrorCodes Logout()
    {
        // Clears the downloader's storage key first, then asks the client to log out. Success is
        // returned without waiting for the logout to finish.
        this.BackendDownloader.SetStorageKey(null, null);

        this.ZalbevanCloudClient.LogoutAsync();

        return ZalbevanErrorCodes.Success;
    }

    public SoftwareUpdateInfo GetSoftwareUpdateInfo(String packageType)
    {
        try
        {
            Tracer.Trace("UpdateChecker: checking for new updates " + packageType);

            var url = $"{ClientHelpers.GetCloudBaseUrl()}update?packageType={packageType}";

            // Blocks on the download. Any failure, including one wrapped by Result, ends in the
            // catch and yields null.
            var json = this.BackendDownloader.GetStringAsync(url).Result;

            Tracer.Trace("UpdateChecker: got results from Zalbevan cloud (" + packageType + "): " + json);

            var updatePackage = JsonHelpers.DeserializeAnyObject<CloudUpdateInfo>(json);

            // A missing response or one without a Version means no update, returned as null.
            return updatePackage?.Version == null ? null : new SoftwareUpdateInfo(packageType, updatePackage.Version, updatePackage.DownloadUrl, updatePackage.FileSize, updatePackage.Hash, updatePackage.ReleaseInfo);
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "LC GetLatestVersion error " + packageType);
            return null;
        }
    }
}
