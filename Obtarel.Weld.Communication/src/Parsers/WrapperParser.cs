/*
 * Removes a cookie-tagged envelope. It reads a hex length at offset 4, checks an ASCII CRC over
 * the frame, and returns a view of the inner payload. The cookie text is supplied by the caller,
 * so one class serves different wrappers.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using log4net;

namespace Obtarel.Weld.Communication.Parsers
{
	public class WrapperParser : AsciiCookieParserBase<IIndexable<byte>>
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(WrapperParser));
		private readonly String _cookie;

		public WrapperParser(String cookie)
			: base(Endian.Little)
		{
			_cookie = cookie;
		}

		public override String Cookie
		{
			get { return _cookie; }
		}

		public override int Length
		{
			// This is the minimum header size: the cookie plus two 4-byte fields.
			get { return Cookie.Length + 4 + 4; }
		}

		public override IParserResult<IIndexable<byte>> ParseActualData(IIndexable<byte> source)
		{
			// The length is always read at offset 4, whatever the cookie length. With a 4-char
			// cookie and a length of 0x20 (32), the payload starts at 8 and is 28 bytes long. The
			// frame ends at 40, and the CRC tester gets 0 and 36.
			var dataLength = (int) source.ToHexUInt16(4);
			var startOffset = Cookie.Length + 4;
			var length = dataLength - 4;
			var lastByteIndex = startOffset + dataLength;

			// A buffer shorter than the frame returns NotEnoughData before any CRC check.
			if (source.Length < lastByteIndex)
			{
				return ParserResult<IIndexable<byte>>.NotEnoughData;
			}

			var crcResult =
				new AsciiCrcTester(0, lastByteIndex - 4)
					.CheckCrc(source);

			if (crcResult.Type != ParserResultType.OK)
			{
				Log.DebugFormat("CRC FAILED while parsing wrapper {0} {1} (data) {2}",
					Cookie, source.Skip(4).Take(4).ToAsciiSanitizedString(),
					crcResult.ReceivedCrc.ToString("X4"));
				// On a bad CRC the value is null and the next offset is the header Length, not the
				// frame end.
				return new ParserResult<IIndexable<byte>>(
					ParserResultType.CrcBad,
					null,
					crcResult.ToString(),
					Length,
					null);
			}

			var result = source
			    .Offset(startOffset)
			    .Limit(length);
			// The debug preview shows at most 16 payload chars and adds "(...)" when more exist.
			var howMuchChars = 16;
			if (length < howMuchChars)
			{
				howMuchChars = length;
			}
			Log.DebugFormat("Successfully parsed and removed the wrapper {0} {1} (data) {2}. Data is: {3}{4}, total data length is {5}",
				Cookie, source.Skip(4).Take(4).ToAsciiSanitizedString(),
				crcResult.ReceivedCrc.ToString("X4"), result.Take(howMuchChars).ToAsciiSanitizedString(),
				(length > howMuchChars ? "(...) " : " "),
				length
				);
			return new ParserResult<IIndexable<byte>>(
				ParserResultType.OK,
				result,
				lastByteIndex);
		}
	}
}
