/*
 * Extracts the alpha, red, green and blue bytes from a 32-bit color packed as ARGB, with alpha in
 * the top byte.
 */
using System;

internal static class ColorChannelExtensions
{
    public static Byte GetA(this UInt32 argb) => (Byte)((argb >> 24) & 0xFF);

    public static Byte GetR(this UInt32 argb) => (Byte)((argb >> 16) & 0xFF);

    public static Byte GetG(this UInt32 argb) => (Byte)((argb >> 8) & 0xFF);

    public static Byte GetB(this UInt32 argb) => (Byte)(argb  & 0xFF);
}
