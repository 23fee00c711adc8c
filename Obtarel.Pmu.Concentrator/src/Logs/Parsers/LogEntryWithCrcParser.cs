/*
 * Parses LOGINF frames that carry a four-char CRC after the text. It waits for the whole frame,
 * checks the CRC, and then hands the buffer to LogEntryParser, which reads the same fields and
 * also consumes the CRC.
 */
using System.Diagnostics.CodeAnalysis;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.Logs.Messages;

namespace Obtarel.Pmu.Concentrator.Logs.Parsers
{
	[SuppressMessage ("ReSharper", "InconsistentNaming")]
	internal class LogEntryWithCrcParser : LogEntryParser
	{
		public override int Length { get { return base.Length + 4; } }

		public override IParserResult<IDeviceLogEntry> ParseActualData (IIndexable<byte> source)
		{
			var len = source.ToHexUInt16 (10);
			if (source.Length < Length + len)
				return ParserResult<IDeviceLogEntry>.NotEnoughData;

			// E.g. a text length of 16 needs 34 chars, and the CRC check gets 0 and 30, the header
			// plus the text.
			var result = new AsciiCrcTester (0, (base.Length + len)).CheckCrc (source);
			if (result.Type != ParserResultType.Completed)
				return new ParserResult<IDeviceLogEntry> (result.Type, result.ToString ());

			return base.ParseActualData (source);
		}
	}
}
