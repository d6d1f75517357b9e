namespace Zalbevan
{
    using System;

    /// <summary>
    /// A colour of an image. Its packed form is 0xAARRGGBB; a packed value whose alpha byte is 0
    /// is an RGB colour and opaque (plugins and profiles store 0xRRGGBB), and the packed value 0
    /// stands for "no colour", which is not valid.
    /// </summary>
    public struct BitmapColor : IEquatable<BitmapColor>
    {
        private const UInt32 InvalidArgb = 0;

        private readonly Boolean _isValid;

        public BitmapColor(Byte red, Byte green, Byte blue, Byte alpha)
        {
            this.R = red;
            this.G = green;
            this.B = blue;
            this.A = alpha;
            this._isValid = true;
        }

        public BitmapColor(Int32 red, Int32 green, Int32 blue, Int32 alpha)
            : this(BitmapColor.ToByte(red), BitmapColor.ToByte(green), BitmapColor.ToByte(blue), BitmapColor.ToByte(alpha))
        {
        }

        public BitmapColor(Int32 red, Int32 green, Int32 blue)
            : this(red, green, blue, 255)
        {
        }

        public BitmapColor(UInt32 argb)
        {
            var alpha = (Byte)(argb >> 24);
            this.R = (Byte)(argb >> 16);
            this.G = (Byte)(argb >> 8);
            this.B = (Byte)argb;
            this.A = alpha == 0 ? (Byte)255 : alpha;
            this._isValid = argb != BitmapColor.InvalidArgb;
        }

        public static BitmapColor Black => new BitmapColor(0, 0, 0, 255);

        public static BitmapColor White => new BitmapColor(255, 255, 255, 255);

        public static BitmapColor Transparent => new BitmapColor(0, 0, 0, 0);

        public static BitmapColor Invalid => default;

        public Byte R { get; }

        public Byte G { get; }

        public Byte B { get; }

        public Byte A { get; }

        /// <summary>
        /// The packed 0xAARRGGBB value; 0 for an invalid colour.
        /// </summary>
        public UInt32 ARGB => this._isValid ? ((UInt32)this.A << 24) | ((UInt32)this.R << 16) | ((UInt32)this.G << 8) | this.B : BitmapColor.InvalidArgb;

        public Boolean IsValid() => this._isValid;

        public static Boolean IsValid(UInt32 argb) => argb != BitmapColor.InvalidArgb;

        /// <summary>
        /// Returns the colour when it is valid, otherwise the default colour.
        /// </summary>
        public static UInt32 GetValidColor(UInt32 argb, UInt32 defaultArgb) => BitmapColor.IsValid(argb) ? argb : defaultArgb;

        public Boolean Equals(BitmapColor other) => this.ARGB == other.ARGB && this._isValid == other._isValid;

        public override Boolean Equals(Object obj) => obj is BitmapColor other && this.Equals(other);

        public override Int32 GetHashCode() => (Int32)this.ARGB;

        public static Boolean operator ==(BitmapColor left, BitmapColor right) => left.Equals(right);

        public static Boolean operator !=(BitmapColor left, BitmapColor right) => !left.Equals(right);

        public override String ToString() => this._isValid ? $"#{this.A:X2}{this.R:X2}{this.G:X2}{this.B:X2}" : "Invalid";

        private static Byte ToByte(Int32 value) => (Byte)Math.Clamp(value, 0, 255);
    }
}
