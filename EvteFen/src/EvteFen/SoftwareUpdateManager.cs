/*
 * Checks a cloud service for newer application and device firmware packages, downloads and
 * verifies firmware packages, and flashes them onto USB-connected devices. Start runs a timer that
 * fetches the application's package info at once and then every 12 hours. Only when no application
 * update is pending does that check go on to fetch firmware info for every device, download the
 * packages and raise FirmwareUpdateAvailable; a newly connected device triggers the same
 * per-device check. Fetch results sit in a case-insensitive cache keyed by package type, and at
 * most one fetch per package type runs at a time. StartFirmwareUpdate reads the cached info,
 * checks the downloaded file again and hands its bytes to a firmware updater, then logs, saves a
 * JSON report and sends telemetry when the updater's task ends.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;

    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    /// <summary>
    /// Owns the periodic update check, the per-package-type info cache and the single firmware
    /// update that may run at a time. Its events are raised from task-pool threads, not from the
    /// caller's thread.
    /// </summary>
    public class SoftwareUpdateManager : EvteFenManagerBase
    {
        /// <summary>
        /// Starts false and is set to true only after the first application check's continuation
        /// runs; it is never reset here. Until then CheckForFirmwareUpdate ignores device
        /// connections.
        /// </summary>
        private bool _updateCheckTimerEnabled = false;
        /// <summary>
        /// Created by Start and disposed by Stop; null while stopped.
        /// </summary>
        private Timer _updateCheckTimer = null;

        /// <summary>
        /// True from the moment StartFirmwareUpdate claims the update until the updater's
        /// continuation, or the exception path, clears it. Read and written only under _updateLock.
        /// </summary>
        private bool _updateInProgress = false;
        /// <summary>
        /// Holds the running updater so it is reachable while flashing; the update continuation
        /// sets it back to null.
        /// </summary>
        private Zalbevan2DeviceFirmwareUpdater _updater = null;
        /// <summary>
        /// Path of the per-update log; the update continuation reads the finished log back from
        /// here and derives the .json report path from it.
        /// </summary>
        private String _firmwareUpdateLogFilePath = null;
        /// <summary>
        /// Open only during a firmware update; OnFirmwareUpdateLog writes to it with a null check,
        /// so log lines that arrive after it is closed are dropped.
        /// </summary>
        private SafeTextWriter _firmwareUpdateLogWriter = null;

        // Cache that keeps the update availability info for a specific package type.
        private readonly DictionaryNoCase<SoftwareUpdateInfo> _softwareUpdateInfo = new DictionaryNoCase<SoftwareUpdateInfo>();
        /// <summary>
        /// Package types that have a fetch in progress. The list object is also the lock for
        /// _softwareUpdateInfo, so both are read and changed only inside
        /// lock(_eventsExpectingResponse).
        /// </summary>
        private readonly List<String> _eventsExpectingResponse = new List<String>();  // Package type is the key in _softwareUpdateInfo
        /// <summary>
        /// Guards only _updateInProgress, so at most one firmware update runs at a time.
        /// </summary>
        private readonly Object _updateLock = new Object();
        /// <summary>
        /// Reused for every update: StartFirmwareUpdate resets it, OnFirmwareUpdateCompleted stores
        /// the result, and the continuation adds the log and saves it.
        /// </summary>
        private readonly FirmwareUpdateReport _updateReport = new FirmwareUpdateReport();

        /// <summary>
        /// Raised from a task continuation when the cached info for the application package reports
        /// a newer version than the installed (or overridden) one.
        /// </summary>
        public event EventHandler<SoftwareUpdateAvailableEventArgs> ZalbevanUpdateAvailable;

        /// <summary>
        /// Raised once per device whose cached firmware package is newer than the device's firmware
        /// version as read before the fetch.
        /// </summary>
        public event EventHandler<SoftwareUpdateAvailableEventArgs> FirmwareUpdateAvailable;

        public SoftwareUpdateManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
        }

        /// <summary>
        /// Can be called again without Stop; it tears down the previous timer and handler first, so
        /// neither is doubled.
        /// </summary>
        public void Start()
        {
            // Stop also removes the DeviceConnected handler, so the += below never leaves two
            // subscriptions.
            this.Stop();

            Tracer.Trace("SoftwareUpdateManager.Start()");

            // Make a quick check for service updates, and then check every 12 hour
            this._updateCheckTimer = new Timer(_ => this.CheckForZalbevanUpdate(), null, 0, 12 * 3600 * 1000);

            // Subscribe to device connection notifications
            this.EvteFen.EvteFen2.DeviceManager.DeviceConnected += this.OnDeviceConnected;
        }

        /// <summary>
        /// Removing a handler that was never added is a no-op for C# events, so Stop is harmless
        /// before Start or when called twice.
        /// </summary>
        public void Stop()
        {
            // Unsubscribe to device connection notifications
            this.EvteFen.EvteFen2.DeviceManager.DeviceConnected -= this.OnDeviceConnected;

            // Stop the update check timer
            if (this._updateCheckTimer != null)
            {
                // Timeout.Infinite for both due time and period stops further callbacks before the
                // timer is disposed; a callback already running can still finish.
                this._updateCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                this._updateCheckTimer.Dispose();
                this._updateCheckTimer = null;
            }
        }

        /// <summary>
        /// Reads only the cache and does no network work, so it returns null until a check for the
        /// application package has completed and cached a newer version.
        /// </summary>
        public SoftwareUpdateInfo GetZalbevanUpdateInfo()
        {
            return this.TryGetInstalledZalbevanInfo(out var packageType, out var zalbevanVersion) &&
                   this.TryGetZalbevanUpdateInfo(packageType, zalbevanVersion, out var softwareUpdateInfo)
                   ? softwareUpdateInfo
                   : null;
        }

        /// <summary>
        /// Builds the map from the cached firmware info of every current device, keyed by
        /// McuIdString; if two devices share an McuIdString, the later one in the array wins.
        /// </summary>
        public Dictionary<String, SoftwareUpdateInfo> GetFirmwareUpdateInfo()
        {
            // Left false, so only devices whose cached package is newer than their firmware appear
            // in the result.
            var forForcedUpdate = false;  // enable to always return update info
            var updateInfos = new Dictionary<String, SoftwareUpdateInfo>();

            var devices = this.EvteFen.EvteFen2.DeviceManager.GetDevices();
            for (var i = 0; i < devices.Length; i++)
            {
                var device = devices[i];
                var updateInfo = this.GetFirmwareUpdateInfo(device, forForcedUpdate);
                if (updateInfo == null)
                {
                    continue;
                }

                // Devices whose package type has no cached info, or whose cached version is not
                // newer, were skipped above and are absent from the map.
                updateInfos[device.McuIdString] = updateInfo;
            }

            return updateInfos;
        }

        // NOTE: this function is expected to return NULL when no update is available!
        public SoftwareUpdateInfo GetFirmwareUpdateInfo(Zalbevan2Device device, Boolean forForcedUpdate)
        {
            // An "is var" pattern always matches, even on null, so the first two clauses only bind
            // values. The result depends on a non-null cache entry and, unless forForcedUpdate is
            // set, on IsUpdateAvailable for the current version.
            if (this.GetFirmwarePackageType(device) is var packageType &&
                this.GetFirmwareVersion(device) is var currentVersion &&
                this.TryGetSoftwareUpdateInfo(packageType, out var softwareUpdateInfo) &&
                (forForcedUpdate || softwareUpdateInfo.IsUpdateAvailable(currentVersion)))
            {
                return softwareUpdateInfo;
            }

            return null;
        }

        // Returns TRUE only if a non-null value is cached for the package type. On return, softwareUpdateInfo contains the cached value or null
        // Note that publicly, only SoftwareUpdateInfo can be null. When getting it, that means "there is no update for this package"
        private bool TryGetSoftwareUpdateInfo(String packageType, out SoftwareUpdateInfo softwareUpdateInfo)
        {
            // Runs under the same lock that GetSoftwareUpdateAsync uses when it writes the cache,
            // so a reader sees either the old or the new entry, never a half-written one.
            lock (this._eventsExpectingResponse)  // Access to this._softwareUpdateInfo is serialized using the lock on _eventsExpectingResponse
            {
                // A cached null means the last fetch found no usable update, and it reports false
                // just like a missing key.
                return this._softwareUpdateInfo.TryGetValue(packageType, out softwareUpdateInfo) && softwareUpdateInfo != null;
            }
        }

        /// <summary>
        /// Folds the false case into null for callers that only need the value.
        /// </summary>
        private SoftwareUpdateInfo GetSoftwareUpdateInfo(String packageType)
        {
            return this.TryGetSoftwareUpdateInfo(packageType, out var softwareUpdateInfo) ? softwareUpdateInfo : null;
        }

        /// <summary>
        /// Timer callback: fetches the application package info without downloading anything, then
        /// decides in the continuation whether firmware checks may run.
        /// </summary>
        private void CheckForZalbevanUpdate()
        {
            // If the package type or version cannot be determined, nothing is fetched and
            // _updateCheckTimerEnabled stays as it was.
            if (this.TryGetInstalledZalbevanInfo(out var packageType, out var zalbevanVersion))
            {
                // Check for a software update (before doing a firmware check)
                this.GetSoftwareUpdateAsync(packageType, false).ContinueWith(_ =>
                {
                    // Enabled before the application result is checked, so even when an
                    // application update is found, later device connections reach
                    // CheckForFirmwareUpdate, whose own GetZalbevanUpdateInfo call then defers
                    // them.
                    this._updateCheckTimerEnabled = true;
                    if (this.TryGetZalbevanUpdateInfo(packageType, zalbevanVersion, out var softwareUpdateInfo))
                    {
                        this.ZalbevanUpdateAvailable?.Invoke(this, new SoftwareUpdateAvailableEventArgs(softwareUpdateInfo));
                        return;  // Do not check for firmware if Zalbevan software is not up to date
                    }

                    // Reached only when the cached application info is missing or not newer; it
                    // then checks every connected device.
                    this.CheckForFirmwareUpdates();
                });
            }
        }

        /// <summary>
        /// True only when the cache holds non-null info for packageType and IsUpdateAvailable
        /// reports it newer than zalbevanVersion; the version comparison itself lives in
        /// SoftwareUpdateInfo.
        /// </summary>
        private bool TryGetZalbevanUpdateInfo(String packageType, String zalbevanVersion, out SoftwareUpdateInfo softwareUpdateInfo)
        {
            Tracer.Trace($"TryGetZalbevanUpdateInfo( {packageType} ) Current Version: {zalbevanVersion}");

            if (this.TryGetSoftwareUpdateInfo(packageType, out softwareUpdateInfo) &&
                softwareUpdateInfo.IsUpdateAvailable(zalbevanVersion))
            {
                Tracer.Trace($"Zalbevan2Service: There is a Zalbevan software update available for {packageType} v{zalbevanVersion}; v{softwareUpdateInfo.Version}");
                return true;
            }

            Tracer.Trace($"TryGetZalbevanUpdateInfo: There is no Zalbevan software update available for {packageType} v{zalbevanVersion}");
            return false;
        }

        /// <summary>
        /// Both out values are always assigned, even on failure, so callers may log them; success
        /// needs both to be non-empty.
        /// </summary>
        private bool TryGetInstalledZalbevanInfo(out String packageType, out String versionString)
        {
            packageType = this.GetZalbevanPackageType();
            versionString = this.GetZalbevanVersion();
            Tracer.Trace($"Zalbevan2Service: EvteFen: Current Zalbevan2 {packageType} software version: {versionString}");

            if (!String.IsNullOrEmpty(packageType) && !String.IsNullOrEmpty(versionString))
            {
                return true;
            }

            Tracer.Warning("Zalbevan2Service: Unable to locate package type and version");
            return false;
        }

        /// <summary>
        /// Used both when reporting an application update and when deciding whether firmware checks
        /// must wait.
        /// </summary>
        private String GetZalbevanVersion()
        {
            // A non-empty setting Updates/EvteFenVersion replaces the installed version in every
            // comparison.
            var overrideVersion = ZalbevanSettings.Instance.Get("Updates", (String)null, "EvteFenVersion");
            // A null or empty setting falls back to the version reported by Helpers.
            if (String.IsNullOrEmpty(overrideVersion))
            {
                // Return the default version string
                return Helpers.GetZalbevanApplicationVersion();
            }

            Tracer.Warning($"Zalbevan2Service: Overriding Zalbevan2 software version: {overrideVersion}");
            return overrideVersion;
        }

        /// <summary>
        /// Produces "win-N" or "mac-N", where N is the integer value of ZalbevanSoftwareType; with
        /// a value of 3 on Windows this is "win-3". Any platform other than Windows yields the
        /// "mac" prefix.
        /// </summary>
        private String GetZalbevanPackageType()
        {
            return $"{(Helpers.IsWindows() ? "win" : "mac")}-{(Int32)Helpers.ZalbevanSoftwareType}";
        }

        /// <summary>
        /// Devices not returned as Zalbevan2Device by the device manager are ignored.
        /// </summary>
        private void OnDeviceConnected(Object sender, DeviceEventArgs e)
        {
            if (this.EvteFen.EvteFen2.DeviceManager.GetDevice(e.DeviceId) is Zalbevan2Device zalbevanDevice)
            {
                this.CheckForFirmwareUpdate(zalbevanDevice);
            }
        }

        /// <summary>
        /// Checks each device in turn; each call starts its own fetch task, and a device that
        /// shares a package type with one already fetching finds the type busy and reuses the
        /// cached result.
        /// </summary>
        private void CheckForFirmwareUpdates()
        {
            var devices = this.EvteFen.EvteFen2.DeviceManager.GetDevices();
            for (var i = 0; i < devices.Length; i++)
            {
                var device = devices[i];
                this.CheckForFirmwareUpdate(device);
            }
        }

        /// <summary>
        /// Runs whenever a device connects and after each application check that found no pending
        /// application update.
        /// </summary>
        private void CheckForFirmwareUpdate(Zalbevan2Device zalbevanDevice)
        {
            // Blocks every device check until the first application check has completed.
            if (this._updateCheckTimerEnabled == false)
            {
                Tracer.Trace("CheckForFirmwareUpdates has been disabled since the Zalbevan Software is out of date!");
                return;
            }

            // Looks only at the cache, so it defers just when an earlier check already found a
            // newer application version.
            var zalbevanUpdateInfo = this.GetZalbevanUpdateInfo();
            if (zalbevanUpdateInfo != null)
            {
                Tracer.Warning("CheckForZalbevanUpdate is deferring until the Zalbevan Software has been updated!");
                return;
            }

            // The firmware version is read now, before the fetch, and that value is what the
            // continuation compares against.
            var packageType = this.GetFirmwarePackageType(zalbevanDevice);
            var deviceFirmwareVersion = this.GetFirmwareVersion(zalbevanDevice);
            Tracer.Trace($"SoftwareUpdateManager.CheckForFirmwareUpdate( {packageType}, {zalbevanDevice.Type}, {deviceFirmwareVersion} )");

            // This will invoke TryGetSoftwareUpdateInfoOnline() asynchronously, and continue when done
            this.GetSoftwareUpdateAsync(packageType, true).ContinueWith(_ =>
            {
                // If another task already held this package type, GetSoftwareUpdateAsync returns
                // at once without fetching, and this reads whatever is cached at that moment,
                // possibly an older result or nothing.
                if (this.TryGetSoftwareUpdateInfo(packageType, out var firmwareUpdateInfo))
                {
                    if (firmwareUpdateInfo.IsUpdateAvailable(deviceFirmwareVersion))
                    {
                        this.FirmwareUpdateAvailable?.Invoke(this, new SoftwareUpdateAvailableEventArgs(firmwareUpdateInfo));
                    }
                }
            });
        }

        /// <summary>
        /// A non-empty Updates/FirmwareVersion setting replaces the firmware version of every
        /// device, not just one.
        /// </summary>
        private String GetFirmwareVersion(Zalbevan2Device zalbevanDevice)
        {
            var overrideVersion = ZalbevanSettings.Instance.Get("Updates", (String)null, "FirmwareVersion");
            if (String.IsNullOrEmpty(overrideVersion))
            {
                // Return the default version string
                return zalbevanDevice.FirmwareVersionString;
            }

            Tracer.Warning($"Zalbevan2Service: Overriding Zalbevan2 firmware version: {overrideVersion}");
            return overrideVersion;
        }

        /// <summary>
        /// Same "&lt;id&gt;-N" shape as the application package type, with the prefix taken from
        /// the device's firmware update id.
        /// </summary>
        private String GetFirmwarePackageType(Zalbevan2Device zalbevanDevice)
        {
            return $"{zalbevanDevice.GetFirmwareUpdateId()}-{(Int32)Helpers.ZalbevanSoftwareType}";
        }

        /// <summary>
        /// Fetches info for one package type on a task and stores the result, null included, in the
        /// cache. With download set, it also makes sure a verified package file exists locally and
        /// clears the result if it cannot.
        /// </summary>
        private Task GetSoftwareUpdateAsync(String packageType, Boolean download)
        {
            Tracer.Trace($"GetSoftwareUpdateAsync( {packageType}, download={download} )");

            return Helpers.StartNewTask(() =>
            {
                SoftwareUpdateInfo softwareUpdateInfo = null;
                // Only the task that added packageType to the in-progress list may write the cache
                // and remove the entry in finally; a task that bailed out early must not touch
                // another task's entry.
                var isOwner = false;
                try
                {
                    // Only one thread at a time is expected to perform this task
                    lock (this._eventsExpectingResponse)
                    {
                        if (this._eventsExpectingResponse.Contains(packageType))
                        {
                            // Another thread is already performing an update for this package type
                            Tracer.Trace($"Waiting for update for '{packageType}' package type to complete in another task");
                            // This return still runs the finally block, but isOwner is false
                            // there, so nothing is written.
                            return;
                        }

                        this._eventsExpectingResponse.Add(packageType);
                        isOwner = true;
                    }

                    // A failed or empty online lookup caches null, which replaces any earlier
                    // entry for this type.
                    if (!this.TryGetSoftwareUpdateInfoOnline(packageType, out softwareUpdateInfo))
                    {
                        softwareUpdateInfo = null;  // No available updates
                    }

                    else if (download)
                    {
                        // Download the software update
                        softwareUpdateInfo.PackageFilePath = this.GetFilePath(packageType + "-" + softwareUpdateInfo.Version + ".lpk");

                        // An existing file that passes the size and hash check is reused without
                        // downloading again.
                        if (this.VerifyPackageSizeAndHash(softwareUpdateInfo))
                        {
                            Tracer.Trace($"Software package '{packageType}' v{softwareUpdateInfo.Version} already downloaded");
                        }
                        else if (this.DownloadSoftwareUpdate(softwareUpdateInfo.DownloadUrl, softwareUpdateInfo.PackageFilePath) && this.VerifyPackageSizeAndHash(softwareUpdateInfo))
                        {
                            Tracer.Trace($"Software package '{packageType}' v{softwareUpdateInfo.Version} downloaded");
                        }
                        else
                        {
                            softwareUpdateInfo = null;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any exception leaves null cached for this package type.
                    Tracer.Warning(exception, $"Getting software update for '{packageType}' package type aborted with an exception");
                    softwareUpdateInfo = null;
                }

                finally
                {
                    // The cache write and the removal from the in-progress list happen under one
                    // lock, so a later caller never sees the type marked free while the old entry
                    // is still cached.
                    if (isOwner)
                    {
                        lock (this._eventsExpectingResponse)
                        {
                            this._softwareUpdateInfo[packageType] = softwareUpdateInfo;
                            this._eventsExpectingResponse.Remove(packageType);
                        }
                    }
                }
            }, TaskCreationOptions.DenyChildAttach);
        }

        /// <summary>
        /// Public blocking lookup that never throws: a null reply or any exception gives false with
        /// a null out value.
        /// </summary>
        public Boolean TryGetSoftwareUpdateInfoOnline(String packageType, out SoftwareUpdateInfo softwareUpdateInfo)
        {
            try
            {
                Tracer.Trace("TryGetSoftwareUpdateInfoOnline( " + packageType + " )");
                var timeElapsed = new TimeElapsed();

                softwareUpdateInfo = this.EvteFen.CloudManager.GetSoftwareUpdateInfo(packageType);

                Tracer.Trace($"Software package '{packageType}' download info resolved to {softwareUpdateInfo?.Version} in {timeElapsed}");
                return softwareUpdateInfo != null;
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, $"TryGetSoftwareUpdateInfoOnline for '{packageType}' package type aborted with an exception");
                softwareUpdateInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Downloads synchronously on the calling thread and overwrites filePath; any exception is
        /// logged and gives false.
        /// </summary>
        private Boolean DownloadSoftwareUpdate(String downloadUrl, String filePath)
        {
            try
            {
                Tracer.Trace($"Downloading software download url '{downloadUrl}' to local file '{filePath}'");
                var timeElapsed = new TimeElapsed();

                // Download update file
                using (var client = new WebClient())
                {
                    client.DownloadFile(downloadUrl, filePath);
                }

                Tracer.Trace($"Software update from {downloadUrl} downloaded in {timeElapsed}");
                return true;
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, $"Downloading software update from '{downloadUrl}' aborted with an exception");
                return false;
            }
        }

        // Verify the downloaded package hash with the hash received via CloudManager,
        // and delete it if the hash or size is different
        private Boolean VerifyPackageSizeAndHash(SoftwareUpdateInfo info)
        {
            // The path comes from GetFilePath, which set info.PackageFilePath before this call.
            var fileInfo = new FileInfo(info.PackageFilePath);

            // A missing file gives false without trying to delete anything.
            if (!fileInfo.Exists)
            {
                Tracer.Warning("VerifyPackageSizeAndHash: Package (file) does not exist");
                return false;
            }

            // A PackageSize of zero or less skips the size check; otherwise a length mismatch
            // deletes the file.
            if ((info.PackageSize > 0) && (fileInfo.Length != info.PackageSize))
            {
                Tracer.Warning($"Downloaded file {fileInfo.Length:N0} does not match expected file size {info.PackageSize:N0}");

                // Package does not match expected size; delete it and allow the update process to redownload it
                IoHelpers.DeleteFile(info.PackageFilePath);
                return false;
            }

            var sha256 = new SHA256Managed();
            // HashSize is in bits, so for SHA-256 this is 256 / 8 = 32 bytes; only a 32-byte
            // expected hash is compared.
            var hashSize = sha256.HashSize / 8;
            // A new SHA256Managed is made on each call, so no hash state carries over between
            // checks.
            if (info.PackageHash?.Length == hashSize)
            {
                if (this.CalculateFileHash(info.PackageFilePath, sha256).IsEqualTo(info.PackageHash))
                {
                    return true;
                }

                // Package hash does not match; delete it and allow the update process to redownload it
                Tracer.Warning("Downloaded package hash does not match the package hash");

                IoHelpers.DeleteFile(info.PackageFilePath);
                return false;
            }

            // A null or wrong-length expected hash always gives false but leaves the file on disk,
            // unlike the mismatch cases above.
            if (info.PackageHash != null)
            {
                Tracer.Warning($"SHA256 hash {info.PackageHash.Length} does not have expected length {hashSize}");
            }
            else
            {
                Tracer.Warning("VerifyPackageSizeAndHash: No package hash available");
            }

            return false;
        }

        /// <summary>
        /// Feeds the file to the hash in 4096-byte chunks, so large packages are never held in
        /// memory whole; any read or hash exception gives null.
        /// </summary>
        private Byte[] CalculateFileHash(String fileName, HashAlgorithm hashAlgorithm)
        {
            try
            {
                var buffer = new Byte[4096];

                using var stream = File.Open(fileName, FileMode.Open, FileAccess.Read);
                while (true)
                {
                    var bytesRead = stream.Read(buffer, 0, buffer.Length);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    // The output buffer is the input buffer itself; TransformBlock's copy of the
                    // data is not used, only the running hash matters.
                    hashAlgorithm.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                }

                // A zero-length final block finishes the hash, and only after it is the Hash
                // property valid.
                hashAlgorithm.TransformFinalBlock(buffer, 0, 0);

                return hashAlgorithm.Hash;
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, "Exception calculating file hash");
            }

            return null;
        }

        // This creates a directory in the Zalbevan data folder, and returns the full path to the file in that directory
        private String GetFilePath(String filename)
        {
            // All downloaded packages sit in the .cloudUpdates folder inside the application data
            // directory, which is created on first use.
            var zalbevanDataFolder = Path.Combine(Helpers.GetZalbevanDataDirectory(), ".cloudUpdates");
            IoHelpers.EnsureDirectoryExists(zalbevanDataFolder);
            return Path.Combine(zalbevanDataFolder, filename);
        }

        public event EventHandler<SoftwareUpdateProgressEventArgs> FirmwareUpdateProgress;
        public event EventHandler<SoftwareUpdateCompletedEventArgs> FirmwareUpdateCompleted;

        // Start firmware update for the specified device
        // On return, the firmware update has been started
        public Boolean StartFirmwareUpdate(String deviceMcuIdString)
        {
            // Becomes true only after this call sets _updateInProgress, so the catch block clears
            // the flag only when this call owns it.
            var ownsUpdate = false;
            try
            {
                Tracer.Trace($"{nameof(this.StartFirmwareUpdate)}( {deviceMcuIdString} )");

                var deviceManager = this.EvteFen.EvteFen2.DeviceManager;
                var device = deviceManager.GetDeviceByMcuId(deviceMcuIdString);
                if (device == null)
                {
                    return false;
                }

                if (!device.IsUsbConnection)
                {
                    Tracer.Error("Only USB cable connected devices can be updated");
                    return false;
                }

                var packageType = this.GetFirmwarePackageType(device);
                // Uses only cached info; a package type that was never fetched, or whose last
                // fetch failed, gives false.
                if (!this.TryGetSoftwareUpdateInfo(packageType, out var updateInfo))
                {
                    Tracer.Error("No package info cached; download a new update first");
                    return false;
                }

                // Track the "Software/Firmware Update Started" event
                ServiceTelemetrySender.FirmwareUpdateStarted(device, updateInfo.Version);

                // Save relevant device properties now, since they are updated when we defer (close) the device (after doing the update)
                var deviceType = device.Type;

                Tracer.Trace
                (
                    $"Starting firmware update for package {packageType} to {device.Type}; current device firmware '{device.FirmwareVersionString}'; package firmware '{updateInfo.Version}'"
                );

                // Get the downloaded flash image, check its size/hash too
                var downloadedFlashImage = this.GetFlashImage(updateInfo);
                if (downloadedFlashImage == null)
                {
                    return false;
                }

                var deviceId = device.McuId;
                var deviceMsn = device.DeviceId;

                if (deviceId == null)
                {
                    Tracer.Error("Unable to get device ID");
                    return false;
                }

                // Every earlier return happens before the flag is claimed, so none of them touch
                // _updateInProgress or call FlashingFinished.
                lock (this._updateLock)
                {
                    if (this._updateInProgress)
                    {
                        Tracer.Error("Cannot begin update while another update is already in progress");
                        return false;
                    }

                    this._updateInProgress = true;
                    ownsUpdate = true;
                }

                // The shared report is reset only after this call owns the update, so a refused
                // second start cannot wipe the report of the update that is running.
                this._updateReport.Reset();
                this._updateReport.ApplySoftwareUpdateInfo(updateInfo);
                this._updateReport.ApplyDeviceInfo(device);

                this._firmwareUpdateLogFilePath = Path.Combine(Tracer.GetLogFileDirectory(), "FirmwareUpdates", Tracer.GetDateTime() + ".log");
                this._firmwareUpdateLogWriter = new SafeTextWriter(this._firmwareUpdateLogFilePath, true);

                this._firmwareUpdateLogWriter.WriteLine($"{nameof(this.StartFirmwareUpdate)}( {device.Type}, {device.SubType}, {device.FirmwareVersionString}, {deviceMsn} )");

                var serialnumberHash = ScarifTelemetry.Instance.GetSerialNumberHash(device.SerialNumber);
                var mcuIdHash = ScarifTelemetry.Instance.GetMcuIdString(device);
                this._firmwareUpdateLogWriter.WriteLine($"Telemetry: HashedDeviceSerialId: {serialnumberHash} HashedDeviceMcuId: {mcuIdHash} PersonalData {ScarifTelemetry.Instance.PersonalDataConsent}");

                Tracer.Trace($"{nameof(this.StartFirmwareUpdate)}( {device.SerialNumberString}, {device.McuIdString} )");

                this._firmwareUpdateLogWriter.WriteLine($"Update package {updateInfo.PackageType}, version {updateInfo.Version}");
                // PackageHash is non-null here, because GetFlashImage passed only when it had the
                // full 32-byte hash.
                this._firmwareUpdateLogWriter.WriteLine($"Package {updateInfo.PackageSize:N0} bytes; hash {updateInfo.PackageHash.ToHexString("")}; URL {updateInfo.DownloadUrl}");
                this._firmwareUpdateLogWriter.WriteLine($"Newest downloaded flash image is {downloadedFlashImage.Length:N0} bytes");

                this._firmwareUpdateLogWriter.WriteLine("Reset all interactions");
                // Paired with FlashingFinished, which runs in OnFirmwareAlmostUpdateCompleted, in
                // the continuation and on the exception path, so it may run more than once per
                // update.
                this.EvteFen.EvteFen2.DeviceManager.FlashingStarted(deviceId);

                // The handlers are added before the update starts, so no early log, progress or
                // completion event is missed.
                var updater = this._updater = new Zalbevan2DeviceFirmwareUpdater(deviceManager);
                updater.Log += this.OnFirmwareUpdateLog;
                updater.Progress += this.OnFirmwareUpdateProgress;
                updater.AlmostCompleted += this.OnFirmwareAlmostUpdateCompleted;
                updater.Completed += this.OnFirmwareUpdateCompleted;

                updater.StartUpdateAsync(deviceId, downloadedFlashImage).ContinueWith(task =>
                {
                    // Reading Result rethrows here if the updater's task faulted.
                    var updateOK = task.Result;

                    this._firmwareUpdateLogWriter?.WriteLine("Firmware update task finished");
                    this._firmwareUpdateLogWriter?.WriteLine($"Firmware update completed {updateOK}");

                    // Closed before the file is read back, so the log text is complete and
                    // OnFirmwareUpdateLog drops any late lines.
                    this._firmwareUpdateLogWriter?.Close();
                    this._firmwareUpdateLogWriter = null;

                    // Capture the entire log, and store the update report on disk
                    var logText = IoHelpers.ReadTextFile(this._firmwareUpdateLogFilePath);
                    this._updateReport?.ApplyLog(logText);
                    this._updateReport?.Save(this._firmwareUpdateLogFilePath.Replace(".log", ".json"));
                    // UpdateDuration and the error fields come from the report, which
                    // OnFirmwareUpdateCompleted filled if the updater raised Completed before this
                    // point.
                    var updateData = this._updateReport.ToData();

                    if (updateOK)
                    {
                        // Send telemetry on successful firmware update
                        ServiceTelemetrySender.FirmwareUpdateSuccess(device, deviceType, updateInfo.Version, logText, updateData.UpdateDuration);
                    }

                    else
                    {
                        // Send telemetry on failed firmware update
                        ServiceTelemetrySender.FirmwareUpdateError(device, deviceType, updateInfo.Version, logText, updateData.UpdateDuration, updateData.ErrorNumber, updateData.ErrorMessage);
                    }

                    // Handlers come off the updater before the flag is cleared, so a later
                    // update's updater is the only one feeding the log, progress and report.
                    updater.Log -= this.OnFirmwareUpdateLog;
                    updater.Progress -= this.OnFirmwareUpdateProgress;
                    updater.AlmostCompleted -= this.OnFirmwareAlmostUpdateCompleted;
                    updater.Completed -= this.OnFirmwareUpdateCompleted;
                    this._updater = null;

                    lock (this._updateLock)
                    {
                        this._updateInProgress = false;
                    }

                    this.EvteFen.EvteFen2.DeviceManager.FlashingFinished();
                });

                return true;
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, "Exception performing firmware update");
                if (ownsUpdate)
                {
                    this._firmwareUpdateLogWriter?.Close();
                    this._firmwareUpdateLogWriter = null;
                    lock (this._updateLock)
                    {
                        this._updateInProgress = false;
                    }
                }
            }

            // Reached only through the catch block, since every other path returns inside the try.
            this.EvteFen.EvteFen2.DeviceManager.FlashingFinished();
            return false;
        }

        private void OnFirmwareUpdateLog(Object sender, FirmwareUpdaterLogEventArgs e)
        {
            this._firmwareUpdateLogWriter?.WriteLine(e.Message);
        }

        private void OnFirmwareUpdateProgress(Object sender, SoftwareUpdateProgressEventArgs e)
        {
            // The handler is copied once, so a subscriber removed between the check and the call
            // cannot cause a null call.
            var handler = this.FirmwareUpdateProgress;
            if (handler != null)
            {
                var args = new SoftwareUpdateProgressEventArgs(e.PercentCompleted, e.StatusMessage);
                // Handlers run on the thread pool so a slow subscriber does not stall the updater;
                // Task.Run does not keep order, so progress events may arrive out of order.
                Task.Run(() => handler(this, args));
            }
        }

        private void OnFirmwareAlmostUpdateCompleted(Object sender, EventArgs e)
        {
            // Frees the device manager from flashing mode as soon as the updater reports it is
            // nearly done, before the final continuation runs.
            this.EvteFen.EvteFen2.DeviceManager.FlashingFinished();
        }

        private void OnFirmwareUpdateCompleted(Object sender, SoftwareUpdateCompletedEventArgs e)
        {
            // Stores the result in the report before the continuation reads it into telemetry.
            this._updateReport?.ApplyUpdateResult(e.ErrorNumber, e.ErrorMessage, e.UpdateDuration);

            var handler = this.FirmwareUpdateCompleted;
            if (handler != null)
            {
                var args = new SoftwareUpdateCompletedEventArgs(e.ErrorNumber, e.ErrorMessage, e.UpdateDuration);
                Task.Run(() => handler(this, args));
            }
        }

        // Return the flash image from the downloaded update package
        private Byte[] GetFlashImage(SoftwareUpdateInfo info)
        {
            // Verify size and hash of the flash image one more time before flashing the device
            if (!this.VerifyPackageSizeAndHash(info))
            {
                return null;
            }

            try
            {
                Tracer.Trace($"SoftwareUpdateManager.GetFlashImage( {info.PackageFilePath} ) size {info.PackageSize:N0}");

                var data = File.ReadAllBytes(info.PackageFilePath);
                Tracer.Trace($"{data.Length:N0} bytes returned by File.ReadAllBytes()");

                // With PackageSize zero or less, any length is accepted, matching the size rule in
                // VerifyPackageSizeAndHash.
                if ((info.PackageSize <= 0) || (info.PackageSize == data.Length))
                {
                    return data;
                }

                Tracer.Warning("Flash image is not the expected size!");
                return null;
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, $"Unable to read flash image");
            }

            return null;
        }
    }
}
