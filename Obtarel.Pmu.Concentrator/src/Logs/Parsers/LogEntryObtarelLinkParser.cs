/*
 * Parses a SLOG log frame into a DeviceLogEntry for the system logger. The frame holds the cookie,
 * a four-hex-digit total length and the text, and AsciiCrcTester checks it. When the text begins
 * with a Unix timestamp and a bracketed hex number, that number becomes the message number and the
 * text is rewritten to start with a sortable UTC time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Annotations;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.Logs.Messages;

namespace Obtarel.Pmu.Concentrator.Logs.Parsers
{
	[UsedImplicitly]
	[SuppressMessage ("ReSharper", "InconsistentNaming")]
	public class LogEntryObtarelLinkParser : AsciiCookieParserBase<IDeviceLogEntry>
	{
		public LogEntryObtarelLinkParser ()
			: base (ParserOptions.Default.Endian)
		{}

		/// <summary>
		/// The CRC is checked inside ParseActualData instead, over a span set by the length field.
		/// </summary>
		public override bool EndsWithAsciiCrc { get { return false; } }

		public override int Length { get { return 12; } }

		public override string Cookie { get { return "SLOG"; } }

		public override IParserResult<IDeviceLogEntry> ParseActualData (IIndexable<byte> source)
		{
			// The length field counts the whole frame, e.g. 0x0020 = 32 chars: 8 header chars, 20
			// text chars and 4 chars after the text. The CRC check then gets 0 and 28.
			var len = source.ToHexUInt16 (Cookie.Length);
			if (len < Length)
				return ParserResult<IDeviceLogEntry>.Error ("Invalid msg len: " + len);

			if (source.Length < len)
				return ParserResult<IDeviceLogEntry>.NotEnoughData;

			var crcTestResult = new AsciiCrcTester (0, len - 4).CheckCrc (source);
			if (crcTestResult.Type != ParserResultType.Completed)
				return new ParserResult<IDeviceLogEntry> (crcTestResult.Type, crcTestResult.ToString ());

			// The text starts after the cookie and the length digits and is len - 12 chars long.
			var text = source.Skip (Cookie.Length + 4).Take (len - Length).ToAsciiSanitizedString ();

			const int hexMsgNumberLen = 4;
			var msg = new DeviceLogEntry
			{
				Flags = 0,
				LoggerId = 10, /* system logger */
				Message = text,
			};
			// Expected text form: 10 Unix-second digits, '.', 3 millisecond digits, a space, '[',
			// 4 uppercase hex digits, ']', a space, then the message from index 22.
			if (text.Length > "0000000000.000 [xxxx]".Length && (text[10] == '.') && (text[15] == '[')) {
				var hexMsgNumber = text.Substring ("0000000000.000 [".Length, hexMsgNumberLen);
				if (hexMsgNumber.All (c => char.IsDigit (c) || (c >= 'A' && c <= 'F'))) {
					try {
						// Bit 16 is set, so these numbers never equal a 16-bit number from
						// LogEntryParser. If a later step throws, this number stays set while
						// Message keeps the raw text.
						msg.MessageNumber = System.Convert.ToUInt16 (hexMsgNumber, 16) | 0x10000;
						var milis = uint.Parse (text.Substring (11, 3));
						var ds = UnixTimeTag.UnixTimeToDateTimeUTC (uint.Parse (text.Substring (0, 10)), milis);
						msg.Message = ds.ToUniversalTime ().ToSortableString (true) + " " + msg.Message.Substring (22);
					}
					catch { }
				}
			}

			return new ParserResult<IDeviceLogEntry> (ParserResultType.Completed, msg, len);
		}
	}
}
