/*
 * Locates and parses frames in an SD card image that stores frames in fixed-size slots addressed
 * by frame counter. Each slot is BlocksPerFrame blocks of 512 bytes, slot 0 is skipped, and
 * counters wrap around the card capacity. GetFrame reads a slot, parses it with a parser chosen by
 * firmware build, and checks that the slot holds the requested counter. GetFrameTimestamp parses
 * one full frame to learn the frame size; later calls only check the CRC and read the header.
 */
using Obtarel.Collections;
using System;
using System.IO;
using Obtarel.Pmu.Entities;
using Obtarel.Parsing;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;
using Obtarel.Pmu.Parsing;
using Obtarel.Pmu.Messages;
using log4net;

namespace Obtarel.Pmu.DiskData
{
    public class SdFileParser
    {
        public const int RawBlockSize = 512;
        private readonly int _blocksPerFrame;
        public int BlocksPerFrame { get { return _blocksPerFrame; } }
        /// <summary>
        /// Slot size in bytes; for example, 5 blocks give 2560 bytes per slot.
        /// </summary>
        public int TotalFrameBlockSize { get { return RawBlockSize * BlocksPerFrame; } }
        private readonly ILargeIndexable<byte> _diskCache;

        private readonly ushort _fwBuild;
        public ushort FwBuild { get { return _fwBuild; } }
        private readonly DataFrameCollectionParser _parser;
        public IParser<Pmu.Messages.IRawPacket> Parser { get { return _parser; } }
        private readonly IParser<IObtarelPacketHeader> _headerParser;
        private readonly uint _totalCapacity;
        public uint TotalCapacity { get { return _totalCapacity; } }

        private static readonly ILog Log = LogManager.GetLogger(typeof(SdFileParser));

        private int _frameSizeInBytes;

        public SdFileParser(ILargeIndexable<byte> cache, ushort fwBuild, uint totalCapacityInFrames, byte blocksPerFrame)
        {
            _diskCache = cache;
            _fwBuild = fwBuild;
            _totalCapacity = totalCapacityInFrames;
            _blocksPerFrame = blocksPerFrame;
            // _blocksPerFrame must already be set at this point, because CreateParser reads it.
            _parser = CreateParser(fwBuild);
            _headerParser = _parser.GetHeaderParser();
        }

        public IIndexable<byte> GetFrameData(uint counter)
        {
            var address = GetFrameAddress(counter);
            return _diskCache.CreateSmallWindow(address, TotalFrameBlockSize);
        }

        public IParserResult<IRawPacket> ParseFrameData(IIndexable<byte> window)
        {
            return _parser.Parse(window);
        }

        public IRawPacket GetFrame(uint counter)
        {
            // Each failure below is thrown, logged in the catch and turned into a null result.
            // Callers therefore get null rather than an exception.
            try
            {
                var window = GetFrameData(counter);
                if (window == null)
                    throw new InvalidDataException("Unable to read disk data for frame " + counter);

                var result = ParseFrameData(window);

                switch (result.Type)
                {
                    case ParserResultType.Success:
                        break;
                    case ParserResultType.InvalidCrc:
                        throw new InvalidDataException("Crc error while parsing frame {0}: {1}".FormatWith(counter, result.Message));
                    default:
                        throw new InvalidDataException("Frame cannot be parsed (counter:{0}): {1}".FormatWith(counter, result.Message), result.Exception);
                }

                var ret = result.Value;

                // Because counters wrap around the capacity, a slot can hold a frame with a
                // different counter, and such a frame is rejected.
                if (ret.Timestamp.MessageCounter != counter)
                    throw new InvalidOperationException("Actual parser counter value at this location ({0}) does not match the expected value ({1})".FormatWith(ret.Timestamp.MessageCounter, counter));

                // Marks the packet as having been read from storage.
                ret.Status |= PacketStatus.DataOnDisk
                    | PacketStatus.DataOnSd;

                return ret;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
        }

        public IParserResult<Timestamp> GetFrameTimestamp(uint counter)
        {
            var address = GetFrameAddress(counter);
            var window = _diskCache.CreateSmallWindow(address, TotalFrameBlockSize); ;

            // The first successful call parses a whole frame and records its byte length from
            // NextOffset. A failed first parse leaves the length at 0, so the next call tries a
            // full parse again.
            if (_frameSizeInBytes == 0)
            {
                var full = _parser.Parse(window);
                if (full.Type != ParserResultType.Success)
                    return new ParserResult<Timestamp>(full.Type, null, full.Message, full.NextOffset, full.Exception);

                _frameSizeInBytes = full.NextOffset;
                return new ParserResult<Timestamp>(full.Value.Timestamp, _frameSizeInBytes);
            }
            else
            {
                // Later calls assume every frame has that same length. CrcTester is given offset 0
                // and the recorded length minus 2, and only the header is parsed, from 2 bytes
                // into the slot.
                var crcResult = new CrcTester(_parser.Endian, 0, _frameSizeInBytes - 2).CheckCrc(window);
                if (crcResult.Type != ParserResultType.Success)
                    return new ParserResult<Timestamp>(crcResult.Type, null, crcResult.ToString(), 0, null);
                var headerResult = _headerParser.Parse(_diskCache.CreateSmallWindow(address + 2, TotalFrameBlockSize - 2));
                if (headerResult.Type != ParserResultType.Success)
                    return new ParserResult<Timestamp>(headerResult.Type, null, headerResult.Message, headerResult.NextOffset, headerResult.Exception);
                return new ParserResult<Timestamp>(headerResult.Value.Timestamp, _frameSizeInBytes);
            }
        }

        public long GetFrameAddress(uint counter)
        {
            return GetFrameAddress(counter, _totalCapacity);
        }
        public long GetFrameAddress(uint counter, uint sdCapacity)
        {
            // With capacity 0, no wrap is applied and the index stays 0, so every counter maps to
            // the first data slot.
            long index = 0;
            if (sdCapacity > 0)
                index = counter % sdCapacity;
            // Slot 0 is skipped. With capacity 1000 and 5 blocks, counter 2003 gives index 3 + 1 =
            // 4 and address 4 * 2560 = 10240.
            index += 1; //skip ID frame

            return index * TotalFrameBlockSize;
        }

        private DataFrameCollectionParser CreateParser(uint fwBuild)
        {
            var options = new ParserHeaderOptions();
            // Frames of exactly 5 blocks set PacketIsAlways60FramesLong. The factory then picks
            // the parser from the firmware build and these options.
            if (_blocksPerFrame == 5)
                options.PacketIsAlways60FramesLong = true;

            return DataFrameCollectionParserFactory.Create(fwBuild, options);
        }
    }
}
