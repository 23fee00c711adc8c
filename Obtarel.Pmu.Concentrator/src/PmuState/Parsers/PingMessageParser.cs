/*
 * Recognizes a PING keep-alive by its four-character ASCII cookie and returns an empty
 * PingMessage, with nothing read after the cookie.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.PmuState.Messages;

namespace Obtarel.Pmu.Concentrator.PmuState.Parsers
{
	/// <summary>
	/// A keep-alive that carries only its cookie.
	/// </summary>
	internal class PingMessageParser : AsciiCookieParserBase<PingMessage>
	{
		public PingMessageParser()
			: base(Endian.Little)
		{
		}

		public override string Cookie => "PING";
		/// <summary>
		/// The consumed length equals the cookie length, so a ping reports exactly four bytes read.
		/// </summary>
		public override int Length => Cookie.Length;

		public override IParserResult<PingMessage> ParseActualData(IIndexable<byte> source)
		{
			return ParserResult.Success(new PingMessage(), Length);
		}
	}
}
