/*
 * Splits a raw card image into runs of consecutive frames that share parse outcome, packet status,
 * time-to-counter offset and device id. The constructor sizes the frame range from the file
 * length, then builds a header and a parser for that range. ReadAllBlocks walks the frames lazily
 * and yields one position per frame. A frame that starts a new run also carries a summary of the
 * run that just ended. A final summary follows the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.DiskData.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.DiskData
{
	public class DetailedSdReader : IDisposable
	{
		private readonly string _filename;
		private readonly SdFile _sdFile;
		private readonly SdFileHeader _sdHeader;
		private readonly SdFileParser _sdParser;
		private readonly int _pmuId;

		private const bool ShouldDetectGPSChanges = false;

		private bool _disposed;
		private readonly object _disposeLock = new object();

		/// <summary>
		/// Frames are assumed to be blocksPerFrame sectors of 512 bytes. A 25600-byte file with 5
		/// blocks per frame gives 10 frames, so lastFrame is 9 and frames 1 through 8 are read.
		/// </summary>
		public DetailedSdReader(string filename, int pmuId = 1, int fwBuild = 441, byte blocksPerFrame = 5)
		{
			_filename = filename;
			_pmuId = pmuId;
			int blockSize = 512 * blocksPerFrame;
			uint lastFrame = (uint)Math.Max(new FileInfo(filename).Length / blockSize - 1, 0);
			_sdHeader = new SdFileHeader
			{
				FwBuild = (uint)fwBuild,
				PmuID = pmuId,
				FirstSavedFrameCounter = 1,
				LastSavedFrameCounter = lastFrame > 0 ? lastFrame - 1 : 0,
				TotalCapacityInFrames = lastFrame,
				BlocksPerFrame = blocksPerFrame
			};

			_sdFile = new SdFile(filename,
						new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 512 * 256),
						6 * 1024 * 1024, 1, true
						);
			_sdParser = _sdFile.CreateFileParser(_sdHeader);
		}

		public SdFileHeader Header { get { return _sdHeader; } }

		/// <summary>
		/// Returns null only when the stored header throws InvalidDataException. Other exceptions
		/// propagate. The synthesized Header is not replaced.
		/// </summary>
		public SdFileHeader TryParseHeader()
		{
			try
			{

				return _sdFile.ReadFileHeader();
			}
			catch (InvalidDataException)
			{
				return null;
			}
		}

		/// <summary>
		/// Each frame's SdFilePos has BlockInfo only when that frame breaks the current run. The
		/// BlockInfo describes the previous run, frames startReadCounter to current - 1.
		/// </summary>
		public IEnumerable<SdFilePos> ReadAllBlocks()
		{
			var first = _sdHeader.FirstSavedFrameCounter;
			var last = _sdHeader.LastSavedFrameCounter;
			uint current = first;
			long startTime = 0;
			long endTime = 0;
			uint startCounter = 0;
			uint endCounter = 0;
			uint startReadCounter = 0;
			// Runs are compared through this offset, so frames whose reported time and message
			// counter drift apart start a new run even if both keep increasing.
			long lastTimeToCounterOffset = 0;
			int lastPmuId = _pmuId;
			Obtarel.Pmu.Messages.IRawPacket lastPacket = null;
			ParserResultType lastResultType = ParserResultType.NotAParserResult;
			PacketStatus lastPacketStatus = 0;
			SdBlockStatus? lastBlockStatus = null;

			while (current <= last)
			{
				var info = new SdFilePos { CurrentPos = current };
				var bytes = _sdParser.GetFrameData(current);
				var result = _sdParser.ParseFrameData(bytes);

				var packet = result.Value;
				var timeToCounterOffset = packet != null ? FrameRange.GetTimeToCounterOffset(packet.Timestamp.ReportedTicks, (uint)packet.Timestamp.MessageCounter) : 0;
				// A run breaks on a change of result type. For a parsed packet it also breaks when
				// status, offset or device id changes, when the counter is not exactly one past
				// the last frame's, or when time fails to increase. For example, counters 100,
				// 101, 103 break at 103.
				if (result.Type != lastResultType
						|| ((packet != null)
						&& (packet.Status != lastPacketStatus
						 || timeToCounterOffset != lastTimeToCounterOffset
						 || packet.Timestamp.MessageCounter != (endCounter + 1)
						 || packet.Timestamp.ReportedTicks <= endTime
						 || (packet.PmuId != lastPmuId)
						   )
						)
					)
				{
					if (lastBlockStatus != null)
					{
						var readRange = new Range<uint>(startReadCounter, current - 1);
						var timestampRange = new Range<DateTime>(startTime.ToDateTimeUtc(), endTime.ToDateTimeUtc());
						info.BlockInfo = new SdFileBlockInfo(readRange, new FrameRange(new Range<uint>(startCounter, endCounter), timestampRange), lastPacketStatus, lastPacket, lastBlockStatus.Value);
					}
					if (result.Type == ParserResultType.Success)
					{
						//block start found
						lastPacketStatus = packet.Status;
						startTime = packet.Timestamp.ReportedTicks;
						startCounter = (uint)packet.Timestamp.MessageCounter;
						lastTimeToCounterOffset = timeToCounterOffset;
						lastBlockStatus = SdBlockStatus.ParsedSuccessfully;

						// Status bits inside this mask mark the run as SystemFrame on top of its
						// other flags.
						if (((int)packet.Status & 0x7E0F0000) > 0)
							lastBlockStatus |= SdBlockStatus.SystemFrame;
						if (packet.PmuId != _pmuId)
							lastBlockStatus |= SdBlockStatus.DIFFERENT_PMU_ID;
						// endTime still holds the previous frame's time here. That frame's run was
						// reset to 0 if it failed to parse, so TIME_JUMP is only raised after a
						// parsed frame.
						if (packet.Timestamp.ReportedTicks <= endTime)
							lastBlockStatus |= SdBlockStatus.TIME_JUMP;
					}
					else
					{
						// Failed runs keep zeroed counters and times, so their frame range maps to
						// tick 0.
						lastPacketStatus = PacketStatus.INVALID_DATA;
						startTime = 0;
						startCounter = 0;
						lastTimeToCounterOffset = 0;
						lastBlockStatus = SdBlockStatus.INVALID_DATA | GetSdBlockFromParserResult(result.Type);
					}
					startReadCounter = current;
				}
				lastResultType = result.Type;
				lastPacket = packet;
				if (packet != null)
				{
					lastPmuId = packet.PmuId;
					endCounter = (uint)packet.Timestamp.MessageCounter;
					endTime = packet.Timestamp.ReportedTicks;
				}
				else
				{
					// Clearing endCounter and endTime means the next parsed packet always breaks
					// the run, because its counter cannot equal 1 unless it is exactly 1.
					lastPmuId = _pmuId;
					endCounter = 0;
					endTime = 0;
				}
				yield return info;
				current++;
			}
			// Emits the run still open when the loop ends, pinned to the last frame read.
			if (lastBlockStatus != null) //last block
			{
				var info = new SdFilePos { CurrentPos = current - 1 };
				var readRange = new Range<uint>(startReadCounter, current - 1);
				var timestampRange = new Range<DateTime>(startTime.ToDateTimeUtc(), endTime.ToDateTimeUtc());
				info.BlockInfo = new SdFileBlockInfo(readRange, new FrameRange(new Range<uint>(startCounter, endCounter), timestampRange), lastPacketStatus, lastPacket, lastBlockStatus.Value);
				yield return info;
			}
		}

		/// <summary>
		/// Unlisted and successful types return ParsedSuccessfully, leaving INVALID_DATA as the
		/// only flag on such a failed run.
		/// </summary>
		private SdBlockStatus GetSdBlockFromParserResult(ParserResultType parserResultType)
		{
			switch (parserResultType)
			{
				case ParserResultType.DataTooSmall:
					return SdBlockStatus.ERROR_WHILE_PARSING;
				case ParserResultType.WrongCookie:
					return SdBlockStatus.WRONG_COOKIE;
				case ParserResultType.WrongCrcValue:
					return SdBlockStatus.CRC_ERROR;
				case ParserResultType.Success:
				case ParserResultType.NotAParserResult:
				default:
					return SdBlockStatus.ParsedSuccessfully;
			}
		}

		#region IDisposable

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only an explicit Dispose releases the file. The check is repeated under the lock so
		/// concurrent callers dispose it once.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed || !disposing)
				return;

			lock (_disposeLock)
			{
				if (_disposed)
					return;

				if (_sdFile != null)
					_sdFile.Dispose();

				_disposed = true;
			}
		}

		#endregion
	}
}
