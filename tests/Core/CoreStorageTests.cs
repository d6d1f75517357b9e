namespace Zalbevan.Tests.Core
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Security.Cryptography;
    using System.Text;

    using Xunit;
    using EvteFen = global::EvteFen;

    // A test that points ZALBEVAN_DATA_DIRECTORY elsewhere for a while runs alone, after the parallel ones.
    [CollectionDefinition(nameof(CoreStorageTests), DisableParallelization = true)]
    public class CoreStorageTestsCollection
    {
    }

    [Collection(nameof(CoreStorageTests))]
    public class CoreStorageTests
    {
        private static String NewDirectory() => Directory.CreateTempSubdirectory("zb-core-").FullName;

        [Fact]
        public void SettingsPersistInTheirFile()
        {
            var filePath = Path.Combine(NewDirectory(), ZalbevanSettings.FileName);
            var settings = new ZalbevanSettings(filePath);
            String changedKey = null;
            settings.SettingChanged += (sender, e) => changedKey = e.Key;

            settings.Set("ScaleFactor", 150, SettingsCategory.Device);
            Assert.Equal("ScaleFactor", changedKey);
            settings.SetLastSeenDevice(DeviceType.Zalbevan2);

            var reloaded = new ZalbevanSettings(filePath);
            Assert.Equal(150, reloaded.Get("ScaleFactor", 100, SettingsCategory.Device));
            Assert.Equal(100, reloaded.Get("ScaleFactor", 100));
            Assert.Equal(DeviceType.Zalbevan2, reloaded.GetLastSeenDevice());
        }

        [Fact]
        public void LoggingAndProtectedDataLiveInTheDataDirectory()
        {
            var dataDirectory = NewDirectory();
            var processDataDirectory = Environment.GetEnvironmentVariable(Tracer.DataDirectoryVariable);
            Environment.SetEnvironmentVariable(Tracer.DataDirectoryVariable, dataDirectory);
            try
            {
                Tracer.EnableLogFilePermanently(true);
                Assert.True(File.Exists(Path.Combine(dataDirectory, "EnableLogging")));
                Assert.True(Tracer.IsLogFileEnabled());
                Tracer.Trace("core test {0}", 42);
                Assert.Contains("core test 42", File.ReadAllText(Tracer.GetLogFilePath()));
                Tracer.EnableLogFilePermanently(false);
                Assert.False(Tracer.IsLogFileEnabled());

                var data = Encoding.UTF8.GetBytes("refresh token");
                var protectedData = ProtectedDataHelper.Protect(data, Encoding.UTF8.GetBytes("entropy A"));
                Assert.True(File.Exists(Path.Combine(dataDirectory, ProtectedDataHelper.KeyFileName)));
                Assert.Equal(data, ProtectedDataHelper.Unprotect(protectedData, Encoding.UTF8.GetBytes("entropy A")));
                Assert.ThrowsAny<CryptographicException>(() => ProtectedDataHelper.Unprotect(protectedData, Encoding.UTF8.GetBytes("entropy B")));
            }
            finally
            {
                Environment.SetEnvironmentVariable(Tracer.DataDirectoryVariable, processDataDirectory);
            }
        }

        [Fact]
        public void CloudBaseAddressIsASettingThatDefaultsToThisMachine()
        {
            var processCloudUrl = Environment.GetEnvironmentVariable(EvteFen.ServiceHelpers.CloudBaseUrlVariable);
            try
            {
                EvteFen.ServiceHelpers.SetMarketplaceUrlFromClient(null);
                Environment.SetEnvironmentVariable(EvteFen.ServiceHelpers.CloudBaseUrlVariable, null);
                Assert.Equal("http://127.0.0.1:8790", EvteFen.ServiceHelpers.GetCloudBaseUrl());

                Environment.SetEnvironmentVariable(EvteFen.ServiceHelpers.CloudBaseUrlVariable, "http://127.0.0.1:9000/");
                Assert.Equal("http://127.0.0.1:9000", EvteFen.ServiceHelpers.GetCloudBaseUrl());

                Assert.False(EvteFen.ServiceHelpers.SetMarketplaceUrlFromClient("not a url"));
                Assert.True(EvteFen.ServiceHelpers.SetMarketplaceUrlFromClient("http://localhost:9100"));
                Assert.Equal("http://localhost:9100", EvteFen.ServiceHelpers.GetCloudBaseUrl());
                Assert.True(EvteFen.ServiceHelpers.SetMarketplaceUrlFromClient(null));
                Assert.Equal("http://127.0.0.1:9000", EvteFen.ServiceHelpers.GetCloudBaseUrl());
            }
            finally
            {
                EvteFen.ServiceHelpers.SetMarketplaceUrlFromClient(null);
                Environment.SetEnvironmentVariable(EvteFen.ServiceHelpers.CloudBaseUrlVariable, processCloudUrl);
            }
        }

        [Fact]
        public void ZipRoundTripRefusesEntriesOutsideTheTarget()
        {
            var directory = NewDirectory();
            var profileDirectory = Path.Combine(directory, "profile");
            IoHelpers.WriteTextFile(Path.Combine(profileDirectory, "info.json"), "{\"name\":\"A\"}");
            IoHelpers.WriteBinaryFile(Path.Combine(profileDirectory, "Icons", "a.png"), new Byte[] { 1, 2, 3 });

            var zipFilePath = Path.Combine(directory, "profile.zip");
            Assert.True(ZipHelpers.ZipDirectory(zipFilePath, profileDirectory, true));
            Assert.Equal("{\"name\":\"A\"}", ZipHelpers.ExtractTextFile(zipFilePath, "profile/info.json"));
            Assert.True(ZipHelpers.ExtractToDirectory(zipFilePath, Path.Combine(directory, "out")));
            Assert.Equal(new Byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(directory, "out", "profile", "Icons", "a.png")));

            var evilFilePath = Path.Combine(directory, "evil.zip");
            using (var archive = ZipFile.Open(evilFilePath, ZipArchiveMode.Create))
            {
                archive.CreateEntry("../escaped.txt");
            }

            Assert.False(ZipHelpers.ExtractToDirectory(evilFilePath, Path.Combine(directory, "evil")));
            Assert.False(File.Exists(Path.Combine(directory, "escaped.txt")));
        }
    }
}
