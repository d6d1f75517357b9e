/*
 * Animates the device LEDs with colours from a fixed palette, filling them from the far end toward
 * the first LED. A 100 ms timer handler moves one lit LED a step per tick from index 0 up to _end,
 * leaves it lit there, then lowers _end and starts a new pass with the next palette entry down.
 * When _end falls below 0 everything is cleared and the cycle repeats. SaveScreen subscribes the
 * handler for each run and unsubscribes it afterwards, so repeated activations do not stack
 * handlers.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;
    using System.Threading;
    using System.Timers;

    public class LedRainbowScreenSaver : ScreenSaver
    {
        private readonly System.Timers.Timer _timer = new System.Timers.Timer(100);
        private readonly UInt32[] _rainbowColors = new UInt32[] {
                0xFF0000, 0xFF1600, 0xFF2B00, 0xFF4000, 0xFF5500, 0xFF6A00, 0xFF8000, 0xFF9500, 0xFFAA00,
                0xFFBF00, 0xFFD500, 0xFFEA00, 0xFFFF00, 0xD5FF00, 0xAAFF00, 0x80FF00, 0x55FF00, 0x2AFF00,
                0x00FF00, 0x00FF2A, 0x00FF55, 0x00FF80, 0x00FFAA, 0x00FFD5, 0x00FFFF, 0x00D5FF, 0x00AAFF,
                0x0080FF, 0x0055FF, 0x002AFF, 0x0000FF, 0x2A00FF, 0x5500FF, 0x8000FF, 0xAA00FF, 0xD500FF,
                0xFF00FF, 0xFF00D5, 0xFF00AA, 0xFF0080, 0xFF0055, 0xFF002A };
        private UInt32[] _ledColors;
        private int _end;
        private int _NextIndex;

        public override string GetDisplayName() => "LED: rainbow";

        protected override void SaveScreen(CancellationToken cancellationToken)
        {
            this.Device.ClearDevice();

            // Only as many LEDs as there are palette entries are animated, so _end always indexes
            // a valid palette entry.
            this._ledColors = new UInt32[Math.Min(this._rainbowColors.Length, this.Device.GetLedCount())];

            // -1 in both fields means no pass has begun, so the first tick takes the clearing
            // branch.
            this._end = -1;
            this._NextIndex = -1;

            this._timer.Elapsed += this.OnRainbowTimerElapsed;

            this._timer.Start();
            cancellationToken.WaitHandle.WaitOne();
            this._timer.Stop();

            this._timer.Elapsed -= this.OnRainbowTimerElapsed;
        }

        private void OnRainbowTimerElapsed(Object _, ElapsedEventArgs e)
        {
            if (this._NextIndex >= 0 || this._end >= 0)
            {
                // The moving LED is switched off behind itself, except at _end, where it stays
                // lit.
                if (this._NextIndex >= 0 && this._NextIndex < this._end)
                {
                    this._ledColors[this._NextIndex] = 0x00;
                }

                this._NextIndex += 1;

                // With 3 LEDs: after clearing, _end is 2; ticks light index 0, 1 and 2 with entry
                // 2, and the next tick lowers _end to 1 and resets _NextIndex, leaving LED 2 lit.
                if (this._NextIndex > this._end)
                {
                    this._end -= 1;
                    this._NextIndex = -1;
                }
                else
                {
                    this._ledColors[this._NextIndex] = this._rainbowColors[this._end];
                }
            }
            else
            {
                for (var ledIndex = 0; ledIndex < this._ledColors.Length; ledIndex += 1)
                {
                    this._ledColors[ledIndex] = 0x00;
                }

                this._end = this._ledColors.Length - 1;
            }

            // Every tick pushes the whole array to the device.
            for (var index = 0; index < this._ledColors.Length; index += 1)
            {
                this.Device.SetLedColor(index, this._ledColors[index]);
            }
        }
    }
}
