namespace Zalbevan.Cloud
{
    using System;

    /// <summary>
    /// The cloud client's view of the service's settings: the cloud's base address (ending with "/") and the
    /// host of the sign-in authority.
    /// </summary>
    public static class ServiceHelpers
    {
        public const String SignInUrlVariable = "ZALBEVAN_SIGNIN_BASE_URL";

        public const String DefaultSignInUrl = "https://127.0.0.1:44300";

        public static String GetCloudBaseUrl() => global::EvteFen.ServiceHelpers.GetCloudBaseUrl() + "/";

        /// <summary>
        /// The authority with its scheme, host and port replaced by the sign-in address (the setting
        /// "SignInBaseUrl", else $ZALBEVAN_SIGNIN_BASE_URL, else this machine); its path (tenant and policy) stays.
        /// </summary>
        public static String GetSignInAuthority(String authority)
        {
            var url = ZalbevanSettings.Instance.Get("SignInBaseUrl", (String)null, "Service");
            if (String.IsNullOrEmpty(url))
            {
                url = Environment.GetEnvironmentVariable(SignInUrlVariable);
            }

            return (String.IsNullOrEmpty(url) ? DefaultSignInUrl : url).TrimEnd('/') + new Uri(authority).AbsolutePath;
        }
    }
}
