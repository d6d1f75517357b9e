namespace Zalbevan
{
    using System;
    using System.Text;

    /// <summary>
    /// The encoded bytes of an image (PNG, JPEG, GIF, BMP, WebP ... or SVG) and what can be read
    /// from them without drawing.
    /// </summary>
    public abstract class BitmapImageBase : IDisposable
    {
        protected Byte[] _data;

        protected BitmapImageBase(Byte[] data)
        {
            this._data = data ?? throw new ArgumentNullException(nameof(data));
        }

        /// <summary>
        /// True when the bytes are an SVG document rather than pixels.
        /// </summary>
        public Boolean IsVectorImage => BitmapImageBase.IsSvg(this._data);

        /// <summary>
        /// The encoded bytes as they are held (a copy).
        /// </summary>
        public Byte[] ToArray() => (Byte[])this._data.Clone();

        public virtual void Dispose()
        {
        }

        internal static Boolean IsSvg(Byte[] data)
        {
            if (data == null || data.Length < 4)
            {
                return false;
            }

            var head = Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 512)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            return head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
                || (head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && head.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
