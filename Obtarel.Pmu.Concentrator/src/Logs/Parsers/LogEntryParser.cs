/*
 * Parses a LOGINF log frame into a DeviceLogEntry: logger id, flags and text length come as hex
 * fields, followed by the text. If the text is long enough, the four hex digits after its
 * time-and-date prefix become the message number.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.Logs.Messages;

namespace Obtarel.Pmu.Concentrator.Logs.Parsers
{
	[SuppressMessage ("ReSharper", "InconsistentNaming")]
	internal class LogEntryParser : AsciiCookieParserBase<IDeviceLogEntry>
	{
		public LogEntryParser ()
			: base (ParserOptions.Default.Endian)
		{}

		/// <summary>
		/// Header size before the text; the frame length is this plus the text length.
		/// </summary>
		public override int Length { get { return 14; } }

		public override string Cookie { get { return "LOGINF"; } }

		public override IParserResult<IDeviceLogEntry> ParseActualData (IIndexable<byte> source)
		{
			//<LOGINF><LL><SS><MMMM><TT..TT>
			var loggerId = source.ToHexByte (6);
			var flags = source.ToHexByte (8);
			var msgLen = source.ToHexUInt16 (10);

			// Uses the virtual Length, so LogEntryWithCrcParser, whose Length is 18, also consumes
			// the four chars after the text.
			var expectedLength = Length + msgLen;
			if (source.Length < expectedLength)
				return ParserResult<IDeviceLogEntry>.NotEnoughData;

			// The text offset stays 14 even when Length is overridden.
			var msgText = source.Offset (14, msgLen).ToAsciiSanitizedString ();

			const int hexMsgNumberLen = 4;
			var msg = new DeviceLogEntry
			{
				Flags = flags,
				LoggerId = loggerId,
				Message = msgText,
			};
			// The text must be longer than 26 chars, and the number is read at index 22, e.g.
			// "12:00:00.000 01.01.20 00A3 ..." gives 0x00A3 = 163. Only uppercase hex letters
			// pass, and Message is left unchanged.
			if (!msgText.IsNullOrEmpty () && msgText.Length > "HH:mm:ss.fff dd.MM.yy xxxx".Length) {
				var hexMsgNumber = msgText.Substring ("HH:mm:ss.fff dd.MM.yy ".Length, hexMsgNumberLen);
				if (hexMsgNumber.All (c => char.IsDigit (c) || (c >= 'A' && c <= 'F'))) {
					try {
						msg.MessageNumber = System.Convert.ToUInt16 (hexMsgNumber, 16);
					}
					catch { }
				}
			}

			return new ParserResult<IDeviceLogEntry> (ParserResultType.Completed, msg, expectedLength);
		}
	}
}
