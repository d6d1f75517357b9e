/*
 * Everything here runs on its own timer and keeps no state but the timer, so the schedule and the
 * backup directory are re-read from the settings at each check. A change of either takes effect at
 * the next hourly check without a restart. Stop ends the checks, and a later Start begins them
 * again.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Threading;

    /// <summary>How often the applications and their profiles are backed up.</summary>
    public enum ApplicationBackupSchedule
    {
        Never,
        Daily,
        Weekly,
        Monthly,
    }

    /// <summary>
    /// Backs up the applications and their profiles on the schedule the user chose: while the service
    /// runs it checks every hour whether the last backup is older than the schedule's period, and if
    /// so zips the applications directory into the backup directory. Schedule, directory and the time
    /// of the last backup are kept in the service's settings.
    /// </summary>
    public class SupportedApplicationBackup
    {
        private const String SettingsSection = "ApplicationBackup";

        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

        private readonly Object _lock = new Object();
        private Timer _timer;

        public ApplicationBackupSchedule Schedule
        {
            // The stored text is parsed ignoring case, so "weekly" gives Weekly. A missing or
            // unparseable value counts as Never.
            get => Enum.TryParse<ApplicationBackupSchedule>(ZalbevanSettings.Instance.Get(nameof(this.Schedule), ApplicationBackupSchedule.Never.ToString(), SettingsSection), true, out var schedule) ? schedule : ApplicationBackupSchedule.Never;
            set => ZalbevanSettings.Instance.Set(nameof(this.Schedule), value.ToString(), SettingsSection);
        }

        public String DirectoryPath
        {
            // When no directory is set, backups go to a Backups folder under the service's data
            // directory.
            get => ZalbevanSettings.Instance.Get(nameof(this.DirectoryPath), Path.Combine(Helpers.GetZalbevanDataDirectory(), "Backups"), SettingsSection);
            set => ZalbevanSettings.Instance.Set(nameof(this.DirectoryPath), value, SettingsSection);
        }

        public void Start()
        {
            lock (this._lock)
            {
                // The ??= keeps a second Start from making a second timer. The first check comes
                // one minute after Start, then one every CheckInterval.
                this._timer ??= new Timer(_ => this.BackupIfDue(), null, TimeSpan.FromMinutes(1), CheckInterval);
            }
        }

        public void Stop()
        {
            lock (this._lock)
            {
                this._timer?.Dispose();
                this._timer = null;
            }
        }

        private void BackupIfDue()
        {
            try
            {
                // Never, and any value outside the three periods, gives no period, so nothing is
                // backed up.
                var period = GetPeriod(this.Schedule);
                if (period == null)
                {
                    return;
                }

                // A missing setting reads as 0 ticks, the minimum DateTime, so the first due check
                // always backs up. For example, with Daily, a backup 23 hours old is skipped and
                // one 25 hours old is redone.
                var lastBackupTicks = ZalbevanSettings.Instance.Get("LastBackupTimeUtc", 0L, SettingsSection);
                if (DateTime.UtcNow - new DateTime(lastBackupTicks, DateTimeKind.Utc) < period.Value)
                {
                    return;
                }

                var applicationsDirectoryPath = SupportedApplicationHelpers.GetApplicationsDirectoryPath();
                if (!Directory.Exists(applicationsDirectoryPath))
                {
                    return;
                }

                Directory.CreateDirectory(this.DirectoryPath);
                // The file name uses local time, while the due check uses the UTC ticks from the
                // settings.
                var backupFilePath = Path.Combine(this.DirectoryPath, $"ApplicationsBackup-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
                // With the base directory left out, the zip's top level holds the device-type
                // folders, not the Applications folder itself.
                ZipFile.CreateFromDirectory(applicationsDirectoryPath, backupFilePath, CompressionLevel.Optimal, false);
                // The time is stored only after the zip was written, so a failed backup is tried
                // again at the next hourly check.
                ZalbevanSettings.Instance.Set("LastBackupTimeUtc", DateTime.UtcNow.Ticks, SettingsSection);
                Tracer.Trace($"SupportedApplicationBackup: applications backed up to '{backupFilePath}'");
            }
            catch (Exception ex)
            {
                // Catching here keeps an exception from escaping the thread-pool timer callback,
                // where it would end the process.
                Tracer.Warning(ex, "SupportedApplicationBackup: the backup failed");
            }
        }

        /// <summary>
        /// Monthly is a fixed 30 days, not a calendar month.
        /// </summary>
        private static TimeSpan? GetPeriod(ApplicationBackupSchedule schedule) => schedule switch
        {
            ApplicationBackupSchedule.Daily => TimeSpan.FromDays(1),
            ApplicationBackupSchedule.Weekly => TimeSpan.FromDays(7),
            ApplicationBackupSchedule.Monthly => TimeSpan.FromDays(30),
            _ => null,
        };
    }
}
