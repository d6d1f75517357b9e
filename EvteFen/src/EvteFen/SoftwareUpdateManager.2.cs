/*
 * Checks a cloud service for newer versions of the running application and of connected devices'
 * firmware, keeps the results in a cache keyed by package type, downloads and verifies firmware
 * packages, and flashes one device at a time over USB. Start sets a timer that runs
 * CheckForZalbevanUpdate, and the end of that first check sets a flag that lets firmware checks go
 * ahead. Device connection events then trigger per-device firmware checks, which are dropped while
 * an application update is pending. Fetches run on background tasks and share _updateInProgress,
 * which both prevents duplicate fetches and locks the cache. StartFirmwareUpdate reads only cached
 * info, claims a single flashing slot, writes a per-update log and report, and releases everything
 * in a continuation on the updater's task.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;

    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan2Devices;

    public class SoftwareUpdateManager : EvteFenManagerBase
    {
        /// <summary>
        /// Raised on a background thread from the continuation of the periodic check when the cache
        /// shows a newer application version for the installed package type.
        /// </summary>
        public event EventHandler<SoftwareUpdateAvailableEventArgs> ZalbevanUpdateAvailable;
        /// <summary>
        /// Raised once per checked device, after the firmware package has been fetched, downloaded
        /// and verified, when its version is newer than the device's current or overridden version.
        /// </summary>
        public event EventHandler<SoftwareUpdateAvailableEventArgs> FirmwareUpdateAvailable;

        /// <summary>
        /// Maps a package type to the last fetched update info. A null value records a failed or
        /// incomplete fetch, and TryGetSoftwareUpdateInfo treats it as absent. It is read and
        /// written only under a lock on _updateInProgress.
        /// </summary>
        private readonly DictionaryNoCase<SoftwareUpdateInfo> _updateInfoCache = new DictionaryNoCase<SoftwareUpdateInfo>();
        /// <summary>
        /// Package types with a fetch currently running. The list also serves as the lock object
        /// for itself and for _updateInfoCache.
        /// </summary>
        private readonly List<String> _updateInProgress = new List<String>();

        /// <summary>
        /// Set after the first application check's fetch finishes, whether or not it succeeded.
        /// Stop does not clear it.
        /// </summary>
        private Boolean _zalbevanUpdateCheckCompleted;
        private Timer _checkForZalbevanUpdateTimer;

        /// <summary>
        /// Guarded by _flashingLock. It is true from the claim in StartFirmwareUpdate until the
        /// update's continuation or StartFirmwareUpdate's catch block clears it.
        /// </summary>
        private Boolean _flashingInProgress;
        private readonly Object _flashingLock = new Object();
        /// <summary>
        /// The updater of the running flash. Its events are subscribed only while that update runs.
        /// </summary>
        private Zalbevan2DeviceFirmwareUpdater _flashingWorker;

        private string _firmwareUpdateLogFile;
        /// <summary>
        /// Set to null whenever it is closed, so the null-conditional writes in the log handler and
        /// the continuation do nothing afterwards.
        /// </summary>
        private SafeTextWriter _firmwareUpdateLogFileWriter;

        /// <summary>
        /// One report object is reused across updates. StartFirmwareUpdate calls Reset on it before
        /// filling it for a new update.
        /// </summary>
        private readonly FirmwareUpdateReport _firmwareUpdateReport = new FirmwareUpdateReport();

        public SoftwareUpdateManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
        }

        /// <summary>
        /// Calls Stop first, so a repeated Start replaces the timer and does not add a second
        /// DeviceConnected handler. A due time of zero runs the first application check right away
        /// on a thread-pool thread, and it repeats every 203 hours.
        /// </summary>
        public void Start()
        {
            this.Stop();

            Tracer.Trace("Software update manager started");

            // Check for Zalbevan updates periodically
            this._checkForZalbevanUpdateTimer = new Timer(state => { this.CheckForZalbevanUpdate(); }, null, TimeSpan.Zero, TimeSpan.FromHours(203));

            // Check for device firmware updates when device is connected
            this.EvteFen.EvteFen2.DeviceManager.DeviceConnected += this.OnDeviceConnected;
        }

        /// <summary>
        /// Start calls this before anything is set up, so the timer can still be null here.
        /// </summary>
        public void Stop()
        {
            this.EvteFen.EvteFen2.DeviceManager.DeviceConnected -= this.OnDeviceConnected;

            if (this._checkForZalbevanUpdateTimer != null)
            {
                // A period and due time of -1 disable further callbacks before disposal. A
                // callback that is already running still finishes.
                this._checkForZalbevanUpdateTimer.Change(-1, -1);
                this._checkForZalbevanUpdateTimer.Dispose();
                this._checkForZalbevanUpdateTimer = null;
            }
        }

        #region Zalbevan software updates

        /// <summary>
        /// Reads only the cache and never fetches. It returns null when the installed package type
        /// or version is unknown, when nothing is cached, or when the cached version is not newer.
        /// </summary>
        public SoftwareUpdateInfo GetZalbevanUpdateInfo()
        {
            if (!this.TryGetInstalledZalbevanInfo(out var packageType, out String version) || !this.TryGetZalbevanUpdateInfo(packageType, version, out SoftwareUpdateInfo updateInfo))
            {
                return null;
            }

            return updateInfo;
        }

        /// <summary>
        /// Builds a map from each connected device's MCU ID string to its available update, using
        /// cached data only. Devices with no newer cached firmware are left out. If two devices
        /// share an ID string, the later one overwrites the earlier.
        /// </summary>
        public Dictionary<String, SoftwareUpdateInfo> GetFirmwareUpdateInfo()
        {
            var result = new Dictionary<String, SoftwareUpdateInfo>();
            var devices = this.EvteFen.EvteFen2.DeviceManager.GetDevices();

            for (var i = 0; i < devices.Length; i++)
            {
                var device = devices[i];
                var updateInfo = this.GetFirmwareUpdateInfo(device, false);
                if (updateInfo == null)
                {
                    continue;
                }

                result[device.McuIdString] = updateInfo;
            }

            return result;
        }

        /// <summary>
        /// With forForcedUpdate set, the cached info is returned without calling IsUpdateAvailable.
        /// Otherwise it must report a version newer than the device's current or overridden
        /// version. A package type that was never fetched, or whose fetch failed, gives null either
        /// way.
        /// </summary>
        public SoftwareUpdateInfo GetFirmwareUpdateInfo(Zalbevan2Device device, Boolean forForcedUpdate)
        {
            var packageType = this.GetFirmwarePackageType(device);
            var currentVersion = this.GetFirmwareVersion(device);

            if (forForcedUpdate)
            {
                if (this.TryGetSoftwareUpdateInfo(packageType, out var updateInfo))
                {
                    return updateInfo;
                }
            }
            else
            {
                // Check if update exists
                if (this.TryGetSoftwareUpdateInfo(packageType, out var updateInfo) && updateInfo.IsUpdateAvailable(currentVersion))
                {
                    return updateInfo;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false both for a key that was never fetched and for one whose last fetch stored
        /// null. The lock is needed because GetSoftwareUpdateAsync writes the cache from background
        /// tasks under the same lock.
        /// </summary>
        private Boolean TryGetSoftwareUpdateInfo(String key, out SoftwareUpdateInfo updateInfo)
        {
            // Local cache
            lock (this._updateInProgress)
            {
                if (this._updateInfoCache.TryGetValue(key, out updateInfo))
                {
                    return updateInfo != null;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the cached info, or null under the same conditions in which
        /// TryGetSoftwareUpdateInfo returns false.
        /// </summary>
        private SoftwareUpdateInfo GetSoftwareUpdateInfo(String key)
        {
            if (!this.TryGetSoftwareUpdateInfo(key, out var updateInfo))
            {
                return null;
            }

            return updateInfo;
        }

        /// <summary>
        /// Runs on the timer thread. If the installed info is unknown, it returns before fetching.
        /// The fetch passes isFirmware as false, so only update info is retrieved and no package is
        /// downloaded. When no newer application version is cached, the continuation moves on to
        /// firmware checks for every connected device. Otherwise it raises ZalbevanUpdateAvailable
        /// and skips them.
        /// </summary>
        private void CheckForZalbevanUpdate()
        {
            if (!this.TryGetInstalledZalbevanInfo(out var packageType, out var version))
            {
                return;
            }

            this.GetSoftwareUpdateAsync(packageType, false).ContinueWith(task =>
            {
                // This is set even when the fetch failed, and it is set before the lookup, so
                // firmware checks on later device connections go ahead. If
                // TryGetInstalledZalbevanInfo fails, the flag is never set and firmware checks
                // never run.
                this._zalbevanUpdateCheckCompleted = true;
                if (!this.TryGetZalbevanUpdateInfo(packageType, version, out var updateInfo))
                {
                    this.CheckForFirmwareUpdates();
                    return;
                }

                // Copies the handler into a local first, so an unsubscribe between the null check
                // and the call cannot cause a null invocation.
                var handler = this.ZalbevanUpdateAvailable;
                if (handler == null)
                {
                    return;
                }

                handler(this, new SoftwareUpdateAvailableEventArgs(updateInfo));
            });
        }

        /// <summary>
        /// Looks only in the cache, so a fetch for packageType must have completed first to get a
        /// positive result. The Trace calls record each outcome.
        /// </summary>
        private Boolean TryGetZalbevanUpdateInfo(String packageType, String version, out SoftwareUpdateInfo updateInfo)
        {
            Tracer.Trace($"Software update cache: checking [{packageType}; {version}]");

            // Local cache
            if (this.TryGetSoftwareUpdateInfo(packageType, out updateInfo) && updateInfo.IsUpdateAvailable(version))
            {
                Tracer.Trace($"Software update cache: [{packageType}; {version} -> {updateInfo.Version}]");
                return true;
            }

            Tracer.Trace($"Software update cache: missing data [{packageType}; {version}]");
            return false;
        }

        /// <summary>
        /// Both outputs must be non-empty for a true result. A missing package type or version
        /// fails with the same warning.
        /// </summary>
        private Boolean TryGetInstalledZalbevanInfo(out string packageType, out String version)
        {
            packageType = this.GetZalbevanPackageType();

            // Version in the settings file takes precedence
            version = this.GetZalbevanVersion();
            Tracer.Trace($"Software update cache: '{packageType}' '{version}'");

            if (String.IsNullOrEmpty(packageType) || String.IsNullOrEmpty(version))
            {
                Tracer.Warning("Software update cache: undefined running application package type");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the "UpdateVersion" entry in the "Service" section with a null default. A missing
        /// or empty entry falls back to the application's real version.
        /// </summary>
        private String GetZalbevanVersion()
        {
            var overridingVersion = ZalbevanSettings.Instance.Get("Service", (String)null, "UpdateVersion");
            if (String.IsNullOrEmpty(overridingVersion))
            {
                return Helpers.GetZalbevanApplicationVersion();
            }

            Tracer.Warning($"Running version overridden with '{overridingVersion}' from settings file");
            return overridingVersion;
        }

        private String GetZalbevanPackageType()
        {
            // For example, this gives "zalbevanapp-win64-3-pkg" when ZalbevanSoftwareType casts to
            // 3.
            return $"zalbevanapp-{(Helpers.IsWindows() ? "win64" : "mac")}-{(Int32)Helpers.ZalbevanSoftwareType}-pkg";
        }

        #endregion

        #region Device firmware updates

        /// <summary>
        /// The device is looked up again by ID, and it may already be gone. A null result is
        /// ignored.
        /// </summary>
        private void OnDeviceConnected(Object sender, DeviceEventArgs e)
        {
            var device = this.EvteFen.EvteFen2.DeviceManager.GetDevice(e.DeviceId);
            if (device != null)
            {
                this.CheckForFirmwareUpdate(device);
            }
        }

        /// <summary>
        /// Called only from the application check's continuation, once no application update is
        /// cached. It covers devices that connected while firmware checks were postponed.
        /// </summary>
        private void CheckForFirmwareUpdates()
        {
            var devices = this.EvteFen.EvteFen2.DeviceManager.GetDevices();
            for (Int32 i = 0; i < devices.Length; i++)
            {
                var device = devices[i];
                this.CheckForFirmwareUpdate(device);
            }
        }

        private void CheckForFirmwareUpdate(Zalbevan2Device device)
        {
            // Check for the main software update first
            // Firmware update can be run before the main application update information is fetched
            // -> When the main application update is available, the device firmware update does not matter
            if (!this._zalbevanUpdateCheckCompleted)
            {
                Tracer.Trace("Device firmware update check postponed until the software update check is completed");
                return;
            }

            // When an application update is cached, the device check is dropped rather than
            // queued. A later connection of the device, or a later timer cycle that finds no
            // application update, checks again.
            if (this.GetZalbevanUpdateInfo() != null)
            {
                Tracer.Warning("Checking for Zalbevan software update before device firmware update");
                return;
            }

            var packageType = this.GetFirmwarePackageType(device);
            // This is the device's own firmware version unless the settings override replaces it.
            var requiredVersion = this.GetFirmwareVersion(device);
            Tracer.Trace($"Checking for firmware update [{packageType}; {device.Type}; {requiredVersion}]");

            // With isFirmware true, the package is downloaded and verified before this
            // continuation runs, and a failed download leaves null in the cache, so no event is
            // raised. If another fetch of the same package type is already running, this task
            // returns at once. The continuation may then find the earlier result or nothing at
            // all.
            this.GetSoftwareUpdateAsync(packageType, true).ContinueWith(task =>
            {
                var handler = this.FirmwareUpdateAvailable;
                if (handler == null)
                {
                    return;
                }

                if (!this.TryGetSoftwareUpdateInfo(packageType, out SoftwareUpdateInfo updateInfo))
                {
                    return;
                }
                
                if (!updateInfo.IsUpdateAvailable(requiredVersion))
                {
                    return;
                }

                handler(this, new SoftwareUpdateAvailableEventArgs(updateInfo));
            });
        }

        /// <summary>
        /// Uses the same settings key as GetZalbevanVersion, so one override replaces both the
        /// application version and every device's firmware version in the update comparisons.
        /// </summary>
        private String GetFirmwareVersion(Zalbevan2Device device)
        {
            var overridingVersion = ZalbevanSettings.Instance.Get("Service", (String)null, "UpdateVersion");
            if (String.IsNullOrEmpty(overridingVersion))
            {
                return device.FirmwareVersionString;
            }

            Tracer.Warning($"Required device version overridden with '{overridingVersion}' from settings file");
            return overridingVersion;
        }

        /// <summary>
        /// For example, an update ID of "abc" and a software type that casts to 2 give "abc-2-pkg".
        /// </summary>
        private String GetFirmwarePackageType(Zalbevan2Device device)
        {
            var updateProductName = device.GetFirmwareUpdateId();
            return $"{updateProductName}-{(Int32)Helpers.ZalbevanSoftwareType}-pkg";
        }

        /// <summary>
        /// Returns a task for the fetch. Only the task that adds packageType to _updateInProgress
        /// writes the cache and removes the entry again. A second caller for the same package type
        /// ends right away without touching the cache. Every failure path leaves null as the cached
        /// value.
        /// </summary>
        private Task GetSoftwareUpdateAsync(String packageType, Boolean isFirmware)
        {
            Tracer.Trace($"Getting software update for {packageType}; download package: {isFirmware}");

            return Helpers.StartNewTask(() =>
            {
                SoftwareUpdateInfo updateInfo = null;
                var isFetching = false;
                try
                {
                    lock (this._updateInProgress)
                    {
                        if (this._updateInProgress.Contains(packageType))
                        {
                            Tracer.Trace($"Another thread is fetching software update for {packageType}. Terminating thread.");
                            return;
                        }
                        this._updateInProgress.Add(packageType);
                        // Marks this task as the owner, so the finally block cleans up only a
                        // claim that this task made.
                        isFetching = true;
                    }

                    if (!this.TryGetSoftwareUpdateInfoOnline(packageType, out updateInfo))
                    {
                        updateInfo = null;
                        // The finally block still runs here and stores null for this package type.
                        return;
                    }

                    // We want a version that has actually been downloaded
                    if (isFirmware)
                    {
                        // For example, package type "abc-2-pkg" with version "1.4" gives the file
                        // "abc-2-pkg--1.4-pkg" in the firmware folder.
                        updateInfo.PackageFilePath = this.GetFilePath($"{packageType}--{updateInfo.Version}-pkg");

                        // Check if update package has already been downloaded
                        if (this.VerifyPackageSizeAndHash(updateInfo))
                        {
                            Tracer.Trace($"Software update for {packageType} is already downloaded: {updateInfo.Version}");
                        }
                        // Download package
                        else if (this.DownloadSoftwareUpdate(updateInfo.DownloadUrl, updateInfo.PackageFilePath) && this.VerifyPackageSizeAndHash(updateInfo))
                        {
                            Tracer.Trace($"Software update for {packageType} downloaded: {updateInfo.Version}");
                        }
                        else
                        {
                            // Firmware info goes into the cache only when a verified package file
                            // exists at PackageFilePath.
                            updateInfo = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, $"Failed to fetch software update for {packageType}");
                    updateInfo = null;
                }
                finally
                {
                    // Writes the result and frees the package type under one lock, so readers
                    // never see the claim released before the cache entry is updated.
                    if (isFetching)
                    {
                        lock (this._updateInProgress)
                        {
                            this._updateInfoCache[packageType] = updateInfo;
                            this._updateInProgress.Remove(packageType);
                        }
                    }
                }
            }, TaskCreationOptions.DenyChildAttach);
        }

        /// <summary>
        /// A null reply from the cloud service and any exception thrown by the call both give false
        /// with a null output.
        /// </summary>
        public Boolean TryGetSoftwareUpdateInfoOnline(String packageType, out SoftwareUpdateInfo softwareUpdateInfo)
        {
            try
            {
                Tracer.Trace($"Getting software update info from the cloud service for {packageType}");

                var timeElapsed = new TimeElapsed();
                softwareUpdateInfo = this.EvteFen.CloudManager.GetSoftwareUpdateInfo(packageType);

                Tracer.Trace($"     Software update info for {packageType}: {{{softwareUpdateInfo?.Version}}} in {timeElapsed}.");
                return softwareUpdateInfo != null;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $@"     Failed to get software update info for {packageType}");
                softwareUpdateInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Any exception from the download is logged and turned into false. WebClient.DownloadFile
        /// overwrites an existing file at targetPath.
        /// </summary>
        private Boolean DownloadSoftwareUpdate(String sourceUrl, String targetPath)
        {
            try
            {
                Tracer.Trace($"Downloading software update from {sourceUrl} into {targetPath}");
                var timeElapsed = new TimeElapsed();

                using (var wc = new WebClient())
                {
                    wc.DownloadFile(sourceUrl, targetPath);
                }

                Tracer.Trace($"     Downloaded software update from {sourceUrl} in {timeElapsed}");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Failed to download software update from {sourceUrl}");
                return false;
            }
        }

        /// <summary>
        /// Checks run in order: the file exists; its size matches PackageSize, but only when
        /// PackageSize is positive; an expected hash is present; the hash is 32 bytes long; and the
        /// file's SHA-256 hash matches it. The file is deleted only on a size or content mismatch.
        /// A missing or wrong-length expected hash returns false and keeps the file.
        /// </summary>
        private Boolean VerifyPackageSizeAndHash(SoftwareUpdateInfo updateInfo)
        {
            var fileInfo = new FileInfo(updateInfo.PackageFilePath);
            if (!fileInfo.Exists)
            {
                Tracer.Warning("Software update package does not exist");
                return false;
            }

            if (updateInfo.PackageSize > 0 && fileInfo.Length != updateInfo.PackageSize)
            {
                Tracer.Warning($"Software update package size does not match: file {fileInfo.Length:N0}; update info {updateInfo.PackageSize:N0}");
                IoHelpers.DeleteFile(updateInfo.PackageFilePath);
                return false;
            }

            // Verify the file hash
            var hashAlgorithm = new SHA256Managed();
            // HashSize is in bits, so 256 / 8 gives 32 bytes for SHA-256.
            var hashSize = hashAlgorithm.HashSize / 8;

            if (updateInfo.PackageHash == null)
            {
                Tracer.Warning("Software update package hash is missing");
                return false;
            }

            if (updateInfo.PackageHash.Length != hashSize)
            {
                Tracer.Warning($"Undefined hash algorithm. Got {updateInfo.PackageHash.Length} bytes instead of expected {hashSize}");
                return false;
            }

            var fileHash = this.CalculateFileHash(updateInfo.PackageFilePath, hashAlgorithm);
            // A null hash means the file could not be read. It is handled like a mismatch, and the
            // file is deleted.
            if (fileHash == null || !fileHash.IsEqualTo(updateInfo.PackageHash))
            {
                Tracer.Warning($"File hash mismatch");
                IoHelpers.DeleteFile(updateInfo.PackageFilePath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Feeds the file through the algorithm in chunks of the buffer's length. A 100-byte file
        /// is read as 54 bytes and then 46 bytes, and the next read returns 0 and ends the loop.
        /// TransformFinalBlock with zero bytes completes the computation, after which Hash holds
        /// the result. Read errors are logged and give null.
        /// </summary>
        private byte[] CalculateFileHash(String filePath, HashAlgorithm hashAlgorithm)
        {
            try
            {
                var buffer = new Byte[0x36];
                using (var fs = File.Open(filePath, FileMode.Open, FileAccess.Read))
                {
                    while (true)
                    {
                        var bytesRead = fs.Read(buffer, 0, buffer.Length);
                        if (bytesRead == 0)
                        {
                            break;
                        }

                        hashAlgorithm.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                    }

                    hashAlgorithm.TransformFinalBlock(buffer, 0, 0);
                    return hashAlgorithm.Hash;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed to read software update file");
            }

            return null;
        }

        /// <summary>
        /// Creates the firmware folder under the data directory if needed, so DownloadFile can
        /// write into it.
        /// </summary>
        private String GetFilePath(String fileName)
        {
            var dataDirectory = Path.Combine(Helpers.GetZalbevanDataDirectory(), "firmware");
            IoHelpers.EnsureDirectoryExists(dataDirectory);
            return Path.Combine(dataDirectory, fileName);
        }

        public event EventHandler<SoftwareUpdateProgressEventArgs> FirmwareUpdateProgress;

        public event EventHandler<SoftwareUpdateCompletedEventArgs> FirmwareUpdateCompleted;

        /// <summary>
        /// Returns true once flashing has been started; the outcome then arrives through
        /// FirmwareUpdateProgress, FirmwareUpdateCompleted and the continuation below. It returns
        /// false if the device is not found, is not on USB, has no cached update info, has no valid
        /// flash image or MCU ID, or if another flash holds the slot.
        /// </summary>
        public bool StartFirmwareUpdate(string deviceMcuIdString)
        {
            var flashingClaimed = false;
            try
            {
                Tracer.Trace($"Starting the firmware update for {deviceMcuIdString}");

                var deviceManager = this.EvteFen.EvteFen2.DeviceManager;
                var device = deviceManager.GetDeviceByMcuId(deviceMcuIdString);
                if (device == null)
                {
                    return false;
                }

                if (!device.IsUsbConnection)
                {
                    Tracer.Error("Flashing is supported only over USB");
                    return false;
                }

                var packageType = this.GetFirmwarePackageType(device);

                // The cache must be up-to-date at this point - The UI should contain the info on the software update
                if (!this.TryGetSoftwareUpdateInfo(packageType, out SoftwareUpdateInfo softwareUpdateInfo))
                {
                    Tracer.Error("The software update must be explored before starting the firmware update");
                    return false;
                }

                // This telemetry is sent before the image is read and the flashing slot is
                // claimed.
                ServiceTelemetrySender.FirmwareUpdateStarted(device, softwareUpdateInfo.Version);

                var deviceType = device.Type;

                Tracer.Trace($"Starting firmware update {packageType}\t{device.Type}@{device.FirmwareVersionString} -> {softwareUpdateInfo.Version}");

                // Verifies the package again and reads it into memory. Any failure returns false
                // before the slot is claimed.
                var flashImage = this.GetFlashImage(softwareUpdateInfo);
                if (flashImage == null)
                {
                    return false;
                }

                var deviceMcuId = device.McuId;
                var deviceId = device.DeviceId;

                if (deviceMcuId == null)
                {
                    Tracer.Error("Undefined device MCU ID");
                    return false;
                }

                // Only one flash can run across all devices. flashingClaimed lets the catch block
                // release the slot only when this call took it.
                lock (this._flashingLock)
                {
                    if (this._flashingInProgress)
                    {
                        Tracer.Error($"Unable to start the firmware update: Another device update is already in progress.");
                        return false;
                    }

                    this._flashingInProgress = true;
                    flashingClaimed = true;
                }

                // Report
                this._firmwareUpdateReport.Reset();
                this._firmwareUpdateReport.ApplySoftwareUpdateInfo(softwareUpdateInfo);
                this._firmwareUpdateReport.ApplyDeviceInfo(device);

                // Logging
                this._firmwareUpdateLogFile = Path.Combine(Tracer.GetLogFileDirectory(), "UpdateLogs", Tracer.GetDateTime() + ".log");
                this._firmwareUpdateLogFileWriter = new SafeTextWriter(this._firmwareUpdateLogFile, true);
                this._firmwareUpdateLogFileWriter.WriteLine($"{device.Type}\t{device.SubType}\t{device.FirmwareVersionString}\t{deviceId}");
                this._firmwareUpdateLogFileWriter.WriteLine($"HW {ScarifTelemetry.Instance.GetSerialNumberHash(device.SerialNumber)}\t{ScarifTelemetry.Instance.GetMcuIdString(device)}\tPersonalDataConsent={ScarifTelemetry.Instance.PersonalDataConsent}");
                Tracer.Trace($"Starting the firmware update for {device.SerialNumberString}\t{device.McuIdString}");
                this._firmwareUpdateLogFileWriter.WriteLine($"FW_PACKAGE\t{softwareUpdateInfo.PackageType}\t{softwareUpdateInfo.Version}");
                this._firmwareUpdateLogFileWriter.WriteLine($"FW_FILE\t{softwareUpdateInfo.PackageSize:N0}\t{softwareUpdateInfo.PackageHash.ToHexString("")}\t{softwareUpdateInfo.DownloadUrl}");

                this._firmwareUpdateLogFileWriter.WriteLine($"FW_IMAGE\t{flashImage.Length:N0} bytes");
                this._firmwareUpdateLogFileWriter.WriteLine();

                // FlashingFinished is called later from OnFirmwareAlmostUpdateCompleted and again
                // in the continuation, so it can run twice for one update.
                this.EvteFen.EvteFen2.DeviceManager.FlashingStarted(deviceMcuId);

                this._flashingWorker = new Zalbevan2DeviceFirmwareUpdater(this.EvteFen.EvteFen2.DeviceManager);
                this._flashingWorker.Log += this.OnFirmwareUpdateLog;
                this._flashingWorker.Progress += this.OnFirmwareUpdateProgress;
                this._flashingWorker.AlmostCompleted += this.OnFirmwareAlmostUpdateCompleted;
                this._flashingWorker.Completed += this.OnFirmwareUpdateCompleted;
                // The continuation runs whatever the outcome. A faulted or canceled worker task
                // counts as a failed update, and the cleanup below still runs.
                this._flashingWorker.StartUpdateAsync(deviceMcuId, flashImage).ContinueWith(task =>
                {
                    // Result is read only when the task ran to completion, so a faulted or
                    // canceled task is never asked for a result that would throw.
                    var success = task.Status == TaskStatus.RanToCompletion && task.Result;

                    this._firmwareUpdateLogFileWriter?.WriteLine();
                    this._firmwareUpdateLogFileWriter?.WriteLine($"Update succeeded: {success}");

                    this._firmwareUpdateLogFileWriter?.Close();
                    this._firmwareUpdateLogFileWriter = null;

                    // Log application
                    var log = IoHelpers.ReadTextFile(this._firmwareUpdateLogFile);
                    this._firmwareUpdateReport?.ApplyLog(log);

                    this._firmwareUpdateReport?.Save(this._firmwareUpdateLogFile.Replace(".log", ".xml"));

                    // ToData includes the result that OnFirmwareUpdateCompleted stored in the
                    // report, which supplies the duration and error details for telemetry.
                    var updateData = this._firmwareUpdateReport.ToData();
                    if (success)
                    {
                        ServiceTelemetrySender.FirmwareUpdateSuccess(device, deviceType, softwareUpdateInfo.Version, log, updateData.UpdateDuration);
                    }
                    else
                    {
                        ServiceTelemetrySender.FirmwareUpdateError(device, deviceType, softwareUpdateInfo.Version, log, updateData.UpdateDuration, updateData.ErrorNumber, updateData.ErrorMessage);
                    }

                    // The handlers are detached before the worker is dropped, so a later update's
                    // worker is the only one writing to the shared log writer and report.
                    this._flashingWorker.Log -= this.OnFirmwareUpdateLog;
                    this._flashingWorker.Progress -= this.OnFirmwareUpdateProgress;
                    this._flashingWorker.AlmostCompleted -= this.OnFirmwareAlmostUpdateCompleted;
                    this._flashingWorker.Completed -= this.OnFirmwareUpdateCompleted;
                    this._flashingWorker = null;

                    // The slot is freed only after the log, report and telemetry work is done, so
                    // a new update cannot reset the shared report or replace the log writer while
                    // they are still in use.
                    lock (this._flashingLock)
                    {
                        this._flashingInProgress = false;
                    }

                    this.EvteFen.EvteFen2.DeviceManager.FlashingFinished();
                });
                
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed to start firmware update");

                // The writer and slot are released only when this call claimed the slot.
                // FlashingFinished runs even if FlashingStarted was never reached.
                if (flashingClaimed)
                {
                    this._firmwareUpdateLogFileWriter?.Close();
                    this._firmwareUpdateLogFileWriter = null;

                    lock (this._flashingLock)
                    {
                        this._flashingInProgress = false;
                    }
                }

                this.EvteFen.EvteFen2.DeviceManager.FlashingFinished();
            }

            return false;
        }

        /// <summary>
        /// Appends each message from the updater to the update log. Once the writer is closed and
        /// set to null, this does nothing.
        /// </summary>
        private void OnFirmwareUpdateLog(Object sender, FirmwareUpdaterLogEventArgs args)
        {
            this._firmwareUpdateLogFileWriter?.WriteLine(args.Message);
        }

        /// <summary>
        /// Re-raises the event with a copied argument object on a thread-pool task, so a slow
        /// subscriber does not hold up the updater's flashing thread.
        /// </summary>
        private void OnFirmwareUpdateProgress(Object sender, SoftwareUpdateProgressEventArgs args)
        {
            var handler = this.FirmwareUpdateProgress;
            if (handler != null)
            {
                var eventArgs = new SoftwareUpdateProgressEventArgs(args.PercentCompleted, args.StatusMessage);
                Task.Run(() => handler(this, eventArgs));
            }
        }

        /// <summary>
        /// Informs the device manager that flashing is over before the updater's task completes and
        /// the continuation runs.
        /// </summary>
        private void OnFirmwareAlmostUpdateCompleted(Object sender, EventArgs args)
        {
            this.EvteFen.EvteFen2.DeviceManager.FlashingFinished();
        }

        /// <summary>
        /// Stores the error number, message and duration in the report, and then re-raises the
        /// event on a thread-pool task with copied arguments.
        /// </summary>
        private void OnFirmwareUpdateCompleted(Object sender, SoftwareUpdateCompletedEventArgs args)
        {
            // Report
            this._firmwareUpdateReport?.ApplyUpdateResult(args.ErrorNumber, args.ErrorMessage, args.UpdateDuration);

            var handler = this.FirmwareUpdateCompleted;
            if (handler != null)
            {
                var eventArgs = new SoftwareUpdateCompletedEventArgs(args.ErrorNumber, args.ErrorMessage, args.UpdateDuration);
                Task.Run(() => handler(this, eventArgs));
            }
        }

        /// <summary>
        /// Verifies the package file again, since it may have changed or been deleted after the
        /// fetch. It then reads the file and checks its length once more. It returns null on any
        /// failure, and a verification failure may also delete the file.
        /// </summary>
        private byte[] GetFlashImage(SoftwareUpdateInfo updateInfo)
        {
            if (!this.VerifyPackageSizeAndHash(updateInfo))
            {
                return null;
            }

            try
            {
                Tracer.Trace($"Reading flash image {updateInfo.PackageFilePath}: {updateInfo.PackageSize:N0}");
                var flashImage = File.ReadAllBytes(updateInfo.PackageFilePath);

                Tracer.Trace($"{flashImage.Length:N0}#BB");
                // Like the size check in VerifyPackageSizeAndHash, a PackageSize of zero or less
                // skips the comparison.
                if (updateInfo.PackageSize > 0 && updateInfo.PackageSize != flashImage.Length)
                {
                    Tracer.Warning("Image file size mismatch");
                    return null;
                }

                return flashImage;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed to read firmware image");
            }

            return null;
        }


        #endregion
    }
}
