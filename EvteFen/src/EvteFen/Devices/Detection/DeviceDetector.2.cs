/*
 * Base class for device detectors. It keeps a dictionary of detected devices keyed by DeviceId.
 * Start and Stop run the subclass's OnStart and OnStop through Helpers.TryExecuteBooleanFunc and
 * log the result. Subclasses fill the dictionary in two ways: AddDevice and RemoveDevice change it
 * directly without raising events, while UpdateDevices reconciles it against a fresh list and
 * sends the arrive and depart callbacks.
 */
namespace EvteFen.Devices.Detection;

public abstract class DeviceDetector
{
    private readonly INativeApi _nativeApi;
    private readonly DeviceDetectorType _detectorType;
    private readonly String _name;
    private readonly DictionaryNoCase<DetectedDevice> _devices = new DictionaryNoCase<DetectedDevice>();
    private readonly List<String> _knownDevicePathsList = new List<String>();

    protected INativeApi NativeApi => _nativeApi;

    public DeviceDetectorType DetectorType => _detectorType;

    public String Name => _name;

    public event EventHandler<DeviceArrivedEventArgs> DeviceArrived;

    public event EventHandler<DeviceDepartedEventArgs> DeviceDeparted;

    protected abstract Boolean OnStart();
    protected abstract Boolean OnStop();

    public DeviceDetector(DeviceDetectorType detectorType, INativeApi nativeApi)
    {
        _nativeApi = nativeApi;
        _detectorType = detectorType;
        // Uses the runtime subclass name, so a HidDeviceDetector instance gets
        // "HidDeviceDetector".
        _name = GetType().Name;
    }

    public Boolean Start()
    {
        // Whatever TryExecuteBooleanFunc reports for OnStart decides the return value; a false
        // result is logged as an error.
        if (Helpers.TryExecuteBooleanFunc(OnStart))
        {
            Tracer.Trace($"{DetectorType}:;h.");
            return true;
        }

        Tracer.Error($"pE<#_???\nf? >{DetectorType}");
        return false;
    }

    public Boolean Stop()
    {
        if (!Helpers.TryExecuteBooleanFunc(OnStop))
        {
            Tracer.Error($"W\\QjCb{DetectorType}");
            return false;
        }

        Tracer.Trace($"{DetectorType}Vm*2.");
        return true;
    }

    public IEnumerable<DetectedDevice> GetDevices()
    {
        return _devices.Values;
    }

    protected Boolean HasDevice(String deviceId)
    {
        return _devices.ContainsKey(deviceId);
    }

    protected Boolean TryGetDevice(String deviceId, out DetectedDevice device)
    {
        return _devices.TryGetValueSafe(deviceId, out device);
    }

    protected void AddDevice(DetectedDevice device)
    {
        // Assigning through the indexer replaces any entry with the same DeviceId instead of
        // throwing on duplicates.
        _devices[device.DeviceId] = device;
    }

    protected void RemoveDevice(String deviceId)
    {
        _devices.Remove(deviceId);
    }

    protected void UpdateDevices(IEnumerable<DetectedDevice> devices)
    {
        // Uses the same DeviceId key as AddDevice so both paths address one entry per device, and
        // passes the two senders below as UpdateValues' callbacks.
        _devices.UpdateValues(devices, static (DetectedDevice x) => x.DeviceId, x => SendDeviceArrivedEvent(x), x => SendDeviceDepartedEvent(x));
    }

    protected void SendDeviceArrivedEvent(DetectedDevice device)
    {
        Tracer.Trace($"x.1D#{{J{device}");

        // With no subscribers this does nothing; handlers run synchronously on the caller's
        // thread.
        DeviceArrived?.Invoke(this, new DeviceArrivedEventArgs(device));
    }

    protected void SendDeviceDepartedEvent(DetectedDevice device)
    {
        Tracer.Trace($"e\\D6\\`:'P^wqyUo91_pPlo{device}");

        DeviceDeparted?.Invoke(this, new DeviceDepartedEventArgs(device));
    }
}
