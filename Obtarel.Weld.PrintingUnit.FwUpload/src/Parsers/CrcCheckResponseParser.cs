/*
 * Reads the reply to a CRC check. A five-byte reply must end in OK and means success, and a
 * nine-byte reply must carry ER at indexes 3 and 4, followed by a hex error code.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;
using Obtarel.Weld.PrintingUnit.FwUpload.Parsers;


// ReSharper disable once CheckNamespace

namespace Obtarel.Weld.PrintingUnit.FwUpload.Parsers
{
	/// <summary>
	/// 	Object to parse first part of response to command described in <see cref="CrcCheckResult"/>
	/// </summary>
	internal class CrcCheckResponseParser : AsciiCookieParserBase<CrcCheckResult>
	{
		public CrcCheckResponseParser () : base(Endian.Little)
		{
		}

		public override string Cookie
		{
			get { return "CRC"; }
		}

		public override int Length
		{
			get { return 5; }
		}


		public override IParserResult<CrcCheckResult> ParseActualData(IIndexable<byte> source)
		{
			CrcCheckResult toReturn = new CrcCheckResult ();
			// Only lengths 5 and 9 are examined; any other length returns Success with a default
			// result (Success false, ErrorCode 0) and consumes the whole source.
			if (source.Length == 5)
			{
				if(source[3] != 'O' || source[4] != 'K')
					return ParserResult<CrcCheckResult>.UnsupportedData;
				
				toReturn.Success = true;
			}
			else if (source.Length == 9)
			{
				if (source[3] != 'E' || source[4] != 'R')
					return ParserResult<CrcCheckResult>.UnsupportedData;

				toReturn.Success = false;
				// The error code is read as hex starting at index 5, after the three cookie
				// characters and ER.
				toReturn.ErrorCode = source.ToHexUInt16 (5);
			}

			return ParserResult.Success (toReturn, source.Length);
		}
	}
}
