/*
 * Drives a firmware update of one device, picked by MCU ID, on a background task and reports
 * through four events. StartUpdateAsync stores the ID and image, then Update runs a fixed
 * sequence: find the device and require a USB connection, send flashing-mode commands, reset with
 * the HardwareSelfTest code and find it again, check the image's length header, upload, flash,
 * soft-reset and find it once more. Each failed step raises Log then Completed with an error code
 * and makes the task result false, while success raises Completed with reason 0. A 5 ms timer,
 * configured by StartProgress, raises Progress one percent per tick within each phase's bounds, so
 * Progress events other than the final 100 come from timer threads. The device object is shared
 * state that each WaitForDevice call replaces.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    using Zalbevan.ServiceApp.Devices.Enums;

    public class Zalbevan2DeviceFirmwareUpdater
    {
        /// <summary>
        /// Source of the device list that WaitForDevice polls.
        /// </summary>
        private readonly Zalbevan2DeviceManager _zalbevan2DeviceManager;
        /// <summary>
        /// Started at the top of Update; InvokeCompleted reads it to report the total run time in
        /// milliseconds.
        /// </summary>
        private readonly TimeElapsed _elapsed = new TimeElapsed();
        /// <summary>
        /// Interval is 5 ms and each Elapsed moves the simulated progress one percent, so a 10 to
        /// 14 phase reaches its end after four ticks, about 20 ms.
        /// </summary>
        private readonly System.Timers.Timer _progressTimer = new System.Timers.Timer(5);
        /// <summary>
        /// Selects the device in WaitForDevice; null would match the first device listed, but
        /// Update stops before searching when it is null.
        /// </summary>
        private byte[] _deviceMcuId = null;
        private byte[] _flashImage = null;
        /// <summary>
        /// Current device object; replaced on every successful WaitForDevice and set to null when a
        /// search fails, so steps after a reset use the instance found afterwards.
        /// </summary>
        private Zalbevan2Device _zalbevan2Device;
        private Int32 _currentProgress;
        /// <summary>
        /// Holds the percentage at which the timer stops ticking, not a time span.
        /// </summary>
        private Int32 _duration;
        private String _progressMessage;

        private EventHandler<SoftwareUpdateProgressEventArgs> _progress = null;

        public event EventHandler<SoftwareUpdateProgressEventArgs> Progress
        {
            // Lock-free add: read the field, build the combined delegate, and CompareExchange it
            // in only if the field still holds what was read; if another thread changed it
            // meanwhile, the loop retries with the new value. The remove accessor and the other
            // three events repeat this pattern.
            add
            {
                EventHandler<SoftwareUpdateProgressEventArgs> eventHandler;
                EventHandler<SoftwareUpdateProgressEventArgs> eventHandler2 = this._progress;
                do
                {
                    eventHandler = eventHandler2;
                    eventHandler2 = Interlocked.CompareExchange(
                        ref this._progress,
                        (EventHandler<SoftwareUpdateProgressEventArgs>)Delegate.Combine(eventHandler, value),
                        eventHandler2);
                } while (eventHandler2 != eventHandler);
            }
            remove
            {
                EventHandler<SoftwareUpdateProgressEventArgs> eventHandler;
                EventHandler<SoftwareUpdateProgressEventArgs> eventHandler2 = this._progress;
                do
                {
                    eventHandler = eventHandler2;
                    eventHandler2 = Interlocked.CompareExchange(
                        ref this._progress,
                        (EventHandler<SoftwareUpdateProgressEventArgs>)Delegate.Remove(eventHandler, value),
                        eventHandler2);
                }
                while (eventHandler2 != eventHandler);
            }
        }

        /// <summary>
        /// Raised right after FlashFirmware succeeds and before the final soft reset.
        /// </summary>
        private EventHandler<EventArgs> _almostCompleted = null;

        public event EventHandler<EventArgs> AlmostCompleted
        {
            add
            {
                EventHandler<EventArgs> eventHandler;
                EventHandler<EventArgs> eventHandler2 = this._almostCompleted;
                do
                {
                    eventHandler = eventHandler2;
                    eventHandler2 = Interlocked.CompareExchange(
                        ref this._almostCompleted,
                        (EventHandler<EventArgs>)Delegate.Combine(eventHandler, value),
                        eventHandler2);
                } while (eventHandler2 != eventHandler);
            }
            remove
            {
                EventHandler<EventArgs> eventHandler;
                EventHandler<EventArgs> eventHandler2 = this._almostCompleted;
                do
                {
                    eventHandler = eventHandler2;
                    eventHandler2 = Interlocked.CompareExchange(
                        ref this._almostCompleted,
                        (EventHandler<EventArgs>)Delegate.Remove(eventHandler, value),
                        eventHandler2);
                }
                while (eventHandler2 != eventHandler);
            }
        }

        /// <summary>
        /// Raised by InvokeCompleted on success, on each checked failure and after a caught
        /// exception; reason 0 with a null description marks success.
        /// </summary>
        private EventHandler<SoftwareUpdateCompletedEventArgs> _completed = null;

        public event EventHandler<SoftwareUpdateCompletedEventArgs> Completed
        {
            add
            {
                EventHandler<SoftwareUpdateCompletedEventArgs> eventHandler;
                EventHandler<SoftwareUpdateCompletedEventArgs> eventHandler2 = this._completed;
                do
                {
                    eventHandler = eventHandler2;
                    eventHandler2 = Interlocked.CompareExchange(
                        ref this._completed,
                        (EventHandler<SoftwareUpdateCompletedEventArgs>)Delegate.Combine(eventHandler, value),
                        eventHandler2);
                } while (eventHandler2 != eventHandler);
            }
            remove
            {
                EventHandler<SoftwareUpdateCompletedEventArgs> eventHandler;
                EventHandler<SoftwareUpdateCompletedEventArgs> eventHandler2 = this._completed;
                do
                {
                    eventHandler = eventHandler2;
                    eventHandler2 = Interlocked.CompareExchange(
                        ref this._completed,
                        (EventHandler<SoftwareUpdateCompletedEventArgs>)Delegate.Remove(eventHandler, value),
                        eventHandler2);
                } while (eventHandler2 != eventHandler);
            }
        }

        /// <summary>
        /// Receives each Trace text as well as the phase notes written by StartProgress.
        /// </summary>
        private EventHandler<FirmwareUpdaterLogEventArgs> _log = null;

        public event EventHandler<FirmwareUpdaterLogEventArgs> Log
        {
            add
            {
                EventHandler<FirmwareUpdaterLogEventArgs> eventHandler;
                EventHandler<FirmwareUpdaterLogEventArgs> eventHandler2 = this._log;
                do
                {
                    eventHandler = eventHandler2;
                    eventHandler2 = Interlocked.CompareExchange(
                        ref this._log,
                        (EventHandler<FirmwareUpdaterLogEventArgs>)Delegate.Combine(eventHandler, value),
                        eventHandler2);
                } while (eventHandler2 != eventHandler);
            }
            remove
            {
                EventHandler<FirmwareUpdaterLogEventArgs> eventHandler;
                EventHandler<FirmwareUpdaterLogEventArgs> eventHandler2 = this._log;
                do
                {
                    eventHandler = eventHandler2;
                    eventHandler2 = Interlocked.CompareExchange(
                        ref this._log,
                        (EventHandler<FirmwareUpdaterLogEventArgs>)Delegate.Remove(eventHandler, value),
                        eventHandler2);
                } while (eventHandler2 != eventHandler);
            }
        }

        public Zalbevan2DeviceFirmwareUpdater(Zalbevan2DeviceManager zalbevan2DeviceManager)
        {
            this._zalbevan2DeviceManager = zalbevan2DeviceManager;
            // The handler is attached once here; the timer stays idle until StartProgress starts
            // it.
            this._progressTimer.Elapsed += new ElapsedEventHandler((object sender, ElapsedEventArgs e) =>
            {
                this.OnProgressTimerElapsed();
            });
        }

        /// <summary>
        /// Each call overwrites the ID and image that Update reads. A null ID is only traced here;
        /// Update then fails with NoDeviceFound before any device search.
        /// </summary>
        public Task<Boolean> StartUpdateAsync(Byte[] deviceMcuId, Byte[] flashImage)
        {
            this._deviceMcuId = deviceMcuId;
            this._flashImage = flashImage;

            if (this._deviceMcuId == null)
            {
                this.Trace("!!! DEVICE ID UNKNOWN !!!");
            }

            // Update blocks in Thread.Sleep and device calls, so it is queued with LongRunning;
            // the task result is Update's true or false.
            return Helpers.StartNewTask(new Func<Boolean>(this.Update), TaskCreationOptions.LongRunning);
        }

        private Boolean Update()
        {
            try
            {
                this._elapsed.Start();

                this.Trace("Waiting for device: " + (this._deviceMcuId == null ? null : this._deviceMcuId.ToHexString("")));

                #region 0 % Device is in plug-in mode

                // Phase bounds are percentages: the timer climbs from 0 to 10 while the device is
                // searched for.
                this.StartProgress(0, 10, "Device is in plugin mode");

                if (this._deviceMcuId == null)
                {
                    this.InvokeError((Int32)DeviceUpdateErrorCode.NoDeviceFound, "No device ID");
                    return false;
                }

                // First search uses the stored MCU ID and fills _zalbevan2Device for the steps
                // below.
                if (!this.WaitForDevice())
                {
                    this.InvokeError((Int32)DeviceUpdateErrorCode.NoDeviceFound, "No device found");
                    return false;
                }

                // Only a USB-connected device can be updated; otherwise the run ends with
                // NotInPlugInMode.
                if (!this._zalbevan2Device.IsUsbConnection)
                {
                    this.InvokeError((Int32)DeviceUpdateErrorCode.NotInPlugInMode, "Not in plug-in mode");
                    return false;
                }
                else if (!this._zalbevan2Device.IsUsbConnection)
                {
                    this.InvokeError((Int32)DeviceUpdateErrorCode.NotInPlugInMode, "Not in plug-in mode");
                    return false;
                }

                this.Trace("[1] Running firmware v" + this._zalbevan2Device.FirmwareVersionString + "!!!");

                #endregion

                // Sends the flashing-mode commands to the device found above, before it is reset.
                this.SetFlashingMode();

                #region 10 % Device is changing to flashing mode

                this.StartProgress(10, 14, "Device is changing to flashing mode");
                this.Trace("[4] Entered flash mode");

                // The reset leaves the current device object stale. WaitForDevice looks the device
                // up again by MCU ID and replaces _zalbevan2Device.
                this._zalbevan2Device.ResetCore((Byte)PowerModeResetCore.HardwareSelfTest);

                // Second search finds the device after the HardwareSelfTest reset; failure here is
                // reported as FailedToFlashingMode rather than NoDeviceFound.
                if (!this.WaitForDevice())
                {
                    this.InvokeError((Int32)DeviceUpdateErrorCode.FailedToFlashingMode, "Could not enter \"HardwareSelfTest\"");
                    return false;
                }
                #endregion

                #region 24 % Device has entered flashing mode

                this.StartProgress(24, 100, "Device has entered flashing mode");

                // Runs again because _zalbevan2Device is now the object found after the reset.
                this.SetFlashingMode();
                this.Trace("[5] Running firmware v" + this._zalbevan2Device.FirmwareVersionString + "!!!");

                #region Validation check

                this.Trace($"[6] Validating length: {this._flashImage.Length}");

                // Builds a big-endian 32-bit length from bytes 0x00, 0x01, 0x0B and 0x10: values
                // 00, 01, 00, 00 there give 0x00010000, 65536, which must equal the array length.
                // A first byte of 0x80 or more makes the value negative, so it cannot match, and
                // an image shorter than 17 bytes throws here and ends as UnknownError.
                Int32 imageSize = (this._flashImage[0x00] << 0x18
                   | this._flashImage[0x01] << 0x10
                   | this._flashImage[0x0B] << 0x08
                   | this._flashImage[0x10] << 0x00);

                this.Trace($"[6] Expected length: {this._flashImage.Length}");

                if (imageSize != this._flashImage.Length)
                {
                    this.InvokeError((Int32)DeviceUpdateErrorCode.InvalidImage, "Invalid Image");
                    return false;
                }

                #endregion

                // Times the upload for the trace that follows it.
                TimeElapsed steps = new TimeElapsed();

                this.Trace("[7] Sending firmware to device…");

                // The upload goes through the device's message sender; false ends the run with
                // FailedToTransferToDevice.
                if (!this._zalbevan2Device.MessageSender.UploadFile(this._flashImage))
                {
                    this.Trace("[7] Failed to transfer firmware to device");
                    this.InvokeError((Int32)DeviceUpdateErrorCode.FailedToTransferToDevice, "Failed to transfer firmware to device");
                    return false;
                }

                this.Trace($"[8] Firmware sent to device in {(steps.TotalMilliseconds / 1000f):0.00} seconds");

                #endregion

                #region 24 to 95 % Device is being prepared

                this.StartProgress(24, 95, "Device is being prepared");

                steps.Start();

                this.Trace($"[9] Begin prepare firmware update");

                // Reached only after a successful upload; false ends the run with FailedToFlash.
                if (!this._zalbevan2Device.MessageSender.FlashFirmware())
                {
                    this.Trace($"[9] Failed to prepare firmware update");
                    this.InvokeError((Int32)DeviceUpdateErrorCode.FailedToFlash, "Failed to transfer firmware to device");
                    return false;
                }

                this.Trace($"[8] Firmware sent to device in {(steps.TotalMilliseconds / 1000f):0.00} seconds");

                // Copied to a local first so a handler removed on another thread between the null
                // check and the call cannot cause a NullReferenceException.
                EventHandler<EventArgs> complete = this._almostCompleted;

                if (complete != null)
                {
                    complete(this, new EventArgs());
                }

                #endregion

                #region 95 % Continues to run, as device is busy updating

                this.StartProgress(95, 97, "Device is changing to flashing mode");
                this.Trace("[11] Device is busy updating");
                // The soft reset starts the new firmware; the device must reappear, and the
                // version traced below is read from that newly found object.
                this._zalbevan2Device.ResetCore((Byte)PowerModeResetCore.Soft);

                if (!this.WaitForDevice())
                {
                    this.InvokeError((Int32)DeviceUpdateErrorCode.FailedToFlashAndReset, "Could not see pluginmode again!");
                    return false;
                }

                #endregion

                #region 100 % Update complete

                // Sent directly rather than through the timer to report the final percentage.
                this.InvokeProgress(100, "Update completed");
                this.Trace("[12] Running new firmware: v" + this._zalbevan2Device.FirmwareVersionString + "!!!");

                this.InvokeSuccess();
                #endregion

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including index or null errors from a bad
                // image, is logged with its type and ends the run as UnknownError.
                this.Trace(ex, "D> Update failed, " + ex.Message + "!!!");
                this.InvokeError((Int32)DeviceUpdateErrorCode.UnknownError, "Update failed");
                return false;
            }
            finally
            {
                // Stops the progress timer on every exit path: success, checked failure or
                // exception.
                this._progressTimer?.Stop();
            }
        }

        /// <summary>
        /// Stops the timer around the field writes; the new phase then counts up from its lower
        /// bound, e.g. StartProgress(95, 97) yields 96 and 97 on the next two ticks before the
        /// timer stops itself.
        /// </summary>
        private void StartProgress(Int32 progress, Int32 duration, String message)
        {
            this.InvokeLog($"I> Start progress {progress}% for {message}...");
            this._progressTimer.Stop();
            this._progressMessage = message;
            this._currentProgress = progress;
            this._duration = duration;
            this._progressTimer.Start();
        }

        /// <summary>
        /// Called from timer threads. When the counter has reached the upper bound, the timer is
        /// stopped and no event is raised for that tick.
        /// </summary>
        private void OnProgressTimerElapsed()
        {
            if (this._currentProgress >= this._duration)
            {
                this._progressTimer.Stop();
                return;
            }

            this._currentProgress++;

            this.InvokeProgress(this._currentProgress, this._progressMessage);
        }

        /// <summary>
        /// Polls every 70 ms. The retry counter rises after each empty pass, so it gives up after
        /// 31 passes, at least 2170 ms of sleep plus enumeration time. On failure _zalbevan2Device
        /// is set to null.
        /// </summary>
        private Boolean WaitForDevice()
        {
            TimeElapsed timeElapsed = new TimeElapsed();

            this.Trace("Searching for device…");

            Int32 retry = 0;

            while (true)
            {
                Thread.Sleep(70);

                Zalbevan2Device[] devices = this._zalbevan2DeviceManager.GetDevices();

                // An empty device list falls through to the retry count below.
                for (Int32 i = 0; i < devices.Length; i++)
                {
                    Zalbevan2Device zalbevan3Device = devices[i];

                    // Takes the first listed device whose MCU ID matches, or the first device of
                    // all when no ID is set.
                    if ((this._deviceMcuId == null) || zalbevan3Device.IsSameMcuId(this._deviceMcuId))
                    {
                        this._zalbevan2Device = zalbevan3Device;

                        this.Trace($"Found device in {(timeElapsed.TotalMilliseconds / 1000f):0.00} seconds");

                        // The mask 0x03 | 0x24 | 0x40 equals 0x67; match is true only when all
                        // those bits are set, e.g. a report of 0x6F masks to 0x67 and gives true,
                        // 0x27 masks to 0x27 and gives false. The method returns true whatever
                        // match is.
                        const Int32 selfTestReportSerialNumber = (Int32)0x03 | (Int32)0x24 | (Int32)0x40;

                        Int32 selfTestReport = (Int32)zalbevan3Device.GetSelfTestReport();
                        Boolean match = selfTestReportSerialNumber == (selfTestReport & selfTestReportSerialNumber);

                        this.Trace($"Expected SelfTestReport: {match}");

                        return true;
                    }
                }

                if (++retry > 30)
                {
                    this.Trace($"Failed to find device! Searched {(timeElapsed.TotalMilliseconds / 1000f):0.00} seconds");
                    this._zalbevan2Device = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Does nothing when no device is set. The two commands are queued on an RGB sender and
        /// sent together before the device's own SetFlashingMode, followed by a 70 ms pause.
        /// </summary>
        private void SetFlashingMode()
        {
            if (this._zalbevan2Device != null)
            {
                this.Trace($"Setting device into Flashing mode...");

                Zalbevan2DeviceRgbSender sender = this._zalbevan2Device.CreateRgbSender();

                sender.AddRange(Zalbevan2DeviceControlCode.Command, Zalbevan2DeviceControlCode.SetCommand, (Byte)0xb0, 0x00, 0x00);
                sender.AddRange(Zalbevan2DeviceControlCode.Event, Zalbevan2DeviceControlCode.UpdateCommandStatus, 0x00, 0x00, 0x00);
                sender.SendAll(true);

                this._zalbevan2Device.SetFlashingMode();

                Thread.Sleep(70);

                this.Trace($"Device set into Flashing mode...");
            }
        }

        /// <summary>
        /// Writes to Tracer and raises Log twice: first the exception type and message, then the
        /// caller's text.
        /// </summary>
        private void Trace(Exception ex, String info)
        {
            Tracer.Trace(ex, info);

            #region Send trace to Plugin Busy Window

            this.InvokeLog(">> " + ex.GetType().Name + ": " + ex.Message);
            this.InvokeLog(info);

            #endregion
        }

        /// <summary>
        /// Sends the same text to Tracer and to Log subscribers.
        /// </summary>
        private void Trace(String texture)
        {
            Tracer.Trace(texture);

            #region Send trace to Plugin Busy Window

            this.InvokeLog(texture);

            #endregion
        }

        /// <summary>
        /// The ?. evaluates the field once, so with no subscribers the message is dropped.
        /// </summary>
        private void InvokeLog(String message)
        {
            this._log?.Invoke(this, new FirmwareUpdaterLogEventArgs(message));
        }

        private void InvokeProgress(Int32 progress, String message)
        {
            this._progress?.Invoke(this, new SoftwareUpdateProgressEventArgs(progress, message));
        }

        /// <summary>
        /// Logs the numeric reason and text, then raises Completed with them; callers return false
        /// right after.
        /// </summary>
        private void InvokeError(Int32 reason, String description)
        {
            this.InvokeLog($"!!> Erorr: {reason} - {description} <!!");
            this.InvokeCompleted(reason, description);
        }

        /// <summary>
        /// Reason 0 and a null description are what Completed receives on success.
        /// </summary>
        private void InvokeSuccess()
        {
            this.InvokeLog("++ Completed success! ++");
            this.InvokeCompleted(0, null);
        }

        /// <summary>
        /// Elapsed time is measured from the start of Update and cut to whole milliseconds by the
        /// Int32 cast; Completed handlers run before the total-time trace is written.
        /// </summary>
        private void InvokeCompleted(Int32 reason, String description)
        {
            Int32 elapsedMilliseconds = (Int32)this._elapsed.TotalMilliseconds;

            this._completed?.Invoke(this, new SoftwareUpdateCompletedEventArgs(reason, description, elapsedMilliseconds));

            this.Trace($"? Total update time was: {(elapsedMilliseconds / 1000f):0.00} seconds ?");
        }
    }
}
