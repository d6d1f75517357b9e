namespace Zalbevan.Tests.Cloud
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;

    using Xunit;

    using Zalbevan.Cloud;
    using Zalbevan.Stubs.SignIn;

    /// <summary>
    /// The service's cloud sign-in (ZalbevanCloudClient over 008's NativeAuthenticator and MSAL) against the
    /// sign-in stand-in, with the browser stand-in (signin/xdg-open) playing the user's browser.
    /// </summary>
    [Collection("Cloud")]
    public class CloudSignInTests
    {
        [DllImport("libc", SetLastError = true)]
        private static extern Int32 setenv(String name, String value, Int32 overwrite);

        private static async Task<ZalbevanUserData> NextUser(ZalbevanCloudClient client, Func<Task> action)
        {
            var changed = new TaskCompletionSource<ZalbevanUserData>(TaskCreationOptions.RunContinuationsAsynchronously);
            var failed = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.LoginStatusChanged += (_, e) => changed.TrySetResult(e.UserData);
            client.LoginFailed += (_, e) => failed.TrySetResult(e.Error);
            await action();
            var first = await Task.WhenAny(changed.Task, failed.Task, Task.Delay(TimeSpan.FromSeconds(60)));
            Assert.True(first == changed.Task, first == failed.Task ? failed.Task.Result.ToString() : "no sign-in event within 60 s");
            return changed.Task.Result;
        }

        /// <summary>
        /// One authority certificate for the whole test run, trusted through OpenSSL's variable SSL_CERT_FILE. The
        /// native side reads it when the process first checks a certificate, so it is set when the test assembly
        /// loads, before any test runs; the browser stand-in (signin/xdg-open) goes on the PATH.
        /// </summary>
        internal static String AuthorityDirectory { get; private set; }

        [ModuleInitializer]
        internal static void TrustTheAuthority()
        {
            AuthorityDirectory = Directory.CreateTempSubdirectory("zb-cloud-authority-").FullName;
            var authority = new SignInServer(AuthorityDirectory, Path.Combine(AppContext.BaseDirectory, "signin", "users.json"));
            authority.PrepareCertificate();
            setenv("SSL_CERT_FILE", authority.CertificateBundlePath, 1);
            Environment.SetEnvironmentVariable("SSL_CERT_FILE", authority.CertificateBundlePath);
            Environment.SetEnvironmentVariable("ZB_SIGNIN_CERT", authority.CertificatePemPath);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(AppContext.BaseDirectory, "signin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        internal static async Task<SignInServer> StartAuthority()
        {
            var server = new SignInServer(AuthorityDirectory, Path.Combine(AppContext.BaseDirectory, "signin", "users.json"));
            await server.StartAsync(ConfigApi.ConfigApiService.FreePort());
            Environment.SetEnvironmentVariable(Zalbevan.Cloud.ServiceHelpers.SignInUrlVariable, server.BaseUrl);
            return server;
        }

        [Fact]
        public async Task SignInThroughTheAuthorityPersistsTheTokenCacheForTheNextStart()
        {
            // A token cache that cannot be opened (protected with another key) is started afresh.
            var cacheFile = Path.Combine(Helpers.GetZalbevanDataDirectory(), "CloudTokenCache.bin");
            File.WriteAllBytes(cacheFile, new Byte[64]);

            var server = await StartAuthority();
            ZalbevanUserData user;
            try
            {
                var client = new ZalbevanCloudClient();
                client.Start();
                user = await NextUser(client, () => client.LoginAsync("en", "lng=en", "sfw=6.2.0", "mod=remote", "dev=4"));
                Assert.Equal("5b0c3f52-8d0e-4c55-9a4e-2f6a1c7d9e10", user.AccountId);
                Assert.Equal("user@zalbevan.example", user.EmailAddress);
                Assert.Equal("Sample User", user.DisplayName);
                client.Stop();
            }
            finally
            {
                await server.DisposeAsync();
            }

            // The cache file is written protected (no token in plain text) ...
            Assert.DoesNotContain("refresh_token", File.ReadAllText(cacheFile));

            // ... and the next start signs the user in from it, with the authority gone.
            var next = new ZalbevanCloudClient();
            var again = await NextUser(next, () => Task.Run(next.Start));
            Assert.Equal(user.AccountId, again.AccountId);

            // Signing out empties the cache: a later start finds no user.
            Assert.Null(await NextUser(next, next.LogoutAsync));
            var later = new ZalbevanCloudClient();
            var signedIn = false;
            later.LoginStatusChanged += (_, e) => signedIn = e.UserData != null;
            later.Start();
            await Task.Delay(2000);
            Assert.False(signedIn);
        }
    }
}
