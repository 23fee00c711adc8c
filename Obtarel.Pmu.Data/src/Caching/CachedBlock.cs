/*
 * Stores one block of consecutive aggregate items (per-item min, average and max plus quality
 * bits) for one quantity as a flat byte array, and subclasses fix the item count, the item length
 * in ticks and the interval. A block is found by QuantityCode and BlockAddress, where the address
 * is the timestamp divided by the block's span. An item's slot inside the block is the remainder
 * of that division divided by the item length. Every method that reads or writes item bytes first
 * calls UncompressIfNeeded, so a compressed block is expanded in place on first access and stays
 * expanded until Compress runs again. The block-level Flags and GpsFlags summarise the items
 * stored through SetChildBlockUsingTimestamp, and they are checked before any item is decoded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Obtarel.Buffers;
using Obtarel.Conversion;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Utilities;

namespace Obtarel.Pmu.Data.Caching
{
    public abstract class CachedBlock : IEquatable<CachedBlock>
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(CachedBlock));

        /// <summary>
        /// Raw item bytes: ItemsPerBlock records of BlockSizeInBytes each, or the shorter LZ4
        /// output while DataCompressed is set in Flags.
        /// </summary>
        private byte[] _data;

        public abstract int ItemsPerBlock { get; }
        public abstract long TicksPerItem { get; }
        public abstract AggregateInterval ItemInterval { get; }

        /// <summary>
        /// This is the length of one item record, not of the whole block: 2 header bytes (low 14
        /// bits are cache flags, top 2 bits are GPS quality), then Min, Avg and Max as
        /// little-endian floats at offsets 2, 6 and 10.
        /// </summary>
        public const int BlockSizeInBytes = 14;

        public long QuantityCode { get; set; }
        public int BlockAddress { get; set; }
        /// <summary>
        /// TimeQuality and DataFlags are the raw byte stores behind the GpsFlags and Flags enum
        /// views below.
        /// </summary>
        public byte TimeQuality { get; set; }
        public byte DataFlags { get; set; }

        public AggregateCacheFlags Flags { get => (AggregateCacheFlags)DataFlags; set => DataFlags = (byte)value; }
        public AggregateGpsQuality GpsFlags { get => (AggregateGpsQuality)TimeQuality; set => TimeQuality = (byte)value; }
        public byte[] CachedData
        {
            get
            {
                // Allocated lazily as a zero-filled buffer of ItemsPerBlock * 14 bytes; the
                // emptiness checks treat all-zero item headers as empty slots.
                _data = _data ?? new byte[ItemsPerBlock * BlockSizeInBytes];
                return _data;
            }
            set
            {
                // Assigning null resets the data to a fresh zeroed full-size buffer rather than
                // storing null, so the getter never returns null.
                _data = value ?? new byte[ItemsPerBlock * BlockSizeInBytes];
            }
        }

        public CachedBlock(AggregateQuantity qty, long timestamp)
            : this()
        {
            this.AggregateQuantity = qty;
            // Setting Timestamp stores only the block address, so the value read back is rounded
            // down to the start of the block.
            this.Timestamp = timestamp;
        }

        public CachedBlock(long qtyCode, int blockAddress)
            : this()
        {
            this.QuantityCode = qtyCode;
            this.BlockAddress = blockAddress;
        }

        public CachedBlock()
        {
            // New blocks start as InvalidFrame without FrameExistedAndHadData;
            // SetChildBlockUsingTimestamp clears InvalidFrame once an item from a valid frame is
            // stored.
            this.Flags = AggregateCacheFlags.InvalidFrame;
        }

        public AggregateQuantity AggregateQuantity
        {
            // The quantity is held only as its numeric code, and each get builds a new
            // AggregateQuantity from it.
            get => AggregateQuantity.FromCode(this.QuantityCode);
            set => this.QuantityCode = value.ToCode();
        }

        public long Timestamp
        {
            get => GetTicksFromAddress(this.BlockAddress, this.ItemsPerBlock, this.TicksPerItem);
            set => this.BlockAddress = GetCacheBlockAddress(value, this.ItemsPerBlock, this.TicksPerItem);
        }

        public virtual string DbName => GetType().Name;

        public bool IsCompressed => this.Flags.IsFlagSet(AggregateCacheFlags.DataCompressed);

        public int GetCacheBlockAddress(long timestampTicks) => GetCacheBlockAddress(timestampTicks, this.ItemsPerBlock, this.TicksPerItem);

        public long GetTicksFromAddress(int blockAddress) => GetTicksFromAddress(blockAddress, this.ItemsPerBlock, this.TicksPerItem);

        public static int GetCacheBlockAddress(long timestampTicks, int itemsPerBlock, long ticksPerItem)
        {
            // Example with 60 items of 10,000,000 ticks: the block spans 600,000,000 ticks, so
            // timestamp 1,234,567,890 gives address 2 because integer division rounds down.
            return (int)(timestampTicks / (itemsPerBlock * ticksPerItem));
        }

        public static long GetTicksFromAddress(int blockAddress, int itemsPerBlock, long ticksPerItem)
        {
            // itemsPerBlock is widened to long before multiplying so the product stays in 64-bit
            // arithmetic; address 2 from the example maps back to 1,200,000,000.
            return blockAddress * (long)itemsPerBlock * ticksPerItem;
        }

        // Method to enumerate cached items as aggregate values
        public static IEnumerable<WeightedTimestampedAggregateValues> EnumerateAggregates(CachedBlock block, bool includeInvalidGps, bool includeIncompleteFrames, bool includeInvalidFrames)
        {
            // If the flags say this is a block where no data existed in the original aggregated table, we can exit now
            if (!block.Flags.IsFlagSet(AggregateCacheFlags.FrameExistedAndHadData))
                yield break;

            // The block-level flags are tested first, so a block with no data, or with an invalid
            // frame when those are not wanted, yields nothing and no item is decoded.
            if (block.Flags.IsFlagSet(AggregateCacheFlags.InvalidFrame) && !includeInvalidFrames)
                yield break;

            // One struct is reused for every item; GetBlockByIndex overwrites Timestamp, Flags and
            // Gps each time, but Min, Avg and Max only for items that pass IsValidCacheBlock.
            var tmp = new CachedAggregateStruct();

            for (int i = 0; i < block.ItemsPerBlock; i++)
            {
                GetBlockByIndex(block, i, ref tmp);

                // Skip invalid measurements
                if (!tmp.Flags.IsFlagSet(AggregateCacheFlags.FrameExistedAndHadData))
                    continue;

                if (tmp.Flags.IsFlagSet(AggregateCacheFlags.InvalidFrame) && !includeInvalidFrames)
                    continue;

                if (tmp.Flags.IsFlagSet(AggregateCacheFlags.IncompleteFrame) && !includeIncompleteFrames)
                    continue;

                // The GPS filter flips with the switch: when invalid GPS is included, items marked
                // ExcludedForImportance are dropped instead; when it is not, items marked
                // InvalidGps are dropped and excluded ones pass.
                if (includeInvalidGps && tmp.Gps.IsFlagSet(AggregateGpsQuality.ExcludedForImportance))
                    continue;

                if (!includeInvalidGps && tmp.Gps.IsFlagSet(AggregateGpsQuality.InvalidGps))
                    continue;

                yield return new WeightedTimestampedAggregateValues(tmp.Timestamp, tmp.Flags, tmp.Gps, tmp.Min, tmp.Avg, tmp.Max);
            }
        }

        /// <summary>
        /// Like the static form this is lazy, so filtering and any decompression happen only when
        /// the sequence is enumerated.
        /// </summary>
        public IEnumerable<WeightedTimestampedAggregateValues> EnumerateAggregates(bool includeInvalidGps, bool includeIncompleteFrames, bool includeInvalidFrames)
        {
            return EnumerateAggregates(this, includeInvalidGps, includeIncompleteFrames, includeInvalidFrames);
        }

        public static void GetBlockByIndex(CachedBlock block, int index, ref CachedAggregateStruct cached)
        {
            block.UncompressIfNeeded();
            // The offset is not range-checked here, so callers must keep index below
            // ItemsPerBlock.
            int addr = index * BlockSizeInBytes;

            var flagsGps = LittleEndian.ToUInt16(block.CachedData, addr);
            // Item time is block start plus index times item length, e.g. index 3 of a block at
            // 1,200,000,000 with 10,000,000-tick items is 1,230,000,000.
            cached.Timestamp = block.Timestamp + (index * block.TicksPerItem);
            // Unpacks the header, e.g. 0x4005 gives flags 0x0005 and GPS 1.
            cached.Flags = (AggregateCacheFlags)(flagsGps & 0x3fff);
            cached.Gps = (AggregateGpsQuality)((flagsGps >> 14) & 3);

            // We can skip the values alltogether if the flags say there's no valid data
            if (cached.Flags.IsValidCacheBlock())
            {
                // Values are read only for valid items; otherwise the caller's struct keeps the
                // Min, Avg and Max it already held.
                cached.Min = LittleEndian.ToSingle(block.CachedData, addr + 2);
                cached.Avg = LittleEndian.ToSingle(block.CachedData, addr + 6);
                cached.Max = LittleEndian.ToSingle(block.CachedData, addr + 10);
            }
        }

        public static void SetBlockByIndex(CachedBlock block, int index, ref CachedAggregateStruct cached)
        {
            block.UncompressIfNeeded();
            int addr = index * BlockSizeInBytes;

            // Packs the header the same way GetBlockByIndex unpacks it: flag bits above 13 are
            // dropped and Gps goes into bits 14 and 15.
            var flagsGps = (ushort)(((int)cached.Flags & 0x3fff) | ((int)cached.Gps << 14));
            LittleEndian.CopyBytes(flagsGps, block.CachedData, addr);

            if (cached.Flags.IsValidCacheBlock())
            {
                // For items that fail IsValidCacheBlock, only the header is written and older
                // value bytes stay in the record; values are narrowed from double to float.
                LittleEndian.CopyBytes((float)cached.Min, block.CachedData, addr + 2);
                LittleEndian.CopyBytes((float)cached.Avg, block.CachedData, addr + 6);
                LittleEndian.CopyBytes((float)cached.Max, block.CachedData, addr + 10);
            }
        }

        public static void SetBlockByIndex(CachedBlock block, int index, WeightedTimestampedAggregateValues cached)
        {
            block.UncompressIfNeeded();
            int addr = index * BlockSizeInBytes;

            // This overload takes the public value type and writes the same 14-byte layout as the
            // struct overload.
            var flagsGps = (short)(((int)cached.Flags & 0x3fff) | ((int)cached.Gps << 14));
            LittleEndian.CopyBytes(flagsGps, block.CachedData, addr);

            if (cached.Flags.IsValidCacheBlock())
            {
                LittleEndian.CopyBytes((float)cached.Min, block.CachedData, addr + 2);
                LittleEndian.CopyBytes((float)cached.Avg, block.CachedData, addr + 6);
                LittleEndian.CopyBytes((float)cached.Max, block.CachedData, addr + 10);
            }
        }

        public static void ClearBlockByIndex(CachedBlock block, int index)
        {
            block.UncompressIfNeeded();
            int addr = index * BlockSizeInBytes;
            // Only the two header bytes are zeroed, which is enough for
            // IsAnyBlockEmptyOrIncomplete and AreAllBlocksEmpty to count the slot as empty.
            LittleEndian.CopyBytes((short)0, block.CachedData, addr);
        }

        public void SetChildBlockAsExcludedGps(long timestamp)
        {
            // Marks one item as existing but excluded for importance, with NaN values; the
            // block-level flags are left unchanged.
            var cached = new CachedAggregateStruct()
            {
                Timestamp = timestamp,
                Gps = AggregateGpsQuality.ExcludedForImportance,
                Flags = AggregateCacheFlags.FrameExistedAndHadData,
                Avg = double.NaN,
                Max = double.NaN,
                Min = double.NaN,
            };

            SetChildBlockUsingTimestamp(ref cached);
        }

        public void SetChildBlockUsingTimestamp(ref CachedAggregateStruct cached)
        {
            // Only the offset inside a block is used, so the timestamp must belong to this block;
            // e.g. 1,234,567,890 leaves 34,567,890 after the modulo and gives index 3.
            var blockIndex = (int)((cached.Timestamp % (this.ItemsPerBlock * this.TicksPerItem)) / this.TicksPerItem);
            SetBlockByIndex(this, blockIndex, ref cached);
        }

        public void ClearChildBlockUsingTimestamp(long timestamp)
        {
            var blockIndex = (int)((timestamp % (this.ItemsPerBlock * this.TicksPerItem)) / this.TicksPerItem);
            ClearBlockByIndex(this, blockIndex);
        }

        public void SetChildBlockUsingTimestamp(WeightedTimestampedAggregateValues block, bool includeInvalidGps)
        {
            // An item without data clears its slot, so it reads as empty and the block later
            // counts as incomplete.
            if (!block.Flags.IsFlagSet(AggregateCacheFlags.FrameExistedAndHadData))
            {
                var blockIndex = (int)((block.Timestamp % (this.ItemsPerBlock * this.TicksPerItem)) / this.TicksPerItem);
                ClearBlockByIndex(this, blockIndex);
                return;
            }

            // Any item with data sets FrameExistedAndHadData, and any item from a valid frame
            // clears InvalidFrame; this happens before the GPS checks, so it also applies to items
            // that are then not stored.
            this.Flags |= AggregateCacheFlags.FrameExistedAndHadData;

            if (!block.Flags.IsFlagSet(AggregateCacheFlags.InvalidFrame))
                this.Flags &= ~AggregateCacheFlags.InvalidFrame;

            if (includeInvalidGps)
            {
                // Follows the same GPS rule as EnumerateAggregates: with invalid GPS included,
                // excluded items are not stored and an invalid-GPS item tags the whole block
                // InvalidGps; without it, invalid-GPS items are not stored and an excluded item
                // tags the block ExcludedForImportance. GpsFlags is assigned, not combined, so the
                // last tag written wins.
                if (block.Gps.IsFlagSet(AggregateGpsQuality.ExcludedForImportance))
                    return;

                if (block.Gps.IsFlagSet(AggregateGpsQuality.InvalidGps))
                    this.GpsFlags = AggregateGpsQuality.InvalidGps;
            }

            if (!includeInvalidGps)
            {
                if (block.Gps.IsFlagSet(AggregateGpsQuality.InvalidGps))
                    return;

                if (block.Gps.IsFlagSet(AggregateGpsQuality.ExcludedForImportance))
                    this.GpsFlags = AggregateGpsQuality.ExcludedForImportance;
            }

            var index = (int)((block.Timestamp % (this.ItemsPerBlock * this.TicksPerItem)) / this.TicksPerItem);
            SetBlockByIndex(this, index, block);
        }

        public bool IsAnyBlockEmptyOrIncomplete()
        {
            UncompressIfNeeded();

            // Any all-zero header (no flags and no GPS bits) or any item flagged IncompleteFrame
            // makes the result true; it is false only when every slot holds complete data.
            for (int addr = 0; addr < ItemsPerBlock; addr++)
            {
                var blockaddr = addr * BlockSizeInBytes;
                // Every block contains some valid state flags in the first 14 bits of the first two bytes, and at least
                // *some* of these should always be set... so if both bytes have no flags set at all, we can assume this
                // is an empty block
                if (this.CachedData[blockaddr + 0] == 0 && this.CachedData[blockaddr + 1] == 0)
                    return true;

                var flagsGps = LittleEndian.ToUInt16(CachedData, blockaddr);
                var flags = (AggregateCacheFlags)(flagsGps & 0x3fff);

                // If any block has the incomplete-flag, the cached frame is incomplete
                if (flags.IsFlagSet(AggregateCacheFlags.IncompleteFrame))
                    return true;
            }

            return false;
        }

        public bool AreAllBlocksEmpty()
        {
            UncompressIfNeeded();

            // Returns false at the first slot with a non-zero header byte, so a freshly allocated
            // buffer gives true.
            for (int addr = 0; addr < ItemsPerBlock; addr++)
            {
                var blockaddr = addr * BlockSizeInBytes;
                // Every block contains some valid state flags in the first 14 bits of the first two bytes, and at least
                // *some* of these should always be set... so if both bytes have no flags set at all, we can assume this
                // is an empty block
                if (this.CachedData[blockaddr + 0] != 0 || this.CachedData[blockaddr + 1] != 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Recomputes IncompleteFrame from the item contents, so it must be rerun after items
        /// change; it also leaves the data decompressed.
        /// </summary>
        public void CheckIfBlockComplete()
        {
            // If any block is empty or incomplete, the cached frame is incomplete
            if (IsAnyBlockEmptyOrIncomplete())
                this.Flags |= AggregateCacheFlags.IncompleteFrame;
            else
                this.Flags &= ~AggregateCacheFlags.IncompleteFrame;
        }

        public bool Equals(CachedBlock other)
        {
            if (other == null)
                return false;

            if (object.ReferenceEquals(this, other))
                return true;

            // Equality covers address, quantity code, time quality and item length, but not the
            // data bytes or Flags.
            return this.BlockAddress == other.BlockAddress &&
                   this.QuantityCode == other.QuantityCode &&
                   this.TimeQuality == other.TimeQuality &&
                   this.TicksPerItem == other.TicksPerItem;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CachedBlock);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = 123336001;
                // The hash uses only BlockAddress and QuantityCode, a subset of what Equals
                // compares, so equal blocks always hash alike.
                hashCode = (hashCode * 687255041) + this.BlockAddress;
                hashCode = (hashCode * 876525047) + this.QuantityCode.GetHashCode();
                return hashCode;
            }
        }

        public static Func<CachedBlock> GetBlockCtorForInterval(AggregateInterval interval)
        {
            // The interval is checked when the factory is requested, so an unknown interval throws
            // here and not when the returned delegate runs.
            return interval switch
            {
                AggregateInterval.Sec01 => () => new Cache60x1s(),
                AggregateInterval.Min01 => () => new Cache60x1m(),
                AggregateInterval.Hour01 => () => new Cache24x1h(),
                _ => throw new NotImplementedException($"Unknown aggregate interval: {interval}")
            };
        }

        public static CachedBlock CreateForInterval(AggregateInterval interval)
        {
            return interval switch
            {
                AggregateInterval.Sec01 => new Cache60x1s(),
                AggregateInterval.Min01 => new Cache60x1m(),
                AggregateInterval.Hour01 => new Cache24x1h(),
                _ => throw new NotImplementedException($"Unknown aggregate interval: {interval}")
            };
        }

        public static int GetIntervalTypeDurationInSeconds(AggregateInterval interval)
        {
            // Unknown intervals fall back to 1 second here instead of throwing like the factories
            // do.
            return interval switch
            {
                AggregateInterval.Sec01 => 1,
                AggregateInterval.Min01 => 60,
                AggregateInterval.Hour01 => 3600,
                _ => 1
            };
        }

        public static AggregateInterval GetTargetIntervalType(int aggregateIntervalInSeconds)
        {
            // Picks the coarsest cached interval not longer than the request, e.g. 900 seconds
            // gives Min01 and 7200 gives Hour01; zero or negative values give Sec01.
            if (aggregateIntervalInSeconds >= 3600) // 1 hour or more
                return AggregateInterval.Hour01;
            if (aggregateIntervalInSeconds >= 60) // 1 minute
                return AggregateInterval.Min01;

            return AggregateInterval.Sec01;
        }

        public static int RoundToNearestCachedInterval(int aggregateIntervalInSeconds)
        {
            // Uses the same thresholds as GetTargetIntervalType but returns the length in seconds,
            // e.g. 900 becomes 60.
            if (aggregateIntervalInSeconds >= 3600) // 1 hour or more
                return 3600;

            if (aggregateIntervalInSeconds >= 60) // 1 minute
                return 60;

            return 1; // 1 second
        }

        public CachedBlock Clone()
        {
            var res = CreateForInterval(this.ItemInterval);
            res.QuantityCode = this.QuantityCode;
            res.BlockAddress = this.BlockAddress;
            res.Flags = this.Flags;
            res.TimeQuality = this.TimeQuality;
            // The bytes are copied into the new block's own buffer, so later writes to either
            // block do not affect the other.
            res.CachedData = (byte[])this.CachedData.Clone();
            return res;
        }

        public override string ToString()
        {
            // The timestamp shown is the block start derived from BlockAddress.
            return $"{DbName} T:{Timestamp.ToDateTimeUtc().ToSortableUTCString(false)},Q:{QuantityCode:X16},TQ:{TimeQuality},Flags:{Flags}";
        }

        // Compress/Uncompress methods
        public void Compress()
        {
            // Compression is kept only if it actually shrinks the data by more than 5 percent;
            // otherwise the block stays raw and unflagged.
            if (this.Flags.IsFlagSet(AggregateCacheFlags.DataCompressed))
                return; // already compressed
            var rawData = CachedData;
            var compressed = Compressor.CompressBinaryLZ4(rawData, BlockSizeInBytes);

            if (compressed.Length >= rawData.Length)
            {
                // Avoid compressing if there's no real gain
                if (Log.IsDebugEnabled)
                    Log.Debug($"Block not compressed (no improvement): {this}");

                return;
            }

            // Example with 60 items: 840 raw bytes compressing to 600 gives 71.4% and is kept,
            // while 820 gives 97.6% and is discarded.
            var percent = 100.0 * compressed.Length / rawData.Length;

            if (percent > 95.0)
            {
                // If the compression ratio is too poor (ex: over 95%), skip it
                if (Log.IsDebugEnabled)
                    Log.Debug($"Block not compressed (ratio was {percent:0.0}%): {this}");

                return;
            }

            if (Log.IsDebugEnabled)
                Log.Debug($"Block compressed {rawData.Length} -> {compressed.Length} ({percent:0.0}%): {this}");

            // The data and the flag must change together, because every accessor decides whether
            // to decompress by testing DataCompressed.
            CachedData = compressed;
            this.Flags |= AggregateCacheFlags.DataCompressed;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void UncompressIfNeeded()
        {
            // Called at the start of every item accessor so the index arithmetic always works on
            // the raw layout.
            if (Flags.IsFlagSet(AggregateCacheFlags.DataCompressed))
                Uncompress();
        }

        public void Uncompress()
        {
            if (!Flags.IsFlagSet(AggregateCacheFlags.DataCompressed))
                return; // Already uncompressed, or never compressed
            var compressed = CachedData;
            var uncompressed = Compressor.UncompressBinaryLZ4(compressed, BlockSizeInBytes);

            // The expanded length must equal the full record layout; otherwise this throws,
            // leaving both the data and the DataCompressed flag unchanged.
            if (uncompressed.Length != ItemsPerBlock * BlockSizeInBytes)
                throw new InvalidOperationException($"Block size after decompressing was {uncompressed.Length}");

            CachedData = uncompressed;
            this.Flags &= ~AggregateCacheFlags.DataCompressed;
        }
    }
}
