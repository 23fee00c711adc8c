/*
 * Wraps a byte stream in a chunked indexable cache that every parser here reads through. CardInfo
 * is built once, on first use, by GetFileInfo: it validates the header, builds a frame parser from
 * it, moves the first and last counters inward until each points at a readable frame, then
 * collects the recorded ranges. GetPackets depends on that info for the firmware build, capacity
 * and frame size, and lazily yields one frame per counter. Dispose releases the cache first and
 * the stream second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.DiskData.Messages;
using Obtarel.Pmu.DiskData.Parsers;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.DiskData
{
    /// <summary>
    /// Provides access to a SPMU SD card file
    /// </summary>
    public class SdFile : IDisposable
    {
        private readonly string _filename;
        private readonly Stream _stream;
        private readonly ILargeIndexable<byte> _diskCache;
        /// <summary>
        /// Default number of cache parts, shared by every constructor.
        /// </summary>
        private const int NumberOfItemsInCache = 3;
        private LocalCardInfo _cardInfo;
        private bool _disposed;

        /// <summary>
        /// Opens the file at the info's Path and keeps the supplied info, so CardInfo returns it
        /// without reparsing the header or rescanning the ranges.
        /// </summary>
        public SdFile(LocalCardInfo cardInfo)
            : this(cardInfo.Path)
        {
            _cardInfo = cardInfo;
        }

        /// <summary>
        /// Opens the file read-only with ReadWrite sharing, so another process may keep it open for
        /// writing, using a 64 KB buffer. It preloads 153600 bytes, and the stream belongs to this
        /// object and is disposed with it.
        /// </summary>
        public SdFile(string filename)
            : this(
            filename,
            new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536),
            153600, NumberOfItemsInCache, true)
        {
        }

        /// <summary>
        /// The caller keeps ownership of the stream here, so Dispose leaves it open.
        /// </summary>
        public SdFile(string filename, Stream stream)
            : this(filename, stream, 153600, NumberOfItemsInCache, false)
        {
        }

        /// <summary>
        /// This default is always overwritten by the main constructor.
        /// </summary>
        private readonly bool _shouldDisposeStream = true;
        private readonly object _disposeLock = new Object();
        /// <summary>Initializes a new instance of the <see cref="SdFile" /> class.</summary>
        /// <param name="filename"></param>
        /// <param name="preloadBytes">How many bytes to preload</param>
        /// <param name="numberOfItemsInCache">How many parts of 64k the file is split in before being indexed</param>
        /// <param name="shouldDisposeStream">Allow the file to dispose the stream on dispose. Set to <code>false</code> if the creator wants to dispose the stream</param>
        public SdFile(string filename, Stream stream, int preloadBytes = 524288, int numberOfItemsInCache = NumberOfItemsInCache, bool shouldDisposeStream = true)
        {
            _shouldDisposeStream = shouldDisposeStream;
            _filename = filename;
            _stream = stream;
            // The header parser, the frame parsers and the range generator all read through this
            // cache rather than the stream itself.
            _diskCache = _stream.AsIndexable(preloadBytes, numberOfItemsInCache);
        }

        /// <summary>
        /// Information about the file
        /// </summary>
        public LocalCardInfo CardInfo
        {
            get
            {
                // Built on first access, because GetFileInfo parses the header and scans the whole
                // file for ranges.
                if (_cardInfo == null)
                    _cardInfo = GetFileInfo();
                return _cardInfo;
            }
            set { _cardInfo = value; }
        }

        /// <summary>
        /// Reads the header of the file.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.IO.InvalidDataException">File does not contain a valid PMU header</exception>
        public SdFileHeader ReadFileHeader()
        {
            ILargeParserResult<SdFileHeader> parserResult = new FileHeaderParser().Parse(_diskCache);
            if (parserResult.Type != ParserResultType.Success)
                throw new InvalidDataException("File does not contain a valid PMU header", parserResult.Exception);
            var header = parserResult.Value;
            // A zero capacity is rejected here because GetFileInfo limits its frame searches by
            // this count.
            if (header.TotalCapacityInFrames == 0)
                throw new InvalidDataException("Invalid capacity");

            return header;
        }

        /// <summary>
        /// Creates the file parser.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <returns></returns>
        public SdFileParser CreateFileParser(SdFileHeader header)
        {
            // FwBuild is cast to ushort for the parser overload.
            return CreateFileParser((ushort)header.FwBuild, header.TotalCapacityInFrames, header.BlocksPerFrame);
        }

        /// <summary>
        /// Creates the file parser.
        /// </summary>
        /// <param name="fwBuild">The firmware build.</param>
        /// <param name="totalCapacityInFrames">The total capacity in frames.</param>
        /// <param name="blocksPerFrame">The blocks per frame.</param>
        /// <returns></returns>
        public SdFileParser CreateFileParser(ushort fwBuild, uint totalCapacityInFrames, byte blocksPerFrame)
        {
            return new SdFileParser(_diskCache, fwBuild, totalCapacityInFrames, blocksPerFrame);
        }

        /// <summary>
        /// Loads file information from the SD file.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.IO.InvalidDataException">File does not contain a valid PMU header</exception>
        public LocalCardInfo GetFileInfo()
        {
            Log.Info("Loading file info");
            var header = ReadFileHeader();
            Log.Info("Header parsed successfully: ", header.ToString());

            var parser = CreateFileParser(header);
            Log.Info("File parser created successfully");

            // Moves forward from the header's first counter while GetFrame returns null. For
            // example, with a first counter of 100, where frames 100 and 101 are unreadable and
            // 102 is readable, the header ends at 102 after 2 attempts. The header object is
            // updated in place, and the same object is passed to the range generator. The search
            // gives up once the attempts reach the capacity.
            IRawPacket frame = null;
            uint attempts = 0;
            while ((frame = parser.GetFrame(header.FirstSavedFrameCounter)) == null)
            {
                if (++attempts >= header.TotalCapacityInFrames)
                    throw new InvalidDataException("File does not contain any valid frame");
                header.FirstSavedFrameCounter++;
            }
            attempts = 0;
            // Moves backward from the last counter in the same way. The frame found here is
            // discarded, and only the first frame's PmuId is used below.
            while (parser.GetFrame(header.LastSavedFrameCounter) == null)
            {
                if (++attempts >= header.TotalCapacityInFrames)
                    throw new InvalidDataException("File does not contain any valid frame");
                header.LastSavedFrameCounter--;
            }
            // find range size
            var info = new LocalCardInfo
            {
                PmuID = frame.PmuId,
                TargetPmuID = frame.PmuId,
                FwBuild = header.FwBuild,
                Path = _filename,
                TotalCapacity = header.TotalCapacityInFrames,
                BlocksPerFrame = header.BlocksPerFrame
            };

            // Ranges are generated from the same cache and from the header whose first and last
            // counters were just adjusted.
            var fileRangeGenerator = new FrameRangeGenerator(_diskCache, header);
            info.Ranges.AddRange(fileRangeGenerator.GetRanges());

            Log.Info("Found {0} ranges".FormatWith(info.Ranges.Count));
            // When no ranges are found, TotalRange is left unset.
            if (info.Ranges.Count > 0)
            {
                // The total range covers everything from the smallest start to the largest end.
                // For example, counter ranges 10–50 and 80–120 give 10–120, even though 51–79 was
                // not recorded.
                var fromCounter = info.Ranges.Min(f => f.Counter.Start);
                var fromTime = info.Ranges.Min(f => f.Time.Start);
                var toCounter = info.Ranges.Max(f => f.Counter.End);
                var toTime = info.Ranges.Max(f => f.Time.End);

                info.TotalRange = new FrameRange(new Range<uint>(fromCounter, toCounter),
                    new Range<DateTime>(fromTime, toTime));
            }

            return info;
        }

        /// <summary>
        /// Gets the raw packets from the specified counter range
        /// </summary>
        /// <param name="counterRange">The counter range.</param>
        /// <returns></returns>
        public IEnumerable<IRawPacket> GetPackets(Range<uint> counterRange)
        {
            // This runs only when the result is enumerated, and the first access to CardInfo may
            // trigger the full GetFileInfo scan.
            var info = CardInfo;
            var totalCapacity = info.TotalCapacity;

            var parser = new SdFileParser(_diskCache, (ushort)info.FwBuild, totalCapacity, info.BlocksPerFrame);

            // Both ends of each range are included. GetFrame can return null for an unreadable
            // frame, and such nulls are yielded as they are.
            foreach (var range in CardInfo.GetFrameRangesForCounterRange(counterRange))
                for (var frameCounter = range.Counter.Start; frameCounter <= range.Counter.End; frameCounter++)
                    yield return parser.GetFrame(frameCounter);
        }


        /// <summary>
        /// Releases the resources used by the file.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calls from a finalizer (disposing false) do nothing. The lock lets only the first caller
        /// go on to release the resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
                return;

            lock (_disposeLock)
            {
                if (_disposed)
                    return;

                _disposed = true;
            }

            // dispose cache
            (_diskCache as IDisposable)?.Dispose();

            // dispose stream
            if (_shouldDisposeStream)
                _stream.Dispose();
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(SdFile));
    }
}
