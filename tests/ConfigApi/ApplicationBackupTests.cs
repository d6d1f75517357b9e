namespace Zalbevan.Tests.ConfigApi
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    using Xunit;

    /// <summary>
    /// The scheduled backup of the applications and their profiles: the service checks the schedule
    /// a minute after it starts (then every hour), so the test starts a service of its own.
    /// </summary>
    [Collection("ConfigApi")]
    public sealed class ApplicationBackupTests
    {
        [Fact]
        public void DailyBackup_IsWrittenToTheChosenFolder_UnknownScheduleIsRefused()
        {
            using var service = new ConfigApiService();
            var profile = (String)service.Call("createNewApplicationProfile", new { deviceType = "ZalbevanCt", processOrBundleName = "cfgtest-backup.app", applicationDisplayName = "Backup", profileDisplayName = "Backed up" });
            var directory = Path.Combine(service.RootDirectory, "backups");

            Assert.Equal((Int32)ZalbevanErrorCodes.InvalidParameter, (Int32)service.Send("setApplicationBackupSettings", data: new { Schedule = "Hourly", DirectoryPath = directory })["ErrorCode"]);
            Assert.True((Boolean)service.Call("setApplicationBackupSettings", data: new { Schedule = "Daily", DirectoryPath = directory }));
            Assert.Equal("Daily", (String)service.Call("getServiceState")["ApplicationBackupSettings"]["Schedule"]);

            service.WaitUntil(() => Directory.Exists(directory) && Directory.GetFiles(directory, "*.zip").Length > 0, "a backup", 120);

            // The service may still be writing the archive: it is read once it opens whole.
            var archivePath = Directory.GetFiles(directory, "*.zip").Single();
            ZipArchive archive = null;
            service.WaitUntil(() =>
            {
                try
                {
                    archive = ZipFile.OpenRead(archivePath);
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException)
                {
                    return false;
                }
            }, "the whole backup archive", 120);

            using (archive)
            {
                Assert.Contains(archive.Entries, entry => entry.FullName.Replace('\\', '/').EndsWith($"cfgtest-backup.app/Profiles/{profile}/ProfileInfo.json", StringComparison.Ordinal));
            }
        }
    }
}
