using Obtarel.Checksums;
using System.Linq;
using System;

namespace Obtarel.Flash
{
    public static class FlashRegionExt
    {

        public static ushort GetChecksum(this IFlashRegion @this)
        {
            return Checksum.Calculate(@this.Data);
        }

        public static ushort GetCrcCCITT(this IFlashRegion @this)
        {
            return CrcCCITT.Calculate(@this.Data);
        }

        /// <summary>
        /// Returns a new region with the same start address and newLength bytes of data.
        /// If newLength is shorter than the length of input region, the data is truncated;
        /// otherwise the rest is filled with zero bytes.
        /// </summary>
        /// <param name="this"></param>
        /// <param name="newLength"></param>
        /// <returns></returns>
        public static IFlashRegion Resize(this IFlashRegion @this, int newLength)
        {
            if (newLength == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(newLength));
            }

            var newData = new byte[newLength];
            int copyLength = Math.Min(@this.Data.Length, newLength);
            Array.Copy(@this.Data, newData, copyLength);
            return new FlashRegion(@this.StartAddress, newData);
        }

        public static bool StartsBetween(this IFlashRegion @this, uint from, uint to)
        {
            return @this.StartAddress >= from && @this.StartAddress <= to;
        }

        public static bool EndsBetween(this IFlashRegion @this, uint from, uint to)
        {
            return @this.EndAddress >= from && @this.EndAddress <= to;
        }
    }
}
