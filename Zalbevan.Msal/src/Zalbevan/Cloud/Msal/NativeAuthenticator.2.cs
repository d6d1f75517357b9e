/*
 * Drives interactive and silent MSAL sign-in against a B2C authority. The constructor picks the
 * authority, domain and API scope from ServiceHelpers.IsProduction. CreatePublicClientApplication
 * must run next, since it builds _publicClientApp and binds its token cache to file persistence.
 * SignIn first cancels any pending interactive flow and then serializes flows through a one-slot
 * semaphore. AcquireTokenFromCache and SignOut use the same client without taking the semaphore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

using EvteFen;

namespace Zalbevan.Cloud.Msal
{

    public class NativeAuthenticator : INativeAuthenticator
    {
        private const string ZalbevanLiveTenantId = "zalbevanlive";
        private const string ZalbevanLiveDomain = "zalbevanlive.example";
        private const string ZalbevanLiveSignInDomain = "login.zalbevan.example";

        private const string ZalbevanB2CTenantId = "zalbevanb2c";
        private const string ZalbevanB2CDomain = "zalbevanb2c.example";
        private const string ZalbevanB2CSignInDomain = "login-staging.zalbevan.example";

        private const string LiveClientId = "<live-client-id>";
        private const string StagingClientId = "<staging-client-id>";
        private const string RedirectUri = "http://localhost";
        private const string LiveRedirectSuccessUri = "https://login.zalbevan.example/static-pages/signin-success.html";
        private const string StagingRedirectSuccessUri = "https://login-staging.zalbevan.example/static-pages/signin-success.html";

        private const string Authority = "B2C_1A_ACCOUNTLINK_SUSI-V2";

        /// <summary>
        /// Holds the single scope added by the constructor for the chosen environment, and is
        /// passed to both interactive and silent requests.
        /// </summary>
        private readonly List<string> _scopes = new List<string>();
        private readonly string _authority;
        private readonly string _authorityDomain;
        /// <summary>
        /// The initial count is 1, so only one SignIn runs its interactive flow at a time, and
        /// later callers wait up to 60 seconds.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);

        private IPublicClientApplication _publicClientApp;
        /// <summary>
        /// Set only while a SignIn is inside its interactive flow and reset to null in its finally
        /// block, so a second SignIn can cancel the flow that is still open.
        /// </summary>
        private CancellationTokenSource _cts;

        public NativeAuthenticator()
        {
            if (ServiceHelpers.IsProduction)
            {
                this._authority = $"https://{ZalbevanLiveSignInDomain}/tfp/{ZalbevanLiveDomain}/{Authority}";
                this._authorityDomain = ZalbevanLiveDomain;
                this._scopes.Add($"https://{ZalbevanLiveDomain}/f63559ee-2e4e-4a67-8e63-8d565650eb6c/API.Access");
            }
            else
            {
                this._authority = $"https://{ZalbevanB2CSignInDomain}/tfp/{ZalbevanB2CDomain}/{Authority}";
                this._authorityDomain = ZalbevanB2CDomain;
                this._scopes.Add($"https://{ZalbevanB2CDomain}/a330f1e7-3c69-436c-8a0f-abef0cfa1783/API.Access");
            }
        }

        public void CreatePublicClientApplication()
        {
            // The client id matches the environment, and the redirect uses the RedirectUri
            // loopback constant required by the system browser flow.
            this._publicClientApp = PublicClientApplicationBuilder.Create(ServiceHelpers.IsProduction ? LiveClientId : StagingClientId)
                                                                  .WithB2CAuthority(this._authority)
                                                                  .WithRedirectUri(RedirectUri)
                                                                  .WithLogging(Log, LogLevel.Info, false)
                                                                  .Build();
            if (this._publicClientApp == null)
            {
                Tracer.Error("Creating the MSAL public client application failed");
                throw new Exception("Creating the MSAL public client application failed");
            }

            // Binding right after Build attaches the file-backed cache handlers, so tokens saved
            // by earlier runs can serve AcquireTokenFromCache.
            TokenCacheHelper.Bind(this._publicClientApp.UserTokenCache);
        }

        /// <summary>
        /// Callback given to WithLogging; each message arrives with its level and PII flag and is
        /// forwarded to Tracer as a single trace entry.
        /// </summary>
        private static void Log(LogLevel level, string message, Boolean containsPii)
            => Tracer.Trace($"MSAL - {level.GetDisplayName()}: {message}{Environment.NewLine}- Auth container contains PII: {containsPii}");

        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "All exceptions must be handled")]
        public async Task<NativeAuthenticationResult> SignIn([AllowNull] String uiLanguage, params String[] additionalParameters)
        {
            // Extra parameters arrive as flat key, value pairs, so an odd count such as 3 items
            // cannot be paired and is rejected before anything else runs.
            if (additionalParameters.Length % 2 != 0)
            {
                throw new ArgumentException("Parameters must define key-value parameter pairs", nameof(additionalParameters));
            }

            Tracer.Trace("Waiting for access to the semaphore");

            // Cancel any pending user interaction
            if (this._cts != null)
            {
                Tracer.Trace("Cancelling current operation");
                // Cancelling before waiting lets a new sign-in take over from one left open in the
                // browser; the earlier call then fails and releases the semaphore in its finally
                // block.
                this._cts.Cancel();
            }

            Tracer.Trace("Waiting for access to the semaphore");
            // On timeout the semaphore was never taken, so the TimeoutException is thrown before
            // the try and the finally block does not release it.
            if (!await this._semaphore.WaitAsync(TimeSpan.FromSeconds(60)))
            {
                throw new TimeoutException("Timed out while waiting for access to the semaphore");
            }
            Tracer.Trace("Access to the semaphore granted");

            try
            {
                // Prepare additional parameters
                var extraQueryParameters = new Dictionary<String, String> { { "whr", uiLanguage } };
                // The language goes in under "whr", then pairs are copied in order, e.g.
                // ("a","1","b","2") adds a=1 and b=2; the indexer overwrites, so a repeated key,
                // "whr" included, keeps its last value.
                for (var i = 0; i < additionalParameters.Length / 2; i++)
                {
                    var keyIndex = i * 2;
                    extraQueryParameters[additionalParameters[keyIndex]] = additionalParameters[keyIndex + 1];
                }

                Tracer.Trace("Preparing interactive flow");
                Tracer.Trace($"Running interactive flow (with extra query parameters: {String.Join(", ", extraQueryParameters.Keys)})");

                // Interactive flow may be cancelled
                this._cts = new CancellationTokenSource();

                // Run interactive flow
                var systemWebViewOptions = new SystemWebViewOptions
                {
                    HtmlMessageError = "<p>AADB2C Error Details: {1}: {0}</p>",
                    // Once the user has signed in, the user will be redirected to a URL that will display a success web page.
                    BrowserRedirectSuccess = new Uri(ServiceHelpers.IsProduction ? LiveRedirectSuccessUri : StagingRedirectSuccessUri)
                };

                // The system browser is used instead of an embedded web view, and the token passed
                // to ExecuteAsync is the one a later SignIn cancels.
                var authenticationResult = await this._publicClientApp.AcquireTokenInteractive(this._scopes)
                                                                      .WithUseEmbeddedWebView(false)
                                                                      .WithSystemWebViewOptions(systemWebViewOptions)
                                                                      .WithExtraQueryParameters(extraQueryParameters)
                                                                      .ExecuteAsync(this._cts.Token);

                Tracer.Trace("Successfully signed in");

                return new NativeAuthenticationResult
                {
                    AccessToken = authenticationResult.AccessToken,
                    ExpiresOn = authenticationResult.ExpiresOn,
                    IdToken = authenticationResult.IdToken,
                    IsExtendedLifeTimeToken = authenticationResult.IsExtendedLifeTimeToken,
                    TenandId = authenticationResult.TenantId,
                    TokenType = authenticationResult.TokenType,
                    UniqueId = authenticationResult.UniqueId
                };
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Sign in failed");
                // The exception is logged and then rethrown unchanged, cancellation included, so
                // the caller sees the original failure.
                throw;
            }
            finally
            {
                // Clearing the source here leaves a later SignIn nothing to cancel once this flow
                // has ended.
                this._cts = null;
                this._semaphore.Release();
            }
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "All exceptions must be handled")]
        public async Task<NativeAuthenticationResult> AcquireTokenFromCache()
        {
            // Filters cached accounts by the user flow policy. With no match, FirstOrDefault
            // passes null to the silent request.
            var accounts = await this._publicClientApp.GetAccountsAsync(Authority);
            // AcquireTokenSilent is not wrapped in a try, so its exceptions reach the caller; only
            // a null result leads to the warning and a null return.
            var authenticationResult = await this._publicClientApp.AcquireTokenSilent(this._scopes, accounts.FirstOrDefault()).ExecuteAsync();

            if (authenticationResult == null)
            {
                Tracer.Warning("Error occurred while trying to load cached access token");
                return null;
            }

            Tracer.Trace($"Successfully loaded cached access token");
            return new NativeAuthenticationResult
            {
                AccessToken = authenticationResult.AccessToken,
                ExpiresOn = authenticationResult.ExpiresOn,
                IdToken = authenticationResult.IdToken,
                IsExtendedLifeTimeToken = authenticationResult.IsExtendedLifeTimeToken,
                TenandId = authenticationResult.TenantId,
                TokenType = authenticationResult.TokenType,
                UniqueId = authenticationResult.UniqueId
            };
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "All exceptions must be handled")]
        public async Task<Boolean> SignOut()
        {
            // Stays false unless at least one account is removed.
            var signedOut = false;

            var accounts = await this._publicClientApp.GetAccountsAsync();
            // Accounts are listed again after each removal until none remain, so with two cached
            // accounts the loop runs twice and returns true.
            while (accounts.Any())
            {
                await this._publicClientApp.RemoveAsync(accounts.FirstOrDefault());

                accounts = await this._publicClientApp.GetAccountsAsync();
                signedOut = true;
            }

            return signedOut;
        }
    }
}
