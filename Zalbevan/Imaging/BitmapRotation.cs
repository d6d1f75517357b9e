namespace Zalbevan
{
    using System;

    /// <summary>
    /// Rotation of a device's display relative to its images. The callers name the unrotated
    /// state in several ways; they are one value.
    /// </summary>
    public enum BitmapRotation
    {
        None = 0,
        Rotate0 = None,
        Original = None,
        Unrotated = None,
        R0 = None,
        Deg000 = None,
        Horizontal = None,
        Unknown = None,
        Rotation90 = 90,
        Rotation180 = 180,
        Rotation270 = 270,
    }

    public static class BitmapRotationExtensions
    {
        public static Boolean IsNone(this BitmapRotation rotation) => rotation == BitmapRotation.None;

        /// <summary>
        /// True when the rotation swaps an image's width and height (90 and 270 degrees).
        /// </summary>
        public static Boolean SwapsSides(this BitmapRotation rotation) => rotation == BitmapRotation.Rotation90 || rotation == BitmapRotation.Rotation270;

        /// <summary>
        /// Picks the value made for swapped sides when the rotation swaps them, otherwise the other.
        /// </summary>
        public static T SwapSides<T>(this BitmapRotation rotation, T swapped, T unswapped) => rotation.SwapsSides() ? swapped : unswapped;
    }
}
