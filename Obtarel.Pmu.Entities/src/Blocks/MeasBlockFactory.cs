/*
 * Builds measurement blocks from packets. FromPackets groups packets by the key FloorToInterval
 * gives for their reported ticks and the block length. For each group it takes the highest packet
 * resolution as its fps, then prepares a serializer, a write context, and counter and status
 * blocks. BlockWriteContext keeps scratch arrays of fps times block length. CreateU32MeasBlock
 * puts each measurement into its own frame slot and serializes a block only when the number of
 * values written equals the slot count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities.Blocks
{
    internal partial class MeasBlockFactory
    {
        /// <summary>
        /// Being a struct, a copy copies only the array references, so copies share the same
        /// scratch buffers.
        /// </summary>
        private struct BlockWriteContext
        {
            private readonly bool[] _inserted;
            private readonly uint[] _u32Data;
            private readonly float[] _floatData;

            public BlockWriteContext(int blockLenSeconds, byte fps)
            {
                // There is one slot per frame in the block; for example, 10 s at 50 fps gives 500
                // slots in each array.
                _inserted = new bool[fps * blockLenSeconds];
                _u32Data = new uint[fps*blockLenSeconds];
                _floatData = new float[fps * blockLenSeconds];
            }

            internal MeasBlock CreateU32MeasBlock(MeasBlockSerializer serializer,
                long blockTime, int blockLenSeconds, byte fps,
                Quantity qty, List<MeasurementPacket> packets,
                Func<PhasorMeasurement, uint> getter,
                uint emptyVal = 0)
            {
                // Resetting the flags and refilling with emptyVal before each use keeps values
                // from an earlier call out of this block.
                Array.Clear(_inserted, 0, _inserted.Length);

                for(var i = 0; i < _u32Data.Length; i++)
                    _u32Data[i] = emptyVal;

                int setCount = 0;

                for(var i = 0; i < packets.Count; i++)
                {
                    var packet = packets[i];

                    for(var j = 0; j < packet.Measurements.Count; j++)
                    {
                        var meas = packet.Measurements[j];

                        // Each packet gets its own run of fps slots: with fps 50, measurement 2 of
                        // packet 1 goes to slot 1*50+2 = 52.
                        var index = i*fps + j;

                        _u32Data[index] = getter(meas);
                        _inserted[index] = true;

                        setCount++;
                    }
                }

                // A block is built only when the write count matches the slot count; at 10 s and
                // 50 fps that takes 500 writes, and anything else returns null.
                if(setCount == fps * blockLenSeconds)
                {
                    //full set!

                    var store = new MeasBlock(blockTime, qty.Id, fps, fps * blockLenSeconds, DbType.UInt32, false);
                    store.Flags = MeasBlockFlags.None;
                    // Write sets the block's BinaryData and Flags, choosing between raw and
                    // compressed bytes.
                    serializer.Write(qty, store, _u32Data);

                    return store;
                }

                return null;
            }
        }

        public static IEnumerable<MeasBlock> FromPackets(IReadOnlyList<MeasurementPacket> packets, int blockLenSeconds = 10)
        {
            // Lengths below one second are raised to one, so the grouping interval is never zero
            // or negative.
            if(blockLenSeconds < 1)
                blockLenSeconds = 1;


            // The interval is in ticks: 10 s is 10 * 10,000,000 = 100,000,000 ticks.
            var grouped = packets.GroupBy(mp => mp.ReportedTicks.FloorToInterval(blockLenSeconds * TimeSpan.TicksPerSecond)); //group by the beginning of the block


            foreach(var byTime in grouped)
            {
                // Materialized once, so the resolution scan, the status step and the loop below do
                // not enumerate the group again.
                var listByTime = byTime.ToList();

                //resolution of packets may vary within a block - let's just pick a common resolution here - 1 packet = 1 value anyway, so the highest resolution
                var fps = listByTime.Select(p => p.Resolution).Max();

                var blockTime = byTime.Key;
                var statusBits = GetStatus(listByTime);



                // Each group gets its own serializer, carrying that group's start time, statuses,
                // length and fps.
                var serializer = new MeasBlockSerializer(blockTime, statusBits, blockLenSeconds, fps);

                var blockContext = new BlockWriteContext(blockLenSeconds, fps);

                // The counter and status blocks share the group's start time, fps and
                // fps*blockLenSeconds sample count, stored as UInt32.
                var counterBlock = new MeasBlock(blockTime, Quantity.FrameCounter.Id, fps, fps*blockLenSeconds, DbType.UInt32, false);
                var statusBlock = new MeasBlock(blockTime, Quantity.FrameStatus.Id, fps, fps * blockLenSeconds, DbType.UInt32, false);

                foreach(var mp in listByTime)
                {
                    var status = mp.Status;
                }
            }

            return Enumerable.Empty<MeasBlock>();
        }
    }
}
