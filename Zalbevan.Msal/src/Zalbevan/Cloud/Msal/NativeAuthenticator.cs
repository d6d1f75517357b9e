/*
 * Wraps an MSAL public client for B2C sign-in, taking the client id, authority and scope from
 * ServiceHelpers.IsProduction when constructed. CreatePublicClientApplication must run before
 * SignIn, AcquireTokenFromCache or SignOut, since all three use the client it builds and it binds
 * the token cache to TokenCachePersistence. SignIn runs one interactive system-browser request at
 * a time, cancelling any request still pending. AcquireTokenFromCache tries a silent token for the
 * first cached account of the policy, and SignOut removes every cached account.
 */
namespace Zalbevan.Cloud.Msal
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using EvteFen;

    using Microsoft.Identity.Client;

    public class NativeAuthenticator : INativeAuthenticator
    {
        private const String StagingTenantName = "authstaging";

        private const String StagingTenant = "authstaging.example";

        private const String ProdEnv = "login.vendor.example";

        private const String ProdTenantName = "authprod";

        private const String ProdTenant = "authprod.example";

        private const String StagingEnv = "login-staging.vendor.example";

        /// <summary>
        /// The authority has the form host, "tfp", tenant, then the B2C policy name.
        /// </summary>
        private const String ProdAuthority = "https://authprod.example/tfp/authprod.example/" + NativeAuthenticator.Policy;

        private const string StagingAuthority = "https://authstaging.example/tfp/authstaging.example/" + NativeAuthenticator.Policy;

        private const string ProdClientId = "PROD_CLIENT_ID_PLACEHOLDER";

        private const string StagingClientId = "STAGING_CLIENT_ID_PLACEHOLDER";

        private const string RedirectUri = "http://localhost";

        private const string ProdB2CBrokerRedirectUri = "https://login.vendor.example/static-pages/signin-success.html";

        private const string StagingB2CBrokerRedirectUri = "https://login-staging.vendor.example/static-pages/signin-success.html";

        private const string Policy = "B2C_1A_ACCOUNTLINK_SUSI-V2";

        private readonly String authority;

        /// <summary>
        /// Holds one entry, the chosen client id followed by "/.default".
        /// </summary>
        private readonly List<String> scopes = new List<String>();

        private readonly String clientId;

        /// <summary>
        /// Stays null until CreatePublicClientApplication runs.
        /// </summary>
        private IPublicClientApplication client;

        /// <summary>
        /// Non-null only while an interactive request is running, so a later SignIn can cancel it.
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// A count of one allows a single interactive sign-in at a time.
        /// </summary>
        private readonly SemaphoreSlim signInSemaphore = new(1);

        public NativeAuthenticator()
        {
            if (ServiceHelpers.IsProduction)
            {
                this.scopes.Add(NativeAuthenticator.ProdClientId + "/.default");
                this.authority = Zalbevan.Cloud.ServiceHelpers.GetSignInAuthority(NativeAuthenticator.ProdAuthority);
                this.clientId = NativeAuthenticator.ProdClientId;
            }
            else
            {
                this.scopes.Add(NativeAuthenticator.StagingClientId + "/.default");
                this.authority = Zalbevan.Cloud.ServiceHelpers.GetSignInAuthority(NativeAuthenticator.StagingAuthority);
                this.clientId = NativeAuthenticator.StagingClientId;
            }
        }

        public void CreatePublicClientApplication()
        {
            this.client = PublicClientApplicationBuilder
                .Create(this.clientId)
                .WithB2CAuthority(this.authority)
                .WithRedirectUri(NativeAuthenticator.RedirectUri)
                .WithLogging(NativeAuthenticator.Log, LogLevel.Info, enablePiiLogging: false)
                .Build();
            if (this.client == null)
            {
                Tracer.Error("CreatePublicClientApplication: Failed to create PublicClientApplication");
                throw new Exception("CreatePublicClientApplication: Failed to create PublicClientApplication");
            }

            // Binding right after Build makes every later cache access go through the encrypted
            // file.
            TokenCachePersistence.Bind(this.client.UserTokenCache);
        }

        public async Task<NativeAuthenticationResult> SignIn(String uiLanguage, params String[] additionalParameters)
        {
            // Arguments are read as key, value pairs, so ("a", "1", "b", "2") adds a=1 and b=2; an
            // odd count is rejected before any state changes.
            if (additionalParameters.Length % 2 != 0)
            {
                throw new ArgumentException("Additional parameters should be key value pairs", nameof(additionalParameters));
            }

            Tracer.Trace("Start login");
            if (this.cts != null)
            {
                Tracer.Trace("Cancelling previous token requst");
                // Cancelling lets the earlier call end and release the semaphore that this call
                // waits up to 120 seconds for.
                this.cts.Cancel();
            }

            Tracer.Trace("Waiting for signInSemaphore");
            if (!await this.signInSemaphore.WaitAsync(TimeSpan.FromSeconds(120)))
            {
                throw new TimeoutException("SignIn: Failed to wait for signInSemaphore after 120 seconds");
            }

            Tracer.Trace("Acquired signInSemaphore");

            try
            {
                var signInOptions = new SystemWebViewOptions();
                // A browser error page closes its own window instead of showing a message.
                signInOptions.HtmlMessageError = "<script>window.close()</script>";
                signInOptions.BrowserRedirectSuccess = new Uri(ServiceHelpers.IsProduction ? NativeAuthenticator.ProdB2CBrokerRedirectUri : NativeAuthenticator.StagingB2CBrokerRedirectUri);

                var extraQueryParameters = new Dictionary<String, String>
                {
                    [PublicApiQueryParameterNames.Ui_Locales] = uiLanguage,
                };
                // The loop runs once per pair: with six arguments i goes 0 to 2 and idx picks 0,
                // 2, 4. A later key overwrites an earlier one, ui_locales included.
                for (var i = 0; i < additionalParameters.Length / 2; i += 1)
                {
                    var idx = i * 2;
                    extraQueryParameters[additionalParameters[idx]] = additionalParameters[idx + 1];
                }
                // Only the keys are traced, not the values.
                Tracer.Trace($"SignInInteractive. Extra paramaters: {String.Join(", ", extraQueryParameters.Keys)}");

                this.cts = new CancellationTokenSource();
                // False sends the sign-in to the system browser.
                const Boolean useEmbededWebview = false;
                var authResult = await this.client.AcquireTokenInteractive(this.scopes)
                    .WithUseEmbeddedWebView(useEmbededWebview)
                    .WithSystemWebViewOptions(signInOptions)
                    .WithExtraQueryParameters(extraQueryParameters)
                    .ExecuteAsync(this.cts.Token);
                var result = new NativeAuthenticationResult
                {
                    AccessToken = authResult.AccessToken,
                    ExpiresOn = authResult.ExpiresOn,
                    IdToken = authResult.IdToken,
                    IsExtendedLifeTimeToken = authResult.IsExtendedLifeTimeToken,
                    TenandId = authResult.TenantId,
                    TokenType = authResult.TokenType,
                    UniqueId = authResult.UniqueId,
                };
                Tracer.Trace("SignInInternal: Success");
                return result;
            }
            catch (Exception e)
            {
                Tracer.Error(e, "SignInInternal: Failed to acquire token interactively");
                throw;
            }
            finally
            {
                if (this.cts != null)
                {
                    // Clearing the source means a later SignIn has no finished request to cancel.
                    this.cts = null;
                }

                // Released on success and failure alike, so the next SignIn can proceed.
                _ = this.signInSemaphore.Release();
            }
        }

        public async Task<NativeAuthenticationResult> AcquireTokenFromCache()
        {
            // Accounts are filtered by the policy name, and the first one is used for the silent
            // request.
            var accounts = await this.client.GetAccountsAsync(NativeAuthenticator.Policy);
            AuthenticationResult authResult;
            try
            {
                authResult = await this.client.AcquireTokenSilent(this.scopes, accounts.FirstOrDefault()).ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                // Only MsalUiRequiredException becomes a null result; any other exception
                // propagates to the caller.
                authResult = null;
            }
            if (authResult == null)
            {
                Tracer.Warning("AcquireTokenSilent: Failed to get auth token silently");
                // Callers get null, not an exception, when no token is available without
                // interaction.
                return null;
            }

            Tracer.Trace("AcquireTokenSilent: Success");
            return new NativeAuthenticationResult
            {
                AccessToken = authResult.AccessToken,
                ExpiresOn = authResult.ExpiresOn,
                IdToken = authResult.IdToken,
                IsExtendedLifeTimeToken = authResult.IsExtendedLifeTimeToken,
                TenandId = authResult.TenantId,
                TokenType = authResult.TokenType,
                UniqueId = authResult.UniqueId,
            };
        }

        public async Task<Boolean> SignOut()
        {
            var loginChanged = false;
            // Accounts are read again after each removal until none remain, with no policy filter.
            // The result is true if at least one account was removed, false if the cache was
            // already empty.
            while (true)
            {
                var accounts = await this.client.GetAccountsAsync();
                if (!accounts.Any())
                {
                    return loginChanged;
                }

                await this.client.RemoveAsync(accounts.FirstOrDefault());
                loginChanged = true;
            }
        }

        /// <summary>
        /// Receives MSAL log messages at Info level and above, with PII logging turned off in the
        /// builder.
        /// </summary>
        private static void Log(LogLevel level, String message, Boolean containsPii)
        {
            Tracer.Trace($"MSAL {level.GetDisplayName()}: {message} (containsPii: {containsPii})");
        }
    }
}
