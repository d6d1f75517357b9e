/*
 * Opens and closes the connection to a device of this partial class. Open first calls Close to end
 * any earlier session, then connects the adapter and starts the encoder task, transport, flash
 * controller and input queue. Unless a raw connection is requested, it then queries the device for
 * loopback, authentication, firmware, hardware info, self-test, serial number, configuration
 * registers and production data, and uses the replies to set Type, the API level, and the drawing
 * and haptic flags. Type doubles as the open/closed state: DeviceType.Unknown means closed, and
 * Close sets it first so other threads see the device as closed before its workers stop. An
 * exception inside the connection sequence is caught; the session is closed and Open returns
 * false.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Text;
    using System.Threading;

    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        /// <summary>
        /// Sets the flash controller to flash mode and clears the transport, then blocks the
        /// calling thread for an embedded delay before returning.
        /// </summary>
        public void SetFlashingMode()
        {
            flashController.IsFlashMode = true;

            transport.Clear();

            Thread.Sleep(EmbeddedData.GetIntValue(71));
        }

        /// <summary>
        /// Reports the device as closed whenever Type is DeviceType.Unknown, the same test Close
        /// uses to return early.
        /// </summary>
        private bool _isClosed => Type == DeviceType.Unknown;

        public bool Open(DeviceAdapter adapter, bool rawConnection)
        {
            // The rawConnection flag is stored in isDisposed. It later decides whether Open stops
            // right after starting the workers, skipping authentication and all device queries.
            isDisposed = rawConnection;

            // Calling Close first means a second Open on a live device stops the old workers and
            // disconnects the old adapter before the new one is stored. On a device whose Type is
            // already Unknown, Close returns at once.
            Close();

            Adapter = adapter;

            // Both connection flags come from MediaType before connecting. IsBluetoothConnection
            // is used again in the default model branch to decide IsDirectDraw.
            IsUsbConnection = DeviceDiscoveryMediaType.Usb == MediaType ||
                              DeviceDiscoveryMediaType.WinUsb == MediaType;
            Tracer.Trace($"Using USB connection = {IsUsbConnection}");

            IsBluetoothConnection = DeviceDiscoveryMediaType.Bluetooth == MediaType;
            Tracer.Trace($"Using Bluetooth connection = {IsBluetoothConnection}");

            try
            {
                // If Connect returns false, Open returns false without starting any worker and
                // without changing Type.
                if (!Adapter.Connect())
                {
                    Tracer.Error($"Could not open device {MediaType} '{DeviceId}'");

                    return false;
                }

                Tracer.Trace($"Opened device {MediaType} '{DeviceId}'");

                // Setting Type away from Unknown marks the device as open, so any Close from here
                // on does the full teardown. The actual model is chosen later from the hardware
                // info.
                Type = DeviceType.ZalbevanLive;

                // Threads that wait on readyEvent block again from this point; Close sets the
                // event to release them.
                readyEvent.Reset();

                // MessageSender is bound to this device's transport here, before any query, so
                // later calls such as ReadConfigurationRegister go through that transport.
                MessageSender.SetActions(transport.Send, transport.SendAndReceive);

                // Allocate a task to process encoder events
                encoderTask = new BackgroundTask(this.ProcessEncoderEvents, $"Encoder Event Server {DeviceId}");
                encoderTask.Start();

                transport.Start(this);

                flashController.Start(this);

                eventQueue = new BackgroundQueue<DeviceRawDataEventArgs>(this.EventQueueHandler, $"Input Thread {DeviceId}");
                eventQueue.Start();

                // For a raw connection, the API level is taken straight from embedded data and
                // Open returns true with the workers running. Firmware, hardware info, serial
                // number, registers and production data are not read in that case.
                if (isDisposed)
                {
                    Tracer.Warning(StringResources.Lookup(67548));

                    ApiLevel = EmbeddedData.GetIntValue(9);

                    return true;
                }

                var loopback = Loopback();
                Tracer.Trace($"{StringResources.Lookup(67576)}{loopback}");

                // Perform authentication
                if (!Authenticate())
                {
                    // This throw is caught by the outer catch, which closes the device and returns
                    // false. The message is whatever RaiseErrorEvent returns.
                    throw new Exception(RaiseErrorEvent("'" + DeviceId + StringResources.Lookup(67491)));
                }

                Tracer.Trace("Device authenticated");

                // Get the device firmware version
                FirmwareVersionString = GetFirmwareVersion((char)EmbeddedData.GetIntValue(125))?.ToString() ?? "Unknown";
                Tracer.Trace($"Firmware Version = {FirmwareVersionString}");

                Tracer.Trace($"MCU version = {GetFirmwareVersion((char)EmbeddedData.GetIntValue(168))}");
                Tracer.Trace($"BLE version = {GetFirmwareVersion((char)EmbeddedData.GetIntValue(176))}");

                try
                {
                    // The Version constructor accepts two to four dot-separated numbers, such as
                    // "1.2.3". Any other string throws into the catch below.
                    FirmwareVersion = new Version(FirmwareVersionString);

                    Tracer.Trace($"Firmware VERSION  = {FirmwareVersion}");
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, $"Failed to parse firmware version");
                        
                    // A firmware string that does not parse is not fatal; it only leaves
                    // FirmwareVersion null, which selects API level 1 for Zalbevan2 devices.
                    FirmwareVersion = null;
                }

                // Only devices whose id contains "Zalbevan2" are gated on firmware version; every
                // other device gets the embedded API level directly.
                if (!DeviceId.ContainsNoCase("Zalbevan2"))
                {
                    ApiLevel = EmbeddedData.GetIntValue(9);
                }
                else if (null == FirmwareVersion)
                {
                    ApiLevel = 1;
                }
                else if (FirmwareVersion >= new Version(0, 1, EmbeddedData.GetIntValue(148)))
                {
                    ApiLevel = EmbeddedData.GetIntValue(9);
                }
                else
                {
                    ApiLevel = 1;
                }

                Tracer.Trace($"ApiLevel = {ApiLevel}");
                // A stored setting named ApiLevel, if present, replaces the computed level; the
                // computed value is passed as the fallback. Both flags set just below use the
                // level after this override.
                ApiLevel = ZalbevanSettings.Instance.Get(nameof(ApiLevel), ApiLevel);
                Tracer.Trace($"ApiLevel = {ApiLevel}");

                isInitialized = ApiLevel < EmbeddedData.GetIntValue(9);
                Tracer.Trace($"Use old display flush method (FlushEventArgs) = {isInitialized}");

                if (ApiLevel < EmbeddedData.GetIntValue(9))
                {
                    IsDirectDraw = true;
                    Tracer.Trace($"IsDirectDraw = {IsDirectDraw} (ApiLevel <= AppInfo.ApiLevel2)");
                }

                // Get the hardware info
                for (var i = 0; i < EmbeddedData.GetIntValue(19); i++)
                {
                    HardwareInfo = GetHardwareInfo();
                    if (null != HardwareInfo) { break; }

                    Tracer.Warning($"No response from device {i + 1} in a row when querying hardware info");
                    Thread.Sleep(EmbeddedData.GetIntValue(159));
                }
                // With no reply, the model is guessed from substrings of DeviceId. The first
                // matching test wins, so the broader "Live", "IxtelinStreamController" and "293"
                // tests exclude "Live_S", the "X" variant and "293V3", which their own branches
                // handle.
                if (null == HardwareInfo)
                {
                    // We will default to create the appropriate hardware info manually
                    Tracer.Error("Failed getting hardware information or device model id is unknown");

                    // An id that passes IsZalbevanDevice but matches none of these substrings, or
                    // that is neither a Zalbevan id nor a StreamDock id, leaves HardwareInfo null.
                    if (DeviceId.IsZalbevanDevice())
                    {
                        if (DeviceId.ContainsNoCase(@"Live") && !DeviceId.ContainsNoCase(@"Live_S"))
                        {
                            HardwareInfo = new Zalbevan2DeviceHardwareInfo(1);
                        }
                        else if (DeviceId.ContainsNoCase(@"ZalbevanCt"))
                        {
                            HardwareInfo = new Zalbevan2DeviceHardwareInfo((byte)EmbeddedData.GetIntValue(9));
                        }
                        else if (DeviceId.ContainsNoCase(@"Live_S"))
                        {
                            HardwareInfo = new Zalbevan2DeviceHardwareInfo((byte)EmbeddedData.GetIntValue(13));
                        }
                        else if (DeviceId.ContainsNoCase(@"IxtelinStreamController") && !DeviceId.ContainsNoCase(@"IxtelinStreamControllerX"))
                        {
                            HardwareInfo = new Zalbevan2DeviceHardwareInfo((byte)EmbeddedData.GetIntValue(19));
                        }
                        else if (DeviceId.ContainsNoCase(@"IxtelinStreamControllerX"))
                        {
                            HardwareInfo = new Zalbevan2DeviceHardwareInfo((byte)EmbeddedData.GetIntValue(21));
                        }
                    }
                    else if (DeviceId.ContainsNoCase(@"StreamDock"))
                    {
                        if (DeviceId.ContainsNoCase(@"293") && !DeviceId.ContainsNoCase(@"293V3"))
                        {
                            HardwareInfo = new Zalbevan2DeviceHardwareInfo((byte)EmbeddedData.GetIntValue(18));
                        }
                        else if (DeviceId.ContainsNoCase(@"293V3"))
                        {
                            HardwareInfo = new Zalbevan2DeviceHardwareInfo((byte)EmbeddedData.GetIntValue(20));
                        }
                    }

                    // HardwareInfo stays null here when no substring matched. Later code reads it
                    // with ?., so the model switch falls to its default branch.
                    if (null == HardwareInfo)
                    {
                        Tracer.Error($"Failed to create hardware information");
                    }
                    else
                    {
                        Tracer.Trace($"Created hardware information for DeviceType: {HardwareInfo.DeviceType}");
                    }
                }
                else
                {
                    Tracer.Trace($"hardwareInfo.CpuId = 0b{McuIdString}");

                    Tracer.Trace($"hardwareInfo.CpuId = 0x{HardwareInfo.CpuId:X8}");
                    Tracer.Trace($"hardwareInfo.CpuId = 0b{HardwareInfo.CpuIdString}");

                    Tracer.Trace($"hardwareInfo.DbgMcuRegister = 0x{HardwareInfo.DbgMcuRegister:X8}");
                    Tracer.Trace($"hardwareInfo.DbgMcuRegister = 0b{HardwareInfo.DbgMcuRegisterString}");
                }

                Tracer.Trace($"DeviceType = {HardwareInfo?.DeviceType}");

                // HasWheel is cleared first, so only the case 7 and default branches turn it on.
                HasWheel = false;

                // A null HardwareInfo reaches the default branch. Cases 3 to 7 do not touch
                // IsDirectDraw, so it keeps any value set earlier from the API level. Case 2 and
                // the default branch overwrite it.
                switch (HardwareInfo?.DeviceType)
                {
                    case 2:
                        Type = DeviceType.ZalbevanCt;
                        SubType = Zalbevan2DeviceSubType.ZalbevanCt_Classic;
                        HasWheel = false;
                        IsDirectDraw = true;
                        break;
                    case 3:
                        Type = DeviceType.ZalbevanCt;
                        SubType = Zalbevan2DeviceSubType.ZalbevanCt_Edu;
                        IsDirectFullDraw = true;
                        break;
                    case 4:
                        Type = DeviceType.IxtelinStreamController;
                        IsDirectFullDraw = true;
                        break;
                    case 5:
                        Type = DeviceType.IxtelinStreamControllerX;
                        IsDirectFullDraw = true;
                        break;
                    case 6:
                        Type = DeviceType.ZalbevanLiveS;
                        IsDirectFullDraw = true;
                        break;
                    case 7:
                        Type = DeviceType.ZalbevanLive;
                        SubType = Zalbevan2DeviceSubType.StreamDock293;
                        HasWheel = true;
                        IsDirectFullDraw = true;
                        break;
                    default:
                        Type = DeviceType.ZalbevanLive;
                        SubType = Zalbevan2DeviceSubType.ZalbevanNotSupported;
                        HasWheel = true;
                        // In this branch, any non-Bluetooth connection gets direct draw, whatever
                        // the API level. Over Bluetooth, direct draw depends only on the API level
                        // being below the embedded value.
                        IsDirectDraw = ApiLevel < EmbeddedData.GetIntValue(9) || !IsBluetoothConnection;
                        break;
                }

                Tracer.Trace($"Device Type = {(int)Type:X8} '{Type.GetDisplayName()}'");
                Tracer.Trace($"IsDirectDraw = {IsDirectDraw}");
                Tracer.Trace($"IsDirectFullDraw = {IsDirectFullDraw}");
                Tracer.Trace($"HasWheel = {HasWheel}");

                // Bits of the self-test report are tested below to decide advanced haptics and
                // RGB888 support.
                var selfTestReport = GetSelfTestReport();
                Tracer.Trace($"{StringResources.Lookup(73223)}{selfTestReport:X8}");

                SerialNumber = GetSerialNumber();

                // A null serial becomes an empty string; otherwise the bytes are decoded as UTF-8
                // and trimmed.
                SerialNumberString = SerialNumber == null ? "" : Encoding.UTF8.GetString(SerialNumber).Trim();
                Tracer.Trace($"SerialNumber = {SerialNumberString}");

                // The masked report must equal the mask, so every mask bit has to be set. For
                // example, mask 0b0110 with report 0b0111 gives 0b0110, which is true, while
                // report 0b0100 gives false. IsStreamControllerX gets haptics whatever the report
                // says.
                HasAdvancedHaptics = (EmbeddedData.GetIntValue(107) == ((int)selfTestReport & EmbeddedData.GetIntValue(107))) ||
                                        DeviceType.IxtelinStreamControllerX == Type;
                Tracer.Trace($"HasAdvancedHaptics = {HasAdvancedHaptics}");

                if (HasAdvancedHaptics) { MapHapticButtons(Type); }

                // This uses the same all-bits test. UseRgb888ImageFormat starts equal to whether
                // the format is supported.
                IsRgb888ImageFormatSupported = EmbeddedData.GetIntValue(238) == ((int)selfTestReport & EmbeddedData.GetIntValue(238));
                UseRgb888ImageFormat = IsRgb888ImageFormatSupported;
                Tracer.Trace($"IsRgb888ImageFormatSupported = {IsRgb888ImageFormatSupported}");

                // The default waveform index applies unless the register decoded below carries its
                // own value.
                vibraWaveformIndex = GetDefaultVibraWaveformIndex();

                // Every register index is read in turn. A failed read leaves that entry unchanged,
                // and the decoding below is skipped for it.
                for (byte i = 0; i < configRegisters.Length; i++)
                {
                    if (MessageSender.ReadConfigurationRegister(i, out var registerValue))
                    {
                        Tracer.Trace($"Read DeviceRegisters[{i}] = 0x{registerValue:X8}");

                        configRegisters[i] = registerValue;

                        // Only the nonzero index equal to the embedded value is decoded further;
                        // every other register is just stored.
                        if (i == 0 || EmbeddedData.GetIntValue(9) != i)
                        {
                            continue;
                        }

                        // When the flag bit is set, the waveform index comes from the masked low
                        // bits after passing through FixVibraWaveformIndex.
                        if ((registerValue & (uint)EmbeddedData.GetIntValue(239)) > 0)
                        {
                            vibraWaveformIndex = FixVibraWaveformIndex((int)registerValue & EmbeddedData.GetIntValue(89));
                        }
                        
                        Tracer.Trace($"_vibraWaveformIndex = {vibraWaveformIndex}");

                        if ((registerValue & (uint)EmbeddedData.GetIntValue(240)) > 0)
                        {
                            // The level is a shifted, masked field of the register. A result below
                            // 1 or above the embedded maximum is replaced by an embedded default.
                            backlightLevel = (int)(registerValue >> EmbeddedData.GetIntValue(17)) & EmbeddedData.GetIntValue(89);
                            if (backlightLevel < 1 || backlightLevel > EmbeddedData.GetIntValue(91))
                            {
                                backlightLevel = EmbeddedData.GetIntValue(20);
                            }
                        }

                        Tracer.Trace($"_wheelSensitivity = {backlightLevel}");
                    }
                }

                Tracer.Trace($"Backlight Level = {GetWheelSensitivity()}");

                // Missing or unparsable production data only logs a warning. Open still succeeds,
                // and ProductionData is not assigned.
                var cpd = this.ReadProductionData();
                if (cpd == null)
                {
                    Tracer.Warning("Failed reading production data from Zalbevan 2 device");
                }
                else
                {
                    this.ProductionData = Zalbevan2DeviceProductionData.Create(cpd);
                    if (this.ProductionData == null)
                    {
                        Tracer.Warning("Failed parsing production data from Zalbevan 2 device");
                    }
                    else
                    {
                        Tracer.Trace($"Parsed production data, DeviceModel = '{this.ProductionData.DeviceModel}'");
                    }
                }

                Tracer.Trace($"Opened Zalbevan 2 device {MediaType} '{DeviceId}'");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed to connect to Zalbevan 2 device");

                // get rid of this device and all its resources
                Close(); Type = DeviceType.Unknown;

                return false;
            }
        }

        /// <summary>
        /// Stops the workers in a fixed order and disconnects the adapter. Because of the guard
        /// below, a call on a device that is already closed does nothing.
        /// </summary>
        public void Close()
        {
            try
            {
                if (DeviceType.Unknown == Type)
                {
                    return;
                }

                Tracer.Trace($"*  Zalbevan2Device::Close  *  deviceIndex = {DeviceId}  *");

                // First mark device as closed and unavailable to prevent
                // any additional threads from doing anything to this device.
                Type = DeviceType.Unknown;

                // Wake up any blocked threads
                readyEvent.Set();

                // The encoder task and the event queue are dropped after stopping, so the next
                // Open creates new ones.
                encoderTask?.Stop(); encoderTask = null;

                eventQueue?.Stop();
                eventQueue = null;

                // Terminate secondary threads/queues
                transport.Stop();
                // The transport and flash controller are only stopped, not replaced; the next Open
                // starts these same instances again.
                flashController.Stop();

                // Disconnect this device's adapter to free up the USB endpoint
                DeviceAdapter adapter = Adapter;
                if (null != adapter) { adapter.Disconnect(); }
                Adapter = null;

                Tracer.Trace($"*  Zalbevan2Device::Close  *  deviceIndex = {DeviceId}  *  Closed  *");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and never reach the caller. Steps after the failing one
                // are skipped, although Type is already Unknown once the guard has passed.
                Tracer.Warning(ex, "*  Zalbevan2Device::Close  *  Exception when closing device");
            }
        }

        public void DisconnectAdapter()
        {
            // Unlike Close, this only disconnects the adapter. It leaves the workers running and
            // does not change Type or Adapter.
            Adapter?.Disconnect();
        }
    }
}
