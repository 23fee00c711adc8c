/*
 * Tracks the collection progress of one waveform request as 128 block flags split across two
 * 64-bit words. Block numbers 0–63 map to bits of the low word and 64–127 to bits of the high
 * word. Recording a block can mark the request finished once no block up to LastValidBlockNumber
 * is missing. The missing blocks can be listed one by one or grouped into runs of consecutive
 * numbers. Equality compares identity and progress, while hashing uses only DeviceId and
 * MessageCounter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities
{
    public class WaveformRequest : IEquatable<WaveformRequest>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WaveformRequest));
        /// <summary>
        /// Defaults to 127, so until it is lowered all 128 flag bits must be set for the request to
        /// count as complete.
        /// </summary>
        private byte _lastValidBlockNumber = 127;

        public WaveformRequest()
        {
            // The creation time is stamped when the object is constructed, not when it is
            // persisted.
            CreatedDate = TimeProvider.UtcNow;
        }

        /// <summary>
        /// The ID of the PMU to which data collection is directed.
        /// Part of the unique index of the request.
        /// </summary>
        public virtual int DeviceId { get; set; }

        /// <summary>
        /// An unsigned integer (wraps around) used to identify individual collection request within a PMU.
        /// Part of the unique index of the request.
        /// </summary>
        public virtual long MessageCounter { get; set; }

        /// <summary>
        /// The time when the waveform data collection request was issued, in Unix time (seconds since 1970).
        /// </summary>
        public virtual int Timestamp { get; set; }
        public virtual DateTime DateTime { get { return UnixTimeTag.UnixTimeToDateTimeUTC((uint)Timestamp, 0u); } }

        /// <summary>
        /// Bitmask marking channels for which a response was requested.
        /// </summary>
        public virtual short RequestedChannels { get; set; }

        /// <summary>
        /// Bitmask marking channels for which any data has so far been received.
        /// </summary>
        public virtual short ReceivedChannels { get; set; }

        /// <summary>
        /// 64 individual flags marking which blocks have been collected so far.
        /// </summary>
        public virtual long ReceivedBlockFlagsLow { get; set; }

        /// <summary>
        /// 64 individual flags marking which blocks have been collected so far.
        /// </summary>
        public virtual long ReceivedBlockFlagsHigh { get; set; }

        /// <summary>
        /// Number of last block expected to be received.
        /// </summary>
        public virtual byte LastValidBlockNumber
        {
            get { return _lastValidBlockNumber; }
            set
            {
                // Only 128 flag bits exist across the two words, so block numbers above 127 have
                // no flag to track them.
                if (value > 127)
                {
                    throw new InvalidOperationException("Invalid block number");
                }
                
                _lastValidBlockNumber = value;
            }
        }

        /// <summary>
        /// True = finished seemingly successfully, False = not yet finished or finished with an error.
        /// </summary>
        public virtual bool Finished { get; set; }

        public virtual bool Canceled { get; set; }

        public virtual WaveformErrorCode ErrorCode { get; set; }

        public virtual string CreatedBy { get; set; }
        public virtual DateTime? CreatedDate { get; set; }
        
        /// <summary>
        /// Set LastValidBlockNumber before recording blocks, because the completion check compares
        /// against it. This method only ever sets Finished to true and never clears it.
        /// </summary>
        public virtual void SetBlockReceived(int blockNo, bool markAsFinishedIfAllCollected = true)
        {
            if (blockNo >= 64)
            {
                // For example, block 70 becomes bit 6 of the high word.
                blockNo -= 64;
                ReceivedBlockFlagsHigh |= 1L << blockNo;
            }
            else
            {
                ReceivedBlockFlagsLow |= 1L << blockNo;
            }

            // Blocks above LastValidBlockNumber are not checked, so with a last block of 9,
            // receiving blocks 0–9 finishes the request.
            if (markAsFinishedIfAllCollected && !EnumerateMissingBlocks().Any())
            {
                Log.Info("All blocks received, marking as finished");
                Finished = true;
            }
        }

        public virtual bool IsBlockReceived(int blockNo)
        {
            // Uses the same low/high split as SetBlockReceived, so a flag is read back from the
            // bit that recorded it.
            if (blockNo >= 64)
            {
                blockNo -= 64;
                return (ReceivedBlockFlagsHigh & (1L << blockNo)) != 0;
            }

            return (ReceivedBlockFlagsLow & (1L << blockNo)) != 0;
        }

        public virtual IEnumerable<uint> EnumerateReceivedBlocks()
        {
            // A byte counter is enough here: LastValidBlockNumber is at most 127, so blockNo never
            // passes 128 and cannot wrap.
            for (byte blockNo = 0; blockNo <= LastValidBlockNumber; blockNo++)
            {
                if (IsBlockReceived(blockNo))
                {
                    yield return blockNo;
                }
            }
        }

        public virtual IEnumerable<uint> EnumerateMissingBlocks()
        {
            for (byte blockNo = 0; blockNo <= LastValidBlockNumber; blockNo++)
            {
                if (!IsBlockReceived(blockNo))
                {
                    yield return blockNo;
                }
            }
        }

        /// <summary>
        /// This overload ignores LastValidBlockNumber and can report blocks up to 127.
        /// </summary>
        public virtual IEnumerable<uint> EnumerateMissingBlocks(Range<uint> range)
        {
            var startBlock = range.Start.LimitTo(0u, 127u);
            // The end is bounded below by the start block, so a reversed range still scans at
            // least the start block.
            var lastBlock = range.End.LimitTo(startBlock, 127u);
            
            for (byte blockNo = (byte)startBlock; blockNo <= (byte)lastBlock; blockNo++)
            {
                if (!IsBlockReceived(blockNo))
                {
                    yield return blockNo;
                }
            }
        }

        /// <summary>
        /// For example, if blocks 3, 4, 5 and 9 are missing, the adjacency test joins 3–5 and
        /// leaves 9 as its own range.
        /// </summary>
        public virtual IEnumerable<Range<uint>> EnumerateMissingBlockRanges(Range<uint> range)
        {
            // Group missing block numbers into consecutive ranges
            return from blockGroup in EnumerateMissingBlocks(range)
                   .GroupAdjacentValues((a, b) => (b - a) <= 1)
                   select Range.Create(blockGroup.Start, blockGroup.End);
        }

        /// <summary>
        /// Uses the same grouping but limits the scan to LastValidBlockNumber.
        /// </summary>
        public virtual IEnumerable<Range<uint>> EnumerateMissingBlockRanges()
        {
            // Group missing block numbers into consecutive ranges
            return from blockGroup in EnumerateMissingBlocks()
                   .GroupAdjacentValues((a, b) => (b - a) <= 1)
                   select Range.Create(blockGroup.Start, blockGroup.End);
        }

        public virtual bool Equals(WaveformRequest other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other))
                return true;

            // Requested channels, received channels, LastValidBlockNumber and ErrorCode do not
            // take part in equality.
            return DeviceId == other.DeviceId &&
                   MessageCounter == other.MessageCounter &&
                   Timestamp == other.Timestamp &&
                   Finished == other.Finished &&
                   Canceled == other.Canceled &&
                   ReceivedBlockFlagsHigh == other.ReceivedBlockFlagsHigh &&
                   ReceivedBlockFlagsLow == other.ReceivedBlockFlagsLow;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as WaveformRequest);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes only the identity fields, which any two equal requests always share.
                // Under unchecked, the multiplications wrap on overflow instead of throwing, and
                // the cast keeps only the low 32 bits of MessageCounter.
                var hash = 37;
                hash = hash * 17 + DeviceId;
                hash = hash * 17 + (int)MessageCounter;

                return hash;
            }
        }
    }
}
