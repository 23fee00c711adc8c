/*
 * Parses a bare READY reply into an empty UnitReady marker and reads no fields from it.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;


// ReSharper disable once CheckNamespace

namespace Obtarel.Weld.PrintingUnit.FwUpload.Parsers
{
	/// <summary>
	/// 	Parser for READY response.
	/// </summary>
	public class ReadyResponseParser : AsciiCookieParserBase<UnitReady>
	{
		public ReadyResponseParser () : base(Endian.Little)
		{
		}

		public override string Cookie
		{
			get { return "READY"; }
		}

		/// <summary>
		/// Returns 5
		/// </summary>
		public override int Length
		{
			get { return 5; }
		}

		public override IParserResult<UnitReady> ParseActualData (IIndexable<byte> source)
		{
			// No checks are made here: the result is always success, and exactly the five bytes of
			// the cookie length are consumed.
			return ParserResult.Success(new UnitReady(), Length);
		}
	}
}
