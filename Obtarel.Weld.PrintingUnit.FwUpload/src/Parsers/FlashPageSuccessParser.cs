/*
 * Recognizes a fifteen-byte PAGE acknowledgement that ends in OK and returns the page number and
 * size it echoes, read as hex at indexes 5 and 9, matching the PAGEI header that SendPageCommand
 * sends.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;


// ReSharper disable once CheckNamespace

namespace Obtarel.Weld.PrintingUnit.FwUpload.Parsers
{
	/// <summary>
	/// Parser for successful flash page
	/// </summary>
	internal class FlashPageSuccessParser : AsciiCookieParserBase<FlashPageInfo>
	{
		public FlashPageSuccessParser () : base(Endian.Little)
		{
		}

		public override string Cookie
		{
			get { return "PAGE"; }
		}

		public override int Length
		{
			get { return 15; }
		}

		public override IParserResult<FlashPageInfo> ParseActualData(IIndexable<byte> source)
		{
			// Index 4 is not checked; any ending other than OK is reported as unsupported data.
			if (source[13] != 'O' || source[14] != 'K')
				return ParserResult<FlashPageInfo>.UnsupportedData;

			return ParserResult.Success(new FlashPageInfo()
			{
				PageNo = source.ToHexUInt16(5),
				PageSize = source.ToHexUInt16(9)
			}, Length);
		}
	}
}
