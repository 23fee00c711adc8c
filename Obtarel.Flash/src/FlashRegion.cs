/*
 * Represents a byte block at a 32-bit start address, with EndAddress as the inclusive last
 * address. The constructor keeps the caller's array without copying it. Later writes to that array
 * therefore show up in the region, as with the fresh regions SplitIntoRegions fills. Empty is one
 * shared instance that the hex parser compares by reference.
 */
using System;

namespace Obtarel.Flash
{
    public class FlashRegion : IFlashRegion
    {
        private readonly UInt32 _startAddress;
        private readonly byte[] _data;

        #region IFlashRegion implementation

        // ReSharper disable once UnassignedReadonlyField
        public virtual UInt32 StartAddress { get { return _startAddress; } }

        // ReSharper disable once UnassignedReadonlyField
        public virtual UInt32 EndAddress
        {
            // if length is zero, start address is returned
            get
            {
                // For example, start 0x100 with 16 bytes ends at 0x10F, while an empty block ends
                // at its own start.
                return _data.Length == 0 ? StartAddress : (UInt32) (StartAddress + _data.Length - 1);
            }
        }

        // ReSharper disable once UnassignedReadonlyField
        public virtual byte[] Data { get { return _data; } }

        #endregion
        
        private static readonly FlashRegion _empty = new FlashRegion(0, new byte[0]);
        public static FlashRegion Empty { get { return _empty; } }

        #region Constructor(s)

        // ReSharper disable once MemberCanBePrivate.Global
        public FlashRegion(UInt32 startAddress, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            _startAddress = startAddress;
            _data = data;
        }

        public static FlashRegion From(IFlashRegion iFlashRegion)
        {
            // An existing FlashRegion is returned as is rather than rebuilt.
            var region = iFlashRegion as FlashRegion;
            if (region != null)
            {
                return region;
            }
            return new FlashRegion(iFlashRegion.StartAddress, iFlashRegion.Data);
        }

        #endregion

        public override string ToString()
        {
            return $"Region [Start address: 0x{_startAddress:x8} ({_startAddress}), Length: 0x{_data.Length:x8} ({_data.Length})]";
        }
    }
}
