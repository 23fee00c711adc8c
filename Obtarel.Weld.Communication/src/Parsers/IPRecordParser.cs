/*
 * Parses an IP-type record: a RecStart header, then a run of blocks, then a RecEnd footer that
 * recovered records lack. Each block is offered first to the data-block parser configured from the
 * record-list entry, then to the text-block parser. The first answer other than NotEnoughData or
 * UnsupportedData decides. Blocks are numbered in the order found, and a failing block stops
 * parsing with a result that still carries the partial record and the offset.
 */
using System;
using System.Collections.Generic;
using log4net;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Parsers
{
	public class IPRecordParser : IParser<IpRecord>
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(IPRecordParser));

		private readonly IRecordListEntry _entry;
		private readonly IIndexable<IParser<IBlock>> _parsers;

		public IPRecordParser(IRecordListEntry entry)
		{
			_entry = entry;
			IRecListEntryParserSettings settings = RecListEntryParserSettingsFactory.CreateFor(entry);
			// Order matters: the data-block parser answers UnsupportedData for unknown cookies,
			// which lets the text-block parser try next.
			_parsers = new IParser<IBlock>[] { new RecordDataBlockParser(settings), new RecordTextBlockParser() }.AsIndexable();
        }

		public IParserResult<IpRecord> Parse(IIndexable<byte> source)
		{
			List<IBlock> blockList = new List<IBlock>();
			IpRecord rec = new IpRecord { Header = _entry };

			Log.Info("Started parsing, total record length is ", source.Length, " bytes");

			// Create common RecStart parser
			RecStartParser startParser = new RecStartParser();
			IParserResult<RecStart> resultRecStart = startParser.Parse(source);
			if (resultRecStart.Type != ParserResultType.Success)
			{
                Log.Error("Failed parsing RecStart with " + resultRecStart);
                return ParserResult.FromOther<IpRecord, RecStart>(resultRecStart);
			}

            Log.Info("RecStart parsed, rec_no is ", resultRecStart.Value.RecNo.ToString());

			// RecEnd is the last thing in the record
			RecEndParser endParser = new RecEndParser();
			int index = resultRecStart.NextOffset;
			int blockIndex = 0;

			// Blocks are read only while more than the RecEnd length of 8 bytes remains. With a
			// 100-byte source and a 12-byte RecStart, blocks start at offset 12 and the loop stops
			// once the index reaches 92.
			while (index < source.Length - endParser.Length)
			{
				IIndexable<byte> blockSource = source.Offset(index);
				IParserResult<IBlock> resultDataBlock = ParserResult<IBlock>.UnsupportedData;
                IParser<IBlock> lastParser = null;
				foreach (IParser<IBlock> parser in _parsers)
				{
					resultDataBlock = (lastParser = parser).Parse(blockSource);
					if (resultDataBlock.Type != ParserResultType.NotEnoughData &&
						resultDataBlock.Type != ParserResultType.UnsupportedData)
						break;
				}

				if (resultDataBlock.Type != ParserResultType.Success)
				{
					string message = "Failed while parsing {0}, block number {1} at position {2} with result {3}. "
                        .FormatWith(lastParser.ToStringSafe(), blockIndex, index, resultDataBlock)
                        + Environment.NewLine
                        + "Source data at this position was: " + blockSource.Take(16).ToHexString() + (blockSource.Length > 16 ? "(...)" : "");
                    Log.Info(message);
					// The failure keeps the block parser's result type and exception and reports
					// the offset of the failing block.
					return new ParserResult<IpRecord>(resultDataBlock.Type, rec, message, index, resultDataBlock.Exception);
				}

				IBlock block = resultDataBlock.Value;
				block.BlockNumber = blockIndex;
				blockList.Add(block);

				blockIndex++;
				index += resultDataBlock.NextOffset;
			}

			// Handle recovered records, they don't have any footers
			if (!_entry.IsRecovered())
			{
				// RecEnd is expected exactly where the last block ended, not at the end of the
				// source.
				IParserResult<RecEnd> resultEnd = endParser.Parse(source.Offset(index));
				if (resultEnd.Type != ParserResultType.Success)
				{
                    Log.Info("Failed with result " + resultEnd);
					return ParserResult.FromOther<IpRecord, RecEnd>(resultEnd);
				}
			}

            Log.Info("RecEnd parsed successfully");

			rec.Blocks = blockList.ToArray();
			// The returned offset is where RecEnd starts, so its 8 bytes are not included.
			return ParserResult.Success(rec, index);
		}
	}
}
