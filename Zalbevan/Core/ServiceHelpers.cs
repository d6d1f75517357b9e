namespace EvteFen
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using Zalbevan;

    /// <summary>
    /// The service's helpers: the cloud base address (a setting, by default this machine), release channel and
    /// developer mode, settings files, TCP ports and adjustment-as-command action names.
    /// </summary>
    public static class ServiceHelpers
    {
        public const String CloudBaseUrlVariable = "ZALBEVAN_CLOUD_BASE_URL";

        public const String DefaultCloudBaseUrl = "http://127.0.0.1:8790";

        public const String MarketplacePackageExtension = ".zalbevanpackage";

        private const String ServiceSection = "Service";

        private const String CloudBaseUrlName = "CloudBaseUrl";

        private const String InsideNetworkHostName = "InsideNetworkHostName";

        private static readonly Lazy<Boolean> Inside = new Lazy<Boolean>(ResolveInsideNetworkHost);

        /// <summary>True for the production release channel (the setting "Production", on by default).</summary>
        public static Boolean IsProduction => ZalbevanSettings.Instance.Get("Production", true, ServiceSection);

        /// <summary>True when prerelease packages are offered too (the setting "IncludePrereleases").</summary>
        public static Boolean IncludePrereleases => ZalbevanSettings.Instance.Get("IncludePrereleases", false, ServiceSection);

        /// <summary>The key that gives access to prerelease packages.</summary>
        public static String PrereleaseKey => ZalbevanSettings.Instance.Get("PrereleaseKey", "", ServiceSection);

        /// <summary>Developer mode: the setting "DeveloperMode", or the force file in the data directory.</summary>
        public static Boolean IsDeveloperMode
            => ZalbevanSettings.Instance.Get("DeveloperMode", false) || File.Exists(Path.Combine(Helpers.GetZalbevanDataDirectory(), Constants.ForceDevModeFileName));

        /// <summary>
        /// The cloud (marketplace, updates, storage) base address without a trailing slash: the one a client set,
        /// else $ZALBEVAN_CLOUD_BASE_URL, else this machine.
        /// </summary>
        public static String GetCloudBaseUrl()
        {
            var url = ZalbevanSettings.Instance.Get(CloudBaseUrlName, (String)null, ServiceSection);
            if (String.IsNullOrEmpty(url))
            {
                url = Environment.GetEnvironmentVariable(CloudBaseUrlVariable);
            }

            return (String.IsNullOrEmpty(url) ? DefaultCloudBaseUrl : url).TrimEnd('/');
        }

        /// <summary>Sets the cloud base address a client chose (null or empty goes back to the default); true if it changed.</summary>
        public static Boolean SetMarketplaceUrlFromClient(String url)
        {
            if (!String.IsNullOrEmpty(url) && !Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                Tracer.Warning($"Marketplace URL '{url}' is not valid");
                return false;
            }

            var oldUrl = GetCloudBaseUrl();
            ZalbevanSettings.Instance.Set(CloudBaseUrlName, String.IsNullOrEmpty(url) ? null : url, ServiceSection);
            return !String.Equals(oldUrl, GetCloudBaseUrl(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the company network is reachable, that is when the host named by the setting
        /// "InsideNetworkHostName" resolves; found out once.
        /// </summary>
        public static Boolean WeAreInside() => Inside.Value;

        public static String GetUserSettingsFilePath(String fileName) => Path.Combine(Helpers.GetZalbevanDataDirectory(), fileName);

        /// <summary>The port if it is free on this machine, otherwise a free one.</summary>
        public static Int32 GetFixedOrFreeTcpPort(Int32 port)
        {
            if (port > 0 && TryListen(port, out _))
            {
                return port;
            }

            return TryListen(0, out var freePort) ? freePort : port;
        }

        /// <summary>The action name of an adjustment used as a command: "AdjustmentAsCommand___Command___" followed by the
        /// adjustment's action name, which is thus its action parameter (see ServiceStrings.IsAdjustmentAsCommand).</summary>
        public static String CreateAdjustmentAsCommandActionName(String adjustmentActionName)
            => ActionString.ToString(ServiceStrings.AdjustmentAsCommand, ServiceStrings.Command, adjustmentActionName);

        /// <summary>The action name of a key of an adjustment used as a command: "AdjustmentAsCommandFolder___Command___" followed by
        /// the key's code, the device id and the code's parameters, which are thus its action parameter, where ActionExecutor and
        /// ServiceTelemetrySender read them (see ServiceStrings.IsAdjustmentAsCommandFolder).</summary>
        public static String CreateAdjustmentAsCommandFolderActionName(String folderActionName)
            => ActionString.ToString(ServiceStrings.AdjustmentAsCommandFolder, ServiceStrings.Command, folderActionName);

        private static Boolean TryListen(Int32 port, out Int32 boundPort)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                boundPort = 0;
                return false;
            }
        }

        private static Boolean ResolveInsideNetworkHost()
        {
            var hostName = ZalbevanSettings.Instance.Get(InsideNetworkHostName, "", ServiceSection);
            if (String.IsNullOrEmpty(hostName))
            {
                return false;
            }

            try
            {
                return Dns.GetHostAddresses(hostName).Length > 0;
            }
            catch (SocketException ex)
            {
                Tracer.Trace($"Company network host '{hostName}' does not resolve: {ex.Message}");
                return false;
            }
        }
    }
}
