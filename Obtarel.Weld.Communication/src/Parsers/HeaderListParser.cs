/*
 * Walks a byte buffer block by block with RecordTextBlockParser and turns each text block into a
 * RecordListExtendedInfo via HeaderContentsParser, keeping source order. Blocks are numbered from
 * 0. At the first block that fails, parsing stops and returns that block's result type, the
 * entries gathered so far, and the offset. The message also carries a hex preview of up to 16
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Weld.Entities;
using log4net;

namespace Obtarel.Weld.Communication.Parsers
{
	internal class HeaderListParser : IParser<IIndexable<RecordListExtendedInfo>>
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof (HeaderListParser));
		private readonly IIndexable<RecordListEntry> _simpleRecList;

		public HeaderListParser(IIndexable<RecordListEntry>  simpleRecList)
		{
			_simpleRecList = simpleRecList;
		}

		public IParserResult<IIndexable<RecordListExtendedInfo>> Parse(IIndexable<byte> source)
		{
			Log.InfoFormat("Started parsing, total record length is {0} bytes", source.Length);

			var offset = 0;
			var blockNumber = 0;
			var blockParser = new RecordTextBlockParser();
			var hiParser = new HeaderContentsParser();
			var result = new List<RecordListExtendedInfo>();

			// NextOffset is relative to the subsource, so it is added to the running offset.
			// Blocks of 40 and 52 bytes start at offsets 0 and 40, and the loop ends at 92.
			while (offset < source.Length)
			{
				var subsource = source.Offset(offset);
				var blockResult = blockParser.Parse(subsource);

				if (blockResult.Type != ParserResultType.OK)
				{
					var resultMessage =
						String.Format("Failed while parsing {0}, block number {1} at position {2} with result {3}. ",
							blockParser.ToStringSafe(),
							blockNumber,
							offset,
							blockResult)	+
						Environment.NewLine +
						"Source data at this position was: " +
						subsource.Take(16).ToHexString() +
						(subsource.Length > 16 ? "(...)" : "");
					Log.Info(resultMessage);

					// A failure still carries the partial list, and the offset points at the start
					// of the failing block.
					return new ParserResult<IIndexable<RecordListExtendedInfo>>(
						blockResult.Type,
						result.AsIndexable(),
						resultMessage,
						offset,
						blockResult.Exception);
				}

				var textBlock = blockResult.Value;
				textBlock.BlockNumber = blockNumber;
				var record = hiParser.Parse(textBlock);
				result.Add(record);

				++blockNumber;
				offset += blockResult.NextOffset;
			}

			// The offset returned is the total consumed. An empty source gives an empty list and
			// offset 0.
			return ParserResult.Success(result.AsIndexable(), offset);
		}
	}
}
