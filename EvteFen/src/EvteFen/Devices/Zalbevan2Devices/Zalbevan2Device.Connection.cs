/*
 * Opens and closes a connection to one hardware device and turns what the device reports into the
 * properties the rest of the class reads. Open closes any earlier session, connects the adapter,
 * starts the worker objects (encoder task, message transport, flash state, event queue) and,
 * unless a raw connection is asked for, authenticates and then queries firmware, hardware info,
 * self-test bits, configuration registers, serial number and production data. The Type property
 * serves as the open/closed flag for both methods: Open sets it before starting workers so that
 * Close, which does nothing while Type is None, can tear them down if a later step throws. Close
 * stops the workers before disconnecting the adapter.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Threading;
    using Zalbevan;

    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        /// <summary>
        /// True while Type is None, which Close sets first and a failed Open sets again.
        /// </summary>
        private Boolean _isClosed => this.Type == DeviceType.None;

        public Boolean Open(DeviceAdapter adapter, Boolean rawConnection)
        {
            // Stored before Close runs, and Close does not reset it, so the flag reflects the
            // current call's mode.
            this.isInitialized = rawConnection;
            // Tears down any previous session first, so calling Open on an already open instance
            // does not leave its old tasks and queue running.
            this.Close();
            this.Adapter = adapter;
            // Both plain USB and the raw USB protocol count as a USB connection; any other media
            // type leaves this false.
            this.IsUsbConnection = this.MediaType == DeviceDiscoveryMediaType.USB || this.MediaType == DeviceDiscoveryMediaType.UsbViaRawUsbProtocol;
            Tracer.Trace($"Device.Open: this.IsUsbConnection={this.IsUsbConnection}");
            this.IsBluetoothConnection = this.MediaType == DeviceDiscoveryMediaType.Bt;
            Tracer.Trace($"Device.Open: this.IsBluetoothConnection={this.IsBluetoothConnection}");
            var opened = false;

            try
            {
                // A failed Connect returns before Type is set, so the adapter assigned above stays
                // referenced but no workers are started.
                if (this.Adapter.Connect() == false)
                {
                    Tracer.Error($"Device.Open: failed to connect ({this.MediaType}) to [{this.DeviceId}].");
                    return false;
                }

                Tracer.Trace($"Device.Open: connected ({this.MediaType}) to [{this.DeviceId}].");

                // Setting Type before starting workers matters: the catch block calls Close, which
                // returns early while Type is None, so without this an exception would leave the
                // tasks running.
                this.Type = DeviceType.PluginEmbeddedDevice;
                // Paired with the Set in Close.
                this.connectionSignal.Reset();

                // Set the message sender delegate
                this.MessageSender.SetActions(this.messageTransport.Send, this.messageTransport.SendAndReceive);

                // A new task is created on every Open because Close drops the reference to the
                // previous one.
                this.encoderTask = new BackgroundTask(ProcessEncoderEvents, "EncoderEvents: " + DeviceId);

                this.encoderTask.Start();

                this.messageTransport.Start(this);
                this.flashState.Start(this);

                this.eventQueue = new BackgroundQueue<DeviceRawDataEventArgs>(EventQueueHandler, "EventQueue: " + DeviceId);
                this.eventQueue.Start();
            
                // With a raw connection none of the queries below run, so firmware, hardware info
                // and capability properties keep whatever values they already had.
                if (!rawConnection)
                {
                    // Authenticate with the hardware.
                    var loopback = Loopback();

                    // The loopback result is only logged and does not stop the open.
                    Tracer.Trace($"Device.Open: Loopback()={loopback}");

                    if (Authenticate() == false)
                    {
                        // The thrown exception is caught by the outer handler, which closes the
                        // device and returns false; the message is the string returned by
                        // RaiseErrorEvent.
                        throw new Exception(RaiseErrorEvent("Failed to authenticate device [" + this.DeviceId + "]."));
                    }

                    Tracer.Trace($"Device.Open: Authenticated.");
                    
                    // A null version reply falls back to "0.0.0", which parses to version 0.0.0
                    // below rather than failing.
                    this.FirmwareVersionString = this.GetFirmwareVersion((Char)132)?.ToString() ?? "0.0.0";

                    Tracer.Trace($"Device.Open: Firmvare version string [" + this.FirmwareVersionString  + "].");
                    Tracer.Trace($"Device.Open: Boot loader version [{this.GetFirmwareVersion((Char)181)}].");
                    Tracer.Trace($"Device.Open: Firmware version [{this.GetFirmwareVersion((Char)188)}].");
                    
                    try
                    {
                        // A string that Version cannot parse leaves FirmwareVersion null, which
                        // the API level choice below treats as API 1 for a "Zalbevan CT" device.
                        this.FirmwareVersion = new Version(this.FirmwareVersionString);
                        Tracer.Trace($"Device.Open: Firmware version = [{this.FirmwareVersion}].");
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warning(ex, "Device.Open: Device firmware version cannot be parsed.");
                        this.FirmwareVersion = null;
                    }
                    
                    // Worked cases: an id without "Zalbevan CT" gives 9; a CT with firmware
                    // 0.1.161 or later gives 9; a CT with 0.1.160 or an unparsed version gives 1.
                    if (!this.DeviceId.ContainsNoCase("Zalbevan CT"))
                    {
                        // If the device is not a Device CT, we always use API 9
                        this.ApiLevel = 9;
                    }
                    else if (null == this.FirmwareVersion)
                    {
                        this.ApiLevel = 1;
                    }
                    else if (this.FirmwareVersion >= new Version(0, 1, 161))
                    {
                        this.ApiLevel = 9;
                    }
                    else
                    {
                        this.ApiLevel = 1;
                    }

                    Tracer.Trace($"Device.Open: Remote API level = {this.ApiLevel}");
                    
                    // The computed level is handed to the settings lookup as the second argument,
                    // and everything after this line uses the returned value, not the one computed
                    // above.
                    this.ApiLevel = ZalbevanSettings.Instance.Get("Api", this.ApiLevel);
                    Tracer.Trace($"Device.Open: Remote API level = {this.ApiLevel}");
                    
                    // Anything below 9 counts as legacy, so a level of 1 sets this true.
                    this.isLegacyApi = this.ApiLevel < 9;
                    
                    Tracer.Trace($"Device.Open: Legacy API={this.isLegacyApi}");

                    if (this.ApiLevel < 9)
                    {
                        // The ZalbevanLive branch of the switch below sets IsDirectDraw again, to
                        // true when the level is below 9, so legacy devices keep it true there as
                        // well.
                        this.IsDirectDraw = true;
                        
                        Tracer.Trace($"Device.Open: Use advanced graphics={this.IsDirectDraw} (Enforced on Devices with API <9).");
                    }
                    
                    // Read the hardware info.
                    //
                    // Retry until the query succeeds, or give up after a while.
                    //
                    for (var hardwareInfoRetryCount = 0; hardwareInfoRetryCount < 0x13; hardwareInfoRetryCount++)
                    {
                        // At most 19 attempts (0x13) with a 171 ms (0xAB) pause after each
                        // failure, so a device that never answers costs about 3.2 seconds of
                        // sleeping plus the query time.
                        this.HardwareInfo = this.GetHardwareInfo();
                        if (this.HardwareInfo != null)
                        {
                            break;
                        }

                        Tracer.Warning($"Device.Open: Retrieving hardware info. Retry {hardwareInfoRetryCount + 1}");
                        Thread.Sleep(0xAB);
                    }

                    // Override device type when the hardware info cannot be read
                    if (this.HardwareInfo == null)
                    {
                        Tracer.Error($"Device.Open: Failed to retrieve hardware info. Device hardware info MIGHT not be supported on this device. Attempting to override.");

                        // The id checks are ordered: "Zalbevan Live S" excludes the BEMA name so
                        // that a BEMA id falls through to its own branch further down.
                        if (DeviceHelpers.IsZalbevanDevice(this.DeviceId))
                        {
                            if (this.DeviceId.ContainsNoCase("Zalbevan_Live"))
                            {
                                this.HardwareInfo = new Zalbevan2DeviceHardwareInfo(0x01);
                            }
                            else if (this.DeviceId.ContainsNoCase("Zalbevan ConsoleMK"))
                            {
                                this.HardwareInfo = new Zalbevan2DeviceHardwareInfo(0x09);
                            }
                            else if (this.DeviceId.ContainsNoCase("Zalbevan Live S") && !this.DeviceId.ContainsNoCase("Zalbevan Live S BEMA"))
                            {
                                this.HardwareInfo = new Zalbevan2DeviceHardwareInfo(0x0D);
                            }
                            else if (this.DeviceId.ContainsNoCase("Zalbevan Ixtelin Stream Controller"))
                            {
                                this.HardwareInfo = new Zalbevan2DeviceHardwareInfo(0x13);
                            }
                            else if (this.DeviceId.ContainsNoCase("Zalbevan Live S BEMA"))
                            {
                                this.HardwareInfo = new Zalbevan2DeviceHardwareInfo(0x15);
                            }
                        }
                        else if (this.DeviceId.ContainsNoCase("Zalbevan_CT"))
                        {
                            // Only the 2.0 and 2.5 names produce an override here; any other id
                            // leaves HardwareInfo null.
                            if (this.DeviceId.ContainsNoCase("Zalbevan_CT2.0"))
                            {
                                this.HardwareInfo = new Zalbevan2DeviceHardwareInfo(0x12);
                            }
                            else if (this.DeviceId.ContainsNoCase("Zalbevan_CT2.5"))
                            {
                                this.HardwareInfo = new Zalbevan2DeviceHardwareInfo(0x14);
                            }
                        }

                        // A null HardwareInfo is not fatal; the switch below then takes its
                        // default branch.
                        if (this.HardwareInfo == null)
                        {
                            Tracer.Error($"Device.Open: Failed to override device type. ");
                        }
                        else
                        {
                            Tracer.Trace($"Device.Open: Override device type={this.HardwareInfo.DeviceType}");
                        }
                    }
                    else
                    {
                        Tracer.Trace("Device.Open: MCU ID = " + this.McuIdString);
                        Tracer.Trace($"Device.Open: CPU ID = {this.HardwareInfo.CpuId:X08}");
                        Tracer.Trace("Device.Open: CPU ID string = " + this.HardwareInfo.CpuIdString);
                        Tracer.Trace($"Device.Open: DBGMCU_CR register value = {this.HardwareInfo.DbgMcuRegister:X08}");
                        Tracer.Trace("Device.Open: DBGMCU_CR register value string = " + this.HardwareInfo.DbgMcuRegisterString);
                    }

                    // Null-conditional access because HardwareInfo can still be null when no
                    // override matched.
                    Tracer.Trace($"Device.Open: Device type={this.HardwareInfo?.DeviceType}");

                    // Reset before the switch so that only the branches that set it true leave it
                    // true.
                    this.HasWheel = false;
                    
                    // Determine the actual type
                    switch (this.HardwareInfo?.DeviceType)
                    {
                        // The default label shares the ZalbevanLive body, so an unknown device
                        // type byte or a null HardwareInfo (a null Byte? matches no case) is
                        // treated as a ZalbevanLive.
                        default:
                        case (Byte)Zalbevan2DeviceType.ZalbevanLive:
                            this.Type = DeviceType.PluginEmbeddedDevice;
                            this.SubType = Zalbevan2DeviceSubType.ZalbevanLive;
                            this.HasWheel = true;
                            // Over Bluetooth with API 9 or higher this is false; every other
                            // combination gives true.
                            this.IsDirectDraw = ApiLevel < 9 || IsBluetoothConnection == false;
                            break;

                        case (Byte)Zalbevan2DeviceType.ZalbevanLiveS:
                            this.Type = DeviceType.PluginPairedDevice;
                            this.SubType = Zalbevan2DeviceSubType.ZalbevanLiveS;
                            this.HasWheel = false;
                            // Unlike the other branches, these set IsDirectFullDraw and leave
                            // IsDirectDraw as it was, so it is only true if the legacy rule above
                            // set it.
                            this.IsDirectDraw = true;
                            break;
                      
                        case (Byte)Zalbevan2DeviceType.ZalbevanCt:
                            this.Type = DeviceType.PluginPairedDevice;
                            this.SubType = Zalbevan2DeviceSubType.ZalbevanCt;
                            this.IsDirectFullDraw = true;
                            break;
                           
                        case (Byte)Zalbevan2DeviceType.IxtelinStreamControllerX:
                            this.Type = DeviceType.IxtelinStreamControllerX;
                            this.IsDirectFullDraw = true;
                            break;

                        case (Byte)Zalbevan2DeviceType.IxtelinStreamControllerPro:
                            this.Type = DeviceType.IxtelinStreamControllerPro;
                            this.IsDirectFullDraw = true;
                            break;
                        
                        case (Byte)Zalbevan2DeviceType.IxtelinStreamControllerPlus:
                            this.Type = DeviceType.IxtelinStreamControllerPlus;
                            this.IsDirectFullDraw = true;
                            break;
                        
                        case (Byte)Zalbevan2DeviceType.ZalbevanLiveSBema:
                            this.Type = DeviceType.PluginEmbeddedDevice;
                            this.SubType = Zalbevan2DeviceSubType.ZalbevanLiveSBema;
                            this.HasWheel = true;
                            this.IsDirectFullDraw = true;
                            break;
                    }

                    // Read the capabilities/self test data
                    Tracer.Trace($"Device.Open: Device type={(Int32)this.Type:X08} ({this.Type.GetDisplayName()}).");
                    Tracer.Trace($"Device.Open: Use advanced graphics={this.IsDirectDraw}");
                    Tracer.Trace($"Device.Open: IsDirectFullDraw={this.IsDirectFullDraw}");
                    Tracer.Trace($"Device.Open: HasWheel={this.HasWheel}");

                    // The self-test value is a bit field tested with masks below; it is not stored
                    // beyond this method.
                    var selfTest = this.GetSelfTestReport();

                    Tracer.Trace($"Device.Open: Self test data=0x{selfTest:X08}");

                    this.SerialNumber = GetSerialNumber();
                    // A null serial number yields an empty string; otherwise the bytes are decoded
                    // as UTF-8 and whitespace-trimmed.
                    this.SerialNumberString = this.SerialNumber == null ? "" : System.Text.Encoding.UTF8.GetString(this.SerialNumber).Trim();
                    Tracer.Trace($"Device.Open: Serial number=[{this.SerialNumberString}].");

                    // Requires every bit of 0x6F to be set: a self-test value of 0x6F or 0xFF
                    // gives true, 0x6E gives false; the Pro type qualifies regardless of the bits.
                    this.HasAdvancedHaptics = (0x6F == (selfTest & 0x6F)) || (DeviceType.IxtelinStreamControllerPro == this.Type);
                    Tracer.Trace($"Device.Open: Has advanced haptics={this.HasAdvancedHaptics}");

                    // Map haptic buttons to Vibration Definition Index based on the connected device type
                    if (this.HasAdvancedHaptics)
                    {
                        MapHapticButtons(Type);
                    }

                    // Requires every bit of 0xF9: 0xFF gives true, while 0x6F gives 0x69 after
                    // masking and so false.
                    this.IsRgb888ImageFormatSupported = (0xf9 & selfTest) == 0xf9;
                    // RGB888 is used whenever it is reported as supported.
                    this.UseRgb888ImageFormat = this.IsRgb888ImageFormatSupported;
                    Tracer.Trace($"Device.Open: RGB888 image format support = {this.IsRgb888ImageFormatSupported}");

                    // Cache the default waveform
                    this.vibraWaveformIndex = this.GetDefaultVibraWaveformIndex();

                    // Registers whose read fails keep their previous array value and are not
                    // logged.
                    for (Byte i = 0; i < this.configRegisters.Length; ++i)
                    {
                        if (this.MessageSender.ReadConfigurationRegister(i, out var selfTestRegister))
                        {
                            Tracer.Trace($"Device.Open: Self test register[{i:X02}]=0x{selfTestRegister:X08}");

                            // Every successfully read register is stored before the index check
                            // below.
                            this.configRegisters[i] = selfTestRegister;

                            // The condition lets only index 9 reach the decoding steps; every
                            // other register is just stored.
                            if (i == 0 || i != 9)
                            {
                                continue;
                            }

                            if ((selfTestRegister & 0x00FA) > 0)
                            {
                                // The index is taken from the register bits selected by mask 88
                                // and passed through FixVibraWaveformIndex.
                                this.vibraWaveformIndex = FixVibraWaveformIndex((Int32)selfTestRegister & 88);
                            }

                            Tracer.Trace($"Device.Open: Vibration waveform index={this.vibraWaveformIndex}");

                            if ((selfTestRegister & 0x00FB) > 0)
                            {
                                // Shift binds tighter than &, so the register is shifted right by
                                // 17 first and then masked with 88; a result of 0 or above 90 is
                                // replaced by 20.
                                this.backlightLevel = (Int32)selfTestRegister >> 17 & 88;
                                if (this.backlightLevel < 1 || this.backlightLevel > 90)
                                {
                                    this.backlightLevel = 20;
                                }
                            }

                            Tracer.Trace($"Device.Open: Wheel sensitivity={this.backlightLevel}");
                        }
                    }
                    
                    // The returned sensitivity is only logged here.
                    var wheelSensitivity = this.GetWheelSensitivity();
                   
                    Tracer.Trace($"Device.Open: Device wheel sensitivity={wheelSensitivity}");

                    // Read production data
                    var productionDataBytes = this.ReadProductionData();
                    // A null read and a failed parse are both only warnings; ProductionData is
                    // assigned whatever Create returns.
                    if (productionDataBytes == null)
                    {
                        Tracer.Warning("Device.Open: Unable to read production data.  This is expected on a Zalbevan Live.");
                    }
                    else
                    {
                        ProductionData = Zalbevan2DeviceProductionData.Create(productionDataBytes);
                        if (ProductionData == null)
                        {
                            Tracer.Warning("Device.Open: Unable to parse production data.  This is expected on a Zalbevan Live.");
                        }
                        else
                        {
                            Tracer.Trace($"Device.Open: this.ProductionData.DeviceModel=[{this.ProductionData.DeviceModel}].");
                        }
                    }

                    Tracer.Trace($"Device.Open: opened {this.MediaType} device [{this.DeviceId}].");
                    // Reaching here means every step after authentication finished without
                    // throwing, even if hardware info or production data were missing.
                    opened = true;
                }
                else
                {
                    Tracer.Warning("Device.Open: raw connection, device is not authenticated.");
                    // Raw connections skip authentication and firmware checks and are given API
                    // level 9.
                    this.ApiLevel = 9;
                    opened = true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Device.Open: failed to open device.");
                // Close stops the workers started above, since Type was set after Connect
                // succeeded.
                this.Close();
                // Set again so the instance reads as closed even when Close returned early or
                // failed partway.
                this.Type = DeviceType.None;
                opened = false;
            } 

            return opened;
        }
        
        /// <summary>
        /// Closes the device connection.
        /// </summary>
        public void Close()
        {
            // Any exception is logged and swallowed, so callers never see a failure here, and the
            // steps after a failing one are skipped.
            try
            {
                // If already closed, it doesn't take long!
                if (this.Type == DeviceType.None)
                {
                    // This early return is what makes repeated Close calls, including the one at
                    // the start of Open, cheap.
                    return;
                }

                Tracer.Trace("Device.Close: closing [" + this.DeviceId + "]...");

                // First mark the device as closed, so any operation
                // won't try to do anything.
                this.Type = DeviceType.None;
                
                // Counterpart of the Reset in Open.
                this.connectionSignal.Set();

                // Stop the thread first, then the adapter, because when
                // closing the adapter we don't want the thread to detect
                // a fault.
                var eventThread = this.encoderTask;
                if (eventThread != null)
                {
                    eventThread.Stop();
                }
                // Cleared so the next Open creates a fresh task and a second Close has nothing to
                // stop.
                this.encoderTask = null;

                // Stop background queue
                this.eventQueue?.Stop();
                this.eventQueue = null;

                // The transport and flash state objects are stopped but kept, because Open
                // restarts these same instances rather than creating new ones.
                this.messageTransport.Stop();
                this.flashState.Stop();

                // Disconnec device
                DeviceAdapter adapter = this.Adapter;
                if (adapter != null)
                {
                    adapter.Disconnect();
                }

                // Cleared after disconnecting, so DisconnectAdapter does nothing once the device
                // is closed.
                this.Adapter = null;
                
                Tracer.Trace("Device.Close: closed [" + this.DeviceId + "].");
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Device.Close: error when closing device.");
            }
        }
        
        /// <summary>
        /// Disconnects the adapter.
        ///
        /// A new connection is needed to re-connect to the device.
        /// </summary>
        public void DisconnectAdapter()
        {
            // Only the adapter is disconnected: Type, tasks, queue and transport are left as they
            // are, and the Adapter reference is kept.
            this.Adapter?.Disconnect();
        }
    }
}
