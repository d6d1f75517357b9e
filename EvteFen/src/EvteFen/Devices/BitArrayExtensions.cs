namespace EvteFen.Devices
{
    using System;
    using System.Collections;

    public static class BitArrayExtensions
    {
        /// <summary>Copies the bits of <paramref name="source"/> into this array (as many as both hold).</summary>
        public static void CopyFrom(this BitArray bits, BitArray source)
        {
            var count = Math.Min(bits.Length, source.Length);
            for (var i = 0; i < count; i++)
            {
                bits[i] = source[i];
            }
        }
    }
}
