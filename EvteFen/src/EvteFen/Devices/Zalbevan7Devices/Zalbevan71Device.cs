/*
 * Buffers encoder rotation on a Zalbevan71 device and releases it in batches from a 50 ms timer.
 * Each rotation event scales its clicks by a per-control ratio taken from the clicks-multiplier
 * setting and adds them to a pending total, and the first nonzero total starts the timer. Each
 * tick passes up to 90 clicks per control to InvokeEncoderEvent until no rotation has arrived for
 * more than 84 ms, when the timer stops and all totals are dropped. One lock guards the pending
 * totals and the last rotation time, since rotation events and timer ticks can run on different
 * threads. OnOpen loads the ratios and reverse factors from settings and keeps them in step with
 * setting changes until OnClose.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;
using System.Timers;
using Helpers = Zalbevan.Helpers;

public class Zalbevan71Device : Zalbevan7Device
{
    private readonly Zalbevan71DeviceSettings _deviceSettings71;
    private Int64 _lastProcessTickCount;
    private readonly Object _processLock;
    private readonly Timer _resetTimer;
    /// <summary>
    /// Per-control scaling ratio for incoming clicks, indexed by control id 0 to 8; OnOpen replaces
    /// these starting values from settings.
    /// </summary>
    private readonly Int32[] _wheelMultiplicatorNumerator;
    private readonly Int32[] _wheelMultiplicatorDenominator;
    private readonly Int32[] _reverseClicksValues;
    /// <summary>
    /// Clicks received but not yet passed to InvokeEncoderEvent, per control.
    /// </summary>
    private readonly Int32[] _clicksForProcess;

    public Zalbevan71Device(Zalbevan7DeviceInfo deviceInfo, ExtendedDevicesMessageHandler messageHandler, Zalbevan7DeviceSettings deviceSettings) : base(deviceInfo, messageHandler, deviceSettings)
    {
        this._deviceSettings71 = new Zalbevan71DeviceSettings();
        this._processLock = new Object();
        this._resetTimer = new Timer();
        this._reverseClicksValues = new Int32[9] { 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        this._wheelMultiplicatorNumerator = new Int32[9] { 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        this._wheelMultiplicatorDenominator = new Int32[9] { 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        this._clicksForProcess = new Int32[9];
        if (deviceInfo == null || !deviceInfo.DeviceType.IsZalbevan71())
        {
            throw new ArgumentException("Ivalid if device info or device type is not Zalbevan71", nameof(deviceInfo));
        }
    }

    protected override Boolean OnOpen()
    {
        this.DeviceSettings.SettingChanged += this.OnDeviceSettingChanged;
        this._resetTimer.Enabled = false;
        this._resetTimer.AutoReset = true;
        // Ticks every 50 ms while clicks are pending; OnClicksTimerElapsed disables it again once
        // rotation has paused.
        this._resetTimer.Interval = 50;
        this._resetTimer.Elapsed += this.OnClicksTimerElapsed;
        // Encoders
        this.InitializeEncoderSettings();

        return base.OnOpen();
    }

    private void InitializeEncoderSettings()
    {
        for (Int32 i = 0; i < 9; i++)
        {
            this._reverseClicksValues[i] = this.DeviceSettings.GetReverseClicks(i);
            this.UpdateClicksMultiplier(i, this.DeviceSettings.GetClicksMultiplier(i));
        }
    }

    /// <summary>
    /// Turns the signed setting into a ratio. Positive values grow the numerator and negative
    /// values grow the denominator by one step per 9 units, so 20 gives 3/1, -10 gives 1/2 and zero
    /// gives 1/1.
    /// </summary>
    private void UpdateClicksMultiplier(Int32 controlId, Int32 clicksMultiplier)
    {
        if (clicksMultiplier == 0)
        {
            this._wheelMultiplicatorNumerator[controlId] = 1;
            this._wheelMultiplicatorDenominator[controlId] = 1;
            return;
        }

        if (clicksMultiplier > 0)
        {
            this._wheelMultiplicatorNumerator[controlId] = ((clicksMultiplier / 9) + 1);
            this._wheelMultiplicatorDenominator[controlId] = 1;
            return;
        }

        if (clicksMultiplier < 0)
        {
            this._wheelMultiplicatorNumerator[controlId] = 1;
            this._wheelMultiplicatorDenominator[controlId] = ((-clicksMultiplier / 9) + 1);
            return;
        }
    }

    protected override Boolean OnClose()
    {
        this._resetTimer.Enabled = false;

        this._resetTimer.Elapsed -= this.OnClicksTimerElapsed;
        this.DeviceSettings.SettingChanged -= this.OnDeviceSettingChanged;

        return base.OnClose();
    }

    protected override Boolean OnEncoderRotatedEvent(Int32 controlId, Int32 clicks)
    {
        lock (this._processLock)
        {
            // Records the rotation time that the timer uses to decide when rotation has stopped.
            this._lastProcessTickCount = Helpers.GetCurrentMilliseconds();
            // Integer division truncates toward zero, so Math.Sign adds one click in the rotation
            // direction. For example, ratio 3/1 turns 2 clicks into 7, and ratio 1/2 turns 1 click
            // into 0 + 1 = 1.
            this._clicksForProcess[controlId] += (clicks * this._wheelMultiplicatorNumerator[controlId] / this._wheelMultiplicatorDenominator[controlId]) + Math.Sign(clicks);
            if (0 != this._clicksForProcess[controlId] && false == this._resetTimer.Enabled)
            {
                //Start the timer for the first time
                this._resetTimer.Enabled = true;
            }
        }

        return true;
    }

    private void OnClicksTimerElapsed(Object sender, ElapsedEventArgs e)
    {
        lock (this._processLock)
        {
            var timeSinceLastProcessMs = Helpers.GetCurrentMilliseconds() - this._lastProcessTickCount;
            // After more than 84 ms without rotation the timer stops and anything still pending is
            // discarded, so a pause clears leftover clicks.
            if (timeSinceLastProcessMs > 84)
            {
                this._resetTimer.Enabled = false;

                for (var i = 0; i < 9; i++)
                {
                    this._clicksForProcess[i] = 0;
                }

                return;
            }

            if (timeSinceLastProcessMs < 30 * 10 + 1)
            {
                for (var i = 0; i < 9; i++)
                {
                    if (0 != this._clicksForProcess[i])
                    {
                        this.ProcessClicks(i);
                    }
                }
            }
        }
    }

    private bool ProcessClicks(int controlId)
    {
        // Called from OnClicksTimerElapsed while that method already holds this lock; the monitor
        // lets the owning thread enter it again.
        lock (this._processLock)
        {
            var clicks = this._clicksForProcess[controlId];

            if (0 == clicks)
            {
                return false;
            }

            // Caps one flush at 90 clicks in either direction, and the rest stays in the total for
            // later ticks. For example, 130 pending sends 90 now and 40 on the next tick.
            clicks = clicks < 0 ? Math.Max(clicks, -90) : Math.Min(clicks, 90);

            this._clicksForProcess[controlId] -= clicks;

            // The reverse-clicks factor is applied only to the value sent out, so the pending
            // total keeps the direction it was accumulated in.
            clicks *= this._reverseClicksValues[controlId];

            this.InvokeEncoderEvent(controlId, clicks);

            return true;
        }
    }

    /// <summary>
    /// Refreshes only the changed control's cached value; other setting names are ignored.
    /// </summary>
    private void OnDeviceSettingChanged(Object sender, Zalbevan7DeviceSettingChangedEventArgs e)
    {
        if (Zalbevan7DeviceSettingName.ReverseClicks == e.SettingName)
        {
            this._reverseClicksValues[e.ControlId] = this.DeviceSettings.GetReverseClicks(e.ControlId);
            return;
        }

        if (Zalbevan7DeviceSettingName.ClicksMultiplier == e.SettingName)
        {
            var clicksMultiplier = this.DeviceSettings.GetClicksMultiplier(e.ControlId);
            this.UpdateClicksMultiplier(e.ControlId, clicksMultiplier);
            return;
        }
    }
}
