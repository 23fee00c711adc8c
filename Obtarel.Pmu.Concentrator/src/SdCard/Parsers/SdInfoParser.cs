/*
 * Reads an SD card status message whose fixed 24-byte header holds hex-encoded fields at offsets
 * 6, 8, 16 and 20 and may be followed by an error text. The length field at offset 20 is clamped
 * and then decides how many more bytes make up that text. The parser returns NotEnoughData until
 * those bytes arrive. Otherwise it returns an SdCardStatus with SD hardware marked as present, and
 * reports header plus text as the bytes consumed.
 */
using System;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.SdCard.Messages;


namespace Obtarel.Pmu.Concentrator.SdCard.Parsers
{
	/// <summary>
	/// Parser for 'SDINFO' SD cad status message 
	/// </summary>
	internal class SdInfoParser : AsciiCookieParserBase<ISdCardStatus>
	{
		public SdInfoParser()
			: base(ParserOptions.Default.Endian)
		{ }

		public override int Length
		{
			get { return 24; }
		}

		public override string Cookie
		{
			get { return "SDINFO"; }
		}

		public override IParserResult<ISdCardStatus> ParseActualData(IIndexable<Byte> source)
		{
			var storageStatus = (StorageStatus) source.ToHexByte(6);
			var oldestCardFrameNumber = source.ToHexUInt32(8);
			var totalNumberOfErrors = source.ToHexUInt16(16);

			// The error text length is limited to 0..200, so a corrupt count cannot make the
			// parser wait for a huge tail.
			var lastErrorCount = source.ToHexUInt16(20).LimitTo<ushort>(0, 200);
			var lastError = "";
			var offset = Length;
			if (lastErrorCount > 0)
			{
				// For example, a count of 12 needs at least 36 bytes in the source; with only 30
				// the parser reports that more data is needed.
				if (source.Length < offset + lastErrorCount)
					return NotEnoughData;

				lastError = source.Offset<Byte>(offset, lastErrorCount).ToAsciiSanitizedString();
			}

			var status = new SdCardStatus
			{
				StorageStatus = storageStatus,
				LastError = lastError,
				OldestReportedCardFrame = oldestCardFrameNumber,
				TotalNumberOfErrors = totalNumberOfErrors,
				SdHardwareExists = true
			};
			// The consumed byte count covers the fixed header and the error text, 24 + 12 = 36 in
			// the example, so the caller can advance past the whole message.
			return new ParserResult<ISdCardStatus>(ParserResultType.Success, status, offset + lastErrorCount);
		}
	}
}
