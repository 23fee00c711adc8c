/*
 * Parses a log entry that starts with the cookie "log". Everything after the cookie, up to the end
 * of the buffer, is taken as text, with no length field or CRC. It reads the same timestamp and
 * bracketed-number prefix as LogEntryObtarelLinkParser but keeps the message number exactly as
 * read.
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
	public class LogEntryV2Parser : AsciiCookieParserBase<IDeviceLogEntry>
	{
		public LogEntryV2Parser ()
			: base (ParserOptions.Default.Endian)
		{}

		/// <summary>
		/// Only the cookie itself is needed up front.
		/// </summary>
		public override int Length { get { return 3; } }

		public override string Cookie { get { return "log"; } }

		public override IParserResult<IDeviceLogEntry> ParseActualData (IIndexable<byte> source)
		{
			var text = source.Skip (Cookie.Length).ToAsciiSanitizedString();

			const int hexLen = 4;
			var msg = new DeviceLogEntry
			{
				Flags = 0,
				LoggerId = 10, /* system logger */
				Message = text,
			};
			// The whole prefix must be present. If reading a number or the time throws, Message
			// keeps the raw text while MessageNumber may already be set.
			if (text.Length > "0000000000.000 [xxxx]".Length && (text[10] == '.') && (text[15] == '[')) {
				var hexMsgNumber = text.Substring ("0000000000.000 [".Length, hexLen);
				if (hexMsgNumber.All (c => char.IsDigit (c) || (c >= 'A' && c <= 'F'))) {
					try {
						msg.MessageNumber = System.Convert.ToUInt16 (hexMsgNumber, 16);
						var milis = uint.Parse (text.Substring (11, 3));
						var ds = UnixTimeTag.UnixTimeToDateTimeUTC (uint.Parse (text.Substring (0, 10)), milis);
						msg.Message = ds.ToUniversalTime ().ToSortableString (true) + " " + msg.Message.Substring (22);
					}
					catch { }
				}
			}

			// Reports the whole buffer as consumed, so one call takes everything it is given.
			return new ParserResult<IDeviceLogEntry> (ParserResultType.Completed, msg, source.Length);
		}
	}
}
