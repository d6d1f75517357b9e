/*
 * Reads the alpha, red, green and blue bytes out of a packed 32-bit ARGB value by shifting and
 * masking.
 */
using System;

internal static class ColorExtensions
{
    public static Byte GetA(this UInt32 argb) => (Byte)(argb >> 24 & 0xFF);

    public static Byte GetR(this UInt32 argb) => (Byte)(argb >> 16 & 0xFF);

    public static Byte GetG(this UInt32 argb) => (Byte)(argb >> 8 & 0xFF);

    public static Byte GetB(this UInt32 argb) => (Byte)(argb >> 0 & 0xFF);
}
