/*
 * Splits the frames stored on a card into FrameRanges, each a run of counters whose reported time
 * keeps one constant offset to the counter. GetRanges walks upward from the first counter. A
 * linear scan finds the next frame with reliable GPS whose stored counter matches its slot, a
 * binary search finds the last frame sharing that frame's offset, and the walk resumes just past
 * it. Frames are read through an SdFileParser built from the firmware build, capacity and blocks
 * per frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using log4net;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.DiskData.Messages;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.DiskData
{
    internal class FrameRangeGenerator
    {
        private readonly ILargeIndexable<byte> _source;
        private readonly uint _firstCounter;
        private readonly uint _lastCounter;
        /// <summary>
        /// Capacity in frames; it is used only to unwrap the last counter when the card has
        /// wrapped.
        /// </summary>
        private readonly uint _capacity;

        private static readonly ILog Log = LogManager.GetLogger(typeof(FrameRangeGenerator));
        private readonly uint _fwBuild;
        private readonly byte _blocksPerFrame;

        public FrameRangeGenerator(ILargeIndexable<byte> data, uint firstCounter, uint lastCounter, uint capacity, byte blocksPerFrame, uint fwBuild)
        {
            _source = data;
            _firstCounter = firstCounter;
            _lastCounter = lastCounter;
            _capacity = capacity;
            _blocksPerFrame = blocksPerFrame;
            _fwBuild = fwBuild;

            // Unwraps the counters so that loops can count upward. For example, first 900, last
            // 100 and capacity 1000 give a last counter of 1100.
            if (_lastCounter < _firstCounter)
                _lastCounter += _capacity;
        }
        
        public FrameRangeGenerator(ILargeIndexable<byte> data, SdFileHeader header) : this(data, header.FirstSavedFrameCounter, header.LastSavedFrameCounter, header.TotalCapacityInFrames, header.BlocksPerFrame, header.FwBuild)
        {
        }

        public IEnumerable<FrameRange> GetRanges()
        {
            Log.Info("GetRanges ", "started");
            // The firmware build is narrowed to ushort for the parser.
            var parser = new SdFileParser(_source, (ushort)_fwBuild, _capacity, _blocksPerFrame);
            for (var i = _firstCounter; i <= _lastCounter; )
            {
                var timestamp = Sequential_find_first_valid(parser, i);
                // Stops the whole enumeration once no valid frame remains between i and the last
                // counter.
                if(timestamp == null) yield break;
                var oTimestamp = Binary_search_last_matching_offset(parser, timestamp);

                if(oTimestamp == null) yield break;
                yield return new FrameRange(new Range<uint>((uint)timestamp.MessageCounter, (uint) oTimestamp.MessageCounter), new Range<DateTime>(timestamp.ReportedTimeUtc, oTimestamp.ReportedTimeUtc));
                // Resumes just after the end of the range just yielded, so ranges never overlap.
                i = ((uint) oTimestamp.MessageCounter + 1);
            }
            Log4NetExt.Info(Log, "GetRanges ", "finished");
        }

        private Timestamp Binary_search_last_matching_offset(SdFileParser parser, Timestamp reference)
        {
            //We must find the last counter within the same time offset(offset between time report and frame counter)
            var wantedTimeOffset = FrameRange.GetTimeToCounterOffset(reference.ReportedTicks, (uint) reference.MessageCounter);
            // The search space runs from the reference frame's counter to the unwrapped last
            // counter.
            long minC = reference.MessageCounter;        
            long maxC = _lastCounter;

            // When the reference is the last frame, the range is a single frame.
            if (minC == maxC) 
                return reference;

            IParserResult<Timestamp> lastMatchResult = null;
            IParserResult<Timestamp> lastMatchTimestamp = null;
            var matchFound = false;

            while (minC <= maxC)
            {
                var pivotC = minC + ((maxC - minC) >> 1);
                var pivotCu = (uint) pivotC;
                lastMatchResult = parser.GetFrameTimestamp(pivotCu);
                
                // The search assumes that matching frames form one unbroken run starting at the
                // reference. A match moves the lower bound up and anything else moves the upper
                // bound down.
                matchFound = lastMatchResult != null 
                    && lastMatchResult.Type == ParserResultType.Ok 
                    && lastMatchResult.Value.GpsStatus.IsReliable() 
                    && lastMatchResult.Value.MessageCounter == pivotCu 
                    && FrameRange.GetTimeToCounterOffset(lastMatchResult.Value.ReportedTicks, (uint) lastMatchResult.Value.MessageCounter) == wantedTimeOffset;
                if (matchFound)
                {
                    minC = pivotC + 1;
                    lastMatchTimestamp = lastMatchResult;
                }
                else
                {
                    maxC = pivotC - 1;
                }

            }
            // Trace with reference 10 and last 17: pivot 13 matches (min 14), pivot 15 fails (max
            // 14), pivot 14 matches (min 15). The loop ends and counter 14 is returned.
            if (matchFound)
                return lastMatchResult.Value;
            // If no probe matched, the range ends at the reference frame itself.
            return lastMatchTimestamp != null && lastMatchTimestamp.Value != null ? lastMatchTimestamp.Value : reference;
        }

        private Timestamp Sequential_find_first_valid(SdFileParser parser, uint start)
        {
            for (; start <= _lastCounter; start++)
            {
                var result = parser.GetFrameTimestamp(start);
                // The counter stored in the frame must equal the slot read, which rejects frames
                // whose content belongs to another counter.
                if (result.Type == ParserResultType.Ok && result.Value.GpsStatus.IsReliable() && result.Value.MessageCounter == start)
                    return result.Value;
            }
            // Null tells GetRanges that no valid frame is left.
            return null;
        }
    }
}
