/*
 * Runs a firmware update of one device on a background task. It finds the device by MCU id through
 * the device manager, switches it into flashing mode and resets it, then reconnects and checks the
 * image's embedded size. It then uploads and flashes the image, resets again and reconnects. While
 * these blocking steps run, a timer steps a shared counter toward a per-phase target and raises
 * Progress from the timer's thread. Every return from Update first raises Completed through
 * InvokeError or InvokeSuccess, with reason 0 only on success.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    using Zalbevan;

    public class Zalbevan2DeviceFirmwareUpdater
    {        
        /// <summary>
        /// Source of the device list that WaitForDevice polls once per second.
        /// </summary>
        private readonly Zalbevan2DeviceManager    _zalbevanDeviceManager;

        /// <summary>
        /// Started at the beginning of Update; its elapsed milliseconds become the total time
        /// carried by Completed.
        /// </summary>
        private readonly Zalbevan.TimeElapsed      _timeTotal = new Zalbevan.TimeElapsed();
        
        /// <summary>
        /// Set by StartUpdateAsync and read by Update and WaitForDevice; when null, WaitForDevice
        /// accepts the first listed device.
        /// </summary>
        private byte[]                              _deviceMcuId;
        private byte[]                              _flashImage;
        /// <summary>
        /// Replaced by each successful WaitForDevice and set to null when it times out, so after
        /// every reset it holds the object the manager most recently returned.
        /// </summary>
        private Zalbevan2Device                    _device;        

        // plugin controller event handlers
        private EventHandler<SoftwareUpdateProgressEventArgs>   _eventHandlerProgress;
        private EventHandler<EventArgs>                         _eventHandlerAlmostCompleted;            
        private EventHandler<SoftwareUpdateCompletedEventArgs>  _eventHandlerCompleted;            
        private EventHandler<FirmwareUpdaterLogEventArgs>       _eventHandlerLog;            

        // progress fake
        private readonly System.Timers.Timer                    _progressTimer = new System.Timers.Timer(375);
        /// <summary>
        /// _progress, _progressTarget and _progressMessage are written by StartProgress on the
        /// update task and advanced by OnProgressTimerElapsed on the timer's thread.
        /// </summary>
        private int                                             _progress;
        private int                                             _progressTarget;
        private string                                          _progressMessage;

        public event EventHandler<SoftwareUpdateProgressEventArgs> Progress
        {
            add => _eventHandlerProgress += value;
            remove => _eventHandlerProgress -= value;
        }

        public event EventHandler<EventArgs> AlmostCompleted
        {
            add => _eventHandlerAlmostCompleted += value;
            remove => _eventHandlerAlmostCompleted -= value;
        }

        public event EventHandler<SoftwareUpdateCompletedEventArgs> Completed
        {
            add => _eventHandlerCompleted += value;
            remove => _eventHandlerCompleted -= value;
        }

        public event EventHandler<FirmwareUpdaterLogEventArgs> Log
        {
            add => _eventHandlerLog += value;
            remove => _eventHandlerLog -= value;
        }

        #region public methods

        public Zalbevan2DeviceFirmwareUpdater(Zalbevan2DeviceManager zalbevan2DeviceManager)
        {
            _zalbevanDeviceManager = zalbevan2DeviceManager;            
            // Subscribed once per instance; ticks only arrive between a StartProgress call and the
            // timer being stopped.
            _progressTimer.Elapsed += (sender, e) => OnProgressTimerElapsed();
        }

        /// <summary>
        /// Stores both arrays in fields that Update reads later, so a second call before the
        /// returned task finishes replaces the id and image the running update uses.
        /// </summary>
        public Task<bool> StartUpdateAsync(byte[] deviceMcuId, byte[] flashImage)
        {
            _deviceMcuId = deviceMcuId;
            _flashImage = flashImage;

            // A null id is only traced here; Update then completes with reason 13 without touching
            // any device.
            if (_deviceMcuId == null)
            {
                Trace("firmware update - invalid mcu id");
            }

            // The task's result is Update's return value, true only when every step through the
            // final reconnect succeeded.
            return Helpers.StartNewTask<bool>(Update, TaskCreationOptions.DenyChildAttach);
        }

        private bool Update()
        {            
            try
            {
                _timeTotal.Start();

                // The ?. keeps a null id from throwing before the check below reports it.
                Trace("mcu id is " + _deviceMcuId?.ToHexString(""));                
                
                StartProgress(0, 5, "mounting...");                

                if (_deviceMcuId == null)
                {
                    InvokeError(13, "wrong mount");
                    return false;
                }

                if (!WaitForDevice())
                {
                    InvokeError(2, "device not found");
                    return false;
                }

                if (!_device.IsUsbConnection)
                {
                    InvokeError(8, "device failed");
                    return false;
                }

                if (!_device.IsUsbConnection)
                {
                    InvokeError(8, "device failed");
                    return false;
                }

                Trace("firmware version is " + _device.FirmwareVersionString + ".");

                // The device found above is switched to flashing mode before the reset, and again
                // after reconnecting, because _device then refers to a newly returned object.
                SetFlashingMode();

                StartProgress(5, 20, "rebooting...");                

                Trace("resetting device into flashing mode...");

                _device.ResetCore(0);

                // ResetCore drops the connection, so the device must be found again before
                // anything else is sent to it.
                if (!WaitForDevice())
                {
                    InvokeError(11, "failed to reconnect to device");
                    return false;
                }

                // flash fw!

                StartProgress(20, 69, "flashing...");
                
                SetFlashingMode();

                Trace("firmware version in flashing mode is " + _device.FirmwareVersionString + ".");
                
                Trace("firmware size is " + _flashImage.Length);
                
                // Reads bytes 16 to 19 as a little-endian size; for bytes 00 10 00 00 this gives
                // 0x1000, so only a 4096-byte image passes the check. A null image throws at
                // Length and a shorter-than-20-byte image throws here; both end in the catch with
                // reason 1.
                int storedSize = (_flashImage[19] << 24) | (_flashImage[18] << 16) | (_flashImage[17] << 8) | _flashImage[16];

                Trace("flash image size is " + _flashImage.Length);

                if (storedSize != _flashImage.Length)
                {
                    InvokeError(19, "wrong flash file size");
                    return false;
                }

                var time = new TimeElapsed();                
                Trace("uploading file...");

                // A false return is reported as reason 21, and Update stops before any flash
                // command is sent.
                if (_device.MessageSender.UploadFile(_flashImage, 0x100 * 16))
                {
                    Trace("file uploaded (" + (time.TotalMilliseconds / 1000.0f) + "s)...");
                }
                else
                {
                    Trace("file uploading failed");
                    InvokeError(21, "flashing failed");
                    return false;
                }

                // The body runs once: a successful flash command breaks out, a failed one returns
                // with reason 20.
                while (true)
                {
                    StartProgress(58, 168, "loading flash image...");                    

                    time.Start();

                    Trace("sending flash command...");

                    if (_device.MessageSender.FlashFirmware())
                    {
                        break;
                    }
                    
                    Trace("error sending command");
                    InvokeError(20, "flashing failed");                    
                    return false;                    
                }

                Trace("file uploaded (" + time.TotalMilliseconds / 1000.0f + "s)...");

                // Raised after the flash command succeeds but before the final reset and
                // reconnect, which can still fail with reason 22.
                _eventHandlerAlmostCompleted?.Invoke(this, new EventArgs());

                StartProgress(169, 220, "rebooting...");
                
                Trace("resetting...");

                _device.ResetCore(1);

                // The version traced below comes from the device object found by this wait, after
                // the reset.
                if (!WaitForDevice())
                {
                    InvokeError(22, "failed to connect to device");
                    return false;
                }
                
                InvokeProgress(54, "completed");                

                Trace("firmware version after flash is " + _device.FirmwareVersionString + ".");

                InvokeSuccess();

                return true;
            }
            catch (Exception e)
            {
                Trace(e, "Exception occurred while performing firmware update: " + e.Message + ".");
                // Any exception from the steps above, including from event handlers, ends up here
                // as reason 1.
                InvokeError(01, "firmware update failed due to exception");
                return false;
            }
            finally
            {
                // Runs on every exit, so the progress timer is stopped after success, failure or
                // exception.
                _progressTimer?.Stop();
            }
        }        

        #endregion

        #region private methods

        #region wait for device

        // Waits for the device to appear. Checks every second.
        private bool WaitForDevice()
        {
            // Each poll sleeps first, so the first check comes about one second after the call.
            // Only polls with no matching device increment the counter, so the method gives up on
            // the 109th empty poll, after at least 109 seconds of sleeping.
            var time = new TimeElapsed();            

            Trace("waiting for device to appear (checking every second for 30 seconds)...");

            var timeout = 0;
            while (true)
            {
                Thread.Sleep(1000);

                var devices = _zalbevanDeviceManager.GetDevices();

                for (var index = 0; index < devices.Length; index += 1)
                {
                    var device = devices[index];

                    // With a null id this never skips, so the first device in the list is taken.
                    if (_deviceMcuId != null && !device.IsSameMcuId(_deviceMcuId))
                    {
                        continue;
                    }

                    // Stored before the self-test report is read, so a throw from
                    // GetSelfTestReport still leaves _device set, and the exception reaches
                    // Update's catch.
                    _device = device;

                    Trace("device found (" + time.TotalMilliseconds / 1000.0f + "s elapsed since the attempt started)");

                    var report = device.GetSelfTestReport();

                    const uint expectedFlag = 0x60;
                    
                    // Both bits of the mask must be set: a report of 0x60 or 0x7F gives true,
                    // while 0x20 gives false.
                    bool isReady = expectedFlag == (report & expectedFlag);

                    Trace("is_ready: " + isReady);

                    return true;
                }

                timeout += 1;

                if (timeout > 108)
                {
                    Trace("error waiting for device (" + time.TotalMilliseconds / 1000.0f + "s elapsed since the attempt started)");
                    // Cleared so the failed wait leaves no device from an earlier phase in place.
                    _device = null;
                    return false;
                }
            }
        }

        #endregion

        private void SetFlashingMode()
        {
            // With no device found yet, nothing is sent and no delay occurs.
            if (_device != null)
            {
                Trace("requesting flashing mode");                

                var sender = _device.CreateRgbSender();
                // The two light ranges are queued and sent through the sender before the device is
                // asked to enter flashing mode.
                sender.AddRange(Zalbevan2DeviceControlCode.GreenWheelLight, Zalbevan2DeviceControlCode.RedWheelLight, 0x59, 0x00, 0x00);
                sender.AddRange(Zalbevan2DeviceControlCode.LeftButtonLight, Zalbevan2DeviceControlCode.MiddleButtonLight, 0x00, 0x00, 0x00);
                sender.SendAll(true);

                _device.SetFlashingMode();

                // This one-second pause delays the caller's next step, the reset or the size
                // check.
                Thread.Sleep(1000);

                Trace("requested flashing mode");
            }
        }

        #region progress tracking and plugin communication

        // trace and put into firmware updater log
        private void Trace(Exception e, string text)
        {            
            // Each call raises Log twice: first the exception's type and message, then the given
            // text.
            Zalbevan.Tracer.Trace(e, text);
            InvokeLog("exception during update: " + e.GetType().Name + " " + e.Message);
            InvokeLog(text);
        }

        // put into log and trace
        private void Trace(string text)
        {
            // Every traced line also reaches Log subscribers, so Log carries the full step-by-step
            // record.
            Zalbevan.Tracer.Trace(text);
            InvokeLog(text);
        }

        // log
        private void InvokeLog(string message)
        {            
            // With no subscribers the ?. makes this a no-op.
            _eventHandlerLog?.Invoke(this, new FirmwareUpdaterLogEventArgs(message));
        }

        // invoke progress
        private void InvokeProgress(int progress, string message)
        {            
            _eventHandlerProgress?.Invoke(this, new SoftwareUpdateProgressEventArgs(progress, message));
        }

        // report error and complete
        private void InvokeError(int reason, string description)
        {
            // The error is logged before Completed is raised, so Log subscribers see the reason
            // first.
            InvokeLog($"updater error. Reason: {reason}, desc: {description}");
            InvokeCompleted(reason, description);
        }

        // all seems good
        private void InvokeSuccess()
        {
            InvokeLog("completed updater successfully.");
            InvokeCompleted(0, null);
        }

        // complete the progress
        private void InvokeCompleted(int reason, string description)
        {            
            // Truncated to whole milliseconds; for example 12345.9 ms becomes 12345 and is traced
            // as 12.345s.
            var timeTotal = (int)_timeTotal.TotalMilliseconds;

            _eventHandlerCompleted?.Invoke(this, new SoftwareUpdateCompletedEventArgs(reason, description, timeTotal));

            // The timing line is traced after Completed, so Log subscribers receive it once the
            // completion has already been reported.
            Trace("updater operation took " + (timeTotal / 1000.0f) + "s");
        }

        #region fake progress 

        /// <summary>
        /// Starts a timer which fakes progress from start towards target, one step per tick.
        /// This way the progress won't be stuck in one place during long operations.
        /// </summary>
        private void StartProgress(int start, int target, string message)
        {            
            InvokeLog($"startup should fake from {start} progress within the given time with message \"{message}\"");

            // Stopping and restarting the timer resets its interval, so the new phase's first step
            // comes a full interval (375 ms) after this call.
            _progressTimer.Stop();

            _progress = start;
            _progressTarget = target;
            _progressMessage = message;

            _progressTimer.Start();
        }

        // callback when progress timer has been elapsed
        private void OnProgressTimerElapsed()
        {            
            // The timer stops once the target is reached. StartProgress(5, 20, ...) raises 15
            // events, roughly 5.6 seconds apart from start to end at 375 ms per tick, while a
            // start at or above the target stops on the first tick with no event.
            if (_progress >= _progressTarget)
            {
                _progressTimer.Stop();
                return;
            }

            _progress += 1;
            InvokeProgress(_progress, _progressMessage);            
        }

        #endregion

        #endregion

        #endregion
    }
}
