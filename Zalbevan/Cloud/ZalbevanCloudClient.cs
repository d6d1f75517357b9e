namespace Zalbevan.Cloud
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The service's client of the cloud sign-in. It loads the platform's INativeAuthenticator (Zalbevan.Msal),
    /// signs in again from the token cache at start, signs in through the browser on LoginAsync and out on
    /// LogoutAsync, and reports the user taken from the ID token through LoginStatusChanged.
    /// </summary>
    public class ZalbevanCloudClient
    {
        private const String AuthenticatorTypeName = "Zalbevan.Cloud.Msal.NativeAuthenticator, Zalbevan.Msal";

        /// <summary>
        /// The sign-in's names of the values that callers may also pass bare, in this order: the software
        /// version and the connected device types (one caller passes "sfw=..", "dev=..", the other the values).
        /// </summary>
        private static readonly String[] PositionalParameterNames = { "sfw", "dev" };

        private readonly Object _syncRoot = new Object();

        private INativeAuthenticator _authenticator;

        public event EventHandler<ZalbevanLoginStatusChangedEventArgs> LoginStatusChanged;

        public event EventHandler<ZalbevanLoginFailedEventArgs> LoginFailed;

        public void Start()
        {
            lock (this._syncRoot)
            {
                if (this._authenticator != null)
                {
                    return;
                }

                try
                {
                    var authenticator = (INativeAuthenticator)Activator.CreateInstance(Type.GetType(AuthenticatorTypeName, true));
                    authenticator.CreatePublicClientApplication();
                    this._authenticator = authenticator;
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, "Cannot create the cloud sign-in");
                    return;
                }
            }

            // A user who signed in before is signed in again from the token cache, without the browser.
            Helpers.StartNewTask(() => this.SignInFromCacheAsync().Wait());
        }

        public void Stop()
        {
            lock (this._syncRoot)
            {
                this._authenticator = null;
            }
        }

        public async Task LoginAsync(String language, params String[] parameters)
        {
            try
            {
                var authenticator = this.GetAuthenticator();
                var result = await authenticator.SignIn(language, ToKeyValuePairs(parameters));
                this.SetUser(result);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Cloud sign-in failed");
                this.LoginFailed?.Invoke(this, new ZalbevanLoginFailedEventArgs(ex));
            }
        }

        public async Task LogoutAsync()
        {
            try
            {
                var signedOut = await this.GetAuthenticator().SignOut();
                Tracer.Trace($"Cloud sign-out, accounts removed: {signedOut}");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Cloud sign-out failed");
            }

            this.SetUser(null);
        }

        private async Task SignInFromCacheAsync()
        {
            try
            {
                var result = await this.GetAuthenticator().AcquireTokenFromCache();
                if (result != null)
                {
                    this.SetUser(result);
                }
            }
            catch (Exception ex)
            {
                // No cached account, or its refresh failed: the user stays signed out until LoginAsync.
                Tracer.Trace($"No cached cloud sign-in: {ex.Message}");
            }
        }

        private INativeAuthenticator GetAuthenticator()
        {
            lock (this._syncRoot)
            {
                return this._authenticator ?? throw new InvalidOperationException("The cloud client is not started");
            }
        }

        private void SetUser(NativeAuthenticationResult result)
        {
            var userData = result == null ? null : ReadUserData(result.IdToken);
            this.LoginStatusChanged?.Invoke(this, new ZalbevanLoginStatusChangedEventArgs(userData));
        }

        /// <summary>"key=value" items give their pair; bare items are named by their position.</summary>
        private static String[] ToKeyValuePairs(String[] parameters)
        {
            var pairs = new List<String>();
            var position = 0;
            foreach (var parameter in parameters ?? Array.Empty<String>())
            {
                var separator = parameter.IndexOf('=');
                if (separator > 0)
                {
                    pairs.Add(parameter.Substring(0, separator));
                    pairs.Add(parameter.Substring(separator + 1));
                }
                else if (position < PositionalParameterNames.Length)
                {
                    pairs.Add(PositionalParameterNames[position++]);
                    pairs.Add(parameter);
                }
                else
                {
                    Tracer.Warning($"Sign-in parameter without a name ignored: '{parameter}'");
                }
            }

            return pairs.ToArray();
        }

        /// <summary>Reads the user from the claims of the ID token (a JWT: header.payload.signature).</summary>
        private static ZalbevanUserData ReadUserData(String idToken)
        {
            var parts = idToken?.Split('.');
            if (parts == null || parts.Length < 2)
            {
                throw new FormatException("The sign-in returned no valid ID token");
            }

            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + ((4 - (payload.Length % 4)) % 4), '=');
            var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));

            return new ZalbevanUserData
            {
                AccountId = (String)claims["oid"] ?? (String)claims["sub"],
                EmailAddress = (claims["emails"] as JArray)?.Values<String>().FirstOrDefault() ?? (String)claims["email"],
                DisplayName = (String)claims["name"],
                FirstName = (String)claims["given_name"],
                LastName = (String)claims["family_name"],
            };
        }
    }
}
