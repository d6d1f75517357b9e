namespace Zalbevan.Cloud
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// The platform's sign-in (Zalbevan.Msal's NativeAuthenticator), which ZalbevanCloudClient loads by name.
    /// CreatePublicClientApplication runs before any other member.
    /// </summary>
    public interface INativeAuthenticator
    {
        void CreatePublicClientApplication();

        Task<NativeAuthenticationResult> SignIn(String uiLanguage, params String[] additionalParameters);

        Task<NativeAuthenticationResult> AcquireTokenFromCache();

        Task<Boolean> SignOut();
    }
}
