/*
 * Exposes one shared palette through Instance, created on first access.
 */
namespace EvteFen
{
    using System;

    public class RgbColorPalette
    {
        private static readonly Lazy<RgbColorPalette> instance = new Lazy<RgbColorPalette>(() => new RgbColorPalette());

        public static RgbColorPalette Instance => instance.Value;

        public Int32 Count { get; }

        public UInt32[] NormalColors { get; }

        public UInt32[] ActiveColors { get; }

        public UInt32[] DisplayColors { get; }

        public Boolean TryGetActiveColor(UInt32 normalColor, out UInt32 activeColor)
        {
            // The palette arrays are parallel: if the color is found at index 3, ActiveColors[3]
            // is returned. If it is not found, the input color comes back unchanged and the method
            // returns false.
            var index = Array.FindIndex(this.NormalColors, a => a == normalColor);

            var found = index >= 0;
            activeColor = found ? this.ActiveColors[index] : normalColor;

            return found;
        }
    }
}
